/*
 * Builds a Wildberries advertising insights report from three inputs: a profitability report, an
 * advertising profitability report and a list of promotion campaigns. Commerce revenue and units
 * are collapsed into one row per NmId, and so are advertising revenue, spend and orders. The two
 * sets of rows are then joined on the union of their NmIds into per-product insights, with
 * report-level totals taken straight from the two reports' own totals. Active campaigns' bids are
 * summarized separately into three zone rows.
 */
using System.Linq;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Domain.Promotion;

public static class WbAdvertisingInsightsCalculator
{
    /// <summary>
    /// Checks its arguments, joins commerce and advertising figures per NmId, then builds totals
    /// and zone summaries.
    /// </summary>
    public static WbAdvertisingInsightsReport Build(
        AdvertisingProfitabilityReport advertising,
        ProfitabilityReport profitability,
        IReadOnlyCollection<PromotionCampaign> campaigns)
    {
        ArgumentNullException.ThrowIfNull(advertising);
        ArgumentNullException.ThrowIfNull(profitability);
        ArgumentNullException.ThrowIfNull(campaigns);

        var commerce = BuildCommerceRows(profitability);
        // Flattens every campaign's products, keeping the campaign id on each row, then merges
        // rows that share an NmId. Revenue, spend and orders are summed, and the first non-blank
        // name is kept. CampaignCount counts the distinct positive campaign ids, so a product in
        // campaigns 5, 5 and 7 gets 2. Products with NmId zero or below are dropped.
        var ads = advertising.Campaigns
            .SelectMany(campaign => campaign.Products.Select(product => new AdvertisingProductBasis(
                product.NmId,
                product.Name,
                product.Revenue,
                product.Spend,
                product.Orders,
                campaign.CampaignId)))
            .Where(product => product.NmId > 0)
            .GroupBy(product => product.NmId)
            .Select(group => new AdvertisingProductBasis(
                group.Key,
                group.Select(item => item.Name).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? "",
                group.Sum(item => item.Revenue),
                group.Sum(item => item.Spend),
                group.Sum(item => item.Orders),
                0,
                group.Select(item => item.CampaignId).Where(id => id > 0).Distinct().Count()))
            .ToDictionary(row => row.NmId);

        // Uses the union of NmIds, so a product with sales but no ads, or with ads but no sales,
        // still gets a row, with zeros on the missing side.
        var products = commerce.Keys
            .Concat(ads.Keys)
            .Distinct()
            .ToArray()
            .Select(nmId =>
            {
                commerce.TryGetValue(nmId, out var commerceRow);
                ads.TryGetValue(nmId, out var adsRow);
                // Example: total revenue 1000 and ad revenue 1200 gives estimated organic revenue
                // 0 rather than -200, because the result is clamped at zero.
                var totalRevenue = commerceRow?.Revenue ?? 0m;
                var adRevenue = adsRow?.Revenue ?? 0m;
                return new WbAdvertisingProductInsight
                {
                    NmId = nmId,
                    Name = FirstNotEmpty(commerceRow?.Name, adsRow?.Name),
                    VendorCode = commerceRow?.VendorCode ?? "",
                    TotalRevenue = totalRevenue,
                    AdvertisingRevenue = adRevenue,
                    EstimatedOrganicRevenue = Math.Max(0m, totalRevenue - adRevenue),
                    AdvertisingSpend = adsRow?.Spend ?? 0m,
                    TotalUnits = commerceRow?.Units ?? 0m,
                    AdvertisingOrders = adsRow?.Orders ?? 0,
                    CampaignCount = adsRow?.CampaignCount ?? 0
                };
            })
            .OrderByDescending(product => product.AdvertisingSpend)
            .ThenByDescending(product => product.TotalRevenue)
            .ThenBy(product => product.DisplayName)
            .ToArray();

        // Totals come from the source reports, not from summing product rows, so they still
        // include revenue that has no NmId.
        var totalRevenueTotal = profitability.Totals.Revenue;
        var advertisingRevenueTotal = advertising.Totals.Revenue;
        var spend = advertising.Totals.Spend;
        var totals = new WbAdvertisingInsightsTotals
        {
            TotalRevenue = totalRevenueTotal,
            AdvertisingRevenue = advertisingRevenueTotal,
            EstimatedOrganicRevenue = Math.Max(0m, totalRevenueTotal - advertisingRevenueTotal),
            AdvertisingSpend = spend,
            TacOs = Divide(spend, totalRevenueTotal),
            AdvertisingDrr = Divide(spend, advertisingRevenueTotal),
            EstimatedOrganicShare = Divide(Math.Max(0m, totalRevenueTotal - advertisingRevenueTotal), totalRevenueTotal),
            AdvertisingOrders = advertising.Totals.Orders
        };

        return new WbAdvertisingInsightsReport
        {
            Totals = totals,
            Products = products,
            Zones = BuildZoneRows(campaigns),
            ProductRevenueCoverage = products.Sum(product => product.TotalRevenue)
        };
    }

