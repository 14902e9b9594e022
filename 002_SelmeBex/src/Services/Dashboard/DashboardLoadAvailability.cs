/*
 * Derives three flags telling the dashboard whether it has current data, whether every store's
 * current period is complete, and whether a previous-period comparison is possible.
 */
using SelmeBex.Services.Analytics;

namespace SelmeBex.Services.Dashboard;

public sealed record DashboardLoadAvailability(
    bool HasCurrentData,
    bool CurrentComplete,
    bool CanCompare)
{
    /// <summary>
    /// Converts each period to its display status with ForDisplay and defers to the status-based
    /// overload.
    /// </summary>
    public static DashboardLoadAvailability Resolve(
        IReadOnlyCollection<string> storeIds,
        IReadOnlyDictionary<string, MarketplaceAnalyticsPeriod> current,
        IReadOnlyDictionary<string, MarketplaceAnalyticsPeriod> previous)
        => Resolve(
            storeIds,
            current.ToDictionary(pair => pair.Key,
                pair => MarketplaceReportCoverage.ForDisplay(pair.Value)),
            previous.ToDictionary(pair => pair.Key,
                pair => MarketplaceReportCoverage.ForDisplay(pair.Value)));

    public static DashboardLoadAvailability Resolve(
        IReadOnlyCollection<string> storeIds,
        IReadOnlyDictionary<string, MarketplacePeriodDisplayStatus> current,
        IReadOnlyDictionary<string, MarketplacePeriodDisplayStatus> previous)
    {
        var hasCurrentData = storeIds.Any(id => current.GetValueOrDefault(id)?.HasData == true);
        // An empty store list gives false here, and therefore false for CanCompare too, even
        // though All on an empty sequence is true.
        var currentComplete = storeIds.Count > 0
            && storeIds.All(id => MarketplaceReportCoverage.IsComplete(current.GetValueOrDefault(id)));
        // Comparison needs both periods complete for every listed store.
        var canCompare = currentComplete && storeIds.All(id =>
            MarketplaceReportCoverage.IsComplete(previous.GetValueOrDefault(id)));
        return new(hasCurrentData, currentComplete, canCompare);
    }
}
