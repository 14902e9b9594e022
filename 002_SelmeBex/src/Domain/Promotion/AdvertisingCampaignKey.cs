/*
 * Identifies an advertising campaign by store, marketplace short name and campaign id text.
 * FromCampaign uses a non-empty id override, otherwise the numeric id in invariant culture.
 * IsValid requires a non-blank store and id, an id other than "0", and a marketplace of exactly
 * "WB" or "Ozon".
 */
using System.Globalization;

namespace SelmeBex.Domain.Promotion;

public sealed record AdvertisingCampaignKey(string StoreId, string Marketplace, string CampaignId)
{
    public bool IsValid => !string.IsNullOrWhiteSpace(StoreId)
                           && Marketplace is "WB" or "Ozon"
                           && !string.IsNullOrWhiteSpace(CampaignId)
                           && CampaignId != "0";

    public static AdvertisingCampaignKey FromCampaign(PromotionCampaignProfitRow campaign)
    {
        var id = campaign.CampaignIdOverride.Length > 0
            ? campaign.CampaignIdOverride
            : campaign.CampaignId.ToString(CultureInfo.InvariantCulture);
        return new AdvertisingCampaignKey(campaign.StoreId, campaign.MarketplaceShortName, id);
    }
}
