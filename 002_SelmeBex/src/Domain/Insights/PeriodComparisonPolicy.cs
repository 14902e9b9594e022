/*
 * Resolves the date range a report period is compared against: none, the same-length window just
 * before it, or a validated custom range. Invalid bounds are rejected with ArgumentException.
 */
namespace SelmeBex.Domain.Insights;

public readonly record struct PeriodComparisonRange(DateOnly From, DateOnly To);

public static class PeriodComparisonPolicy
{
    public static PeriodComparisonRange? Resolve(PeriodComparisonMode mode, DateOnly currentFrom,
        DateOnly currentTo, DateOnly? customFrom = null, DateOnly? customTo = null)
    {
        if (currentFrom > currentTo) throw new ArgumentException("Начало основного периода позже конца.");
        return mode switch
        {
            PeriodComparisonMode.None => null,
            PeriodComparisonMode.PreviousPeriod => Previous(currentFrom, currentTo),
            PeriodComparisonMode.CustomPeriod => Custom(customFrom, customTo),
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null),
        };
    }

    private static PeriodComparisonRange Previous(DateOnly from, DateOnly to)
    {
        // The length counts both ends, so days 10 to 16 give 7 and the previous window is days 3
        // to 9.
        var length = to.DayNumber - from.DayNumber + 1;
        var previousTo = from.AddDays(-1);
        return new PeriodComparisonRange(previousTo.AddDays(-(length - 1)), previousTo);
    }

    private static PeriodComparisonRange Custom(DateOnly? from, DateOnly? to)
    {
        // Custom bounds are checked only in custom mode; the other modes ignore them.
        if (from is null || to is null) throw new ArgumentException("Укажите период сравнения.");
        if (from > to) throw new ArgumentException("Начало периода сравнения позже конца.");
        return new PeriodComparisonRange(from.Value, to.Value);
    }
}
