/*
 * Plans buyer-communication sync runs. IsDue gates a run by interval, FindMissing finds the
 * uncovered gaps in a date range, and BuildDuePeriods cuts those gaps into chunks of at most 31
 * days, newest first, capped at 12 per run. All periods are inclusive, so From equal to To is one
 * day.
 */
namespace SelmeBex.Domain.BuyerCommunication;

/// <summary>Автономная очередь чатов/вопросов и отзывов по неохваченным периодам.</summary>
public static class BuyerCommunicationSyncPolicy
{
    public const int DefaultIntervalMinutes = 15;
    public const int MinimumIntervalMinutes = 5;
    public const int MaximumIntervalMinutes = 1440;
    public const int InitialLookbackDays = 30;
    public const int RollingRefreshDays = 2;
    public const int MaximumPeriodDays = 31;
    public const int MaximumPeriodsPerRun = 12;
    public const int WbReturnsLookbackDays = 14;

    /// <summary>
    /// Covers 14 inclusive days: for asOf on day 20, days 7 through 20.
    /// </summary>
    public static BuyerCommunicationPeriod WbReturnsArchivePeriod(DateOnly asOf) => new(asOf.AddDays(-13), asOf);

    /// <summary>
    /// Zero or negative falls back to 15, then the value is clamped: 3 becomes 5 and 2000 becomes
    /// 1440.
    /// </summary>
    public static int NormalizeIntervalMinutes(int value)
        => Math.Clamp(value <= 0 ? DefaultIntervalMinutes : value, MinimumIntervalMinutes, MaximumIntervalMinutes);

    public static bool IsDue(DateTimeOffset? lastAttemptAt, DateTimeOffset now, int intervalMinutes)
    {
        var interval = TimeSpan.FromMinutes(NormalizeIntervalMinutes(intervalMinutes));
        // With no earlier attempt a run is due at once; an interval of 1 still waits 5 minutes
        // after normalization.
        return lastAttemptAt is null || now - lastAttemptAt.Value >= interval;
    }

    public static IReadOnlyList<BuyerCommunicationPeriod> BuildDuePeriods(DateOnly asOf, IEnumerable<BuyerCommunicationPeriod> coveredPeriods, DateOnly? requestedFrom = null)
    {
        var covered = (coveredPeriods ?? [])
            .Where(period => period.From <= period.To)
            .OrderBy(period => period.From).ThenBy(period => period.To).ToArray();

        // Uses the explicit start, else the earliest covered start, else asOf minus 29. A covered
        // period starting after asOf can also trigger the throw below.
        var floor = requestedFrom ?? (covered.Length > 0 ? covered.Min(period => period.From) : asOf.AddDays(-(InitialLookbackDays - 1)));
        if (floor > asOf) throw new ArgumentOutOfRangeException(nameof(requestedFrom), "Начало истории позже даты синхронизации.");

        var chunks = FindMissing(floor, asOf, covered)
            .SelectMany(SplitNewestFirst)
            .OrderByDescending(period => period.To)
            .ThenByDescending(period => period.From)
            .ToList();

        // The last two days are refetched every run even when covered, unless one chunk already
        // spans them, and they go first so the cap never drops them.
        var rolling = new BuyerCommunicationPeriod(asOf.AddDays(-(RollingRefreshDays - 1)), asOf);
        if (!chunks.Any(period => period.From <= rolling.From && period.To >= rolling.To))
            chunks.Insert(0, rolling);

        // Only the 12 newest chunks are kept; older gaps wait for later runs.
        return chunks.Distinct().Take(MaximumPeriodsPerRun).ToArray();
    }

    public static IReadOnlyList<BuyerCommunicationPeriod> FindMissing(
        DateOnly requestedFrom,
        DateOnly requestedTo,
        IEnumerable<BuyerCommunicationPeriod> coveredPeriods)
    {
        if (requestedFrom > requestedTo) throw new ArgumentOutOfRangeException(nameof(requestedFrom), "Начало периода позже окончания.");

        // Covered periods are clipped to the range and sorted by start so the sweep can walk
        // forward.
        var covered = (coveredPeriods ?? [])
            .Where(period => period.From <= period.To)
            .Where(period => period.To >= requestedFrom && period.From <= requestedTo)
            .Select(period => new BuyerCommunicationPeriod(
                period.From < requestedFrom ? requestedFrom : period.From,
                period.To > requestedTo ? requestedTo : period.To))
            .OrderBy(period => period.From).ThenBy(period => period.To)
            .ToArray();

        var missing = new List<BuyerCommunicationPeriod>();
        // First day not yet known to be covered.
        var nextRequired = requestedFrom;
        foreach (var period in covered)
        {
            // Skips periods lying wholly behind the cursor, such as ones nested in an earlier
            // period.
            if (period.To < nextRequired) continue;
            if (period.From > nextRequired) missing.Add(new(nextRequired, period.From.AddDays(-1)));
            // Example: range days 1 to 10 with coverage 3 to 4 and 6 to 12 yields gaps 1 to 2 and
            // 5 to 5, then returns here.
            if (period.To >= requestedTo) return missing;
            var advanced = period.To.AddDays(1);
            if (advanced > nextRequired) nextRequired = advanced;
        }
        if (nextRequired <= requestedTo) missing.Add(new(nextRequired, requestedTo));
        return missing;
	}

    private static IEnumerable<BuyerCommunicationPeriod> SplitNewestFirst(BuyerCommunicationPeriod period)
    {
        var to = period.To;
        while (to >= period.From)
        {
            // Steps back from To, so a 40-day gap yields 31 days, then the oldest 9.
            var from = to.AddDays(-(MaximumPeriodDays - 1));
            if (from < period.From) from = period.From;
            yield return new(from, to);
            to = from.AddDays(-1);
        }
    }
}
