/*
 * Shapes Ozon campaign lists and product statistics so that search campaigns can be reported as
 * one organization-level order-payment entry. ReportingCampaigns replaces two or more SEARCH_PROMO
 * campaigns with a single synthetic campaign that uses OrderPaymentId, and IsOrganizationReport
 * recognizes that id. ProductsForReport drops search-campaign product rows for days that history
 * coverage already covers under that id.
 */
namespace SelmeBex.Domain.Promotion;

public static class OzonOrganizationAdvertising
{
    public const string OrderPaymentId = "ozon:order-payment";

    public static IReadOnlyList<OzonAdCampaign> ReportingCampaigns(
        IReadOnlyCollection<OzonAdCampaign> campaigns)
    {
        var searchCount = campaigns.Count(c =>
            string.Equals(c.AdvObjectType, "SEARCH_PROMO", StringComparison.Ordinal));
        // With zero or one search campaign the list is copied as is. With three, all three are
        // replaced by one CPO entry appended after the other campaigns.
        return searchCount <= 1
            ? [.. campaigns]
            : [.. campaigns.Where(c => !string.Equals(c.AdvObjectType, "SEARCH_PROMO", StringComparison.Ordinal)),
            new() {
                Id = OrderPaymentId,
                AdvObjectType = "SEARCH_PROMO",
                PaymentType = "CPO"
            }];
    }

    public static bool IsOrganizationReport(string campaignId)
    {
        return campaignId == OrderPaymentId;
    }

    public static IReadOnlyList<OzonAdProductStatistics> ProductsForReport(
        IReadOnlyCollection<OzonAdCampaign> campaigns,
        IReadOnlyCollection<OzonAdProductStatistics> products,
        IReadOnlyCollection<AdvertisingHistoryCoverage> coverage)
    {
        var selected = campaigns.Where(c => string.Equals(c.AdvObjectType, "SEARCH_PROMO", StringComparison.Ordinal))
            .Select(c => c.Id)
            .ToHashSet(StringComparer.Ordinal);
        // A row is kept if its campaign is not a search campaign, if it has no date, or if
        // coverage for OrderPaymentId does not include that single day.
        return [.. products.Where(row => !selected.Contains(row.CampaignId) ||
            row.Date is not { } day ||
            !OzonAdvertisingHistory.Covers(coverage, OrderPaymentId, day, day))];
    }
}
