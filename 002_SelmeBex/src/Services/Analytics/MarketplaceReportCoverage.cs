/*
 * Decides whether a marketplace analytics period counts as complete, and packs that flag into a
 * display status together with the period's store, state, completion time and error. It also
 * defines the records that carry per-period and whole-report summary data. ForDisplay calls the
 * period-based IsComplete, so the display flag and direct checks agree. A period without a raw
 * snapshot is never complete.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Analytics;

public sealed record MarketplacePeriodDisplayStatus(
    string StoreId,
    MarketplaceAnalyticsSyncState State,
    DateTimeOffset? CompletedAt,
    bool HasData,
    bool IsComplete,
    string? Error);

public static class MarketplaceReportCoverage
{
    public static MarketplacePeriodDisplayStatus ForDisplay(MarketplaceAnalyticsPeriod period)
    {
        return new MarketplacePeriodDisplayStatus(
            period.StoreId,
            period.State,
            period.CompletedAt,
            period.RawSnapshot is not null,
            IsComplete(period),
            period.Error);
    }

    /// <summary>
    /// A null status reads as incomplete. Otherwise this returns the flag stored when the status
    /// was built.
    /// </summary>
    public static bool IsComplete(MarketplacePeriodDisplayStatus? period) => period?.IsComplete ?? false;

    public static bool IsComplete(MarketplaceAnalyticsPeriod? period)
    {
        var snapshot = period?.RawSnapshot;
        if (snapshot is null) return false;
        // Non-Ozon periods rely on sync state alone. Ozon periods ignore State and are judged by
        // finance coverage.
        if (period!.Marketplace != MarketplaceKind.Ozon)
            return period.State == MarketplaceAnalyticsSyncState.Succeeded;
        // The window length is inclusive and at least one day. For example, From on the 1st and To
        // on the 7th gives 7 - 1 + 1 = 7.
        return MarketplaceHistoryBackfillPlanner.BuildMissing(
                   period.From, period.To, snapshot.OzonFinanceCoverage,
                   Math.Max(1, period.To.DayNumber - period.From.DayNumber + 1), false).Count == 0;
    }
}

/// <summary>
/// The collections default to empty arrays, so consumers need not null-check.
/// </summary>
public sealed record MarketplaceSummaryPeriodData
{
    public required MarketplaceSummaryPeriod Period { get; init; }
    public IReadOnlyList<MarketplaceProductMetric> Products { get; init; } = Array.Empty<MarketplaceProductMetric>();
    public IReadOnlyList<MarketplaceRawAnalyticsSnapshot> Snapshots { get; init; } = Array.Empty<MarketplaceRawAnalyticsSnapshot>();
    public IReadOnlyList<WbProductReportPeriod> WbReports { get; init; } = Array.Empty<WbProductReportPeriod>();
    public int PendingStoreCount { get; init; }
    public int FailedStoreCount { get; init; }
}

public sealed record MarketplaceSummaryReportData
{
    public IReadOnlyList<MarketplaceSummaryPeriodData> Periods { get; init; } = Array.Empty<MarketplaceSummaryPeriodData>();
    public IReadOnlyCollection<StoreProfile> Stores { get; init; } = Array.Empty<StoreProfile>();
    public MarketplaceProfitabilityContext OzonContext { get; init; } = new();
    public int PendingStoreCount { get; init; }
    public int FailedStoreCount { get; init; }
}
