/*
 * Plans downloads of WB paid-storage reports by date range. Next returns one period to fetch. It
 * first re-fetches a recent download that has not yet settled; otherwise it takes the newest slice
 * of up to eight days from the latest uncovered gap within the last year. The coverage policy
 * finds those gaps by sweeping clipped, sorted periods, and it can also split gaps into chunks of
 * at most eight days.
 */
namespace SelmeBex.Domain.Integrations;

public static class WbPaidStorageBackfillPolicy
{
    public const int HistoryDays = 365;
    public const int SettleDays = 2;
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(12);
    /// <summary>
    /// Fixed UTC+3 offset that decides on which calendar date a download completed.
    /// </summary>
    private static readonly TimeSpan MoscowOffset = TimeSpan.FromHours(3);

    public static WbPaidStoragePeriod? Next(
        DateOnly today,
        DateOnly earliest,
        IReadOnlyCollection<WbPaidStorageDownload> downloads,
        DateTimeOffset now)
    {
        // Today counts as incomplete, so planning ends at yesterday and starts at the later of
        // earliest and 365 days ago.
        var latestComplete = today.AddDays(-1);
        var floor = earliest > today.AddDays(-HistoryDays) ? earliest : today.AddDays(-HistoryDays);
        if (latestComplete < floor)
        {
            return null;
        }

        // A candidate overlaps the window, has not settled, is at least 12 hours old and is not
        // superseded; the latest To wins, and the nullable cast makes an empty result null instead
        // of a default struct.
        var refresh = downloads
            .Where(download =>
                download.To >= floor &&
                !IsSettled(download) &&
                now - download.CompletedAt >= RefreshInterval &&
                !IsSuperseded(download, downloads))
            .OrderByDescending(download => download.To)
            .Select(download => (WbPaidStorageDownload?)download)
            .FirstOrDefault();
        if (refresh is { } retryableDownload)
        {
            return new WbPaidStoragePeriod(retryableDownload.From, retryableDownload.To);
        }

        var missingPeriods = WbPaidStorageCoveragePolicy.FindMissing(
            floor,
            latestComplete,
            downloads.Select(download => new WbPaidStoragePeriod(download.From, download.To)));
        if (missingPeriods.Count == 0)
        {
            return null;
        }
        // The gaps come back in ascending order, so this is the newest one. Only its last eight
        // days are requested: a gap of Jan 1–20 gives Jan 13–20.
        var latestGap = missingPeriods[^1];
        var weekFrom = latestGap.To.AddDays(-7);
        return new WbPaidStoragePeriod(weekFrom > latestGap.From ? weekFrom : latestGap.From, latestGap.To);
    }

    /// <summary>
    /// A download is settled once its completion date at UTC+3 is at least two days after To; with
    /// To of Mar 10, completion at Mar 11 23:00 UTC falls on Mar 12 and counts.
    /// </summary>
    private static bool IsSettled(WbPaidStorageDownload download)
    {
        var completedAt = download.CompletedAt.ToOffset(MoscowOffset);
        return DateOnly.FromDateTime(completedAt.Date) >= download.To.AddDays(SettleDays);
    }

    /// <summary>
    /// A download is superseded when a later, settled download covers its whole range.
    /// </summary>
    private static bool IsSuperseded(
        WbPaidStorageDownload download,
        IReadOnlyCollection<WbPaidStorageDownload> downloads) =>
        downloads.Any(other =>
            other.CompletedAt > download.CompletedAt &&
            other.From <= download.From &&
            other.To >= download.To &&
            IsSettled(other));
}

public readonly record struct WbPaidStoragePeriod(DateOnly From, DateOnly To);

public readonly record struct WbPaidStorageDownload(
    DateOnly From,
    DateOnly To,
    DateTimeOffset CompletedAt);

public static class WbPaidStorageCoveragePolicy
{
    public const int MaximumDownloadDays = 8;

    public static IReadOnlyList<WbPaidStoragePeriod> PlanDownloads(
        DateOnly requestedFrom,
        DateOnly requestedTo,
        IEnumerable<WbPaidStoragePeriod> coveredPeriods) =>
        FindMissing(requestedFrom, requestedTo, coveredPeriods)
            .SelectMany(SplitForDownload)
            .ToArray();

    public static IReadOnlyList<WbPaidStoragePeriod> FindMissing(
        DateOnly requestedFrom,
        DateOnly requestedTo,
        IEnumerable<WbPaidStoragePeriod> coveredPeriods)
    {
        // A null covered list counts as empty, and covered periods with From after To are ignored.
        if (requestedFrom > requestedTo)
        {
            throw new ArgumentOutOfRangeException(nameof(requestedFrom), "Начало периода позже окончания.");
        }

        // Clipping and sorting by start let a single cursor sweep handle overlapping periods.
        var normalized = (coveredPeriods ?? [])
            .Where(period => period.From <= period.To)
            .Where(period => period.To >= requestedFrom && period.From <= requestedTo)
            .Select(period => new WbPaidStoragePeriod(
                period.From < requestedFrom ? requestedFrom : period.From,
                period.To > requestedTo ? requestedTo : period.To))
            .OrderBy(period => period.From)
            .ThenBy(period => period.To)
            .ToArray();

        var missing = new List<WbPaidStoragePeriod>();
        // The cursor is the first day not yet known to be covered. For a request of 1–10 with 3–4,
        // 4–6 and 9–12 covered, the result is 1–2 and 7–8.
        var cursor = requestedFrom;
        foreach (var period in normalized)
        {
            if (period.To < cursor)
            {
                continue;
            }
            if (period.From > cursor)
            {
                missing.Add(new WbPaidStoragePeriod(cursor, period.From.AddDays(-1)));
            }
            if (period.To >= requestedTo)
            {
                return missing;
            }
            var nextCursor = period.To.AddDays(1);
            if (nextCursor > cursor)
            {
                cursor = nextCursor;
            }
        }
        if (cursor <= requestedTo)
        {
            missing.Add(new WbPaidStoragePeriod(cursor, requestedTo));
        }
        return missing;
    }

    /// <summary>
    /// Splits into chunks of at most eight days, so 1–20 gives 1–8, 9–16 and 17–20.
    /// </summary>
    private static IEnumerable<WbPaidStoragePeriod> SplitForDownload(WbPaidStoragePeriod period)
    {
        var chunkFrom = period.From;
        while (chunkFrom <= period.To)
        {
            var chunkTo = chunkFrom.AddDays(MaximumDownloadDays - 1);
            if (chunkTo > period.To)
            {
                chunkTo = period.To;
            }
            yield return new WbPaidStoragePeriod(chunkFrom, chunkTo);
            chunkFrom = chunkTo.AddDays(1);
        }
    }
}
