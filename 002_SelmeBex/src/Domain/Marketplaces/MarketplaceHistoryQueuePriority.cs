/*
 * Ranks history periods for queueing. A period gets 0 when it touches the current dashboard period
 * and 1 for the previous period or, on Wildberries, the last 90 days. Any other period gets 2.
 */
using SelmeBex.Domain.Insights;

namespace SelmeBex.Domain.Marketplaces;

public static class MarketplaceHistoryQueuePriority
{
    public const int WildberriesOrderLookbackDays = 90;

    /// <summary>
    /// The window spans 90 days ending today, cut off before primaryFrom, or is null when nothing
    /// remains.
    /// </summary>
    public static MarketplaceHistoryPeriod? WildberriesOrderWindow(DateOnly moscowToday, DateOnly primaryFrom)
    {
        var from = moscowToday.AddDays(-(WildberriesOrderLookbackDays - 1));
        var to = primaryFrom.AddDays(-1);
        return from <= to ? new MarketplaceHistoryPeriod(from, to) : null;
    }

    public static int Resolve(MarketplaceKind marketplace, MarketplaceHistoryPeriod period, DashboardDatePeriod current, DashboardDatePeriod previous, DateOnly moscowToday)
    {
        if (Overlaps(period, current.From, current.To)) return 0;
        if (Overlaps(period, previous.From, previous.To)) return 1;
        var recentFrom = moscowToday.AddDays(-(WildberriesOrderLookbackDays - 1));
        return marketplace == MarketplaceKind.Wildberries && Overlaps(period, recentFrom, moscowToday) ? 1 : 2;
    }

    /// <summary>
    /// Both bounds are inclusive.
    /// </summary>
    private static bool Overlaps(MarketplaceHistoryPeriod period, DateOnly from, DateOnly to)
        => period.From <= to && period.To >= from;
}
