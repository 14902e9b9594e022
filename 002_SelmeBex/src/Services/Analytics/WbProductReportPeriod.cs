/*
 * Immutable records bundling WB report inputs: a store period with product metrics and optional
 * snapshots, or one snapshot with profitability settings.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Services.Analytics;

public sealed record WbProductReportPeriod(
    string StoreId,
    DateOnly From,
    DateOnly To,
    IReadOnlyList<MarketplaceProductMetric> Products)
{
    /// <summary>
    /// Optional snapshots stay null unless set in an object initializer.
    /// </summary>
    public MarketplaceRawAnalyticsSnapshot? FinancialSnapshot { get; init; }
    public MarketplaceRawAnalyticsSnapshot? StorageContext { get; init; }

    public MarketplaceRawAnalyticsSnapshot? FinancialHistory { get; init; }

    /// <summary>
    /// Defaults to an empty array, so an omitted value reads as empty rather than null.
    /// </summary>
    public IReadOnlyCollection<MarketplaceRawAnalyticsSnapshot> AllocationHistories { get; init; }
        = Array.Empty<MarketplaceRawAnalyticsSnapshot>();

    /// <summary>
    /// Uses the same empty-array default when left unset.
    /// </summary>
    public IReadOnlyList<ExternalExpenseAllocationBasisRow> AllocationBasis { get; init; }
        = Array.Empty<ExternalExpenseAllocationBasisRow>();
}

/// <summary>One WB period snapshot to calculate, with the profitability settings to use.</summary>
public sealed record WbProductReportRequest(
    MarketplaceRawAnalyticsSnapshot Snapshot,
    MarketplaceProfitabilityContext Profitability);