    /// <summary>
    /// Per item, barcode rows with positive NmIds take precedence. Otherwise revenue and units are
    /// split evenly across the NmIds parsed from the item's text list, and items that yield no
    /// NmIds are skipped. Rows from all items are then merged per NmId.
    /// </summary>
    private static Dictionary<long, CommerceProductBasis> BuildCommerceRows(ProfitabilityReport profitability)
    {
        var rows = new List<CommerceProductBasis>();
        foreach (var product in profitability.Items)
        {
            var groupedBarcodeRows = product.BarcodeRows
                .Where(row => row.NmId > 0)
                .GroupBy(row => row.NmId)
                .ToArray();
            // When barcode rows exist, each NmId gets its own summed revenue and net units, while
            // the item's name and vendor code are shared by every NmId.
            if (groupedBarcodeRows.Length > 0)
            {
                rows.AddRange(groupedBarcodeRows.Select(group => new CommerceProductBasis(
                    group.Key,
                    product.DisplayName,
                    product.VendorCode,
                    group.Sum(row => row.Revenue),
                    group.Sum(row => row.NetUnits))));
                continue;
            }

            var nmIds = ParseNmIds(product.NmIds);
            if (nmIds.Length == 0)
                continue;
            // Example: revenue 300 and "101, 102;103" give 100 to each of the three NmIds. Units
            // are divided the same way and can become fractional.
            var divisor = nmIds.Length;
            rows.AddRange(nmIds.Select(nmId => new CommerceProductBasis(
                nmId,
                product.DisplayName,
                product.VendorCode,
                product.Revenue / divisor,
                product.NetUnits / divisor)));
        }

        // The same NmId can come from several items, so their revenue and units are summed here,
        // and the first non-blank name and vendor code are kept.
        return rows.GroupBy(row => row.NmId)
            .Select(group => new CommerceProductBasis(
                group.Key,
                group.Select(row => row.Name).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? "",
                group.Select(row => row.VendorCode).FirstOrDefault(code => !string.IsNullOrWhiteSpace(code)) ?? "",
                group.Sum(row => row.Revenue),
                group.Sum(row => row.Units)))
            .ToDictionary(row => row.NmId);
    }

    private static IReadOnlyList<WbAdvertisingZoneInsight> BuildZoneRows(IReadOnlyCollection<PromotionCampaign> campaigns)
    {
        // Only campaigns with status 9, 11 or 4 are counted in the zone rows.
        var activeCampaigns = campaigns
            .Where(campaign => campaign.Status is 9 or 11 or 4)
            .ToArray();
        var searchRows = activeCampaigns
            .SelectMany(campaign => campaign.ProductBids
                .Where(product => product.SearchBidKopecks > 0)
                .Select(product => (campaign.Id, product.NmId, Bid: product.SearchBidKopecks)));
        var recommendationRows = activeCampaigns
            .SelectMany(campaign => campaign.ProductBids
                .Where(product => product.RecommendationsBidKopecks > 0)
                .Select(product => (campaign.Id, product.NmId, Bid: product.RecommendationsBidKopecks)));
        // The overlap zone takes products bidding in both zones, using the larger of the two bids.
        // Example: search 1500 and recommendations 2000 gives 2000.
        var overlapRows = activeCampaigns
            .SelectMany(campaign => campaign.ProductBids
                .Where(product => product.SearchBidKopecks > 0 && product.RecommendationsBidKopecks > 0)
                .Select(product => (campaign.Id, product.NmId, Bid: Math.Max(product.SearchBidKopecks, product.RecommendationsBidKopecks))));

        // Always returns exactly three rows in this order: search, recommendations, then both
        // zones.
        return
        [
            BuildZoneRow("Поиск", searchRows),
            BuildZoneRow("Рекомендации", recommendationRows),
            BuildZoneRow("Обе зоны", overlapRows)
        ];
    }

    /// <summary>
    /// Counts distinct campaigns and distinct NmIds, then converts the average, minimum and maximum
    /// bids from kopecks to rubles by dividing by 100. Example: bids 1500 and 2500 give average 20,
    /// minimum 15 and maximum 25. An empty source yields zero counts and zero bids instead of an
    /// exception.
    /// </summary>
    private static WbAdvertisingZoneInsight BuildZoneRow(
        string name,
        IEnumerable<(long CampaignId, long NmId, int Bid)> source)
    {
        var rows = source.ToArray();
        return new WbAdvertisingZoneInsight
        {
            Zone = name,
            CampaignCount = rows.Select(row => row.CampaignId).Distinct().Count(),
            ProductCount = rows.Select(row => row.NmId).Distinct().Count(),
            AverageBidRubles = rows.Length == 0 ? 0m : rows.Average(row => (decimal)row.Bid) / 100m,
            MinimumBidRubles = rows.Length == 0 ? 0m : rows.Min(row => row.Bid) / 100m,
            MaximumBidRubles = rows.Length == 0 ? 0m : rows.Max(row => row.Bid) / 100m
        };
    }

    /// <summary>
    /// Splits on commas, semicolons, spaces and line breaks. Tokens that fail to parse become 0 and
    /// are dropped, along with non-positive values and duplicates. "12, x;12 -3" gives [12].
    /// </summary>
    private static long[] ParseNmIds(string value) =>
        value.Split([',', ';', ' ', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ParseNmId)
            .Where(nmId => nmId > 0)
            .Distinct()
            .ToArray();

    private static long ParseNmId(string value) =>
        long.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var nmId)
            ? nmId
            : 0;

    /// <summary>
    /// Returns the first value that is not null or whitespace, or an empty string when there is
    /// none.
    /// </summary>
    private static string FirstNotEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";

    private static decimal Divide(decimal numerator, decimal denominator) =>
        denominator == 0 ? 0 : numerator / denominator;

    private sealed record CommerceProductBasis(long NmId, string Name, string VendorCode, decimal Revenue, decimal Units);
    /// <summary>
    /// The CampaignId field is set only on the flattened rows, and CampaignCount only on the merged
    /// rows, which pass 0 for CampaignId.
    /// </summary>
    private sealed record AdvertisingProductBasis(
        long NmId,
        string Name,
        decimal Revenue,
        decimal Spend,
        int Orders,
        long CampaignId,
        int CampaignCount = 1);
}
