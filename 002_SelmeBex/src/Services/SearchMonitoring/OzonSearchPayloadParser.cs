/*
 * Turns an Ozon search response into one page of products, a raw item count and a next-page token.
 * The root must hold a `widgetStates` object, or a `JsonException` is thrown. Each widget value in
 * it is itself a JSON string, so it is parsed again on its own. Widgets whose key starts with
 * `tileGridDesktop` supply products and counts. Paginator widgets supply the token only when the
 * root has none. Products from all grids are merged, and duplicates with the same `NmId` are
 * removed, keeping the first.
 */
using SelmeBex.Domain.Marketplaces;
using System.Text.Json;

namespace SelmeBex.Services.SearchMonitoring
{
    public sealed record OzonSearchPage
    {
        public IReadOnlyList<WbSearchProduct> Products { get; init; } = Array.Empty<WbSearchProduct>();
        /// <summary>
        /// Counts every grid entry, including entries dropped for a missing SKU or price, so this
        /// can exceed `Products.Count`.
        /// </summary>
        public int ItemCount { get; init; }
        public string? NextPage { get; init; }
    }

    public static class OzonSearchPayloadParser
    {
        public static OzonSearchPage Parse(string json)
        {
            using JsonDocument document = JsonDocument.Parse(json);
            // A missing or non-object `widgetStates` throws rather than giving an empty page;
            // malformed outer JSON already throws from `JsonDocument.Parse`.
            if (!document.RootElement.TryGetProperty("widgetStates", out JsonElement widgetStates) ||
                widgetStates.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException("В ответе Ozon отсутствует объект widgetStates.");
            }

            List<WbSearchProduct> products = new();
            int itemCount = 0;
            // The root token has priority: the paginator lookup below runs only while this is
            // still null.
            string? nextPage = ReadRootNextPage(document.RootElement);
            foreach (JsonProperty widget in widgetStates.EnumerateObject())
            {
                // Widget keys carry a suffix after the first dash, so for example
                // `tileGridDesktop-1-x` is matched as `tileGridDesktop`.
                string widgetName = widget.Name.Split('-', 2)[0];
                if (widget.Value.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                if (widgetName == "tileGridDesktop")
                {
                    // Several grid widgets add to the same list and count.
                    itemCount += ReadProducts(widget.Value.GetString(), products);
                    continue;
                }

                if (nextPage is null &&
                    (widgetName == "infiniteVirtualPaginator" || widgetName == "paginator"))
                {
                    // If a paginator gives no token, `nextPage` stays null and later paginator
                    // widgets are still tried.
                    nextPage = ReadNextPage(widget.Value.GetString());
                }
            }

            // `GroupBy` keeps the first product per `NmId` in encounter order; a SKU seen in two
            // grids is counted twice in `ItemCount` but listed once.
            return new OzonSearchPage
            {
                Products = products
                    .GroupBy(product => product.NmId)
                    .Select(group => group.First())
                    .ToArray(),
                ItemCount = itemCount,
                NextPage = nextPage
            };
        }

        /// <summary>
        /// Returns how many array entries were seen, not how many were added; malformed inner JSON
        /// throws out of `Parse`.
        /// </summary>
        private static int ReadProducts(string? widgetJson, ICollection<WbSearchProduct> products)
        {
            if (string.IsNullOrWhiteSpace(widgetJson))
            {
                return 0;
            }

            using JsonDocument document = JsonDocument.Parse(widgetJson);
            if (!document.RootElement.TryGetProperty("items", out JsonElement items) ||
                items.ValueKind != JsonValueKind.Array)
            {
                return 0;
            }

            int itemCount = 0;
            foreach (JsonElement item in items.EnumerateArray())
            {
                itemCount++;
                long sku = ReadSku(item);
                // Entries without a positive SKU or a `mainState` array are counted but skipped.
                if (sku <= 0 ||
                    !item.TryGetProperty("mainState", out JsonElement mainState) ||
                    mainState.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                // If several states match, the last name and the last `priceV2` result win; a
                // later price state that yields null replaces an earlier price.
                string name = "";
                decimal? currentPrice = null;
                foreach (JsonElement state in mainState.EnumerateArray())
                {
                    if (state.TryGetProperty("id", out JsonElement id) &&
                        id.GetString() == "name" &&
                        state.TryGetProperty("textDS", out JsonElement textDs) &&
                        textDs.TryGetProperty("text", out JsonElement text))
                    {
                        name = text.GetString() ?? "";
                    }

                    if (!state.TryGetProperty("type", out JsonElement type) ||
                        type.GetString() != "priceV2" ||
                        !state.TryGetProperty("priceV2", out JsonElement priceV2) ||
                        !priceV2.TryGetProperty("price", out JsonElement prices) ||
                        prices.ValueKind != JsonValueKind.Array)
                    {
                        continue;
                    }

                    currentPrice = ReadCurrentPrice(prices);
                }

                // Only products with a parsed price above zero are added.
                if (currentPrice is > 0)
                {
                    products.Add(new WbSearchProduct
                    {
                        NmId = sku,
                        Name = name,
                        Price = currentPrice
                    });
                }
            }

            return itemCount;
        }

        /// <summary>
        /// Tries `sku`, then `id`, each as a number or a numeric string; for example `"sku":"abc"`
        /// falls through to `id`. If neither parses, the SKU is read from `action.link`, and 0
        /// means none was found.
        /// </summary>
        private static long ReadSku(JsonElement item)
        {
            foreach (string propertyName in new[] { "sku", "id" })
            {
                if (!item.TryGetProperty(propertyName, out JsonElement value))
                {
                    continue;
                }

                if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long number))
                {
                    return number;
                }

                if (value.ValueKind == JsonValueKind.String &&
                    long.TryParse(value.GetString(), out number))
                {
                    return number;
                }
            }

            return item.TryGetProperty("action", out JsonElement action) &&
                   action.TryGetProperty("link", out JsonElement linkElement)
                ? ReadSkuFromLink(linkElement.GetString())
                : 0;
        }

