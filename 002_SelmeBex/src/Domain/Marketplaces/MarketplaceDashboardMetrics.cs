/*
 * Holds one immutable set of aggregated marketplace dashboard figures. Callers supply raw counts,
 * money amounts and data-availability flags through init setters. Computed properties derive
 * averages, rates and shares from those values, and each division returns 0 when its denominator
 * is zero instead of throwing. The Effective* properties choose a fallback source based on the
 * flags, so every ratio built on them depends on which flags are set. Members marked JsonIgnore
 * stay out of System.Text.Json output, while unmarked get-only computed properties are serialized
 * with the stored values.
 */
namespace SelmeBex.Domain.Marketplaces;

public sealed record MarketplaceDashboardMetrics
{
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasOzonData { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasOrderData { get; init; } = true;
    [System.Text.Json.Serialization.JsonIgnore]
    public decimal UtilizationUnits { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public decimal? PriceBeforeDiscountAmount { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public decimal OzonBuyerPayment { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public decimal OzonSalesUnits { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public decimal OzonDeductions { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public decimal TotalMarketplaceDeductions => WbDeductions + OzonDeductions;

    [System.Text.Json.Serialization.JsonIgnore]
    public decimal OzonAveragePriceAfterDiscount => OzonSalesUnits == 0 ? 0 : OzonBuyerPayment / OzonSalesUnits;
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasOzonCostError { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasOzonTaxCostError { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasOzonOrdersWithoutAccruals { get; init; }

    public int Products { get; init; }
    public int Orders { get; init; }
    public int Units { get; init; }
    public int Buyouts { get; init; }
    public int Returns { get; init; }
    public int Cancellations { get; init; }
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
    public decimal Payout { get; init; }
    public decimal MarketplaceExpenses { get; init; }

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
    /// <summary>
    /// This sum is serialized even though it is computed, so the JSON shows both parts and their
    /// total.
    /// </summary>
    public decimal AdvertisingTotal => Advertising + AdvertisingBonus;
    public decimal Deductions { get; init; }
    public decimal Penalties { get; init; }
    public decimal MarketplaceDiscount { get; init; }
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
    public decimal OtherMarketplaceExpenses { get; init; }
    public decimal CompensationWithPoints { get; init; }
    public decimal CompensationWithoutPoints { get; init; }
    public decimal DefectCompensation { get; init; }
    public decimal DamageCompensation { get; init; }
    public decimal CostOfGoods { get; init; }
    public decimal OwnExpenses { get; init; }
    public decimal ExternalExpenses { get; init; }
    public decimal SelfBuyoutExpenses { get; init; }
    public decimal Vat { get; init; }
    public decimal Usn { get; init; }
    public decimal Tax { get; init; }
    public decimal TaxBase { get; init; }
    public decimal Profit { get; init; }
    public int MarketplaceStockUnits { get; init; }
    public int OwnStockUnits { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public int FbsStockUnits { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public int FboStockUnits { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public int TotalStockUnits => MarketplaceStockUnits + OwnStockUnits;
    public decimal MarketplaceCapitalization { get; init; }
    public decimal OwnCapitalization { get; init; }
    public decimal RetailCapitalization { get; init; }

    /// <summary>
    /// Defaults to 1. The turnover formulas also clamp it with Math.Max(1, PeriodDays), so a zero
    /// or negative value still divides by 1.
    /// </summary>
    public int PeriodDays { get; init; } = 1;
    public bool HasFinancialData { get; init; }
    public bool HasProfitabilityData { get; init; }
    public int MissingCostProducts { get; init; }

    /// <summary>
    /// Falls back to Revenue only when SalesAmount is exactly zero; a negative SalesAmount is kept
    /// as is.
    /// </summary>
    public decimal EffectiveSalesAmount => SalesAmount == 0 ? Revenue : SalesAmount;
    /// <summary>
    /// When Ozon or WB workbook data is flagged, RealizationAmount is used even if it is zero.
    /// Revenue is used only when neither flag is set and RealizationAmount is zero.
    /// </summary>
    public decimal EffectiveRealization => HasOzonData || HasWbWorkbookData || RealizationAmount != 0 ? RealizationAmount : Revenue;
    /// <summary>
    /// The fallback chain is OrderAmount, then SalesAmount, then Revenue (through
    /// EffectiveSalesAmount), unless a source flag pins OrderAmount.
    /// </summary>
    public decimal EffectiveOrderAmount => HasOzonData || HasWbWorkbookData || OrderAmount != 0 ? OrderAmount : EffectiveSalesAmount;
    public decimal ProfitWithoutOperatingExpenses => Profit + OwnExpenses;

    public decimal AverageCheck => SalesUnits == 0 ? 0 : EffectiveSalesAmount / SalesUnits;
    /// <summary>
    /// A null PriceBeforeDiscountAmount falls back to EffectiveRealization, so realization 10000
    /// over 20 units gives 500.
    /// </summary>
    public decimal AveragePriceBeforeDiscount => SalesUnits == 0 ? 0 : (PriceBeforeDiscountAmount ?? EffectiveRealization) / SalesUnits;
    /// <summary>
    /// The divisor counts compensated and utilized units as well as sales, for example cost 9000
    /// over 8+1+1 units gives 900. AverageProfitPerUnit uses the same divisor.
    /// </summary>
    public decimal AverageUnitCost => SalesUnits + CompensationUnits + UtilizationUnits == 0 ? 0 : CostOfGoods / (SalesUnits + CompensationUnits + UtilizationUnits);
    public decimal AverageLogisticsPerUnit => SalesUnits == 0 ? 0 : Logistics / SalesUnits;
    public decimal AverageProfitPerUnit => SalesUnits + CompensationUnits + UtilizationUnits == 0 ? 0 : Profit / (SalesUnits + CompensationUnits + UtilizationUnits);
    public decimal BuyoutRate
    {
        get
        {
            // Buyouts is not used here. For example, 80 sales, 15 returns and 5 cancellations give
            // a rate of 80/100 = 0.8.
            var operations = SalesUnits + Returns + Cancellations;
            return operations == 0 ? 0 : SalesUnits / operations;
        }
    }
    public decimal Margin => EffectiveSalesAmount == 0 ? 0 : Profit / EffectiveSalesAmount;
    public decimal MarginWithoutOperatingExpenses => EffectiveSalesAmount == 0 ? 0 : ProfitWithoutOperatingExpenses / EffectiveSalesAmount;
    /// <summary>
    /// Self-buyout expenses are removed from the invested base, for example cost 1000 plus own
    /// expenses 300 minus 100 gives a divisor of 1200.
    /// </summary>
    public decimal Roi => CostOfGoods + OwnExpenses - SelfBuyoutExpenses == 0 ? 0 : Profit / (CostOfGoods + OwnExpenses - SelfBuyoutExpenses);
    /// <summary>
    /// Uses Advertising only; the TotalAdvertising* variants below add AdvertisingBonus.
    /// </summary>
    public decimal Drr => EffectiveSalesAmount == 0 ? 0 : Advertising / EffectiveSalesAmount;
    public decimal DrrByOrders => EffectiveOrderAmount == 0 ? 0 : Advertising / EffectiveOrderAmount;
    public decimal TotalInventoryCapitalization => MarketplaceCapitalization + OwnCapitalization;
    /// <summary>
    /// Returns the same value as TotalInventoryCapitalization; no averaging is applied.
    /// </summary>
    public decimal AverageCapitalization => TotalInventoryCapitalization;
    public decimal TotalAdvertisingDrr => EffectiveSalesAmount == 0 ? 0 : AdvertisingTotal / EffectiveSalesAmount;
    public decimal TotalAdvertisingDrrByOrders => EffectiveOrderAmount == 0 ? 0 : AdvertisingTotal / EffectiveOrderAmount;
    /// <summary>
    /// Days of marketplace stock at the daily sales rate, for example 300 units of stock with 60
    /// sales over 30 days gives 2 per day and 150 days. Own stock is not included.
    /// </summary>
    public decimal SalesTurnoverDays => SalesUnits == 0 ? 0 : MarketplaceStockUnits / (SalesUnits / Math.Max(1, PeriodDays));
    /// <summary>
    /// The cast to decimal keeps Orders / PeriodDays from being truncated by integer division, for
    /// example 45 orders over 30 days gives 1.5 per day, not 1.
    /// </summary>
    public decimal OrdersTurnoverDays => Orders == 0 ? 0 : MarketplaceStockUnits / ((decimal)Orders / Math.Max(1, PeriodDays));
    /// <summary>
    /// Expresses any amount as a fraction of EffectiveSalesAmount, for example 500 against 10000
    /// gives 0.05, or 0 when there are no sales.
    /// </summary>
    public decimal ShareOfSales(decimal value) => EffectiveSalesAmount == 0 ? 0 : value / EffectiveSalesAmount;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool SummaryOrdersUseFinance { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public decimal OperationalSalesAmount { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public decimal OperationalSalesUnits { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasOperationalSalesData { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool OperationalSalesUseFinance { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasWbOperationalSales { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasPendingWbFinance { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasWbFinancialOrderFallback { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasWbWorkbookData { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasWorkbookCostError { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasWorkbookTaxError { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasMissingWbFinance { get; init; }
}
