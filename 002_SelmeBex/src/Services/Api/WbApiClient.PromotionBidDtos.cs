/*
 * Declares the private data shapes that WbApiClient sends and reads with System.Text.Json for
 * promotion campaign bidding: campaign settings and timestamps, current per-product bids, the
 * minimum-bid request with its nested response, and the bid update request. Snake_case wire names
 * are pinned with JsonPropertyName, and the other properties take whatever names the serializer
 * options produce. Every property is init-only, so an instance cannot change after it is built.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient : IDisposable
{
    private sealed partial record PromotionCampaignPlacementsDto
    {
    }

    private sealed record PromotionCampaignSettingsDto
    {
        public PromotionCampaignPlacementsDto? Placements { get; init; }

        public string? Name { get; init; }

        [JsonPropertyName("payment_type")]
        public string? PaymentType { get; init; }
    }

    private sealed record PromotionCampaignTimestampsDto
    {
        public DateTimeOffset? Created { get; init; }

        public DateTimeOffset? Updated { get; init; }

        public DateTimeOffset? Started { get; init; }
    }

    private sealed record PromotionNmSettingDto
    {
        [JsonPropertyName("nm_id")]
        public long NmId { get; init; }

        /// <summary>
        /// Starts as a zero-bid instance, so a response without bids_kopecks gives 0 for both
        /// placements instead of null; amounts are in kopecks.
        /// </summary>
        [JsonPropertyName("bids_kopecks")]
        public PromotionCurrentBidsDto BidsKopecks { get; init; } = new();
    }

    private sealed record PromotionCurrentBidsDto
    {
        public int Search { get; init; }

        public int Recommendations { get; init; }
    }

    private sealed record PromotionMinimumBidsRequestDto
    {
        [JsonPropertyName("advert_id")]
        public long AdvertId { get; init; }

        [JsonPropertyName("nm_ids")]
        public IReadOnlyCollection<long> NmIds { get; init; } = Array.Empty<long>();

        [JsonPropertyName("payment_type")]
        public string PaymentType { get; init; } = "";

        [JsonPropertyName("placement_types")]
        public IReadOnlyCollection<string> PlacementTypes { get; init; } = Array.Empty<string>();
    }

    private sealed record PromotionMinimumBidsResponseDto
    {
        /// <summary>
        /// The response nests twice: each product entry carries its own list of type and value
        /// pairs.
        /// </summary>
        public List<PromotionMinimumBidProductDto> Bids { get; init; } = new();
    }

    private sealed record PromotionMinimumBidProductDto
    {
        [JsonPropertyName("nm_id")]
        public long NmId { get; init; }

        public List<PromotionMinimumBidValueDto> Bids { get; init; } = new();
    }

    private sealed record PromotionMinimumBidValueDto
    {
        public string Type { get; init; } = "";

        public int Value { get; init; }
    }

    private sealed partial record PromotionBidsRequestDto
    {
        [JsonPropertyName("bids")]
        public IReadOnlyCollection<PromotionCampaignBidsDto> Bids { get; init; } = Array.Empty<PromotionCampaignBidsDto>();
    }
}