        /// <summary>
        /// Drops the query and trailing slashes, then parses the text after the last dash:
        /// `/p/name-123456/?a=1` becomes `/p/name-123456`, giving 123456. A path with no dash or a
        /// non-numeric tail gives 0.
        /// </summary>
        private static long ReadSkuFromLink(string? link)
        {
            if (string.IsNullOrWhiteSpace(link))
            {
                return 0;
            }

            string path = link.Split('?', 2)[0].TrimEnd('/');
            int lastDash = path.LastIndexOf('-');
            return lastDash >= 0 && long.TryParse(path[(lastDash + 1)..], out long sku) ? sku : 0;
        }

        /// <summary>
        /// Returns the first entry styled `PRICE` whose text still parses after every non-digit
        /// character is removed, so `1 299 ₽` becomes 1299; returns null if no entry qualifies.
        /// </summary>
        private static decimal? ReadCurrentPrice(JsonElement prices)
        {
            foreach (JsonElement price in prices.EnumerateArray())
            {
                if (price.TryGetProperty("textStyle", out JsonElement textStyle) &&
                    textStyle.GetString() == "PRICE" &&
                    price.TryGetProperty("text", out JsonElement text) &&
                    decimal.TryParse(new string((text.GetString() ?? "").Where(char.IsDigit).ToArray()), out decimal value))
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Accepts only a non-blank string value.
        /// </summary>
        private static string? ReadRootNextPage(JsonElement root) =>
            root.TryGetProperty("nextPage", out JsonElement nextPage) &&
            nextPage.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(nextPage.GetString())
                ? nextPage.GetString()
                : null;

        /// <summary>
        /// Returns null when the widget text is blank or has no `nextPage` property.
        /// </summary>
        private static string? ReadNextPage(string? widgetJson)
        {
            if (string.IsNullOrWhiteSpace(widgetJson))
            {
                return null;
            }

            using JsonDocument document = JsonDocument.Parse(widgetJson);
            return document.RootElement.TryGetProperty("nextPage", out JsonElement nextPage)
                ? nextPage.GetString()
                : null;
        }
    }
}
