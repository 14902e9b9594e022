/*
 * Private JSON shapes nested in WbApiClient for promotion bids and keyword statistics: request
 * records are filled in and serialized, response records are filled by deserialization, and each
 * wire name is pinned by JsonPropertyName instead of any serializer naming policy.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient : IDisposable
{
    /// <summary>
    /// Groups one campaign's per-product bids; NmBids starts as an empty array, so a body without
    /// that key still deserializes to a non-null collection.
    /// </summary>
    private sealed record PromotionCampaignBidsDto
    {
        [JsonPropertyName("advert_id")]
        public long AdvertId { get; init; }

        [JsonPropertyName("nm_bids")]
        public IReadOnlyCollection<PromotionNmBidDto> NmBids { get; init; } = Array.Empty<PromotionNmBidDto>();
    }

    private sealed record PromotionNmBidDto
    {
        [JsonPropertyName("nm_id")]
        public long NmId { get; init; }

        /// <summary>
        /// The bid is a whole number of kopecks, so 12.50 rubles is carried as 1250.
        /// </summary>
        [JsonPropertyName("bid_kopecks")]
        public int BidKopecks { get; init; }

        [JsonPropertyName("placement")]
        public string Placement { get; init; } = "";
    }

    private sealed record PromotionKeywordStatisticsRequestDto
    {
        /// <summary>
        /// Dates travel as preformatted strings; an unset value is serialized as an empty string,
        /// not omitted.
        /// </summary>
        [JsonPropertyName("from")]
        public string From { get; init; } = "";

        [JsonPropertyName("to")]
        public string To { get; init; } = "";

        [JsonPropertyName("items")]
        public IReadOnlyCollection<PromotionKeywordItemDto> Items { get; init; } = Array.Empty<PromotionKeywordItemDto>();
    }

    private sealed record PromotionKeywordItemDto
    {
        [JsonPropertyName("advert_id")]
        public long AdvertId { get; init; }

        [JsonPropertyName("nm_id")]
        public long NmId { get; init; }
    }

    private sealed record PromotionKeywordStatisticsResponseDto
    {
        [JsonPropertyName("stats")]
        public IReadOnlyCollection<PromotionKeywordStatisticsGroupDto> Stats { get; init; } = Array.Empty<PromotionKeywordStatisticsGroupDto>();
    }

    private sealed record PromotionKeywordDailyStatisticsRequestDto
    {
        [JsonPropertyName("from")]
        public string From { get; init; } = "";

        [JsonPropertyName("to")]
        public string To { get; init; } = "";

        [JsonPropertyName("items")]
        public IReadOnlyCollection<PromotionKeywordDailyItemDto> Items { get; init; } = Array.Empty<PromotionKeywordDailyItemDto>();
    }

    private sealed record PromotionKeywordDailyItemDto
    {
        /// <summary>
        /// Unlike the snake_case keys above, the daily records use camelCase keys, so these
        /// attributes must keep this exact spelling.
        /// </summary>
        [JsonPropertyName("advertId")]
        public long AdvertId { get; init; }

        [JsonPropertyName("nmId")]
        public long NmId { get; init; }
    }

    private sealed record PromotionKeywordDailyStatisticsResponseDto
    {
        [JsonPropertyName("items")]
        public IReadOnlyCollection<PromotionKeywordDailyStatisticsItemDto> Items { get; init; } = Array.Empty<PromotionKeywordDailyStatisticsItemDto>();
    }

    private sealed partial record PromotionKeywordDailyStatisticsItemDto
    {
        [JsonPropertyName("advertId")]
        public long AdvertId { get; init; }

        [JsonPropertyName("nmId")]
        public long NmId { get; init; }

        /// <summary>
        /// The empty-array default keeps DailyStats non-null when a response item has no dailyStats
        /// key.
        /// </summary>
        [JsonPropertyName("dailyStats")]
        public IReadOnlyCollection<PromotionKeywordDailyStatDto> DailyStats { get; init; } = Array.Empty<PromotionKeywordDailyStatDto>();
    }
}
