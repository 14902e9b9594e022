/*
 * Holds the finished profitability figures for display. An item-level row carries totals, nested
 * per-barcode rows and weekly and monthly trends, and a barcode-level row carries the same kinds
 * of figures for one barcode. Values are fixed at construction except the three ABC labels. The
 * Text properties format them with the current culture: money with two decimals and a ruble sign,
 * rates as percentages. HasCompleteCost is kept out of JSON.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace SelmeBex.Domain.Profitability;

/// <summary>
/// Item-level row. Its amounts are plain stored values, so derived figures such as Profit or Margin
/// must be computed by whoever builds the row.
/// </summary>
public sealed class ProfitabilityResultRow
{
    public string VendorCode { get; init; } = "";
    public string Title { get; init; } = "";
    public string BrandName { get; init; } = "";
    public string Category { get; init; } = "";
    public string NmIds { get; init; } = "";
    public string PhotoUrl { get; init; } = "";
    public decimal SoldUnits { get; init; }
    public decimal ReturnedUnits { get; init; }
    public decimal CancellationUnits { get; init; }
    public decimal NetUnits { get; init; }
    public decimal CompensationUnits { get; init; }
    public decimal DefectUnits { get; init; }
    public decimal DamageUnits { get; init; }
    public decimal Revenue { get; init; }
    public decimal SalesAmount { get; init; }
    public decimal BuyoutAmount { get; init; }
    public decimal ReturnAmount { get; init; }
    public decimal RealizationAmount { get; init; }
    public decimal AverageSalePrice { get; init; }
    public decimal AverageCheck { get; init; }
    /// <summary>
    /// Rate fields hold fractions, because Percent multiplies by 100: a BuyoutRate of 0.85 shows as
    /// 85.0 %.
    /// </summary>
    public decimal BuyoutRate { get; init; }
    public decimal SppAmount { get; init; }
    public decimal SppRate { get; init; }
    public decimal PaymentToAccount { get; init; }
    public decimal Commission { get; init; }
    public decimal FactCommission { get; init; }
    public decimal NominalCommission { get; init; }
    public decimal WbReward { get; init; }
    public decimal CommissionRate { get; init; }
    public decimal Acquiring { get; init; }
    public decimal Logistics { get; init; }
    public decimal DeliveryLogistics { get; init; }
    public decimal ReturnLogistics { get; init; }
    public decimal LogisticsCorrection { get; init; }
    public decimal SellerReturn { get; init; }
    public decimal Storage { get; init; }
    public decimal Deductions { get; init; }
    public decimal Penalties { get; init; }
    public decimal Acceptance { get; init; }
    public decimal CostOfGoods { get; init; }
    /// <summary>
    /// HasCompleteCost defaults to true and is excluded from JSON. Serialized rows never carry it,
    /// and deserialized ones come back with the default true.
    /// </summary>
    [JsonIgnore]
    public bool HasCompleteCost { get; init; } = true;
    public decimal UnitCost { get; init; }
    public decimal CostRate { get; init; }
    public decimal ExternalExpenses { get; init; }
    public decimal SelfBuyoutExpenses { get; init; }
    public decimal AdvertisingExpenses { get; init; }
    public decimal AdvertisingBonusExpenses { get; init; }
    public decimal Cashback { get; init; }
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
    public decimal CompensationWithPoints { get; init; }
    public decimal CompensationWithoutPoints { get; init; }
    public decimal DefectCompensation { get; init; }
    public decimal DamageCompensation { get; init; }
    public decimal CashbackRate { get; init; }
    public decimal WbDeductions { get; init; }
    public decimal Vat { get; init; }
    public decimal Usn { get; init; }
    public decimal Tax { get; init; }
    public decimal TaxBase { get; init; }
    public decimal Profit { get; init; }
    public decimal ProfitPerUnit { get; init; }
    public decimal Margin { get; init; }
    public decimal Roi { get; init; }
    /// <summary>
    /// ExternalCosts always mirrors ExternalExpenses here, unlike the barcode row, where it is a
    /// separate value.
    /// </summary>
    public decimal ExternalCosts => ExternalExpenses;
    /// <summary>
    /// Collections start as empty arrays rather than null, so HasBarcodeRows and the trend lists
    /// can be read without null checks unless a caller assigns null.
    /// </summary>
    public IReadOnlyList<ProfitabilityBarcodeRow> BarcodeRows { get; init; } = [];
    public bool HasBarcodeRows => BarcodeRows.Count > 0;
    /// <summary>
    /// A blank title falls back to the vendor code.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Title) ? VendorCode : Title;
    public IReadOnlyList<ProfitabilityTrendRow> WeeklyTrend { get; init; } = [];
    public IReadOnlyList<ProfitabilityTrendRow> MonthlyTrend { get; init; } = [];
    /// <summary>
    /// Unlike the other stored members, these three labels have setters, so they can be filled in
    /// after the row is built.
    /// </summary>
    public string RevenueAbc { get; set; } = "";
    public string ProfitAbc { get; set; } = "";
    public string AbcCategory { get; set; } = "";
    public string RevenueText => Money(Revenue);
    public string AverageSalePriceText => Money(AverageSalePrice);
    public string AverageCheckText => Money(AverageCheck);
    public string BuyoutRateText => Percent(BuyoutRate);
    public string SppRateText => Percent(SppRate);
    public string PaymentText => Money(PaymentToAccount);
    public string CommissionText => Money(Commission);
    public string CommissionRateText => Percent(CommissionRate);
    public string AcquiringText => Money(Acquiring);
    public string LogisticsText => Money(Logistics);
    public string StorageText => Money(Storage);
    public string DeductionsText => Money(Deductions);
    public string PenaltiesText => Money(Penalties);
    public string AcceptanceText => Money(Acceptance);
    public string CostText => Money(CostOfGoods);
    public string CostRateText => Percent(CostRate);
    public string CashbackText => Money(Cashback);
    public string CashbackRateText => Percent(CashbackRate);
    public string WbDeductionsText => Money(WbDeductions);
    public string ExternalExpensesText => Money(ExternalExpenses);
    public string AdvertisingExpensesText => Money(AdvertisingExpenses);
    public string NominalCommissionText => Money(NominalCommission);
    public string WbRewardText => Money(WbReward);
    /// <summary>
    /// DRR is advertising spend divided by revenue, shown as 0 when revenue is 0 to avoid dividing
    /// by zero. For example, 1500 on 30000 gives 0.05, shown as 5.0 %.
    /// </summary>
    public string DrrText => Percent(Revenue == 0 ? 0m : AdvertisingExpenses / Revenue);
    public string VatText => Money(Vat);
    public string UsnText => Money(Usn);
    public string TaxText => Money(Tax);
    public string ProfitText => Money(Profit);
    public string ProfitPerUnitText => Money(ProfitPerUnit);
    public string MarginText => Percent(Margin);
    public string RoiText => Percent(Roi);
    /// <summary>
    /// The 0.## format drops trailing zeros, so 3.50 shows as 3.5 and 2 as 2, using the culture's
    /// decimal separator.
    /// </summary>
    public string UnitsText => NetUnits.ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>
    /// N2 adds the current culture's group separators and two decimals before the ruble sign, so
    /// 1234.5 becomes 1,234.50 ₽ under an English culture.
    /// </summary>
    private static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";
    /// <summary>
    /// P1 multiplies by 100 and keeps one decimal: 0.123 becomes 12.3 %, with spacing and separator
    /// set by the culture.
    /// </summary>
    private static string Percent(decimal value) => value.ToString("P1", CultureInfo.CurrentCulture);
}

/// <summary>
/// Per-barcode breakdown nested in an item row, with fallback labels for a missing size or barcode.
/// </summary>
public sealed class ProfitabilityBarcodeRow
{
    public int NmId { get; init; }
    public string Barcode { get; init; } = "";
    public string TechSize { get; init; } = "";
    public decimal SoldUnits { get; init; }
    public decimal ReturnedUnits { get; init; }
    public decimal CancellationUnits { get; init; }
    public decimal NetUnits { get; init; }
    public decimal CompensationUnits { get; init; }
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
    public decimal PaymentToAccount { get; init; }
    /// <summary>
    /// Same JSON exclusion and true default as on the item row.
    /// </summary>
    [JsonIgnore]
    public bool HasCompleteCost { get; init; } = true;
    public decimal UnitCost { get; init; }
    public decimal CostOfGoods { get; init; }
    public decimal ExternalExpenses { get; init; }
    public decimal SelfBuyoutExpenses { get; init; }
    /// <summary>
    /// Here ExternalCosts is stored independently of ExternalExpenses instead of mirroring it.
    /// </summary>
    public decimal ExternalCosts { get; init; }
    public decimal Tax { get; init; }
    public decimal Profit { get; init; }
    public decimal ProfitPerUnit { get; init; }
    public decimal Margin { get; init; }
    public decimal Roi { get; init; }
    /// <summary>
    /// A blank tech size or the literal "0" is shown as the no-size label.
    /// </summary>
    public string SizeText => string.IsNullOrWhiteSpace(TechSize) || TechSize == "0" ? "Без размера" : TechSize;
    /// <summary>
    /// A blank barcode shows a fallback label instead of empty text.
    /// </summary>
    public string BarcodeText => string.IsNullOrWhiteSpace(Barcode) ? "Без баркода" : Barcode;
    /// <summary>
    /// Unit counts use the same 0.## format as UnitsText on the item row.
    /// </summary>
    public string SoldUnitsText => SoldUnits.ToString("0.##", CultureInfo.CurrentCulture);
    public string ReturnedUnitsText => ReturnedUnits.ToString("0.##", CultureInfo.CurrentCulture);
    public string RevenueText => Money(Revenue);
    public string PaymentText => Money(PaymentToAccount);
    public string UnitCostText => Money(UnitCost);
    public string CostText => Money(CostOfGoods);
    public string TaxText => Money(Tax);
    public string ProfitText => Money(Profit);
    public string ProfitPerUnitText => Money(ProfitPerUnit);
    public string MarginText => Percent(Margin);
    public string RoiText => Percent(Roi);

    /// <summary>
    /// The money and percent helpers match ProfitabilityResultRow, so both levels render figures
    /// identically under one culture.
    /// </summary>
    private static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";
    private static string Percent(decimal value) => value.ToString("P1", CultureInfo.CurrentCulture);
}
