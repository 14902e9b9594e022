/*
 * Holds the advertising data collected for one store over the From to To date range, along with a
 * refresh time and a data version. Every collection defaults to an empty array, so an instance
 * built without them has no null lists. Economics and Catalog are excluded from System.Text.Json
 * serialization, so a deserialized snapshot has them empty until they are filled again.
 */
using System.Text.Json.Serialization;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Promotion;

namespace SelmeBex.Services.Advertising;

public sealed record OzonAdvertisingSourceSnapshot
{
    public required string StoreId { get; init; }
    public required DateOnly From { get; init; }
    public required DateOnly To { get; init; }
    /// <summary>
    /// Null when no refresh time was set.
    /// </summary>
    public DateTimeOffset? RefreshedAt { get; init; }
    /// <summary>
    /// Zero unless set.
    /// </summary>
    public int DataVersion { get; init; }
    /// <summary>
    /// Not written to JSON. After a round trip this keeps its empty default.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<MarketplaceProductMetric> Economics { get; init; } =
        Array.Empty<MarketplaceProductMetric>();
    [JsonIgnore]
    public IReadOnlyList<OzonProductCatalogItem> Catalog { get; init; } = Array.Empty<OzonProductCatalogItem>();
    public IReadOnlyList<PromotionKeywordDailyStatistic> QueryDays { get; init; } =
        Array.Empty<PromotionKeywordDailyStatistic>();
    public IReadOnlyList<OzonAdCampaignDay> CampaignDays { get; init; } = Array.Empty<OzonAdCampaignDay>();
    /// <summary>
    /// Coverage, TotalsCoverage and ProductSpendCoverage are separate lists of the same type, and
    /// each is tracked on its own.
    /// </summary>
    public IReadOnlyList<AdvertisingHistoryCoverage> Coverage { get; init; } =
        Array.Empty<AdvertisingHistoryCoverage>();
    public IReadOnlyList<AdvertisingHistoryCoverage> TotalsCoverage { get; init; } =
        Array.Empty<AdvertisingHistoryCoverage>();
    public IReadOnlyList<AdvertisingHistoryCoverage> ProductSpendCoverage { get; init; } =
        Array.Empty<AdvertisingHistoryCoverage>();
    public IReadOnlyList<OzonAdCampaign> Campaigns { get; init; } = Array.Empty<OzonAdCampaign>();
    public IReadOnlyList<OzonAdProductStatistics> Products { get; init; } = Array.Empty<OzonAdProductStatistics>();
    public IReadOnlyList<OzonAdProductStatistics> AllSkuOrderProducts { get; init; } =
        Array.Empty<OzonAdProductStatistics>();
}
