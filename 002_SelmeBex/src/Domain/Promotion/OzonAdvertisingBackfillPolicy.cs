/*
 * Picks at most one next Ozon advertising history download. Campaign-level, all-products order and
 * search-query candidates are each checked against their own coverage through
 * AdvertisingHistoryPolicy.Next. The candidate with the newest end date wins, with ties broken by
 * kind priority and then by start date. The result is null when nothing is left to fetch.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.Promotion;

public sealed record OzonAdvertisingBackfillSelection(OzonAdvertisingReportKind Kind, AdvertisingHistoryBatch Batch);

/// <summary>Выбирает одно следующее действие докачки. Общие факты не включают слишком дорогие Ozon-отчёты.</summary>
public static class OzonAdvertisingBackfillPolicy
{
    public static OzonAdvertisingBackfillSelection? Next(
        DateOnly today, DateOnly earliest,
        IReadOnlyList<OzonAdCampaign> campaigns,
        IReadOnlyCollection<AdvertisingHistoryCoverage> campaignCoverage,
        IReadOnlyCollection<AdvertisingHistoryCoverage> queryCoverage,
        IReadOnlyCollection<AdvertisingHistoryCoverage> productSpendCoverage)
    {
        var candidates = new List<OzonAdvertisingBackfillSelection>();
        // Campaigns whose report kind resolves to null are grouped with the CampaignTotals
        // campaigns.
        foreach (var group in OzonOrganizationAdvertising.ReportingCampaigns(campaigns).GroupBy(c =>
                     OzonAdvertisingReportPolicy.Kind(c) ?? OzonAdvertisingReportKind.CampaignTotals))
        {
            var kind = group.Key;
            // Товарные отчёты не принимают несколько кампаний в одном запросе.
            var groupedKind = kind is OzonAdvertisingReportKind.CpcProducts or OzonAdvertisingReportKind.AllSku
                              && group.Count() != 1
                ? OzonAdvertisingReportKind.CampaignTotals
                : group.Key;
            // The window size follows the group's own kind, not groupedKind. Only genuine
            // CampaignTotals groups get 62 days, so downgraded product groups keep 31.
            Add(groupedKind, group.Select(c => c.Id), campaignCoverage, kind == OzonAdvertisingReportKind.CampaignTotals ? 62 : 31);
        }

        var allSku = campaigns.Where(c => c.AdvObjectType == "ALL_SKU_PROMO").ToArray();
        // This only applies with exactly one ALL_SKU_PROMO campaign. With none or several, no
        // order report is queued.
        if (allSku.Length == 1)
            Add(OzonAdvertisingReportKind.AllSkuOrders, new[] { allSku[0].Id }, productSpendCoverage, 31);

        Add(OzonAdvertisingReportKind.SearchQueries,
            campaigns.Where(c => OzonAdvertisingReportPolicy.IsCpc(c) && c.Placement == "PLACEMENT_TOP_PROMOTION").Select(c => c.Id),
            queryCoverage, 62);
        // Newest end date comes first. On equal ends, the lower Priority wins, for example
        // CpcProducts (0) before CampaignTotals (4). After that, the later start wins. An empty
        // list yields null.
        return candidates.OrderByDescending(item => item.Batch.To)
            .ThenBy(item => Priority(item.Kind)).ThenByDescending(item => item.Batch.From).FirstOrDefault();

        void Add(
            OzonAdvertisingReportKind kind,
            IEnumerable<string> ids,
            IReadOnlyCollection<AdvertisingHistoryCoverage> coverage,
            int maximumDays)
        {
            var batch = AdvertisingHistoryPolicy.Next(
                MarketplaceKind.Ozon, today, ids, coverage, maximumDays, earliest);
            if (batch is null) return;
            // Coverage was checked for every query campaign, but each request then carries only
            // the first campaign.
            if (kind == OzonAdvertisingReportKind.SearchQueries)
                batch = batch with { CampaignIds = batch.CampaignIds.Take(1).ToArray() };
            candidates.Add(new OzonAdvertisingBackfillSelection(kind, batch));
        }
    }

    /// <summary>
    /// A lower number is fetched first. Kinds not listed here go last.
    /// </summary>
    private static int Priority(OzonAdvertisingReportKind kind) => kind switch
    {
        OzonAdvertisingReportKind.CpcProducts => 0,
        OzonAdvertisingReportKind.SearchQueries => 1,
        OzonAdvertisingReportKind.AllSku => 2,
        OzonAdvertisingReportKind.OrderPayment => 3,
        OzonAdvertisingReportKind.CampaignTotals => 4,
        OzonAdvertisingReportKind.AllSkuOrders => 5,
        _ => 6,
    };
}
