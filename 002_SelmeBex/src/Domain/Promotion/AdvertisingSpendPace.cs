/*
 * Holds advertising spend figures for a period and for today, and derives pacing projections and
 * display strings from them. Rates are found by dividing by days or elapsed hours, and each guards
 * against zero. The daily limit drives the share used, the amount left and a projected exhaustion
 * time. The text properties turn these values into messages using the current culture's money and
 * percent formats.
 */
using System.Globalization;

namespace SelmeBex.Domain.Promotion;

public sealed record AdvertisingSpendPace
{
    public decimal PeriodSpend { get; init; }
    public int DaysInPeriod { get; init; }
    public decimal TodaySpend { get; init; }
    public decimal DailyLimitRubles { get; init; }
    public decimal ElapsedHoursToday { get; init; }
    public bool TodayIsInPeriod { get; init; }

    public decimal SpendPerDay => DaysInPeriod > 0 ? PeriodSpend / DaysInPeriod : 0;
    public decimal SpendPerHourToday => ElapsedHoursToday > 0 ? TodaySpend / ElapsedHoursToday : 0;
    /// <summary>
    /// Spend so far is extrapolated linearly to a full 24-hour day.
    /// </summary>
    public decimal ProjectedTodaySpend => ElapsedHoursToday > 0 ? SpendPerHourToday * 24 : 0;
    public decimal ProjectedMonthlySpend => SpendPerDay * 30;
    public bool HasLimit => DailyLimitRubles > 0;
    /// <summary>
    /// Can exceed 1 once spend passes the limit.
    /// </summary>
    public decimal LimitUsedShare => HasLimit ? TodaySpend / DailyLimitRubles : 0;
    public decimal RemainingLimit => HasLimit ? Math.Max(0, DailyLimitRubles - TodaySpend) : 0;

    public TimeOnly? ProjectedLimitExhaustion
    {
        get
        {
            if (!HasLimit || SpendPerHourToday <= 0 || RemainingLimit <= 0) return null;
            // Example: a limit of 1000 with 400 spent after 8 hours gives 50 per hour; the 600
            // left takes 12 more hours, so the limit runs out at 20:00.
            var projectedHours = ElapsedHoursToday + RemainingLimit / SpendPerHourToday;
            // Projections reaching 24 hours or more fall outside today and return null.
            return projectedHours < 24 ? TimeOnly.FromTimeSpan(TimeSpan.FromHours((double)projectedHours)) : null;
        }
    }

    public string SpendPerDayText => Money(SpendPerDay) + " / день";
    public string ProjectedMonthlyText => "Темп месяца: " + Money(ProjectedMonthlySpend);
    public string TodaySpendText => TodayIsInPeriod ? Money(TodaySpend) : "Сегодня вне выбранного периода";
    public string LimitText => HasLimit
        ? $"{Money(TodaySpend)} из {Money(DailyLimitRubles)} " +
          $"({Percent(LimitUsedShare)})"
        : "Дневной лимит не задан";
    public string ExhaustionText
    {
        get
        {
            // A missing limit is checked first, then a spent limit, and only then the projected
            // time.
            if (!HasLimit) return "Дневной лимит расхода не настроен ни в одной кампании.";
            if (RemainingLimit <= 0) return "Дневной лимит уже выбран.";
            return ProjectedLimitExhaustion is { } time
                ? $"При текущем темпе лимит выберется к {time:HH:mm}."
                : "При текущем темпе лимит сегодня не будет выбран.";
        }
    }

    static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";
    /// <summary>
    /// The P1 format multiplies by 100, so a share of 0.4 prints as 40.0%.
    /// </summary>
    static string Percent(decimal value) => value.ToString("P1", CultureInfo.CurrentCulture);
}
