/*
 * Cuts an inclusive date range into consecutive, non-overlapping periods, each with a readable
 * label. Periods are calendar months, single days, or ISO weeks (Monday to Sunday) for any other
 * grouping value. The first and last periods are clipped to the range, so they can be partial: a
 * month grouping that starts on the 15th begins with the 15th through the end of that month.
 */
using System.Globalization;

namespace SelmeBex.Domain.Marketplaces;

public sealed record MarketplaceSummaryPeriod
{
    public required DateOnly From { get; init; }
    public required DateOnly To { get; init; }
    public required string Label { get; init; }
}

public static class MarketplaceSummaryPeriodSplitter
{
    public static IReadOnlyList<MarketplaceSummaryPeriod> Split(
        DateOnly from,
        DateOnly to,
        MarketplaceSummaryGrouping grouping)
    {
        // An empty range is rejected; from equal to to is allowed and yields one period.
        if (from > to) throw new ArgumentOutOfRangeException(nameof(from), "Начало периода позже окончания.");
        var result = new List<MarketplaceSummaryPeriod>();
        for (var start = from; start <= to;)
        {
            // Month end is the first of the next month minus one day. Week end is the coming
            // Sunday: a Wednesday start (ISO day 3) gets start plus 4 days, and a Sunday start
            // gets start itself.
            var end = grouping switch
            {
                MarketplaceSummaryGrouping.Month => new DateOnly(start.Year, start.Month, 1).AddMonths(1).AddDays(-1),
                MarketplaceSummaryGrouping.Day => start,
                _ => start.AddDays(7 - IsoDayOfWeek(start))
            };
            // Clips the final period so it never runs past the requested end.
            if (end > to) end = to;
            result.Add(new MarketplaceSummaryPeriod
            {
                From = start,
                To = end,
                Label = grouping switch
                {
                    MarketplaceSummaryGrouping.Month => MonthLabel(start, end),
                    MarketplaceSummaryGrouping.Day => $"{start:dd.MM.yyyy}",
                    _ => WeekLabel(start, end)
                }
            });
            // Each period starts the day after the previous one ends, so the loop always advances
            // and stops once start passes to.
            start = end.AddDays(1);
        }

        return result;
    }

    /// <summary>
    /// .NET numbers Sunday as 0. Mapping it to 7 makes the week-end formula add 0 days on Sundays
    /// instead of 7.
    /// </summary>
    private static int IsoDayOfWeek(DateOnly date) => date.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)date.DayOfWeek;

    private static string WeekLabel(DateOnly from, DateOnly to)
    {
        // The week number comes from the period start, so a week clipped at the start of a year
        // still gets its ISO week number.
        var week = ISOWeek.GetWeekOfYear(from.ToDateTime(TimeOnly.MinValue));
        return $"{week} неделя ({from:dd.MM.yyyy}–{to:dd.MM.yyyy})";
    }

    private static string MonthLabel(DateOnly from, DateOnly to)
    {
        var culture = CultureInfo.GetCultureInfo("ru-RU");
        var name = culture.DateTimeFormat.GetMonthName(from.Month);
        // ru-RU month names are lowercase, so only the first letter is raised.
        name = char.ToUpper(name[0], culture) + name[1..];
        return $"{name} {from:yyyy} ({from:dd.MM.yyyy}–{to:dd.MM.yyyy})";
    }
}
