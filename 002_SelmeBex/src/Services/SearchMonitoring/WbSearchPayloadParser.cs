using System.Text.Json;
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.SearchMonitoring;

/// <summary>
/// Reads WB search and card responses. Products sit in "products" at the root or under "data";
/// prices come in kopecks.
/// </summary>
public static class WbSearchPayloadParser
{
    /// <summary>
    /// Throws JsonException for text that is not JSON. A response without a products array gives
    /// an empty list; products without a positive id are skipped, and list order is kept.
    /// </summary>
    public static IReadOnlyList<WbSearchProduct> Parse(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("data", out JsonElement data) &&
            data.ValueKind == JsonValueKind.Object)
        {
            root = data;
        }

        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("products", out JsonElement items) ||
            items.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        List<WbSearchProduct> products = new();
        foreach (JsonElement item in items.EnumerateArray())
        {
            long id = item.ValueKind == JsonValueKind.Object ? ReadLong(item, "id") ?? 0 : 0;
            if (id <= 0)
            {
                continue;
            }

            products.Add(new WbSearchProduct
            {
                NmId = id,
                Name = item.TryGetProperty("name", out JsonElement name) && name.ValueKind == JsonValueKind.String
                    ? name.GetString() ?? ""
                    : "",
                Price = ReadPrice(item),
                Rating = ReadDecimal(item, "reviewRating") ?? ReadDecimal(item, "rating"),
                TotalQuantity = (int)Math.Clamp(ReadLong(item, "totalQuantity") ?? 0, 0, int.MaxValue)
            });
        }

        return products;
    }

    /// <summary>
    /// The price after the seller's discount ("product", else "total") of the first size that has
    /// one; older responses carry salePriceU instead. Zero and missing prices give null.
    /// </summary>
    private static decimal? ReadPrice(JsonElement item)
    {
        if (item.TryGetProperty("sizes", out JsonElement sizes) && sizes.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement size in sizes.EnumerateArray())
            {
                if (size.ValueKind == JsonValueKind.Object &&
                    size.TryGetProperty("price", out JsonElement price) &&
                    price.ValueKind == JsonValueKind.Object &&
                    (ReadDecimal(price, "product") ?? ReadDecimal(price, "total")) is { } kopecks &&
                    kopecks > 0)
                {
                    return kopecks / 100m;
                }
            }
        }

        return ReadDecimal(item, "salePriceU") is { } sale && sale > 0 ? sale / 100m : null;
    }

    private static decimal? ReadDecimal(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) &&
        value.ValueKind == JsonValueKind.Number &&
        value.TryGetDecimal(out decimal number)
            ? number
            : null;

    private static long? ReadLong(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) &&
        value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt64(out long number)
            ? number
            : null;
}
