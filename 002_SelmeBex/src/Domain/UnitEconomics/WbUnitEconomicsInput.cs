namespace SelmeBex.Domain.UnitEconomics;

/// <summary>
/// Входные данные для одного расчёта юнит-экономики WB.
///
/// Стоимость покупки, все ставки и флаги задаёт пользователь —
/// калькулятор подстраивается под его конкретный продукт, схему работы и тарифы.
///
/// Размеры и вес — в физических единицах (см, кг).
/// </summary>
public sealed record WbUnitEconomicsInput : IEquatable<WbUnitEconomicsInput>
{
    // ── Себестоимость товара ───────────────────────────────────────────────

    /// <summary>
    /// Цена закупки товара у поставщика, в рублях.
    /// </summary>
    public decimal PurchasePrice { get; init; }

    /// <summary>
    /// Объём закупки (партия), в штуках.
    /// </summary>
    public decimal BatchQuantity { get; init; }

    /// <summary>
    /// Длина короба/партии, в сантиметрах.
    /// </summary>
    public decimal LengthCm { get; init; }

    /// <summary>Ширина короба/партии, в сантиметрах.</summary>
    public decimal WidthCm { get; init; }

    /// <summary>Высота короба/партии, в сантиметрах.</summary>
    public decimal HeightCm { get; init; }

    /// <summary>Вес короба/партии, в килограммах.</summary>
    public decimal WeightKg { get; init; }

    /// <summary>
    /// Комиссия поставщика за перевозку или хранение, в долях (0–1).
    /// По умолчанию = 0.
    /// </summary>
    public decimal PurchaseCommissionRate { get; init; }

    /// <summary>
    /// Дополнительные расходы на единицу товара, рублей за единицу.
    /// По умолчанию = 0.
    /// </summary>
    public decimal ExtraCostPerUnit { get; init; }

    /// <summary>
    /// Дополнительные расходы на всю партию, рублей за поставку.
    /// По умолчанию = 0.
    /// </summary>
    public decimal ExtraCostPerBatch { get; init; }

    // ── Цена на маркетплейсе и комиссия ────────────────────────────────────

    /// <summary>
    /// Цена продажи товара на WB в рублях за единицу.
    /// </summary>
    public decimal ListPrice { get; init; }

    /// <summary>
    /// Основная комиссия за категорию товара, в долях (0–1).
    /// Например, 10% = 0.1.
    /// </summary>
    public decimal CommissionRate { get; init; }

    // ── Схема работы и доставка ────────────────────────────────────────────

    /// <summary>
    /// Схема работы с WB: FBO (товар на складах WB) или FBS (товар на складе продавца).
    /// </summary>
    public WbCalculatorScheme Scheme { get; init; }

    /// <summary>
    /// Способ доставки товара покупателю.
    /// </summary>
    public WbDeliveryType DeliveryType { get; init; }

    /// <summary>
    /// Стоимость собственной доставки товара к покупателю, рублей за единицу.
    /// По умолчанию = 0.
    /// </summary>
    public decimal OwnDeliveryCost { get; init; }

    /// <summary>
    /// Стоимость собственного возврата, рублей за единицу.
    /// По умолчанию = 0.
    /// </summary>
    public decimal OwnReturnCost { get; init; }

    /// <summary>
    /// Цена обработки отправления через ПВЗ или курьера для покупателя, рублей за единицу.
    /// </summary>
    public decimal PickupPointProcessingFee { get; init; }

    /// <summary>
    /// Количество часов на отгрузку отправления.
    /// По умолчанию = 48.
    /// </summary>
    public int ShipmentHours { get; init; } = 48;

    /// <summary>
    /// Процент выкупа (0–100).
    /// </summary>
    public decimal BuyoutPercent { get; init; }

    // ── Маркетинг и расходы на хранение ────────────────────────────────────

    /// <summary>
    /// Доля расходов на рекламу от цены товара, в долях (0–1).
    /// По умолчанию = 0.
    /// </summary>
    public decimal AdvertisingRate { get; init; }

    /// <summary>
    /// Расходы на хранение на единицу товара, рублей за единицу.
    /// По умолчанию = 0.
    /// </summary>
    public decimal StoragePerUnit { get; init; }

    /// <summary>
    /// Расходы на приёмку на единицу товара, рублей за единицу.
    /// По умолчанию = 0.
    /// </summary>
    public decimal AcceptancePerUnit { get; init; }

    /// <summary>
    /// Минимальная ставка FBS-доставки (основная часть тарифа).
    /// </summary>
    public decimal? FbsDeliveryBase { get; init; }

    /// <summary>
    /// Ставка FBS-доставки на литр объёма (дополнительная часть).
    /// </summary>
    public decimal? FbsDeliveryLiter { get; init; }

    // ── Скидки и налоги ────────────────────────────────────────────────────

    /// <summary>
    /// СПП (скидка постоянного покупателя), в долях (0–1).
    /// По умолчанию = 0.
    /// </summary>
    public decimal SppRate { get; init; }

    /// <summary>
    /// Процент за эквайринг (комиссия банка за прием платежей), в долях (0–1).
    /// Например, 1.32% = 0.0132.
    /// По умолчанию = 0.025.
    /// </summary>
    public decimal AcquiringRate { get; init; } = 0.025m;

    /// <summary>
    /// Система налогообложения.
    /// </summary>
    public WbTaxSystem TaxSystem { get; init; }

    /// <summary>
    /// Налоговая ставка, в долях (0–1).
    /// По умолчанию = 0.
    /// </summary>
    public decimal TaxRate { get; init; }

    /// <summary>
    /// НДС, если применим, в долях (0–1).
    /// По умолчанию = 0.
    /// </summary>
    public decimal VatRate { get; init; }
}
