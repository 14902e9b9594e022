/*
 * Small dashboard rules: how to colour a change between two values, how to build the default date
 * window and the equally long window just before it, and which trend grouping suits a period
 * length. Inclusive day counts from DashboardDatePeriod.Days feed the grouping policy.
 */
namespace SelmeBex.Domain.Insights;

using SelmeBex.Domain.Marketplaces;

public static class DashboardMetricChangePolicy
{
    public static DashboardMetricChangeTone Evaluate(
        decimal current,
        decimal previous,
        MetricGrowthDirection growthDirection)
    {
        // A zero delta or a Neutral direction gives Neutral; under LowerIsBetter a drop is
        // Positive (100 to 80 is Positive), otherwise a rise is Positive.
        var delta = current - previous;
        return delta == 0m || growthDirection == MetricGrowthDirection.Neutral
            ? DashboardMetricChangeTone.Neutral
            : growthDirection == MetricGrowthDirection.LowerIsBetter ? delta < 0m ? DashboardMetricChangeTone.Positive : DashboardMetricChangeTone.Negative : delta > 0m ? DashboardMetricChangeTone.Positive : DashboardMetricChangeTone.Negative;
    }
}

public readonly record struct DashboardDatePeriod(DateOnly From, DateOnly To)
{
    /// <summary>
    /// Inclusive count: From equal to To gives 1.
    /// </summary>
    public int Days => To.DayNumber - From.DayNumber + 1;
}

public static class DashboardStartupPeriodPolicy
{
    public const int DefaultDays = 14;

    public static DashboardDatePeriod Create(DateOnly today)
    {
        // Today and the 13 days before it, so Days is exactly DefaultDays.
        return new DashboardDatePeriod(today.AddDays(-(DefaultDays - 1)), today);
    }

    public static DashboardDatePeriod Previous(DashboardDatePeriod current)
    {
        var previousTo = current.From.AddDays(-1);
        // Ends the day before current.From and has the same length, e.g. days 15..28 give days
        // 1..14.
        return new DashboardDatePeriod(previousTo.AddDays(-(current.Days - 1)), previousTo);
    }
}

public static class DashboardTrendGroupingPolicy
{
    public const int MaximumDailyPeriodDays = 92;
    public const int MaximumWeeklyPeriodDays = 731;

    /// <summary>
    /// Lengths below 1 count as 1; e.g. 30 days gives Week and 120 gives Month.
    /// </summary>
    public static MarketplaceSummaryGrouping Select(int periodDays) =>
        Math.Max(1, periodDays) switch
        {
            <= 14 => MarketplaceSummaryGrouping.Day,
            <= 90 => MarketplaceSummaryGrouping.Week,
            _ => MarketplaceSummaryGrouping.Month
        };

    public static bool Allows(
        MarketplaceSummaryGrouping grouping,
        int periodDays)
    {
        return grouping switch
        {
            MarketplaceSummaryGrouping.Day => Math.Max(1, periodDays)
                <= MaximumDailyPeriodDays,
            MarketplaceSummaryGrouping.Week => Math.Max(1, periodDays)
                <= MaximumWeeklyPeriodDays,
            _ => true
        };
    }

    /// <summary>
    /// A requested grouping is kept unless the period is too long for it: Day over 100 days fails
    /// Allows (over 92), so Select picks Month.
    /// </summary>
    public static MarketplaceSummaryGrouping Resolve(
        MarketplaceSummaryGrouping requested,
        int periodDays)
    {
        return Allows(requested, periodDays)
            ? requested
            : Select(periodDays);
    }
}

public enum DashboardMetricChangeTone
{
    Neutral,
    Positive,
    Negative
}
