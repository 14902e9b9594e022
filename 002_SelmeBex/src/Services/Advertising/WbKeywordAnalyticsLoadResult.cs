/*
 * Init-only result holding a From–To date range, a flag for a limited period, keyword statistics
 * grouped by a long campaign key, and flat daily keyword statistics.
 */
using SelmeBex.Domain.Promotion;

namespace SelmeBex.Services.Advertising;

public sealed record WbKeywordAnalyticsLoadResult
{
    public DateOnly From { get; init; }

    public DateOnly To { get; init; }

    public bool PeriodWasLimited { get; init; }

    /// <summary>
    /// Both collections default to empty instances, so an unset result reads as empty rather than
    /// null.
    /// </summary>
    public IReadOnlyDictionary<long, IReadOnlyList<PromotionKeywordStatistic>> StatisticsByCampaign { get; init; }
        = new Dictionary<long, IReadOnlyList<PromotionKeywordStatistic>>();

    public IReadOnlyList<PromotionKeywordDailyStatistic> DailyStatistics { get; init; }
        = Array.Empty<PromotionKeywordDailyStatistic>();
}
