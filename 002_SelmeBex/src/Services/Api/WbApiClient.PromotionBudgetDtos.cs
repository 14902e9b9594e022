/*
 * Nested private records that shape the JSON bodies of promotion statistics, campaign budget,
 * budget deposit and per-item calls for System.Text.Json. Explicit property names fix the wire
 * spelling, which mixes camelCase (advertIds, advertId) with snake_case (sum_price, advert_id,
 * cashback_sum). Renaming a C# property here therefore leaves the JSON unchanged.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient
{
    private sealed partial record PromotionStatProductDto
    {
        public long NmId { get; init; }
        public string Name { get; init; }
        public int Views { get; init; }
        public int Clicks { get; init; }
        public int Atbs { get; init; }
        public int Orders { get; init; }
        public decimal Sum { get; init; }

        /// <summary>
        /// Only this member carries an explicit name; the other statistics properties bind by their
        /// C# names under whatever serializer options are in use.
        /// </summary>
        [JsonPropertyName("sum_price")]
        public decimal SumPrice { get; init; }
    }

    private sealed record PromotionCampaignBudgetsRequestDto
    {
        /// <summary>
        /// Defaults to an empty array, so an unset request serializes as an empty list instead of
        /// null.
        /// </summary>
        [JsonPropertyName("advertIds")]
        public long[] AdvertIds { get; init; } = Array.Empty<long>();
    }

    private sealed record PromotionCampaignBudgetsResponseDto
    {
        [JsonPropertyName("adverts")]
        public PromotionCampaignBudgetItemDto[] Adverts { get; init; }
    }

    private sealed record PromotionCampaignBudgetItemDto
    {
        [JsonPropertyName("advertId")]
        public long AdvertId { get; init; }

        [JsonPropertyName("currency")]
        public string Currency { get; init; }

        [JsonPropertyName("total")]
        public decimal TotalRubles { get; init; }
    }

    private sealed record PromotionBudgetDepositRequestDto
    {
        [JsonPropertyName("sum")]
        public int AmountRubles { get; init; }

        /// <summary>
        /// Omitted from the body when null, so the cashback fields are sent only when set. Sum,
        /// type and return are always written, as 0 or false by default.
        /// </summary>
        [JsonPropertyName("cashback_sum")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? CashbackRubles { get; init; }

        [JsonPropertyName("cashback_percent")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? CashbackPercent { get; init; }

        [JsonPropertyName("type")]
        public int SourceType { get; init; }

        [JsonPropertyName("return")]
        public bool ReturnBudget { get; init; }
    }

    private sealed record PromotionBudgetDepositResponseDto
    {
        /// <summary>
        /// Nullable, so a response without "total" reads as null rather than 0.
        /// </summary>
        [JsonPropertyName("total")]
        public decimal? TotalRubles { get; init; }
    }

    private sealed record PromotionSnakeCaseItemsRequestDto
    {
        /// <summary>
        /// Starts empty, so an unset request writes an empty items array, not null.
        /// </summary>
        [JsonPropertyName("items")]
        public IReadOnlyCollection<PromotionSnakeCaseItemDto> Items { get; init; } = Array.Empty<PromotionSnakeCaseItemDto>();
    }

    private sealed record PromotionSnakeCaseItemDto
    {
        [JsonPropertyName("advert_id")]
        public long CampaignId { get; init; }

        [JsonPropertyName("nm_id")]
        public long NmId { get; init; }
    }

    private sealed record PromotionMinusQueryListResponseDto
    {
        [JsonPropertyName("items")]
        public IReadOnlyCollection<PromotionMinusQueryItemDto> Items { get; init; } = Array.Empty<PromotionMinusQueryItemDto>();
    }
}
