/*
 * Records describing the JSON exchanged with the product-card listing endpoint: a filter sent with
 * requests, and a response carrying a page of cards plus a cursor. Nested records hold each card's
 * photos, sizes and characteristics. All are private to WbApiClient and use init-only properties.
 * Their lists default to empty, so an absent array leaves an empty list rather than null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace SelmeBex.Services.Api;
public sealed partial class WbApiClient : IDisposable
{
    private sealed partial record ProductCardsCursorRequest;

    private sealed record ProductCardsFilter
    {
        [JsonPropertyName("withPhoto")]
        public int WithPhoto { get; init; }

        [JsonPropertyName("textSearch")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? TextSearch { get; init; }
    }

    private sealed record ProductCardsResponse
    {
        public List<ProductCardDto> Cards { get; init; } = [];

        /// <summary>
        /// Defaults to an empty cursor so a response without one still yields readable values.
        /// </summary>
        public ProductCardsCursorResponse Cursor { get; init; } = new();
    }

    private sealed record ProductCardsCursorResponse
    {
        public string UpdatedAt { get; init; } = "";

        public int NmId { get; init; }

        public int Total { get; init; }
    }

    private sealed record ProductCardDto
    {
        public int NmId { get; init; }

        public string? VendorCode { get; init; }

        public string? Brand { get; init; }

        public string? Title { get; init; }

        public string? SubjectName { get; init; }

        public bool? NeedKiz { get; init; }

        public List<ProductPhotoDto> Photos { get; init; } = [];

        public List<ProductSizeDto> Sizes { get; init; } = [];

        public List<ProductCharacteristicDto> Characteristics { get; init; } = [];
    }

    private sealed record ProductPhotoDto
    {
        public string? Big { get; init; }

        public string? C516x688 { get; init; }

        public string? C246x328 { get; init; }

        public string? Square { get; init; }

        public string? Tm { get; init; }
    }

    private sealed record ProductSizeDto
    {
        public int ChrtId { get; init; }

        public string? TechSize { get; init; }

        public string? WbSize { get; init; }

        public List<string> Skus { get; init; } = [];
    }

    private sealed record ProductCharacteristicDto
    {
        public string? Name { get; init; }

        /// <summary>
        /// Kept as a raw JsonElement because it can hold any JSON shape; being nullable, an absent
        /// value stays null.
        /// </summary>
        public JsonElement? Value { get; init; }
    }
}
