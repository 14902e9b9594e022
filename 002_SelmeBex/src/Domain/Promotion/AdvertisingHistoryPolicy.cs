/*
 * Chooses the next advertising-history backfill request. For each distinct campaign it takes the
 * first gap in that campaign's recorded coverage, between the start of the history window and 30
 * days before today. It then batches the campaigns whose gap equals the one ending latest. Window
 * size and batch size depend on the marketplace.
 */
namespace SelmeBex.Domain.Promotion;

public sealed record AdvertisingHistoryCoverage(string CampaignId, DateOnly From, DateOnly To);

public sealed record AdvertisingHistoryBatch(DateOnly From, DateOnly To, IReadOnlyList<string> CampaignIds);

public static class AdvertisingHistoryPolicy
{
    public const int HistoryDays = 365;
    public const int RecentDays = 30;

    public static AdvertisingHistoryBatch? Next(
        SelmeBex.Domain.Marketplaces.MarketplaceKind marketplace,
        DateOnly today,
        IEnumerable<string> campaignIds,
        IReadOnlyCollection<AdvertisingHistoryCoverage> coverage,
        int? maximumDays = null,
        DateOnly? earliest = null)
    {
        // Ozon uses 62-day windows and up to 10 campaigns per batch; other marketplaces use 31
        // days and 50.
        var size = maximumDays ?? (marketplace == Marketplaces.MarketplaceKind.Ozon ? 62 : 31);
        var groupLimit = marketplace == Marketplaces.MarketplaceKind.Ozon ? 10 : 50;
        // Without an explicit start, the window is 365 days including today.
        var from = earliest ?? today.AddDays(-(HistoryDays - 1));
        var candidates = campaignIds.Distinct(StringComparer.Ordinal)
            .Select(id =>
            {
                var missing = Marketplaces.MarketplaceHistoryBackfillPlanner.BuildMissing(
                    from, today.AddDays(-RecentDays),
                    coverage.Where(row => row.CampaignId == id)
                        .Select(row => new Marketplaces.MarketplaceHistoryPeriod(row.From, row.To)).ToArray(),
                    size).FirstOrDefault();
                return new { id, missing };
            })
            .Where(row => row.missing is not null)
            .OrderByDescending(row => row.missing!.To)
            .ThenBy(row => row.id, StringComparer.Ordinal)
            .ToArray();
        // Null means no campaign has a gap left to fill.
        if (candidates.Length == 0) return null;

        var first = candidates[0].missing!;
        return new AdvertisingHistoryBatch(first.From, first.To, candidates
            .Where(row => row.missing == first)
            .Take(groupLimit)
            .Select(row => row.id)
            .ToArray());
    }
}
