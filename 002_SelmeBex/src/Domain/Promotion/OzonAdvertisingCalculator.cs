/*
 * Builds an Ozon advertising report by joining ad campaigns, per-SKU ad statistics and product
 * economics. Calculate groups statistics by campaign and then by SKU, folds each SKU group through
 * Merge, estimates profit before and after ad spend from the product's economics, sorts by spend
 * and sums campaign rows into totals. Ids, SKUs and product ids match ignoring case.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.Promotion;

public static class OzonAdvertisingCalculator
{
    public static OzonAdvertisingReport Calculate(IReadOnlyCollection<OzonAdCampaign> campaigns, IReadOnlyCollection<OzonAdProductStatistics> statistics, IReadOnlyCollection<MarketplaceProductMetric> economics)
    {
        // Duplicate ids collapse case-insensitively to the last campaign given; economics on the
        // next line do the same per product id.
        var campaignMap = campaigns.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.Last(), StringComparer.OrdinalIgnoreCase);
        var economicsMap = economics.GroupBy(x => x.ProductId, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.Last(), StringComparer.OrdinalIgnoreCase);
        // Ids come from both inputs, so statistics for a campaign absent from the campaign list
        // still form a row; blank ids are dropped.
        var rows = campaignMap.Keys.Concat(statistics.Select(x => x.CampaignId)).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(campaignId =>
            {
                var products = statistics.Where(x => string.Equals(x.CampaignId, campaignId, StringComparison.OrdinalIgnoreCase))
                    .GroupBy(x => x.Sku, StringComparer.OrdinalIgnoreCase).Select(group =>
                    {
                        var row = Merge(group);
                        // A missing metric leaves metric null, so the product gets a zero profit
                        // rate and its loss equals its spend.
                        economicsMap.TryGetValue(row.Sku, out var metric);
                        var hasEconomics = metric is { HasProfitabilityData: true } && metric.Revenue > 0;
                        // Advertising is added back to profit to get a margin before ads: profit
                        // 200, advertising 50 and revenue 1000 give 0.25, so ad revenue 400 yields
                        // 100 before ads and, with spend 30, 70 after.
                        var profitRate = hasEconomics ? (metric!.Profit + metric.Advertising) / metric.Revenue : 0m;
                        var before = row.Revenue * profitRate;
                        return new OzonAdvertisingProductRow
                        {
                            Sku = row.Sku, Name = row.Name, ProductPrice = row.ProductPrice, Impressions = row.Impressions, Clicks = row.Clicks, Baskets = row.Baskets,
                            DirectOrders = row.DirectOrders, AssociatedOrders = row.AssociatedOrders, DirectRevenue = row.DirectRevenue, AssociatedRevenue = row.AssociatedRevenue,
                            Spend = row.Spend, ProfitBeforeAds = before, ProfitAfterAds = before - row.Spend, HasEconomics = hasEconomics
                        };
                    })
                    .OrderByDescending(x => x.Spend).ThenByDescending(x => x.Revenue).ToArray();
                // Campaigns seen only in statistics get a placeholder carrying just the id.
                var campaign = campaignMap.GetValueOrDefault(campaignId) ?? new OzonAdCampaign { Id = campaignId };
                return new OzonAdvertisingCampaignRow { Campaign = campaign, Products = products };
            }).Where(x => x.Products.Count > 0).OrderByDescending(x => x.Spend).ThenBy(x => x.CampaignName, StringComparer.CurrentCultureIgnoreCase).ToArray();
        return new OzonAdvertisingReport
        {
            Campaigns = rows,
            Totals = new OzonAdvertisingTotals
            {
                Impressions = rows.Sum(x => x.Impressions), Clicks = rows.Sum(x => x.Clicks), Baskets = rows.Sum(x => x.Baskets), Orders = rows.Sum(x => x.Orders),
                AssociatedOrders = rows.Sum(x => x.AssociatedOrders), Revenue = rows.Sum(x => x.Revenue), Spend = rows.Sum(x => x.Spend), ProfitBeforeAds = rows.Sum(x => x.ProfitBeforeAds),
                ProfitAfterAds = rows.Sum(x => x.ProfitAfterAds), OrdersWithEconomics = rows.SelectMany(x => x.Products).Where(x => x.HasEconomics).Sum(x => x.Orders)
            }
        };
    }

    private static OzonAdProductStatistics Merge(IEnumerable<OzonAdProductStatistics> rows)
    {
        // GroupBy never yields empty groups, so items[0] exists; the name is the first non-blank
        // value and the price the last positive one.
        var items = rows.ToArray();
        return new OzonAdProductStatistics
        {
            CampaignId = items[0].CampaignId, Sku = items[0].Sku,
            Name = items.Select(x => x.Name).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "",
            ProductPrice = items.LastOrDefault(x => x.ProductPrice > 0)?.ProductPrice ?? 0,
            Impressions = items.Sum(x => x.Impressions), Clicks = items.Sum(x => x.Clicks), Baskets = items.Sum(x => x.Baskets),
            DirectOrders = items.Sum(x => x.DirectOrders), AssociatedOrders = items.Sum(x => x.AssociatedOrders),
            DirectRevenue = items.Sum(x => x.DirectRevenue), AssociatedRevenue = items.Sum(x => x.AssociatedRevenue),
            Spend = items.Sum(x => x.Spend), OrderedAmount = items.Sum(x => x.OrderedAmount)
        };
    }
}
