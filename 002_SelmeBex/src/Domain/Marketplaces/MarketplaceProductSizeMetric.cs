/*
 * Holds one size's figures as an immutable record. Each value is set once through init-only
 * properties and cannot change afterward, and two instances with the same figures compare equal.
 * System.Text.Json writes and reads every property except those marked JsonIgnore.
 */
using System.Text.Json.Serialization;

namespace SelmeBex.Domain.Marketplaces;

public sealed record MarketplaceProductSizeMetric
{
    /// <summary>
    /// The JSON serializer skips this flag both when writing and when reading, so a deserialized
    /// instance always has false here.
    /// </summary>
    [JsonIgnore]
    public bool HasWorkbookCostError { get; init; }
    /// <summary>
    /// Text fields start as empty strings, so an instance built without setting them holds ""
    /// rather than null.
    /// </summary>
    public string Size { get; init; } = "";
    public string Barcode { get; init; } = "";
    public string Article { get; init; } = "";
    /// <summary>
    /// Every decimal below defaults to 0 when not set, so an unset figure reads the same as a real
    /// zero.
    /// </summary>
    public decimal SoldUnits { get; init; }
    public decimal ReturnedUnits { get; init; }
    public decimal CancellationUnits { get; init; }
    public decimal NetUnits { get; init; }
    public decimal UtilizationUnits { get; init; }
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
    [JsonIgnore]
    public decimal? OzonUsnBeforeLimit { get; init; }
    public decimal Payout { get; init; }
    public decimal UnitCost { get; init; }
    public decimal CostOfGoods { get; init; }
    public decimal ExternalExpenses { get; init; }
    public decimal SelfBuyoutExpenses { get; init; }
    [JsonIgnore]
    public decimal WbSelfBuyoutExpenses { get; init; }
    public decimal ExternalCosts { get; init; }
    public decimal Tax { get; init; }
    public decimal Profit { get; init; }
    public decimal ProfitPerUnit { get; init; }
    public decimal Margin { get; init; }
    public decimal Roi { get; init; }
}
