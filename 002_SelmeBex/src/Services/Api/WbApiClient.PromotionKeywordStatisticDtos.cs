/*
 * Holds the JSON shapes that WbApiClient reads and writes for promotion keyword statistics, all as
 * nested private records. Daily data nests by date: an item carries daily entries, and each entry
 * pairs a date string with one value record. Grouped statistics tie advert_id and nm_id to a list
 * of per-keyword figures. The minus request reuses that id pair with a list of normalized queries.
 * Initializers give strings, nested records and collections non-null defaults, so keys missing
 * from a response leave empty values rather than null.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient : IDisposable
{
    private sealed partial record PromotionKeywordDailyStatisticsItemDto
    {
        /// <summary>
        /// System.Text.Json builds the record through this constructor and then sets only the keys
        /// present, so a response without the daily list keeps it empty instead of null.
        /// </summary>
        public PromotionKeywordDailyStatisticsItemDto()
        {
            DailyStats = [];
        }
    }

    private sealed record PromotionKeywordDailyStatDto
    {
        /// <summary>
        /// The date stays a raw string and nothing here parses it, so whatever format the response
        /// uses passes through unchanged.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("date")]
        public string Date { get; init; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("stat")]
        public PromotionKeywordDailyValueDto Stat { get; init; } = new();
    }

    private sealed record PromotionKeywordDailyValueDto
    {
        /// <summary>
        /// Keys here are camelCase (normQuery, avgPos), unlike the snake_case keys (norm_query,
        /// avg_pos) of PromotionKeywordStatisticDto, so the two records cannot read each other's
        /// JSON.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("normQuery")]
        public string NormQuery { get; init; } = string.Empty;

        /// <summary>
        /// Counts such as views and clicks are decimal like the money fields, so fractional JSON
        /// numbers deserialize without error.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("views")]
        public decimal Views { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("clicks")]
        public decimal Clicks { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("orders")]
        public decimal Orders { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("atbs")]
        public decimal Atbs { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("avgPos")]
        public decimal AveragePosition { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("cpm")]
        public decimal Cpm { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("cpc")]
        public decimal Cpc { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("spend")]
        public decimal Spend { get; init; }
    }

    private sealed record PromotionKeywordStatisticsGroupDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("advert_id")]
        public long AdvertId { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("nm_id")]
        public long NmId { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("stats")]
        public IReadOnlyCollection<PromotionKeywordStatisticDto> Stats { get; init; } = [];
    }

    private sealed record PromotionKeywordStatisticDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("norm_query")]
        public string NormQuery { get; init; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("views")]
        public decimal Views { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("clicks")]
        public decimal Clicks { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("orders")]
        public decimal Orders { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("atbs")]
        public decimal Atbs { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("avg_pos")]
        public decimal AveragePosition { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("cpm")]
        public decimal Cpm { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("cpc")]
        public decimal Cpc { get; init; }

        /// <summary>
        /// cost and spend map to separate properties, and neither is derived from the other here.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("cost")]
        public decimal Cost { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("spend")]
        public decimal Spend { get; init; }
    }

    private sealed record PromotionKeywordMinusRequestDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("advert_id")]
        public long AdvertId { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("nm_id")]
        public long NmId { get; init; }

        /// <summary>
        /// Left unset, this serializes as an empty JSON array rather than null.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("norm_queries")]
        public IReadOnlyCollection<string> NormQueries { get; init; } = [];
    }

    private sealed partial record PromotionExpenseDto
    {
        /// <summary>
        /// There is no JsonPropertyName on these members, so their keys come from the serializer
        /// options in use. Renaming a property changes its key.
        /// </summary>
        public decimal UpdateSum { get; init; }

        /// <summary>
        /// Null when the key is missing or null. A value the serializer cannot read as a date fails
        /// the whole deserialization.
        /// </summary>
        public DateTimeOffset? CreateDate { get; init; }

        public string? CampaignName { get; init; }

        public string? CampaignStatus { get; init; }
    }
}
