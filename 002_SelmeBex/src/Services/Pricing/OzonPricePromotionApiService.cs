/*
 * Reads and writes product prices for one Ozon seller store through the seller HTTP API.
 * GetPricesAsync pages through the price list with a cursor and turns each item into a
 * MarketplacePriceCatalogItem. It then drops duplicates and calls GetProductMappingsAsync to swap
 * in SKUs and names from the product info list. UpdatePricesAsync sends price changes in batches
 * and throws when the response lists item errors. Every request goes through SendForJsonAsync, and
 * the JSON helpers accept fields at the root or under "result", as numbers or strings, falling
 * back to 0 or an empty string.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Pricing;
using SelmeBex.Services.Api;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace SelmeBex.Services.Pricing;

public sealed class OzonPricePromotionApiService : IDisposable
{
    private const string BaseUrl = "https://api-seller.ozon.ru";

    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor built the client itself, so Dispose leaves a caller-supplied
    /// HttpClient to its owner.
    /// </summary>
    private readonly bool _ownsClient;

    public OzonPricePromotionApiService(HttpClient? httpClient = null)
    {
        _ownsClient = httpClient is null;
        _httpClient = httpClient ?? OzonSellerApiHttp.Create(TimeSpan.FromMinutes(3));
    }

    public async Task<IReadOnlyList<MarketplacePriceCatalogItem>> GetPricesAsync(
        StoreProfile store,
        string apiKey,
        CancellationToken cancellationToken)
    {
        ValidateCredentials(store, apiKey);

        var result = new List<MarketplacePriceCatalogItem>();
        // An empty cursor asks for the first page; later pages use the cursor returned by the
        // previous response.
        var cursor = "";
        // Remembers every cursor already followed, so a response that repeats one ends the loop;
        // the 10,000-page cap is a second bound.
        var seenCursors = new HashSet<string>(StringComparer.Ordinal);
        for (var page = 0; page < 10_000; page++)
        {
            var payload = JsonSerializer.Serialize(new { filter = new { visibility = "ALL" }, cursor, limit = 1000 });
            using var response = await SendForJsonAsync(store, apiKey, HttpMethod.Post, "/v5/product/info/prices", payload, "цен товаров Ozon", cancellationToken);
            var items = FindArray(response.RootElement, "items");
            foreach (var item in items)
            {
                var productId = Text(item, "product_id", "productId");
                var sku = Text(item, "sku", "fbo_sku", "fbs_sku");
                var offerId = Text(item, "offer_id", "offerId");
                var price = FindObject(item, "price");
                // Takes the first positive value in this order, nested price fields before
                // item-level ones. For example, marketing_seller_price 0 and marketing_price 1290
                // give 1290. If none is positive the result is 0 and the item is skipped below.
                var currentPrice = FirstPositive(
                    Number(price, "marketing_seller_price"),
                    Number(price, "marketing_price"),
                    Number(price, "price"),
                    Number(price, "retail_price"),
                    Number(item, "marketing_seller_price"),
                    Number(item, "marketing_price"),
                    Number(item, "price"));
                // The catalog id prefers sku, then offer id, then Ozon's product id; items with no
                // id at all or no positive price are dropped.
                var marketplaceProductId = FirstNotEmpty(sku, offerId, productId);
                if (marketplaceProductId.Length == 0 || currentPrice <= 0) continue;

                // BasePrice falls back to the current price when no old_price is positive.
                // Currency falls back from the price object to the item, then the store, then
                // "RUB".
                result.Add(new MarketplacePriceCatalogItem
                {
                    Marketplace = MarketplaceKind.Ozon,
                    ProductId = marketplaceProductId,
                    PlatformProductId = productId,
                    OfferId = offerId,
                    ProductName = FirstNotEmpty(Text(item, "name", "product_name"), offerId, marketplaceProductId),
                    CurrentPrice = currentPrice,
                    BasePrice = FirstPositive(Number(price, "old_price"), Number(item, "old_price"), currentPrice),
                    MinimumPrice = FirstPositive(Number(price, "min_price"), Number(item, "min_price")),
                    OldPrice = FirstPositive(Number(price, "old_price"), Number(item, "old_price")),
                    CurrencyCode = FirstNotEmpty(Text(price, "currency_code"), Text(item, "currency_code"), store.CurrencyCode, "RUB")
                });
            }

            // The next cursor may sit at the root or inside a "result" object.
            var nextCursor = FirstNotEmpty(Text(response.RootElement, "cursor"), Text(FindObject(response.RootElement, "result"), "cursor"));
            // Paging stops on an empty page, a missing cursor or a cursor seen before.
            if (items.Count == 0 || nextCursor.Length == 0 || !seenCursors.Add(nextCursor)) break;
            cursor = nextCursor;
        }

        // Duplicates are grouped by platform product id, ignoring case, and the last occurrence
        // wins. For example, a product_id returned on two pages keeps the later page's data.
        var unique = result
            .GroupBy(item => FirstNotEmpty(item.PlatformProductId, item.ProductId, item.OfferId), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .ToArray();
        // Mappings are keyed by PlatformProductId with ordinal comparison, the same key used in
        // the lookup below.
        var mappings = await GetProductMappingsAsync(store, apiKey, unique, cancellationToken);
        // A mapped item takes its first SKU as ProductId and keeps all SKUs as
        // EconomicsProductIds. The mapping's name is used when it is not blank; unmapped items
        // pass through unchanged.
        return unique
            .Select(item => mappings.TryGetValue(item.PlatformProductId, out var mapping)
                ? item with
                {
                    ProductId = mapping.Skus.FirstOrDefault() ?? item.ProductId,
                    EconomicsProductIds = mapping.Skus,
                    ProductName = FirstNotEmpty(mapping.ProductName, item.ProductName)
                }
                : item)
            .ToArray();
    }

    /// <summary>
    /// Builds a dictionary from Ozon product id to its name and SKUs by querying the product info
    /// list for every platform id in the catalog.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, OzonProductMapping>> GetProductMappingsAsync(
        StoreProfile store,
        string apiKey,
        IReadOnlyCollection<MarketplacePriceCatalogItem> catalog,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, OzonProductMapping>(StringComparer.Ordinal);
        // Blank ids are excluded and repeats removed, so an empty catalog sends no request and
        // returns an empty dictionary.
        var productIds = catalog
            .Select(item => item.PlatformProductId)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Ids are sent 1000 per request.
        foreach (var chunk in productIds.Chunk(1000))
        {
            var payload = JsonSerializer.Serialize(new { product_id = chunk });
            using var response = await SendForJsonAsync(store, apiKey, HttpMethod.Post, "/v3/product/info/list", payload, "сопоставления SKU Ozon", cancellationToken);
            foreach (var item in FindArray(response.RootElement, "items"))
            {
                // Items whose id cannot be found under any of these names are skipped.
                var id = FirstNotEmpty(Text(item, "id", "product_id"), Text(item, "productId"));
                if (id.Length == 0) continue;
                // SKUs come from each entry of the "sources" array; blanks are dropped and
                // case-insensitive repeats removed, so the list can be empty.
                var skus = FindArray(item, "sources")
                    .Select(source => Text(source, "sku"))
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // A later response item with the same id overwrites the earlier one.
                result[id] = new OzonProductMapping { ProductName = Text(item, "name", "product_name"), Skus = skus };
            }
        }
        return result;
    }

    /// <summary>
    /// Pushes new prices to Ozon, one request per batch of up to 1000 updates.
    /// </summary>
    public async Task UpdatePricesAsync(
        StoreProfile store,
        string apiKey,
        IReadOnlyCollection<OzonPriceUpdate> source,
        CancellationToken cancellationToken)
    {
        ValidateCredentials(store, apiKey);
        // Updates with a non-positive price are skipped silently. If one batch reports errors the
        // method throws, earlier batches stay applied and later ones are not sent.
        foreach (var updates in source.Where(static update => update.Price > 0).Chunk(1000))
        {
            var prices = updates.Select(update =>
            {
                var product = update.Product;
                // The old price is never below the new one. Price 900 with OldPrice 800 sends 900.
                // Price 900 with no update old price and product OldPrice 1200 sends 1200. With
                // neither, 900 is sent.
                var oldPrice = update.OldPrice is > 0 ? Math.Max(update.OldPrice.Value, update.Price)
                    : product.OldPrice > 0 ? Math.Max(product.OldPrice, update.Price) : update.Price;
                // min_price is capped at the new price, and an empty string is sent when the
                // product has no positive minimum.
                var dictionary = new Dictionary<string, object?>
                {
                    ["currency_code"] = FirstNotEmpty(product.CurrencyCode, store.CurrencyCode, "RUB"),
                    ["price"] = Money(update.Price),
                    ["old_price"] = Money(oldPrice),
                    ["min_price"] = product.MinimumPrice > 0 ? Money(Math.Min(product.MinimumPrice, update.Price)) : ""
                };
                // product_id is added only when PlatformProductId is plain digits, with no sign or
                // spaces. offer_id is added when present, so an entry may carry either, both or
                // neither.
                if (long.TryParse(product.PlatformProductId, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var platformProductId)) dictionary["product_id"] = platformProductId;
                if (!string.IsNullOrWhiteSpace(product.OfferId)) dictionary["offer_id"] = product.OfferId;
                return dictionary;
            }).ToArray();

            var payload = JsonSerializer.Serialize(new { prices });
            using var response = await SendForJsonAsync(store, apiKey, HttpMethod.Post, "/v1/product/import/prices", payload, "обновления цен Ozon", cancellationToken);
            // Collects messages from a top-level "errors" array and from the "errors" of each
            // "result" item, drops blanks and case-insensitive repeats, and keeps at most five.
            var errors = FindArray(response.RootElement, "errors")
                .Select(ReadError)
                .Concat(FindArray(response.RootElement, "result").SelectMany(item => FindArray(item, "errors")).Select(ReadError))
                .Where(error => error.Length > 0)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .Take(5)
                .ToArray();
            if (errors.Length > 0) throw new InvalidOperationException("Ozon не применил часть цен: " + string.Join("; ", errors));
        }
    }

    /// <summary>
    /// Sends one authenticated request and returns the parsed body; callers must dispose the
    /// returned JsonDocument, and elements read from it are only valid until then.
    /// </summary>
    private async Task<JsonDocument> SendForJsonAsync(
        StoreProfile store,
        string apiKey,
        HttpMethod method,
        string path,
        string? payload,
        string operation,
        CancellationToken cancellationToken)
    {
        ValidateCredentials(store, apiKey);
        using var request = new HttpRequestMessage(method, BaseUrl + path);
        // Credentials are trimmed before being sent as headers.
        request.Headers.TryAddWithoutValidation("Client-Id", store.ClientId.Trim());
        request.Headers.TryAddWithoutValidation("Api-Key", apiKey.Trim());
        if (payload is not null)
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // The body is read before checking the status so an error response can be quoted in the
        // exception.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var details = ReadApiError(body);
            throw new InvalidOperationException($"Ошибка {operation}: HTTP {(int)response.StatusCode}{(details.Length == 0 ? "." : " — " + details)}");
        }
        // A blank successful body parses as an empty object, so the helpers find nothing instead
        // of failing; a non-JSON body throws JsonException.
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
    }

    /// <summary>
    /// Searches root[name] first, then a "result" array when name itself is "result", then
    /// result[name]; anything else yields an empty list.
    /// </summary>
    private static IReadOnlyList<JsonElement> FindArray(JsonElement root, string name)
    {
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var direct) && direct.ValueKind == JsonValueKind.Array)
            return direct.EnumerateArray().ToArray();
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("result", out var result))
        {
            if (result.ValueKind == JsonValueKind.Array && name == "result") return result.EnumerateArray().ToArray();
            if (result.ValueKind == JsonValueKind.Object && result.TryGetProperty(name, out var nested) && nested.ValueKind == JsonValueKind.Array)
                return nested.EnumerateArray().ToArray();
        }
        return Array.Empty<JsonElement>();
    }

    /// <summary>
    /// Returns default when missing, an element of kind Undefined, which makes Number and Text
    /// return 0 and "".
    /// </summary>
    private static JsonElement FindObject(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object
            ? value
            : default;

    /// <summary>
    /// Returns the first named property that holds a number or a numeric string parsed with
    /// invariant culture; an unparsable value moves on to the next name, and 0 means not found.
    /// </summary>
    private static decimal Number(JsonElement root, params string[] names)
    {
        if (root.ValueKind != JsonValueKind.Object) return 0m;
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var value)) continue;
            if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number)) return number;
            if (value.ValueKind == JsonValueKind.String && decimal.TryParse(value.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out number)) return number;
        }
        return 0m;
    }

    private static long Integer(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var value)) continue;
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)) return number;
            if (value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out number)) return number;
        }
        return 0;
    }

    /// <summary>
    /// Stops at the first name that exists even if its value is null or an object, giving ""
    /// without trying later names. Numbers come back as raw text, so 123456 becomes "123456".
    /// </summary>
    private static string Text(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var value)) continue;
            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString()?.Trim() ?? "",
                JsonValueKind.Number => value.GetRawText(),
                _ => ""
            };
        }
        return "";
    }

    private static bool? Boolean(JsonElement root, string name)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var value)) return null;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(value.GetString(), out var parsed) => parsed,
            _ => null
        };
    }

    private static DateTimeOffset? Date(JsonElement root, params string[] names)
        => DateTimeOffset.TryParse(Text(root, names), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;

    /// <summary>
    /// Returns 0 when no value is positive.
    /// </summary>
    private static decimal FirstPositive(params decimal[] values)
        => values.FirstOrDefault(value => value > 0);

    /// <summary>
    /// Null entries are allowed; the chosen value is trimmed, and "" is returned when all are
    /// blank.
    /// </summary>
    private static string FirstNotEmpty(params string[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";

    /// <summary>
    /// Rounds to two places away from zero with a dot separator, so 1234.565 gives "1234.57".
    /// </summary>
    private static string Money(decimal value)
        => decimal.Round(value, 2, MidpointRounding.AwayFromZero).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    private static string ReadError(JsonElement value)
        => FirstNotEmpty(Text(value, "message"), Text(value, "description"), Text(value, "code"));

    /// <summary>
    /// Extracts message, error or code from a JSON error body. A non-JSON or empty body lands in
    /// the catch, which returns the trimmed text cut to 300 characters.
    /// </summary>
    private static string ReadApiError(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return FirstNotEmpty(Text(document.RootElement, "message"), Text(document.RootElement, "error"), Text(document.RootElement, "code"));
        }
        catch
        {
            return body.Trim().Length <= 300 ? body.Trim() : body.Trim()[..300];
        }
    }

    private static void ValidateCredentials(StoreProfile store, string apiKey)
    {
        // Runs at each public entry and again per request, so a non-Ozon store or blank Client-Id
        // or key fails before any network call.
        if (store.Marketplace != MarketplaceKind.Ozon || string.IsNullOrWhiteSpace(store.ClientId) || string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException("Для автопилота Ozon нужны Client-Id и Seller API-Key.");
    }

    public void Dispose()
    {
        if (_ownsClient) _httpClient.Dispose();
    }

    /// <summary>
    /// Holds the name and SKU list read for one Ozon product id by GetProductMappingsAsync.
    /// </summary>
    private sealed record OzonProductMapping
    {
        public string ProductName { get; init; } = "";
        public IReadOnlyCollection<string> Skus { get; init; } = Array.Empty<string>();
    }
}
