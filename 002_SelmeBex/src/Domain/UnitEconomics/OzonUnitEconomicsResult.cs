namespace SelmeBex.Domain.UnitEconomics;

/// <summary>
/// Money values are per unit in rubles, except BatchCost, BatchCostWithExtras and ProfitPerBatch.
/// Shares, Margin and Roi are fractions, not percent.
/// </summary>
public sealed record OzonUnitEconomicsResult
{
    // --- Затраты на закупку ---

    /// <summary>Затраты на закупку партии: цена закупки × количество + комиссия закупки.</summary>
    public decimal BatchCost { get; init; }

    /// <summary>Затраты с учётом доп. расходов: затраты + доп. ед. × кол-во + доп. партии.</summary>
    public decimal BatchCostWithExtras { get; init; }

    /// <summary>Себестоимость единицы: затраты с доп. расходами ÷ количество.</summary>
    public decimal UnitCost { get; init; }

    // --- Логистика и прочие удержания Ozon ---

    /// <summary>Объём отправления (л), по которому выбран тариф: Д×Ш×В ÷ 1 000 с округлением вверх до 0,1 л.</summary>
    public decimal BillableVolumeLiters { get; init; }

    /// <summary>Базовый тариф, выбранный по объёму и цене продажи (0 для rFBS).</summary>
    public decimal BaseTariff { get; init; }

    /// <summary>Итого доставка: FBS — тариф + обработка + выдача; rFBS — собственная доставка.</summary>
    public decimal DeliveryLogistics { get; init; }

    /// <summary>Итого возврат: FBS — по тарифу; rFBS — собственный возврат.</summary>
    public decimal ReturnLogistics { get; init; }

    /// <summary>Итого логистика = 100 / % выкупа × доставка + (100 / % выкупа − 1) × возврат.</summary>
    public decimal TotalLogistics { get; init; }

    /// <summary>
    /// TotalLogistics ÷ ListPrice as a fraction. It is 0 when the price is not positive.
    /// </summary>
    public decimal LogisticsShare { get; init; }

    /// <summary>Комиссия маркетплейса.</summary>
    public decimal Commission { get; init; }

    /// <summary>Интернет-эквайринг (доля от цены продажи).</summary>
    public decimal Acquiring { get; init; }

    /// <summary>Другие услуги: хранение, операционные и др.</summary>
    public decimal OtherServices { get; init; }

    /// <summary>Сумма на рекламу (доля от цены продажи).</summary>
    public decimal Advertising { get; init; }

    /// <summary>
    /// Commission + acquiring + total logistics + other services + advertising, per unit, in
    /// rubles.
    /// </summary>
    public decimal TotalWithholdings { get; init; }

    /// <summary>
    /// TotalWithholdings ÷ ListPrice. It is 0 when the price is not positive.
    /// </summary>
    public decimal WithholdingsShare { get; init; }

    /// <summary>К выплате продавцу: цена продажи − все удержания, в рублях.</summary>
    public decimal PayoutToSeller { get; init; }

    // --- Налоги ---

    /// <summary>Сумма реализации: цена продажи в рублях.</summary>
    public decimal RealizationAmount { get; init; }

    /// <summary>НДС, выделенный из цены продажи, ₽ (0, если НДС не включён).</summary>
    public decimal Vat { get; init; }

    /// <summary>База расчёта УСН/АУСН без НДС.</summary>
    public decimal TaxBase { get; init; }

    /// <summary>Налог (УСН/АУСН).</summary>
    public decimal Tax { get; init; }

    /// <summary>Все налоги: УСН/АУСН + выделенный НДС.</summary>
    public decimal TotalTaxes { get; init; }

    /// <summary>
    /// TotalTaxes ÷ ListPrice, including VAT. It is 0 when the price is not positive.
    /// </summary>
    public decimal TaxShare { get; init; }

    /// <summary>Прибыль с единицы: к выплате продавцу − все налоги − себестоимость.</summary>
    public decimal ProfitPerUnit { get; init; }

    /// <summary>Прибыль с партии: прибыль с единицы × количество.</summary>
    public decimal ProfitPerBatch { get; init; }

    /// <summary>Маржинальность: прибыль с единицы ÷ цена продажи (в доле, 0,125 = 12,5%).</summary>
    public decimal Margin { get; init; }

    /// <summary>ROI: прибыль с единицы ÷ себестоимость единицы (в доле).</summary>
    public decimal Roi { get; init; }
}
