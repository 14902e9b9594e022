/*
 * Combines daily Ozon advertising statistics with per-campaign coverage ranges of already-loaded
 * dates. Report policy picks a report kind and the data version it needs, coverage rows merge into
 * per-campaign ranges, and fetched days replace stored days inside covered ranges.
 */
namespace SelmeBex.Domain.Promotion;

public sealed record OzonAdCampaignDay
{
    public string CampaignId { get; init; } = "";
    public DateOnly Date { get; init; }
    public int Views { get; init; }
    public int Clicks { get; init; }
    public int Orders { get; init; }
    public decimal Revenue { get; init; }
    public decimal Spend { get; init; }
    public bool HasTraffic { get; init; }
    public bool HasConversions { get; init; }
}

public sealed record OzonAdvertisingDailyReport
{
    public decimal? AllSkuBidPercent { get; init; }
    public IReadOnlyList<OzonAdProductStatistics> Products { get; init; } = Array.Empty<OzonAdProductStatistics>();
    public IReadOnlyList<OzonAdCampaignDay> CampaignDays { get; init; } = Array.Empty<OzonAdCampaignDay>();
    public IReadOnlyList<PromotionKeywordDailyStatistic> QueryDays { get; init; } = Array.Empty<PromotionKeywordDailyStatistic>();
}

public static class OzonAdvertisingReportPolicy
{
    public const int MinimumDataVersion = 2;
    public const int DataVersion = 3;

    /// <summary>
    /// Only AllSkuOrders needs version 3; every other kind is satisfied by version 2.
    /// </summary>
    public static int RequiredVersion(OzonAdvertisingReportKind kind) => kind == OzonAdvertisingReportKind.AllSkuOrders ? DataVersion : MinimumDataVersion;
    /// <summary>
    /// The payment comparison ignores case and only "CPO" excludes a campaign, so a "SKU" campaign
    /// with an empty or any other payment type counts as CPC.
    /// </summary>
    public static bool IsCpc(OzonAdCampaign campaign) =>
        campaign.AdvObjectType == "SKU" && !string.Equals(campaign.PaymentType, "CPO", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The CPC check runs first, so "SKU" campaigns never reach the switch; unlisted object types
    /// return null.
    /// </summary>
    public static OzonAdvertisingReportKind? Kind(OzonAdCampaign campaign) => IsCpc(campaign)
        ? OzonAdvertisingReportKind.CpcProducts
        : campaign.AdvObjectType switch
        {
            "ALL_SKU_PROMO" => OzonAdvertisingReportKind.AllSku,
            "SEARCH_PROMO" => OzonAdvertisingReportKind.OrderPayment,
            _ => null
        };
}

public static class OzonAdvertisingHistory
{
    public static IReadOnlyList<AdvertisingHistoryCoverage> MergeCoverage(
        IEnumerable<AdvertisingHistoryCoverage> current,
        IEnumerable<AdvertisingHistoryCoverage> source)
        => current.Concat(source)
            .GroupBy(row => row.CampaignId)
            .SelectMany(group =>
            {
                var merged = new List<AdvertisingHistoryCoverage>();
                foreach (var row in group.OrderBy(row => row.From))
                {
                    // Rows come sorted by From, so a row starting at most one day after the last
                    // merged end extends it: 1–5 then 6–9 becomes 1–9, while 1–5 then 8–9 stays
                    // two ranges.
                    if (merged.Count > 0 && row.From.DayNumber <= merged[^1].To.DayNumber + 1)
                        merged[^1] = merged[^1] with { To = row.To > merged[^1].To ? row.To : merged[^1].To };
                    else merged.Add(row);
                }
                return merged;
            })
            .ToArray();

    /// <summary>
    /// Merging first lets a request spanning adjacent rows, such as 1–5 and 6–9 for 3–8, count as
    /// covered; one merged range must contain the whole span.
    /// </summary>
    public static bool Covers(IEnumerable<AdvertisingHistoryCoverage> coverage, string id, DateOnly from, DateOnly to)
        => MergeCoverage(Array.Empty<AdvertisingHistoryCoverage>(), coverage.Where(row => row.CampaignId == id))
            .Any(row => row.From <= from && row.To >= to);

    /// <summary>
    /// Stored days inside any coverage range of their campaign are dropped, then source days are
    /// appended; for a duplicate campaign and date the later row wins, which is the source one.
    /// </summary>
    public static IReadOnlyList<OzonAdCampaignDay> MergeDays(
        IReadOnlyList<OzonAdCampaignDay> current,
        IReadOnlyList<OzonAdCampaignDay> source,
        IReadOnlyList<AdvertisingHistoryCoverage> coverage)
        => current.Where(row => !coverage.Any(c => c.CampaignId == row.CampaignId && row.Date >= c.From && row.Date <= c.To))
            .Concat(source)
            .GroupBy(row => (row.CampaignId, row.Date))
            .Select(g => g.Last())
            .OrderBy(row => row.Date).ThenBy(row => row.CampaignId)
            .ToArray();
}
