namespace SelmeBex.Domain.UnitEconomics;

/// <summary>
/// All rates are fractions (0.25 = 25%), but BuyoutPercent is in percent (80 = 80%). Passing 0.8
/// there would inflate delivery about a hundredfold. For rFBS the dimensions and the processing and
/// issue fees are ignored; for FBS the own delivery and return costs are ignored. Tax systems other
/// than the four USN/AUSN variants get a zero tax base.
/// </summary>
public sealed partial record OzonUnitEconomicsInput
{
    /// <summary>Цена закупки единицы, ₽.</summary>
    public decimal PurchasePrice { get; init; }

    /// <summary>Количество в партии, шт (должно быть &gt; 0).</summary>
    public decimal BatchQuantity { get; init; }

    /// <summary>Комиссия поставщика на закупку, доля (0,10 = 10%).</summary>
    public decimal PurchaseCommissionRate { get; init; }

    /// <summary>Доп. расходы на единицу, ₽ (упаковка, маркировка, подготовка).</summary>
    public decimal ExtraCostPerUnit { get; init; }

    /// <summary>Доп. расходы на партию, ₽ (доставка на склад, таможня).</summary>
    public decimal ExtraCostPerBatch { get; init; }

    /// <summary>Длина упакованного товара, см.</summary>
    public decimal LengthCm { get; init; }

    /// <summary>Ширина упакованного товара, см.</summary>
    public decimal WidthCm { get; init; }

    /// <summary>Высота упакованного товара, см.</summary>
    public decimal HeightCm { get; init; }

    /// <summary>Цена продажи единицы, ₽ — база для долей всех удержаний.</summary>
    public decimal ListPrice { get; init; }

    /// <summary>Комиссия маркетплейса, доля (0,25 = 25%).</summary>
    public decimal CommissionRate { get; init; }

    /// <summary>Другие услуги: хранение, операционные и др., доля (0,10 = 10%).</summary>
    public decimal OtherServicesRate { get; init; }

    /// <summary>Сумма на рекламу, доля (0,10 = 10%).</summary>
    public decimal AdvertisingRate { get; init; }

    /// <summary>% выкупа: логистика = 100 / % выкупа × прямая логистика + (100 / % выкупа − 1) × обратная.</summary>
    public decimal BuyoutPercent { get; init; }

    /// <summary>Выдача отправления, ₽ (только FBS, прибавляется к базовому тарифу).</summary>
    public decimal IssueFee { get; init; }

    /// <summary>Схема работы: FBS (тарифы Ozon) или собственная доставка rFBS.</summary>
    public OzonCalculatorScheme Scheme { get; init; }

    /// <summary>Собственная доставка (только rFBS), ₽.</summary>
    public decimal OwnDeliveryCost { get; init; }

    /// <summary>Собственный возврат (только rFBS), ₽.</summary>
    public decimal OwnReturnCost { get; init; }

    /// <summary>Система налогообложения для расчёта.</summary>
    public OzonTaxSystem TaxSystem { get; init; }

    /// <summary>Ставка налога УСН/АУСН, доля (0,06 = 6%, 0,15 = 15%).</summary>
    public decimal TaxRate { get; init; }

    /// <summary>Ставка НДС для выделения суммы НДС из цены продажи с НДС, доля (0,22 = 22%); 0 — НДС не начисляется.</summary>
    public decimal VatRate { get; init; }
}
