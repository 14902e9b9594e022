/*
 * Declares private nested records that System.Text.Json maps to and from JSON bodies used by
 * WbApiClient for promotion query lists, cluster queries and daily limits. Wire names come only
 * from the JsonPropertyName attributes, so C# names differ from keys: CampaignId maps to advert_id
 * in one record and advertId in others.
 */
using System.Text.Json.Serialization;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient : IDisposable
{
    /// <summary>
    /// Uses snake_case keys. Queries starts as an empty array, so an absent "norm_queries" yields
    /// an empty collection rather than null.
    /// </summary>
    private sealed record PromotionMinusQueryItemDto
    {
        [JsonPropertyName("advert_id")]
        public long CampaignId { get; init; }

        [JsonPropertyName("nm_id")]
        public long NmId { get; init; }

        [JsonPropertyName("norm_queries")]
        public IReadOnlyCollection<string> Queries { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// Wraps advert and nm pairs under "items" with camelCase keys, unlike the snake_case record
    /// above.
    /// </summary>
    private sealed record PromotionCamelCaseItemsRequestDto
    {
        [JsonPropertyName("items")]
        public IReadOnlyCollection<PromotionCamelCaseItemDto> Items { get; init; } = Array.Empty<PromotionCamelCaseItemDto>();
    }

    private sealed record PromotionCamelCaseItemDto
    {
        [JsonPropertyName("advertId")]
        public long CampaignId { get; init; }

        [JsonPropertyName("nmId")]
        public long NmId { get; init; }
    }

    private sealed record PromotionClusterQueryListResponseDto
    {
        [JsonPropertyName("items")]
        public IReadOnlyCollection<PromotionClusterQueryItemDto> Items { get; init; } = Array.Empty<PromotionClusterQueryItemDto>();
    }

    private sealed record PromotionClusterQueryItemDto
    {
        [JsonPropertyName("advertId")]
        public long CampaignId { get; init; }

        [JsonPropertyName("nmId")]
        public long NmId { get; init; }

        /// <summary>
        /// An absent "normQueries" keeps this default instance, but its Active and Excluded have no
        /// initializers and stay null.
        /// </summary>
        [JsonPropertyName("normQueries")]
        public PromotionClusterQueriesDto Queries { get; init; } = new PromotionClusterQueriesDto();
    }

    private sealed record PromotionClusterQueriesDto
    {
        [JsonPropertyName("active")]
        public IReadOnlyCollection<string> Active { get; init; }

        [JsonPropertyName("excluded")]
        public IReadOnlyCollection<string> Excluded { get; init; }
    }

    private sealed record DailyLimitsResponseDto
    {
        /// <summary>
        /// Has no initializer, so a response without "adverts" leaves this null and callers must
        /// check it.
        /// </summary>
        [JsonPropertyName("adverts")]
        public DailyLimitDto[] Adverts { get; init; }
    }

    private sealed record DailyLimitDto
    {
        [JsonPropertyName("advertId")]
        public long AdvertId { get; init; }

        [JsonPropertyName("enabled")]
        public bool Enabled { get; init; }

        /// <summary>
        /// These amounts are long, so a fractional JSON number here makes deserialization throw.
        /// </summary>
        [JsonPropertyName("dailyLimit")]
        public long DailyLimit { get; init; }

        [JsonPropertyName("spentToday")]
        public long SpentToday { get; init; }

        [JsonPropertyName("currency")]
        public string Currency { get; init; }

        [JsonPropertyName("carryOverEnabled")]
        public bool CarryOverEnabled { get; init; }

        [JsonPropertyName("valid")]
        public bool Valid { get; init; }

        [JsonPropertyName("requiredLimit")]
        public long RequiredLimit { get; init; }
    }
}
