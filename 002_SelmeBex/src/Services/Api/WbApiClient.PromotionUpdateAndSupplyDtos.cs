/*
 * Declares the private request and response shapes that WbApiClient serializes with
 * System.Text.Json. They cover bodies for renaming a promotion campaign, toggling its search and
 * recommendation placements, and adding or deleting its products. They also cover the envelopes
 * read back from the supplies endpoints and the cursor-paged product-cards request. Properties
 * marked with JsonPropertyName use fixed wire names, and the others are matched by whatever naming
 * options the client's serializer applies. Collections default to empty, so an unset one is
 * written as [] and a response missing the field leaves an empty list.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient : IDisposable
{
    private sealed record RenamePromotionCampaignDto
    {
        /// <summary>
        /// The rename body keys the id as advertId, while the placement body below spells it
        /// advert_id, so the two DTOs are not interchangeable.
        /// </summary>
        [JsonPropertyName("advertId")]
        public long CampaignId { get; init; }

        [JsonPropertyName("name")]
        public string Name { get; init; } = "";
    }

    private sealed record PromotionPlacementsRequestDto
    {
        [JsonPropertyName("placements")]
        public IReadOnlyCollection<PromotionPlacementUpdateDto> Placements { get; init; } = Array.Empty<PromotionPlacementUpdateDto>();
    }

    private sealed record PromotionPlacementUpdateDto
    {
        [JsonPropertyName("advert_id")]
        public long CampaignId { get; init; }

        [JsonPropertyName("placements")]
        public PromotionPlacementsDto Placements { get; init; } = new();
    }

    private sealed record PromotionPlacementsDto
    {
        [JsonPropertyName("search")]
        public bool Search { get; init; }

        [JsonPropertyName("recommendations")]
        public bool Recommendations { get; init; }
    }

    private sealed record PromotionProductsUpdateDto
    {
        /// <summary>
        /// Both lists are always written, as [] when left unset, rather than as null.
        /// </summary>
        [JsonPropertyName("add")]
        public IReadOnlyCollection<long> AddNmIds { get; init; } = Array.Empty<long>();

        [JsonPropertyName("delete")]
        public IReadOnlyCollection<long> DeleteNmIds { get; init; } = Array.Empty<long>();
    }

    // ── WB Supplies API DTOs ────────────────────────────────────────
    private sealed record SupplyPage(
        IReadOnlyList<SupplyListItemDto> Supplies,
        long Next,
        bool Paginated);

    private sealed class SupplyListEnvelopeDto
    {
        public List<SupplyListItemDto> Supplies { get; set; } = new();
        public long Next { get; set; }
    }

    private sealed class SupplyListItemDto
    {
        /// <summary>
        /// Nullable, so a list item without supplyID reads as null instead of being confused with
        /// id 0.
        /// </summary>
        [JsonPropertyName("supplyID")]
        public long? SupplyId { get; set; }
        public string? CreateDate { get; set; }
        public string? FactDate { get; set; }
    }

    private sealed class SupplyDetailDto
    {
        public string? CreateDate { get; set; }
        public string? FactDate { get; set; }
        public string? WarehouseName { get; set; }
        public string? ActualWarehouseName { get; set; }
        /// <summary>
        /// Non-nullable, so a response that omits this field reads as 0.
        /// </summary>
        public int AcceptedQuantity { get; set; }
    }

    private sealed class SupplyGoodsEnvelopeDto
    {
        public List<SupplyGoodDto> Goods { get; set; } = new();
    }

    private sealed class SupplyGoodDto
    {
        public string? Barcode { get; set; }
        public string? VendorCode { get; set; }

        /// <summary>
        /// Non-nullable like AcceptedQuantity, so a good without nmID deserializes with NmId 0.
        /// </summary>
        [JsonPropertyName("nmID")]
        public long NmId { get; set; }
        public string? TechSize { get; set; }
        public int AcceptedQuantity { get; set; }
    }

    private sealed record ProductCardsRequest
    {
        [JsonPropertyName("settings")]
        public required ProductCardsSettings Settings { get; init; }
    }

    private sealed record ProductCardsSettings
    {
        [JsonPropertyName("sort")]
        public required ProductCardsSort Sort { get; init; }

        [JsonPropertyName("cursor")]
        public required ProductCardsCursorRequest Cursor { get; init; }

        [JsonPropertyName("filter")]
        public required ProductCardsFilter Filter { get; init; }
    }

    private sealed record ProductCardsSort
    {
        [JsonPropertyName("ascending")]
        public bool Ascending { get; init; }
    }

    private sealed partial record ProductCardsCursorRequest
    {
        [JsonPropertyName("limit")]
        public int Limit { get; init; }

        [JsonPropertyName("updatedAt")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? UpdatedAt { get; init; }

        [JsonPropertyName("nmID")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? NmId { get; init; }
    }
}
