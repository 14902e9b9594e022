/*
 * Classifies WB manual-advertising metric keys by prefix and suffix, and checks whether a row's
 * manual advertising totals are fully split between the search and recommendations placements.
 */
namespace SelmeBex.Domain.Operational;

public static class OperationalWbPlacementCoverage
{
    public static bool IsPlacementMetric(string key) =>
        key.StartsWith("wb_manual_search_", StringComparison.Ordinal)
        || key.StartsWith("wb_manual_recommendations_", StringComparison.Ordinal);

    /// <summary>
    /// A row is partial when its manual totals differ from the search-plus-recommendations sums in
    /// spend, impressions or clicks. For example, manual spend of 100 against 60 search and 30
    /// recommendations leaves 10 unassigned, so it returns true.
    /// </summary>
    public static bool IsPartial(OperationalProductRow row)
    {
        OperationalAdvertisingBreakdown manual = row.AdvertisingFor(OperationalAdvertisingSegment.WbManual);
        OperationalAdvertisingBreakdown search = row.AdvertisingFor(OperationalAdvertisingSegment.WbManualSearch);
        OperationalAdvertisingBreakdown recommendations = row.AdvertisingFor(OperationalAdvertisingSegment.WbManualRecommendations);
        return manual.Spend != search.Spend + recommendations.Spend
            || manual.Impressions != search.Impressions + recommendations.Impressions
            || manual.Clicks != search.Clicks + recommendations.Clicks;
    }

    /// <summary>
    /// Only placement keys ending in budget, impressions or clicks count as additive; placement
    /// keys with any other suffix do not.
    /// </summary>
    public static bool IsAdditiveMetric(string key) =>
        IsPlacementMetric(key)
        && (key.EndsWith("_budget", StringComparison.Ordinal) || key.EndsWith("_impressions", StringComparison.Ordinal) || key.EndsWith("_clicks", StringComparison.Ordinal));
}
