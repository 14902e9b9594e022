/*
 * Private JSON shapes the client uses for sales-funnel and promotion-campaign data, both request
 * bodies it writes and responses it reads with System.Text.Json. Only members marked with
 * JsonPropertyName have fixed wire names.
 */
using System.Text.Json.Serialization;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient : IDisposable {
    private sealed partial record SalesFunnelProductDto;

    private sealed record SalesFunnelDayDto {
        public string? Date { get; init; }
        public int OpenCount { get; init; }
        public int CartCount { get; init; }
        public int OrderCount { get; init; }
        public decimal OrderSum { get; init; }
        public int BuyoutCount { get; init; }
        public decimal BuyoutSum { get; init; }
        public int AddToWishlistCount { get; init; }
    }

    private sealed record PromotionSubjectDto {
        public int Id { get; init; }
        public string? Name { get; init; }
        public int Count { get; init; }
    }

    private sealed record PromotionProductDto {
        /// <summary>
        /// The wire field "nm" fills NmId.
        /// </summary>
        [JsonPropertyName("nm")]
        public long NmId { get; init; }
        public string? Title { get; init; }
        public int SubjectId { get; init; }
    }

    /// <summary>
    /// The required members make the compiler reject any construction that leaves name, products,
    /// bid type or payment type unset.
    /// </summary>
    private sealed record CreatePromotionCampaignDto {
        [JsonPropertyName("name")]
        public required string Name { get; init; }

        [JsonPropertyName("nms")]
        public required IReadOnlyCollection<long> NmIds { get; init; }

        [JsonPropertyName("bid_type")]
        public required string BidType { get; init; }

        [JsonPropertyName("payment_type")]
        public required string PaymentType { get; init; }

        /// <summary>
        /// Omitted from the request body when null, so placements are sent only when supplied.
        /// </summary>
        [JsonPropertyName("placement_types")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyCollection<string>? PlacementTypes { get; init; }
    }

    private sealed record PromotionCampaignsResponseDto {
        /// <summary>
        /// Starts empty, so a response without an adverts field still yields a list rather than
        /// null.
        /// </summary>
        public List<PromotionCampaignDto> Adverts { get; init; } = [];
    }

    private sealed record PromotionCampaignDto {
        public long Id { get; init; }

        [JsonPropertyName("bid_type")]
        public string? BidType { get; init; }

        public int Status { get; init; }
        /// <summary>
        /// Settings and Timestamps start as new objects, so they are non-null when the JSON omits
        /// them.
        /// </summary>
        public PromotionCampaignSettingsDto Settings { get; init; } = new();
        public PromotionCampaignTimestampsDto Timestamps { get; init; } = new();

        [JsonPropertyName("nm_settings")]
        public List<PromotionNmSettingDto> NmSettings { get; init; } = [];
    }

    private sealed partial record PromotionCampaignPlacementsDto(bool? Search, bool? Recommendations);
}
