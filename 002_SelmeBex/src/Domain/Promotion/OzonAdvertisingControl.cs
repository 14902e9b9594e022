/*
 * Names Ozon advertising control kinds and the action recommended for a campaign.
 */
namespace SelmeBex.Domain.Promotion;

public enum OzonAdvertisingControlKind
{
    Unknown,
    Clicks,
    SelectedOrderProducts,
    AllOrderProducts
}

public enum OzonAdvertisingRecommendedAction
{
    None,
    ReviewBid,
    StopCampaign
}
