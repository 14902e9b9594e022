/*
 * Private records that model the JSON for promotion expenses and full campaign statistics. The
 * statistics nest campaign totals, then daily figures, then figures per app type with their Nms
 * lists, alongside booster position entries. Only code inside this client can create or read them.
 */
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient : IDisposable
{
    private sealed partial record PromotionExpenseDto
    {
        /// <summary>
        /// Properties marked with JsonPropertyName bind to wire keys that differ from their own
        /// names. The rest bind by property name under the serializer's naming rules.
        /// </summary>
        [JsonPropertyName("advertId")]
        public long AdvertId { get; init; }

        [JsonPropertyName("updSum")]
        public decimal Amount { get; init; }

        /// <summary>
        /// Nullable, so an absent updTime gives null instead of a default date.
        /// </summary>
        [JsonPropertyName("updTime")]
        public DateTimeOffset? UpdatedAt { get; init; }

        [JsonPropertyName("paymentType")]
        public string? PaymentType { get; init; }
    }

    private sealed record PromotionFullStatDto
    {
        public long AdvertId { get; init; }

        public int Views { get; init; }

        public int Clicks { get; init; }

        public int Atbs { get; init; }

        public int Orders { get; init; }

        public decimal Sum { get; init; }

        [JsonPropertyName("sum_price")]
        public decimal SumPrice { get; init; }

        /// <summary>
        /// Lists start empty, so an absent array gives an empty list rather than null.
        /// </summary>
        public List<PromotionStatDayDto> Days { get; init; } = [];

        public List<PromotionBoosterStatDto> BoosterStats { get; init; } = [];
    }

    private sealed record PromotionStatDayDto
    {
        /// <summary>
        /// Kept as the raw string; nothing here parses it into a date.
        /// </summary>
        public string Date { get; init; }

        public int Views { get; init; }

        public int Clicks { get; init; }

        public int Atbs { get; init; }

        public int Orders { get; init; }

        public decimal Sum { get; init; }

        [JsonPropertyName("sum_price")]
        public decimal SumPrice { get; init; }

        public List<PromotionStatAppDto> Apps { get; init; } = [];
    }

    private sealed record PromotionStatAppDto
    {
        public int AppType { get; init; }

        public int Views { get; init; }

        public int Clicks { get; init; }

        public int Atbs { get; init; }

        public int Orders { get; init; }

        public decimal Sum { get; init; }

        [JsonPropertyName("sum_price")]
        public decimal SumPrice { get; init; }

        public List<PromotionStatProductDto> Nms { get; init; } = [];
    }

    private sealed record PromotionBoosterStatDto
    {
        public string Date { get; init; }

        /// <summary>
        /// The nm key fills NmId, paired with its average position for that Date.
        /// </summary>
        [JsonPropertyName("nm")]
        public long NmId { get; init; }

        [JsonPropertyName("avg_position")]
        public decimal AveragePosition { get; init; }
    }
}
