/*
 * Describes how one store's advertising campaign is controlled by stock rules, maps Ozon campaign
 * fields to a control kind, and says which campaign states may be switched.
 */
namespace SelmeBex.Domain.Promotion;

public sealed record OzonAdvertisingControlSetting
{
    public string StoreId { get; init; } = "";
    public string CampaignId { get; init; } = "";
    public OzonAdvertisingControlKind Kind { get; init; }
    public int MinimumStock { get; init; }
    public PromotionStockControlMode StockMode { get; init; } = PromotionStockControlMode.AnySize;
    public string[] ControlledSkus { get; init; } = Array.Empty<string>();
    public bool PausedByRule { get; init; }
    public bool ManualHold { get; init; }
    public string[] PausedSkus { get; init; } = Array.Empty<string>();
    public string State { get; init; } = "";
    public DateTimeOffset StateObservedAt { get; init; }
    public DateTimeOffset? LastCheckedAt { get; init; }
    public string LastAction { get; init; } = "";
    public string LastError { get; init; } = "";
}

public static class OzonAdvertisingControlPolicy
{
    /// <summary>
    /// Exact, case-sensitive match against four states; any other value, including an empty string,
    /// yields false.
    /// </summary>
    public static bool CanChangeState(string state) => state is "CAMPAIGN_STATE_RUNNING" or "CAMPAIGN_STATE_INACTIVE" or "CAMPAIGN_STATE_STOPPED" or "CAMPAIGN_STATE_PLANNED";
    /// <summary>
    /// The when guard applies to both the "SKU" and the empty-type patterns, so either maps to
    /// Clicks only when PaymentType is exactly "CPC"; a "SKU" campaign paying "CPO" falls through
    /// to Unknown.
    /// </summary>
    public static OzonAdvertisingControlKind ResolveKind(OzonAdCampaign campaign) => campaign.AdvObjectType switch
    {
        "ALL_SKU_PROMO" => OzonAdvertisingControlKind.AllOrderProducts,
        "SEARCH_PROMO" => OzonAdvertisingControlKind.SelectedOrderProducts,
        "SKU" or "" when campaign.PaymentType == "CPC" => OzonAdvertisingControlKind.Clicks,
        _ => OzonAdvertisingControlKind.Unknown
    };
}
