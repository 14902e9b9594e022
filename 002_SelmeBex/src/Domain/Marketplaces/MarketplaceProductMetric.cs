/*
 * Per-product metrics record for one store and marketplace: order counts, money amounts, expenses,
 * compensations, cost and tax values, set through init. Computed properties turn these into
 * marketplace expenses, profit before cost and tax, and an effective profit. For Ozon and
 * Wildberries workbook reports with financial data, these use Payout directly instead of summing
 * expense fields. Text properties format the values for display using the current culture. They
 * show a dash when the matching data flag is unset, and "нет цены" when a workbook cost or tax
 * error is flagged.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace SelmeBex.Domain.Marketplaces;

/// <summary>
/// Being a record, two instances are equal when all their properties are equal, including the list
/// references.
/// </summary>
public sealed record MarketplaceProductMetric
{
    [JsonIgnore]
    public bool? HasOrderData { get; init; }
    [JsonIgnore]
    public bool HasOzonTaxCostError { get; init; }
    [JsonIgnore]
    public bool HasOzonOrdersWithoutAccruals { get; init; }
    /// <summary>
    /// Defaults to an empty array, so code reading a metric that never set breakdowns can enumerate
    /// it without a null check.
    /// </summary>
    public IReadOnlyList<MarketplaceMetricBreakdownItem> Breakdowns { get; init; }
        = Array.Empty<MarketplaceMetricBreakdownItem>();
    /// <summary>
    /// String fields default to empty rather than null. DisplayName relies on this when it checks
    /// ProductName.
    /// </summary>
    public string StoreId { get; init; } = "";
    public string StoreName { get; init; } = "";
    public MarketplaceKind Marketplace { get; init; }
    public string ProductId { get; init; } = "";
    public string ProductName { get; init; } = "";
    public string Article { get; init; } = "";
    public string Brand { get; init; } = "";
    public string Category { get; init; } = "";
    public string PhotoUrl { get; init; } = "";

    // Заказы
    public int Orders { get; init; }
    public int Units { get; init; }
    public int Buyouts { get; init; }
    public int Returns { get; init; }
    public int Cancellations { get; init; }
    public decimal UtilizationUnits { get; init; }
    public decimal SalesUnits { get; init; }
    public decimal CompensationUnits { get; init; }
    public decimal DefectUnits { get; init; }
    public decimal DamageUnits { get; init; }
    public decimal OrderAmount { get; init; }
    public decimal Revenue { get; init; }
    public decimal SalesAmount { get; init; }
    public decimal BuyoutAmount { get; init; }
    public decimal ReturnAmount { get; init; }
    public decimal RealizationAmount { get; init; }

    // Расходы
    public decimal Commission { get; init; }
    public decimal FactCommission { get; init; }
    public decimal NominalCommission { get; init; }
    public decimal WbReward { get; init; }
    public decimal Acquiring { get; init; }
    public decimal Logistics { get; init; }
    public decimal DeliveryLogistics { get; init; }
    public decimal ReturnLogistics { get; init; }
    public decimal LogisticsCorrection { get; init; }
    public decimal SellerReturn { get; init; }
    public decimal Storage { get; init; }
    public decimal Acceptance { get; init; }
    public decimal Advertising { get; init; }
    public decimal AdvertisingBonus { get; init; }
    public decimal Deductions { get; init; }
    public decimal Penalties { get; init; }
    public decimal MarketplaceDiscount { get; init; }
    public decimal Coinvestment { get; init; }
    public decimal WbDeductions { get; init; }
    public decimal LoyaltyParticipation { get; init; }
    public decimal AccruedCashback { get; init; }
    public decimal BuyerCashback { get; init; }
    public decimal RewardCorrections { get; init; }
    public decimal PaymentSchedule { get; init; }
    public decimal WbPromotion { get; init; }
    public decimal Transit { get; init; }
    public decimal SupplyChange { get; init; }
    public decimal Jam { get; init; }
    public decimal ReviewWriteoff { get; init; }
    public decimal UtilizationDeduction { get; init; }
    public decimal OtherWbDeductions { get; init; }
    public decimal OtherExpenses { get; init; }

    // Компенсации
    public decimal Compensation { get; init; }
    public decimal CompensationWithPoints { get; init; }
    public decimal CompensationWithoutPoints { get; init; }
    public decimal DefectCompensation { get; init; }
    public decimal DamageCompensation { get; init; }

    /// <summary>Фактическая выручка по отчёту WB или баланс Ozon; не теоретическая прибыль.</summary>
    public decimal Payout { get; init; }

    // Себестоимость
    public decimal CostOfGoods { get; init; }
    public decimal UnitCost { get; init; }

    /// <summary>
    /// Shown by OwnExpensesText only when HasProfitabilityData is set.
    /// </summary>
    public decimal ExternalExpenses { get; init; }
    public decimal SelfBuyoutExpenses { get; init; }
    public decimal Vat { get; init; }
    public decimal Usn { get; init; }
    public decimal Tax { get; init; }
    public decimal TaxBase { get; init; }
    public decimal Profit { get; init; }
    public decimal ProfitPerUnit { get; init; }
    public decimal Margin { get; init; }
    public decimal Roi { get; init; }
    /// <summary>
    /// HasFinancialData gates the payout and expense texts and picks the expense formula.
    /// HasProfitabilityData switches EffectiveProfit and the profit, tax, margin and ROI texts.
    /// HasUnitCost affects only CostOfGoodsText.
    /// </summary>
    public bool HasFinancialData { get; init; }
    public bool HasProfitabilityData { get; init; }
    public bool HasUnitCost { get; init; }

    /// <summary>
    /// The first branch derives expenses from what the marketplace kept: Revenue 1000 and Payout
    /// 720 give 280. The fallback sums only Commission, Acquiring, Logistics, Storage,
    /// AdvertisingTotal and OtherExpenses. Fields such as Penalties or Deductions are not added
    /// there.
    /// </summary>
    public decimal MarketplaceExpenses
    {
        get
        {
            if ((Marketplace == MarketplaceKind.Ozon || IsWbWorkbookReport) && HasFinancialData)
            {
                return Revenue - Payout;
            }

            // Example: Commission 150, Logistics 100 and the rest zero give 250.
            return Commission + Acquiring + Logistics + Storage + AdvertisingTotal + OtherExpenses;
        }
    }
    // Фактическая удержанная выручка у маркетплейса без себестоимости и с учётом компенсаций.
    public decimal ProfitBeforeCostAndTax => (Marketplace == MarketplaceKind.Ozon || IsWbWorkbookReport) && HasFinancialData ? Payout :
        Revenue + Compensation - MarketplaceExpenses;
    /// <summary>
    /// Without profitability data this uses ProfitBeforeCostAndTax. On the Ozon or workbook path
    /// that is Payout. Otherwise it is Revenue plus Compensation minus MarketplaceExpenses, e.g.
    /// 1000 + 50 − 250 = 800.
    /// </summary>
    public decimal EffectiveProfit => HasProfitabilityData ? Profit : ProfitBeforeCostAndTax;
    public decimal AdvertisingTotal => Advertising + AdvertisingBonus;

    /// <summary>
    /// Unlisted enum values fall back to their enum name.
    /// </summary>
    public string MarketplaceText => Marketplace switch
    {
        MarketplaceKind.Wildberries => "Wildberries",
        MarketplaceKind.Ozon => "Ozon",
        MarketplaceKind.YandexMarket => "Яндекс Маркет",
        _ => Marketplace.ToString()
    };

    /// <summary>
    /// A whitespace-only product name also falls back to ProductId.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(ProductName) ? ProductId : ProductName;

    /// <summary>
    /// N0 uses the current culture's group separator and no decimals.
    /// </summary>
    public string OrdersText => Orders.ToString("N0", CultureInfo.CurrentCulture);
    public string UnitsText => Units.ToString("N0", CultureInfo.CurrentCulture);
    public string BuyoutsText => Buyouts.ToString("N0", CultureInfo.CurrentCulture);
    public string ReturnsText => Returns.ToString("N0", CultureInfo.CurrentCulture);
    public string CancellationsText => Cancellations.ToString("N0", CultureInfo.CurrentCulture);
    public string RevenueText => Money(Revenue);
    public string MarketplaceExpensesText => HasFinancialData ? Money(MarketplaceExpenses) : "—";
    public string ProfitBeforeCostAndTaxText => HasFinancialData ? Money(ProfitBeforeCostAndTax) : "—";
    public string PayoutText => HasFinancialData ? Money(Payout) : "—";
    /// <summary>
    /// Missing profitability data is checked first, so "нет цены" appears only when profitability
    /// data exists but no unit cost is known.
    /// </summary>
    public string CostOfGoodsText => !HasProfitabilityData ? "—" : !HasUnitCost ? "нет цены" : Money(CostOfGoods);
    public string OwnExpensesText => HasProfitabilityData ? Money(ExternalExpenses) : "—";
    /// <summary>
    /// A workbook tax error takes priority, so "нет цены" shows even when HasProfitabilityData is
    /// false.
    /// </summary>
    public string TaxText => HasWorkbookTaxError ? "нет цены" : HasProfitabilityData ? Money(Tax) : "—";
    /// <summary>
    /// A cost error shows "нет цены" for profit, but margin and ROI below show a dash, since no
    /// percentage can be given.
    /// </summary>
    public string ProfitText => HasWorkbookCostError ? "нет цены" : HasProfitabilityData ? Money(Profit) : "—";
    public string MarginText => HasWorkbookCostError ? "—" : HasProfitabilityData ? Percent(Margin) : "—";
    public string RoiText => HasWorkbookCostError ? "—" : HasProfitabilityData ? Percent(Roi) : "—";
    /// <summary>
    /// The Orders check avoids division by zero: Revenue 1500 over 4 orders gives 375.00 ₽.
    /// </summary>
    public string AverageOrderText => Orders <= 0 ? "—" : Money(Revenue / Orders);

    /// <summary>
    /// N2 keeps two decimals with culture-specific separators, then appends the ruble sign.
    /// </summary>
    private static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";
    /// <summary>
    /// P1 multiplies by 100, so Margin and Roi are stored as fractions: 0.253 displays as about
    /// 25.3%.
    /// </summary>
    private static string Percent(decimal value) => value.ToString("P1", CultureInfo.CurrentCulture);

    // Эти свойства не сериализуются, но остаются частью записей и учитываются в равенстве.
    [JsonIgnore]
    public IReadOnlyList<ProductReportTaxInput> ReportTaxInputs { get; init; }
        = Array.Empty<ProductReportTaxInput>();
    [JsonIgnore]
    public IReadOnlyList<MarketplaceProductSizeMetric> SizeMetrics { get; init; }
        = Array.Empty<MarketplaceProductSizeMetric>();
    [JsonIgnore]
    public IReadOnlyList<MarketplaceProductTrendPoint> TrendPoints { get; init; }
        = Array.Empty<MarketplaceProductTrendPoint>();
    [JsonIgnore]
    public bool SummaryOrdersUseFinance { get; init; }
    [JsonIgnore]
    public WbSummaryTradingValues? WbSummaryTrading { get; init; }
    [JsonIgnore]
    public decimal WbSelfBuyoutExpenses { get; init; }
    /// <summary>
    /// When set, MarketplaceExpenses and ProfitBeforeCostAndTax use the Payout-based formulas, as
    /// for Ozon, provided HasFinancialData is also set.
    /// </summary>
    [JsonIgnore]
    public bool IsWbWorkbookReport { get; init; }
    /// <summary>
    /// Overrides ProfitText, MarginText and RoiText regardless of HasProfitabilityData.
    /// </summary>
    [JsonIgnore]
    public bool HasWorkbookCostError { get; init; }
    [JsonIgnore]
    public bool HasWorkbookTaxError { get; init; }
}
