/*
 * Builds weekday display rows and a spend-pace snapshot from daily promotion rows. BuildWeekdays
 * merges rows per date, can pad a date range with empty days, then sums each weekday in
 * Monday-first order into an AdvertisingWeekdayRow. That row derives ratios and per-day averages
 * from the sums and formats them as text. The text shows a dash when availability flags or profit
 * data rule a metric out, or when a denominator is not positive. CalculatePace works on its own,
 * picking today's row by local date and clamping its inputs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SelmeBex.Domain.Promotion;

public sealed record AdvertisingWeekdayRow
{
    public AdvertisingMetricAvailability Metrics { get; init; } = AdvertisingMetricAvailability.All;
    public bool HasProfitData { get; init; } = true;

    /// <summary>
    /// Every bit of the argument must be set, so a combined mask such as Spend | Traffic passes
    /// only when both are available.
    /// </summary>
    private bool HasMetric(AdvertisingMetricAvailability metric) => (Metrics & metric) == metric;
    public DayOfWeek DayOfWeek { get; init; }
    public int DayCount { get; init; }
    public int Views { get; init; }
    public int Clicks { get; init; }
    public int Baskets { get; init; }
    public int Orders { get; init; }
    public decimal Revenue { get; init; }
    public decimal Spend { get; init; }
    public decimal ForecastProfitAfterAds { get; init; }
    /// <summary>
    /// The ratios go through Divide and yield 0 on a zero denominator, so a raw 0 can mean either
    /// no data or a true zero. Example: 20 clicks over 1,000 views gives Ctr 0.02.
    /// </summary>
    public decimal Ctr => Divide(Clicks, Views);
    public decimal Cr => Divide(Orders, Clicks);
    public decimal Cpc => Divide(Spend, Clicks);
    public decimal Cpo => Divide(Spend, Orders);
    public decimal Drr => Divide(Spend, Revenue);
    public decimal Romi => Divide(ForecastProfitAfterAds, Spend);
    /// <summary>
    /// These are averages over DayCount, which includes padded empty dates. Example: three Mondays
    /// with total spend 900 give 300 per day.
    /// </summary>
    public decimal SpendPerDay => DayCount == 0 ? 0m : Spend / DayCount;
    public decimal OrdersPerDay => DayCount == 0 ? 0m : Orders / (decimal)DayCount;
    /// <summary>
    /// Any value other than Monday to Saturday falls to the default arm and is named as Sunday.
    /// </summary>
    public string DayName => DayOfWeek switch
    {
        DayOfWeek.Monday => "Понедельник",
        DayOfWeek.Tuesday => "Вторник",
        DayOfWeek.Wednesday => "Среда",
        DayOfWeek.Thursday => "Четверг",
        DayOfWeek.Friday => "Пятница",
        DayOfWeek.Saturday => "Суббота",
        _ => "Воскресенье"
    };
    public string DayCountText => $"{DayCount:N0} дн.";
    public string SpendText => HasMetric(AdvertisingMetricAvailability.Spend)
        ? Money(Spend)
        : "—";
    public string SpendPerDayText => HasMetric(AdvertisingMetricAvailability.Spend)
        ? Money(SpendPerDay)
        : "—";
    public string RevenueText => HasMetric(AdvertisingMetricAvailability.Conversions)
        ? Money(Revenue)
        : "—";
    public string OrdersText => HasMetric(AdvertisingMetricAvailability.Conversions)
        ? Orders.ToString("N0", CultureInfo.CurrentCulture)
        : "—";
    public string OrdersPerDayText => HasMetric(AdvertisingMetricAvailability.Conversions)
        ? OrdersPerDay.ToString("N1", CultureInfo.CurrentCulture)
        : "—";
    public string ViewsText => HasMetric(AdvertisingMetricAvailability.Traffic)
        ? Views.ToString("N0", CultureInfo.CurrentCulture)
        : "—";
    public string ClicksText => HasMetric(AdvertisingMetricAvailability.Traffic)
        ? Clicks.ToString("N0", CultureInfo.CurrentCulture)
        : "—";
    public string BasketsText => HasMetric(AdvertisingMetricAvailability.Baskets)
        ? Baskets.ToString("N0", CultureInfo.CurrentCulture)
        : "—";
    /// <summary>
    /// Views is tested here even though Divide already guards zero, so the text shows a dash
    /// instead of a 0% ratio.
    /// </summary>
    public string CtrText => !HasMetric(AdvertisingMetricAvailability.Traffic) || Views <= 0
        ? "—"
        : Percent(Ctr);
    public string CrText => !HasMetric(
        AdvertisingMetricAvailability.Traffic | AdvertisingMetricAvailability.Conversions) || Clicks <= 0
        ? "—"
        : Percent(Cr);
    public string CpcText => !HasMetric(
        AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Traffic) || Clicks <= 0
        ? "—"
        : Money(Cpc);
    public string CpoText => !HasMetric(
        AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions) || Orders <= 0
        ? "—"
        : Money(Cpo);
    public string DrrText => !HasMetric(
        AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions) || Revenue <= 0m
        ? "—"
        : Percent(Drr);
    /// <summary>
    /// ROMI looks only at HasProfitData and Spend, not at the Metrics flags.
    /// </summary>
    public string RomiText => !HasProfitData || Spend <= 0m
        ? "—"
        : Percent(Romi);
    public string ProfitText => HasProfitData
        ? Money(ForecastProfitAfterAds)
        : "—";

    /// <summary>
    /// Int counts reach this method through implicit conversion to decimal.
    /// </summary>
    private static decimal Divide(decimal numerator, decimal denominator) =>
        denominator == 0 ? 0m : numerator / denominator;

    private static string Money(decimal value) =>
        value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";


    /// <summary>
    /// The "P1" format multiplies by 100 and uses the current culture's percent pattern.
    /// </summary>
    private static string Percent(decimal value) =>
        value.ToString("P1", CultureInfo.CurrentCulture);
}

public static class AdvertisingPacingPolicy
{
    public static AdvertisingSpendPace CalculatePace(
        IReadOnlyCollection<PromotionDailyProfitRow> days,
        decimal totalSpend,
        int daysInPeriod,
        decimal dailyLimitRubles,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(days);

        // "Today" is the local calendar date of now, which can differ from its UTC date.
        // FirstOrDefault takes the first row if several share that date. TodayIsInPeriod is true
        // only when such a row exists.
        var today = DateOnly.FromDateTime(now.LocalDateTime);
        var todayRow = days.FirstOrDefault(day => day.Date == today);
        var elapsedHoursToday = (decimal)now.LocalDateTime.TimeOfDay.TotalHours;
        return new AdvertisingSpendPace
        {
            PeriodSpend = totalSpend,
            DaysInPeriod = Math.Max(0, daysInPeriod),
            TodaySpend = todayRow?.Spend ?? 0m,
            TodayIsInPeriod = todayRow is not null,
            DailyLimitRubles = Math.Max(0m, dailyLimitRubles),
            ElapsedHoursToday = Math.Clamp(elapsedHoursToday, 0m, 24m)
        };
    }

    public static IReadOnlyList<AdvertisingWeekdayRow> BuildWeekdays(
        IReadOnlyCollection<PromotionDailyProfitRow> days,
        DateOnly? from = null,
        DateOnly? to = null)
    {
        ArgumentNullException.ThrowIfNull(days);

        var weekdayOrder = new[]
        {
            DayOfWeek.Monday,
            DayOfWeek.Tuesday,
            DayOfWeek.Wednesday,
            DayOfWeek.Thursday,
            DayOfWeek.Friday,
            DayOfWeek.Saturday,
            DayOfWeek.Sunday
        };

        // Rows are merged per date first, so several rows for one date count as one day in
        // DayCount.
        var daily = days
            .GroupBy(day => day.Date)
            .Select(group => PromotionDailyProfitRow.Aggregate(group))
            .ToArray();

        // Padding happens only when both bounds are given and ordered; otherwise only dates that
        // have rows appear.
        if (from is { } start && to is { } end && start <= end)
        {
            var byDate = daily.ToDictionary(day => day.Date);
            // The fill-in rows take the intersection of every day's flags. With no data the flags
            // stay All, but hasProfit is false. Example: a range from 1 to 14 gives 14 - 1 + 1 =
            // 14 dates.
            var metrics = daily.Aggregate(AdvertisingMetricAvailability.All,
                static (flags, row) => flags & row.Metrics);
            var hasProfit = daily.Length > 0 && daily.All(row => row.HasProfitData);
            daily = Enumerable.Range(0, end.DayNumber - start.DayNumber + 1)
                .Select(start.AddDays)
                .Select(date => byDate.GetValueOrDefault(date) ?? new PromotionDailyProfitRow
                {
                    Date = date,
                    Metrics = metrics,
                    HasProfitData = hasProfit
                })
                .ToArray();
        }

        var grouped = daily
            .GroupBy(day => day.Date.DayOfWeek)
            .ToDictionary(group => group.Key, group => group.ToArray());

        // A weekday with no dates is left out, so the result can have fewer than seven rows unless
        // a padded range spans at least a week.
        return weekdayOrder
            .Where(grouped.ContainsKey)
            .Select(dayOfWeek =>
            {
                var rows = grouped[dayOfWeek];
                return new AdvertisingWeekdayRow
                {
                    DayOfWeek = dayOfWeek,
                    DayCount = rows.Length,
                    Metrics = rows.Aggregate(AdvertisingMetricAvailability.All,
                        static (flags, row) => flags & row.Metrics),
                    HasProfitData = rows.All(static row => row.HasProfitData),
                    Views = rows.Sum(row => row.Views),
                    Clicks = rows.Sum(row => row.Clicks),
                    Baskets = rows.Sum(row => row.Baskets),
                    Orders = rows.Sum(row => row.Orders),
                    Revenue = rows.Sum(row => row.Revenue),
                    Spend = rows.Sum(row => row.Spend),
                    ForecastProfitAfterAds = rows.Sum(row => row.ForecastProfitAfterAds)
                };
            })
            .ToArray();
    }
}
