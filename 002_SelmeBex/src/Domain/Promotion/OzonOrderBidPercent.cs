/*
 * Derives one bid percent for Ozon ad campaigns from per-product order bids or from daily rows,
 * and lists the SKUs a campaign covers. Common and Skus both rely on Choose to pick a campaign's
 * products. Apply uses Common for search campaigns and the caller's value for all-SKU campaigns. A
 * bid is reported only when exactly one distinct positive value exists; otherwise the result is
 * null.
 */
namespace SelmeBex.Domain.Promotion;

public readonly record struct OzonOrderBidProduct(
    string Sku, bool Enabled, decimal BidPercent, string CampaignId);

public static class OzonOrderBidPercent
{
    public static decimal? Common(
        string campaignId, string advObjectType,
        IReadOnlyList<OzonOrderBidProduct> products)
    {
        // Zero and negative bids are dropped before Distinct, so bids 5, 5, 0 leave just 5, while
        // 5 and 7 leave two values and the result is null.
        decimal[] bids = [.. Choose(campaignId, advObjectType, products)
            .Select(product => product.BidPercent)
            .Where(bid => bid > decimal.Zero)
            .Distinct()];
        return bids.Length == 1 ? bids[0] : null;
    }

    public static decimal? Latest(IReadOnlyList<(DateOnly Day, decimal BidPercent)> rows)
    {
        var live = rows.Where(row => row.BidPercent > decimal.Zero).ToArray();
        if (live.Length == 0) return null;
        // Only the latest day that has a positive bid counts: rows (day1, 4), (day2, 6), (day2, 0)
        // give 6, and two different positive bids on day2 give null.
        var day = live.Max(row => row.Day);
        decimal[] bids = [.. live.Where(row => row.Day == day)
            .Select(row => row.BidPercent)
            .Distinct()];
        return bids.Length == 1 ? bids[0] : null;
    }

    public static IReadOnlyList<OzonAdCampaign> Apply(
        IReadOnlyList<OzonAdCampaign> campaigns,
        IReadOnlyList<OzonOrderBidProduct> products,
        decimal? allSkuBid)
    {
        return [.. campaigns.Select(campaign =>
        {
            if (campaign.AdvObjectType == "ALL_SKU_PROMO")
            {
                // A missing or non-positive caller bid leaves the campaign's existing BidPercent
                // unchanged.
                return allSkuBid is > decimal.Zero
                    ? campaign with { BidPercent = allSkuBid.Value }
                    : campaign;
            }
            // Campaign types other than ALL_SKU_PROMO and SEARCH_PROMO pass through unchanged.
            if (campaign.AdvObjectType != "SEARCH_PROMO") return campaign;
            var bid = Common(campaign.Id, campaign.AdvObjectType, products);
            return bid is > decimal.Zero
                ? campaign with { BidPercent = bid.Value }
                : campaign;
        })];
    }

    public static string[] Skus(
        string campaignId,
        string advObjectType,
        IReadOnlyList<OzonOrderBidProduct> products)
    {
        // Empty SKUs are dropped and duplicates are removed by exact ordinal comparison.
        return [.. Choose(campaignId, advObjectType, products).Select(product => product.Sku)
            .Where(sku => sku.Length > 0)
            .Distinct(StringComparer.Ordinal)];
    }

    private static OzonOrderBidProduct[] Choose(
        string campaignId, string advObjectType,
        IReadOnlyList<OzonOrderBidProduct> products)
    {
        // An all-SKU campaign takes every enabled product, whatever campaign id the product
        // carries.
        if (advObjectType == "ALL_SKU_PROMO")
        {
            return [.. products.Where(product => product.Enabled)];
        }

        var campaign = products.Where(product =>
            product.Enabled &&
            string.Equals(product.CampaignId, campaignId, StringComparison.Ordinal)).ToArray();
        // The fallback to all enabled products applies only when nothing matches and no product
        // carries any campaign id. Once any product has an id, an unmatched campaign gets an empty
        // array.
        return campaign.Length > 0 || products.Any(product => product.CampaignId.Length > 0)
            ? campaign
            : [.. products.Where(product => product.Enabled)];
    }
}
