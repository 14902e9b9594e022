/*
 * Plans which date ranges of a store's history still need fetching. Build handles Wildberries and
 * Ozon only, targeting the span from the store's earliest allowed date through yesterday.
 * BuildMissing clips and merges the covered periods and finds the gaps between them. It then cuts
 * each gap into chunks no longer than the marketplace limit, taking the newest gaps and the newest
 * chunks first. Wildberries gaps that start after the target's first day are widened by one day
 * into the past.
 */
namespace SelmeBex.Domain.Marketplaces;

public sealed record MarketplaceHistoryPeriod(DateOnly From, DateOnly To);

public static class MarketplaceHistoryBackfillPlanner
{
    public const int WildberriesChunkDays = 90;
    public const int OzonChunkDays = 31;
    public const int WildberriesPastOverlapDays = 1;

    public static IReadOnlyList<MarketplaceHistoryPeriod> Build(StoreProfile store, DateOnly asOf, IReadOnlyCollection<MarketplaceHistoryPeriod>? coveredPeriods = null)
    {
        if (store.Marketplace is not (MarketplaceKind.Wildberries or MarketplaceKind.Ozon))
        {
            return Array.Empty<MarketplaceHistoryPeriod>();
        }

        var targetFrom = MarketplaceHistoryPolicy.GetStoreEarliestDate(store, asOf);
        // The asOf day itself is never planned; the target ends the day before.
        var targetTo = asOf.AddDays(-1);
        if (targetFrom > targetTo)
        {
            return Array.Empty<MarketplaceHistoryPeriod>();
        }
        return BuildMissing(targetFrom, targetTo, coveredPeriods, ResolveChunkDays(store.Marketplace), store.Marketplace == MarketplaceKind.Wildberries);
    }

    public static IReadOnlyList<MarketplaceHistoryPeriod> BuildMissing(
        DateOnly targetFrom,
        DateOnly targetTo,
        IReadOnlyCollection<MarketplaceHistoryPeriod>? coveredPeriods,
        int maximumChunkDays,
        bool overlapPastBoundary = false)
    {
        if (targetFrom > targetTo)
        {
            return Array.Empty<MarketplaceHistoryPeriod>();
        }
        // A non-positive chunk size would never move the chunking loop backwards, so it is
        // rejected.
        if (maximumChunkDays <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumChunkDays));
        }

        var covered = (coveredPeriods ?? Array.Empty<MarketplaceHistoryPeriod>())
            .Where(period => period.To >= targetFrom && period.From <= targetTo)
            .Select(period => new MarketplaceHistoryPeriod(
                period.From < targetFrom ? targetFrom : period.From,
                period.To > targetTo ? targetTo : period.To))
            .OrderBy(period => period.From)
            .ThenBy(period => period.To)
            .ToArray();

        var merged = new List<MarketplaceHistoryPeriod>();
        foreach (var period in covered)
        {
            // A period starting the day after the last merged one ends is joined to it, so days
            // 1–5 and 6–9 become 1–9.
            if (merged.Count == 0 || period.From > merged[^1].To.AddDays(1))
            {
                merged.Add(period);
            }
            else if (period.To > merged[^1].To)
            {
                merged[^1] = merged[^1] with { To = period.To };
            }
        }

        var missing = new List<MarketplaceHistoryPeriod>();
        var cursor = targetFrom;
        foreach (var period in merged)
        {
            // Days from the cursor up to the start of this covered period form a gap.
            if (cursor < period.From)
            {
                missing.Add(new MarketplaceHistoryPeriod(cursor, period.From.AddDays(-1)));
            }
            if (period.To >= cursor)
            {
                cursor = period.To.AddDays(1);
            }
        }
        if (cursor <= targetTo)
        {
            missing.Add(new MarketplaceHistoryPeriod(cursor, targetTo));
        }

        var chunks = new List<MarketplaceHistoryPeriod>();
        foreach (var gap in missing.OrderByDescending(static gap => gap.To))
        {
            // With overlap, a gap from day 10 to day 20 is fetched from day 9, unless the gap
            // starts at targetFrom.
            var gapFrom = overlapPastBoundary && gap.From > targetFrom ? gap.From.AddDays(-1) : gap.From;
            var end = gap.To;
            while (end >= gapFrom)
            {
                // Chunks walk backwards from the gap end; a 100-day gap covering days 1–100, cut
                // into 90-day chunks, yields days 11–100 and then days 1–10.
                var start = end.AddDays(-(maximumChunkDays - 1));
                if (start < gapFrom)
                {
                    start = gapFrom;
                }
                chunks.Add(new MarketplaceHistoryPeriod(start, end));
                end = start.AddDays(-1);
            }
        }
        return chunks;
    }

    /// <summary>
    /// Only Wildberries and Ozon have a chunk size; any other value throws.
    /// </summary>
    public static int ResolveChunkDays(MarketplaceKind marketplace) => marketplace switch
    {
        MarketplaceKind.Wildberries => WildberriesChunkDays,
        MarketplaceKind.Ozon => OzonChunkDays,
        _ => throw new ArgumentOutOfRangeException(nameof(marketplace))
    };
}
