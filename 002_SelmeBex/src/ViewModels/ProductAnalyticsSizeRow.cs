/*
 * Holds one size-level analytics row as an immutable record. The amounts are set once through
 * init, three ratios are derived on each read by ProductAnalyticsWorkbookPolicy, and the Text
 * properties turn numbers into display strings. The three private formatting helpers at the end
 * serve every Text property, so changing one helper changes every column of that kind.
 */
using System.Globalization;
using SelmeBex.Domain.Insights;

namespace SelmeBex.ViewModels;

public sealed record ProductAnalyticsSizeRow
{
    public bool HasWorkbookCostError { get; init; }
    /// <summary>
    /// Size and Barcodes start with fixed default labels, so a row built without them still shows
    /// text, while SupplierArticle and MarketplaceArticle start empty.
    /// </summary>
    public string Size { get; init; } = "Без размера";
    public string Barcodes { get; init; } = "Без баркода";
    public string SupplierArticle { get; init; } = "";
    public string MarketplaceArticle { get; init; } = "";
    public decimal Orders { get; init; }
    public decimal SoldUnits { get; init; }
    public decimal ReturnedUnits { get; init; }
    public decimal CancellationUnits { get; init; }
    public decimal SalesUnits { get; init; }
    public decimal CompensationUnits { get; init; }
    public decimal UtilizationUnits { get; init; }
    public decimal DefectUnits { get; init; }
    public decimal DamageUnits { get; init; }
    public decimal BuyoutAmount { get; init; }
    public decimal ReturnAmount { get; init; }
    public decimal Revenue { get; init; }
    public decimal SppAmount { get; init; }
    public decimal BuyerCashback { get; init; }
    public decimal AccruedCashback { get; init; }
    public decimal LoyaltyParticipation { get; init; }
    public decimal Commission { get; init; }
    public decimal Acquiring { get; init; }
    public decimal DeliveryLogistics { get; init; }
    public decimal ReturnLogistics { get; init; }
    public decimal LogisticsCorrection { get; init; }
    public decimal SellerReturn { get; init; }
    public decimal Logistics { get; init; }
    public decimal DefectCompensation { get; init; }
    public decimal DamageCompensation { get; init; }
    public decimal Penalties { get; init; }
    public decimal RewardCorrections { get; init; }
    public decimal Storage { get; init; }
    public decimal Acceptance { get; init; }
    public decimal PaymentSchedule { get; init; }
    public decimal WbPromotion { get; init; }
    public decimal Transit { get; init; }
    public decimal SupplyChange { get; init; }
    public decimal Jam { get; init; }
    public decimal ReviewWriteoff { get; init; }
    public decimal UtilizationDeduction { get; init; }
    public decimal OtherWbDeductions { get; init; }
    public decimal WbDeductions { get; init; }
    public decimal RealizationAmount { get; init; }
    public decimal Vat { get; init; }
    public decimal TaxBase { get; init; }
    public decimal Usn { get; init; }
    public decimal Advertising { get; init; }
    public decimal Retention { get; init; }
    public decimal Payout { get; init; }
    public decimal CostOfGoods { get; init; }
    public decimal UnitCost { get; init; }
    public decimal ExternalExpenses { get; init; }
    public decimal ExternalCosts { get; init; }
    public decimal SelfBuyoutExpenses { get; init; }
    public decimal Tax { get; init; }
    public decimal Profit { get; init; }
    public decimal Margin { get; init; }
    public decimal Roi { get; init; }
    /// <summary>
    /// These three have no backing field, so each read uses the current input values, and a
    /// with-expression that changes an input also changes the result. ProfitPerUnit receives
    /// compensation and utilization units summed into one argument.
    /// </summary>
    public decimal AverageSalePrice => ProductAnalyticsWorkbookPolicy.AverageSalePrice(Revenue, SalesUnits);
    public decimal BuyoutRate => ProductAnalyticsWorkbookPolicy.BuyoutRate(SalesUnits, SoldUnits, CancellationUnits);
    public decimal ProfitPerUnit => ProductAnalyticsWorkbookPolicy.ProfitPerUnit(Profit, SalesUnits, CompensationUnits + UtilizationUnits);
    /// <summary>
    /// Both ABC classes show a dash until a class is assigned.
    /// </summary>
    public string AbcClass { get; init; } = "—";
    public string RevenueAbcClass { get; init; } = "—";

    public string OrdersText => Quantity(Orders);
    public string SoldUnitsText => Quantity(SoldUnits);
    public string ReturnedUnitsText => Quantity(ReturnedUnits);
    public string CancellationUnitsText => Quantity(CancellationUnits);
    public string SalesUnitsText => Quantity(SalesUnits);
    public string BuyoutAmountText => Money(BuyoutAmount);
    public string ReturnAmountText => Money(ReturnAmount);
    public string RevenueText => Money(Revenue);
    public string AverageSalePriceText => Money(AverageSalePrice);
    /// <summary>
    /// BuyoutRate, Margin and Roi go through Percent, which multiplies by 100, so they are held as
    /// fractions: a Margin of 0.25 reads as 25.0 with the culture's percent sign.
    /// </summary>
    public string BuyoutRateText => Percent(BuyoutRate);
    public string RetentionText => Money(Retention);
    public string PayoutText => Money(Payout);
    public string CostText => Money(CostOfGoods);
    public string UnitCostText => Money(UnitCost);
    public string ExternalCostsText => Money(ExternalCosts);
    public string TaxText => Money(Tax);
    public string ProfitText => Money(Profit);
    public string ProfitPerUnitText => Money(ProfitPerUnit);
    public string MarginText => Percent(Margin);
    public string RoiText => Percent(Roi);
    public string AbcText => AbcClass;

    /// <summary>
    /// Quantity keeps at most two decimals and drops trailing zeros, so 3.50 becomes 3.5 and 4.00
    /// becomes 4. All three helpers read CurrentCulture when called, so separators follow the
    /// thread's culture.
    /// </summary>
    private static string Quantity(decimal value) => value.ToString("0.##", CultureInfo.CurrentCulture);
    /// <summary>
    /// Money always shows two decimals with group separators and appends the ruble sign, so 1234.5
    /// becomes 1,234.50 ₽ under en-US.
    /// </summary>
    private static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";
    /// <summary>
    /// One decimal place, so 0.1234 gives 12.3 in the culture's percent pattern.
    /// </summary>
    private static string Percent(decimal value) => value.ToString("P1", CultureInfo.CurrentCulture);
}
