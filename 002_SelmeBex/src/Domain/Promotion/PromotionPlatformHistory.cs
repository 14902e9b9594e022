/*
 * Collapses per-day platform statistics into one total per platform type, summing each metric
 * across all days and returning the totals sorted by platform type.
 */
namespace SelmeBex.Domain.Promotion;

public static class PromotionPlatformHistory
{
    public static IReadOnlyCollection<PromotionPlatformStatistics> Aggregate(
        IEnumerable<PromotionDailyPlatformStatistics> rows)
    {
        // Each distinct platform type yields one result and empty input yields an empty array;
        // ToArray runs the query once, so the returned collection is not re-enumerated.
        return rows
            .GroupBy(row => row.Statistics.PlatformType)
            .Select(group => new PromotionPlatformStatistics
            {
                PlatformType = group.Key,
                Views = group.Sum(row => row.Statistics.Views),
                Clicks = group.Sum(row => row.Statistics.Clicks),
                Baskets = group.Sum(row => row.Statistics.Baskets),
                Orders = group.Sum(row => row.Statistics.Orders),
                Revenue = group.Sum(row => row.Statistics.Revenue),
                Spend = group.Sum(row => row.Statistics.Spend)
            })
            .OrderBy(row => row.PlatformType)
            .ToArray();
    }
}
