/*
 * Holds one saved snapshot of the unit-economics calculator's inputs, with separate Wildberries
 * and Ozon field sets side by side in a single immutable record. ActiveMarketplaceIndex chooses
 * which set is current, and the computed properties turn that index and the save time into labels.
 */
using System;
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.UnitEconomics;

public sealed record CalculatorSavedCalculation
{
    /// <summary>
    /// Each instance built without an explicit Id gets a fresh GUID, formatted with "N" as 32 hex
    /// digits without hyphens; a copy made with a with-expression keeps the source's Id.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    public string Name { get; init; } = "";

    public string Description { get; init; } = "";

    /// <summary>
    /// Defaults to the local clock with its offset at construction time; with-expressions do not
    /// refresh it, so a caller updating a saved entry must set it explicitly.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.Now;

    /// <summary>
    /// Only the value 1 selects Ozon; 0 and every other value, including negatives, fall back to
    /// Wildberries in the properties below.
    /// </summary>
    public int ActiveMarketplaceIndex { get; init; }

    public double WbPurchasePrice { get; init; }

    public double WbBatchQuantity { get; init; }

    public double WbLengthCm { get; init; }

    public double WbWidthCm { get; init; }

    public double WbHeightCm { get; init; }

    public double WbWeightKg { get; init; }

    public double WbPurchaseCommissionPercent { get; init; }

    public double WbExtraCostPerUnit { get; init; }

    public double WbExtraCostPerBatch { get; init; }

    public double WbListPrice { get; init; }

    public double WbCommissionPercent { get; init; }

    /// <summary>
    /// Non-zero default, so a record built without this field still assumes a 2.5 percent acquiring
    /// fee.
    /// </summary>
    public double WbAcquiringPercent { get; init; } = 2.5;

    public double WbSppPercent { get; init; }

    public int WbSchemeIndex { get; init; }

    public int WbDeliveryTypeIndex { get; init; }

    public double WbOwnDeliveryCost { get; init; }

    public double WbOwnReturnCost { get; init; }

    public double WbPickupProcessingFee { get; init; }

    public double WbShipmentHours { get; init; }

    public double WbBuyoutPercent { get; init; }

    public double WbAdvertisingPercent { get; init; }

    public double WbStoragePerUnit { get; init; }

    public double WbAcceptancePerUnit { get; init; }

    public int WbTaxSystemIndex { get; init; }

    public double WbTaxRatePercent { get; init; }

    public double WbVatPercent { get; init; }

    /// <summary>
    /// Null means no subject is set; WbCategoryName is stored separately and is not derived from
    /// it.
    /// </summary>
    public int? WbSubjectId { get; init; }

    public string WbCategoryName { get; init; } = "";

    public double OzonPurchasePrice { get; init; }

    public double OzonBatchQuantity { get; init; }

    public double OzonLengthCm { get; init; }

    public double OzonWidthCm { get; init; }

    public double OzonHeightCm { get; init; }

    public double OzonPurchaseCommissionPercent { get; init; }

    public double OzonExtraCostPerUnit { get; init; }

    public double OzonExtraCostPerBatch { get; init; }

    public double OzonListPrice { get; init; }

    public double OzonCommissionPercent { get; init; }

    public int OzonSchemeIndex { get; init; }

    public double OzonFbsProcessingFee { get; init; }

    public double OzonIssueFee { get; init; }

    public double OzonOwnDeliveryCost { get; init; }

    public double OzonOwnReturnCost { get; init; }

    /// <summary>
    /// Ozon's default acquiring rate differs from the Wildberries default above.
    /// </summary>
    public double OzonAcquiringPercent { get; init; } = 2;

    public double OzonBuyoutPercent { get; init; }

    public double OzonOtherServicesPercent { get; init; }

    public double OzonAdvertisingPercent { get; init; }

    public double OzonCoinvestPercent { get; init; }

    public int OzonTaxSystemIndex { get; init; }

    public double OzonTaxRatePercent { get; init; }

    public double OzonVatPercent { get; init; }

    public long? OzonCategoryId { get; init; }

    public long? OzonTypeId { get; init; }

    public string OzonCategoryName { get; init; } = "";

    /// <summary>
    /// Converts UpdatedAt to local time and formats it as day.month.year with 24-hour hours and
    /// minutes.
    /// </summary>
    public string DisplayName =>
        $"{Name} · {UpdatedAt.ToLocalTime():dd.MM.yyyy HH:mm}";

    public MarketplaceKind MarketplaceKind =>
        ActiveMarketplaceIndex == 1 ? MarketplaceKind.Ozon : MarketplaceKind.Wildberries;

    /// <summary>
    /// Uses the same index test as MarketplaceKind, so the two stay consistent only while both
    /// conditions match.
    /// </summary>
    public string MarketplaceText =>
        ActiveMarketplaceIndex == 1 ? "Ozon" : "Wildberries";

    public string Summary =>
        $"{MarketplaceText} · {UpdatedAt.ToLocalTime():dd.MM.yyyy HH:mm}";
}
