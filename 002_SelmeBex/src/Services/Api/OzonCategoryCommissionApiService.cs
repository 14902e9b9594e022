/*
 * Builds a list of Ozon description categories for a store, each with commission, acquiring and
 * last-mile figures where they can be found. It reads the category tree, then pages through the
 * store's products to map each product id to a category/type key. It then reads per-product
 * commission percentages by sales scheme, and after that price data for acquiring and delivery
 * amounts. All products in one category feed a single shared record in which the first usable
 * value per field wins. Every request goes through one POST helper that sends the Client-Id and
 * Api-Key headers and throws on a non-success status.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Services.Api;

public sealed class OzonCategoryCommissionApiService : IDisposable
{
    /// <summary>
    /// The trailing slash matters: new Uri(BaseUri, "v1/...") appends the relative path instead of
    /// replacing the last segment.
    /// </summary>
    private static readonly Uri BaseUri = new("https://api-seller.ozon.ru/");
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Set only when the client was created here, so Dispose never disposes a client the caller
    /// passed in and still uses.
    /// </summary>
    private readonly bool _ownsHttpClient;

    public OzonCategoryCommissionApiService(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? OzonSellerApiHttp.Create(TimeSpan.FromMinutes(3));
        _ownsHttpClient = httpClient is null;
    }

    /// <summary>
    /// Throws for non-Ozon stores or blank credentials before any request is sent. Disabled leaves
    /// are dropped and the result is sorted by DisplayName, ignoring case under the current
    /// culture.
    /// </summary>
    public async Task<IReadOnlyList<OzonCategoryCommission>> LoadAsync(
        StoreProfile store,
        string apiKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (store.Marketplace != MarketplaceKind.Ozon)
        {
            throw new InvalidOperationException("Категории Ozon можно загрузить только для Ozon-магазина.");
        }

        if (string.IsNullOrWhiteSpace(store.ClientId) || string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("Для загрузки категорий нужны Client ID и Seller API-Key Ozon.");
        }

        using var tree = await PostAsync(store, apiKey, "v1/description-category/tree", new { language = "RU" }, cancellationToken);
        // The leaves are parsed while the tree document is still alive, because JsonElement values
        // become unusable once their JsonDocument is disposed.
        var leaves = OzonCategoryTreeParser.Parse(tree.RootElement);
        Dictionary<CategoryKey, CommissionPair> commissions;
        // The product-based rates are optional: any failure other than cancellation leaves an
        // empty map, so the categories are still returned with every rate null.
        try
        {
            commissions = await LoadExistingProductCommissionsAsync(store, apiKey, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            commissions = [];
        }

        return leaves
            .Where(leaf => !leaf.Disabled)
            .GroupBy(leaf => new CategoryKey(leaf.CategoryId, leaf.TypeId))
            .Select(group =>
            {
                var leaf = group.First();
                // When no key matches, commission stays null and every rate property below becomes
                // null through the ?. operator.
                commissions.TryGetValue(group.Key, out var commission);
                return new OzonCategoryCommission
                {
                    DescriptionCategoryId = leaf.CategoryId,
                    TypeId = leaf.TypeId,
                    Name = leaf.Name,
                    Path = leaf.Path,
                    FboCommissionRate = commission?.FboRate,
                    FbsCommissionRate = commission?.FbsRate,
                    RfbsCommissionRate = commission?.RfbsRate,
                    AcquiringRate = commission?.AcquiringRate,
                    FboLastMileAmount = commission?.FboLastMile,
                    FbsLastMileAmount = commission?.FbsLastMile
                };
            })
            .OrderBy(category => category.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Works in two phases: collect product id to category key, then read each product's
    /// commissions into one CommissionPair per key.
    /// </summary>
    private async Task<Dictionary<CategoryKey, CommissionPair>> LoadExistingProductCommissionsAsync(
        StoreProfile store,
        string apiKey,
        CancellationToken cancellationToken)
    {
        var productKeys = new Dictionary<long, CategoryKey>();
        var productLastId = "";
        // The page cap bounds the loop at 1000 pages of up to 1000 products each, even if the
        // cursor never ends.
        for (var page = 0; page < 1000; page++)
        {
            using var response = await PostAsync(store, apiKey, "v4/product/info/attributes", new
            {
                filter = new { offer_id = Array.Empty<string>(), product_id = Array.Empty<string>(), sku = Array.Empty<string>(), visibility = "ALL" },
                last_id = productLastId,
                limit = 1000,
                sort_dir = "ASC"
            }, cancellationToken);
            var root = response.RootElement;
            if (!root.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Array)
            {
                break;
            }

            foreach (var item in result.EnumerateArray())
            {
                var productId = Long(item, "id");
                var categoryId = Long(item, "description_category_id");
                var typeId = Long(item, "type_id");
                // Products with a missing, zero or unparseable id or category are skipped; a zero
                // type id is still accepted as part of the key.
                if (productId > 0 && categoryId > 0)
                {
                    productKeys[productId] = new CategoryKey(categoryId, typeId);
                }
            }

            var nextId = String(root, "last_id");
            // Stops on a short page (for example 437 items), on an empty cursor, or when the
            // cursor repeats the previous one, which would otherwise refetch the same page.
            if (result.GetArrayLength() < 1000 || string.IsNullOrWhiteSpace(nextId) || string.Equals(nextId, productLastId, StringComparison.Ordinal))
            {
                break;
            }

            productLastId = nextId;
        }

        var rates = new Dictionary<CategoryKey, CommissionPair>();
        // Product ids are sent as strings, 1000 per request.
        foreach (var chunk in productKeys.Keys.Chunk(1000))
        {
            using var response = await PostAsync(store, apiKey, "v3/product/info/list", new
            {
                offer_id = Array.Empty<string>(),
                product_id = chunk.Select(value => value.ToString()).ToArray(),
                sku = Array.Empty<string>()
            }, cancellationToken);
            if (!response.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var item in items.EnumerateArray())
            {
                var productId = Long(item, "id");
                if (!productKeys.TryGetValue(productId, out var key) ||
                    !item.TryGetProperty("commissions", out var commissions) ||
                    commissions.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                // Several products can share a key, so their commissions accumulate into one
                // shared instance. Each ??= keeps the first nonzero value per field.
                if (!rates.TryGetValue(key, out var commission))
                {
                    commission = new CommissionPair();
                    rates[key] = commission;
                }

                foreach (var fee in commissions.EnumerateArray())
                {
                    var percent = Decimal(fee, "percent");
                    // Accepts both percent and fraction forms: 15 becomes 0.15, 0.15 stays, 250
                    // becomes 2.5 and is clamped to 1. Negatives clamp to 0 and are skipped.
                    if (percent > 1) percent /= 100m;
                    percent = Math.Clamp(percent, 0, 1);
                    if (percent == 0) continue;

                    var schema = String(fee, "sale_schema").ToUpperInvariant();
                    // RFBS is tested first because "RFBS" and "REALFBS" both contain "FBS" and
                    // would otherwise fill the FBS rate.
                    if (schema.Contains("RFBS", StringComparison.Ordinal) || schema.Contains("REALFBS", StringComparison.Ordinal))
                    {
                        commission.RfbsRate ??= percent;
                    }
                    else if (schema.Contains("FBS", StringComparison.Ordinal))
                    {
                        commission.FbsRate ??= percent;
                    }
                    else if (schema.Contains("FBO", StringComparison.Ordinal) || schema.Contains("FBP", StringComparison.Ordinal))
                    {
                        commission.FboRate ??= percent;
                    }
                    else
                    {
                        // A scheme matching none of the known names fills both the FBO and FBS
                        // rates if they are still empty.
                        commission.FboRate ??= percent;
                        commission.FbsRate ??= percent;
                    }
                }
            }
        }

        // Цены товаров приходят отдельным методом; неудача этого запасного пути
        // не должна удалять уже найденные комиссии.
        try
        {
            await LoadPriceComponentsAsync(store, apiKey, productKeys, rates, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation still aborts the whole load, while other errors keep the rates gathered
            // so far.
            throw;
        }
        catch
        {
        }

        return rates;
    }

    /// <summary>
    /// Mutates rates in place and may add entries for categories that had no commission data.
    /// </summary>
    private async Task LoadPriceComponentsAsync(
        StoreProfile store,
        string apiKey,
        Dictionary<long, CategoryKey> productKeys,
        Dictionary<CategoryKey, CommissionPair> rates,
        CancellationToken cancellationToken)
    {
        foreach (var chunk in productKeys.Keys.Chunk(1000))
        {
            // Each chunk is requested once with an empty cursor and a limit equal to the chunk
            // size; no cursor from the response is followed.
            using var response = await PostAsync(store, apiKey, "v5/product/info/prices", new
            {
                cursor = "",
                filter = new { product_id = chunk.Select(value => value.ToString()).ToArray(), visibility = "ALL" },
                limit = 1000
            }, cancellationToken);
            if (!response.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var item in items.EnumerateArray())
            {
                var productId = Long(item, "product_id");
                if (!productKeys.TryGetValue(productId, out var key))
                {
                    continue;
                }

                if (!rates.TryGetValue(key, out var commission))
                {
                    commission = new CommissionPair();
                    rates[key] = commission;
                }

                // The acquiring amount is turned into a share of the price. For example, acquiring
                // 30 on a price of 1500 gives 0.02.
                var acquiringRate = ResolveAcquiringRate(Decimal(item, "acquiring"), ProductPrice(item));
                if (acquiringRate > 0)
                {
                    commission.AcquiringRate ??= acquiringRate;
                }

                // In this response, commissions is an object of amounts, unlike the array of
                // percentages read earlier.
                if (!item.TryGetProperty("commissions", out var commissionValue) ||
                    commissionValue.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // Last-mile values are kept as money amounts, not rates; the first positive amount
                // per category wins.
                var fboLastMile = Decimal(commissionValue, "fbo_deliv_to_customer_amount");
                if (fboLastMile > 0) commission.FboLastMile ??= fboLastMile;

                var fbsLastMile = Decimal(commissionValue, "fbs_deliv_to_customer_amount");
                if (fbsLastMile > 0) commission.FbsLastMile ??= fbsLastMile;
            }
        }
    }

    /// <summary>
    /// Returns a parsed JsonDocument that the caller owns and must dispose, as every caller does
    /// with using.
    /// </summary>
    private async Task<JsonDocument> PostAsync(
        StoreProfile store,
        string apiKey,
        string relativePath,
        object payload,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(BaseUri, relativePath))
        {
            Content = JsonContent.Create(payload)
        };
        // Credentials are trimmed so stray whitespace in stored values does not reach the headers.
        request.Headers.TryAddWithoutValidation("Client-Id", store.ClientId.Trim());
        request.Headers.TryAddWithoutValidation("Api-Key", apiKey.Trim());
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // The message carries the path, numeric status, reason phrase and response body, if
            // any, so the cause shows without extra logging.
            throw new InvalidOperationException(
                $"Ozon API {relativePath}: {(int)response.StatusCode} {response.ReasonPhrase}" +
                (string.IsNullOrWhiteSpace(body) ? "" : $" · {body}"));
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // ParseAsync reads the whole stream before the response is disposed, so the returned
        // document does not depend on it.
        return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Never returns null: a missing property gives "" and non-string kinds give their raw JSON
    /// text, so the number 123 gives "123".
    /// </summary>
    private static string String(JsonElement value, string propertyName)
    {
        if (!value.TryGetProperty(propertyName, out var property)) return "";
        return property.ValueKind == JsonValueKind.String ? property.GetString() ?? "" : property.ToString();
    }

    /// <summary>
    /// Returns 0 for a missing property, for numbers that do not fit Int64 or have fractions, and
    /// for unparseable text; numeric strings such as "123" are parsed.
    /// </summary>
    private static long Long(JsonElement value, string propertyName)
    {
        if (!value.TryGetProperty(propertyName, out var property)) return 0;
        return property.ValueKind == JsonValueKind.Number
            ? property.TryGetInt64(out var parsed) ? parsed : 0
            : long.TryParse(property.ToString(), out var fallback) ? fallback : 0;
    }

    /// <summary>
    /// Strings are parsed with the invariant culture, so "12.5" reads the same on any machine;
    /// anything unparseable gives 0.
    /// </summary>
    private static decimal Decimal(JsonElement value, string propertyName)
    {
        if (!value.TryGetProperty(propertyName, out var property)) return 0;
        return property.ValueKind == JsonValueKind.Number
            ? property.TryGetDecimal(out var parsed) ? parsed : 0
            : decimal.TryParse(property.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var fallback) ? fallback : 0;
    }

    /// <summary>
    /// Gives 0 when either input is zero or negative, and caps the result at 1. For example, 30 /
    /// 1500 = 0.02, and 2000 / 1500 is clamped to 1.
    /// </summary>
    public static decimal ResolveAcquiringRate(decimal acquiringAmount, decimal productPrice) =>
        acquiringAmount <= 0 || productPrice <= 0 ? 0 : Math.Clamp(acquiringAmount / productPrice, 0, 1);

    /// <summary>
    /// Uses price.price when it is positive, otherwise price.old_price; a missing or non-object
    /// price gives 0, which makes the acquiring rate 0.
    /// </summary>
    private static decimal ProductPrice(JsonElement item)
    {
        if (!item.TryGetProperty("price", out var price) || price.ValueKind != JsonValueKind.Object)
        {
            return 0;
        }

        var marketingPrice = Decimal(price, "price");
        return marketingPrice > 0 ? marketingPrice : Decimal(price, "old_price");
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }

    /// <summary>
    /// As a record struct it has value equality, so it works as both the dictionary key and the
    /// GroupBy key.
    /// </summary>
    private readonly record struct CategoryKey(long CategoryId, long TypeId);

    /// <summary>
    /// A mutable class, so the instance stored in the dictionary is updated in place. A null field
    /// means nothing has been found yet, which is what lets ??= keep the first value.
    /// </summary>
    private sealed class CommissionPair
    {
        public decimal? FboRate { get; set; }
        public decimal? FbsRate { get; set; }
        public decimal? RfbsRate { get; set; }
        public decimal? FboLastMile { get; set; }
        public decimal? FbsLastMile { get; set; }
        public decimal? AcquiringRate { get; set; }
    }
}
