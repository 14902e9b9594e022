/*
 * Reads current Ozon stock for numeric SKUs from two Seller API endpoints and either merges it
 * into one total per SKU or returns it as per-warehouse FBS rows. GetAvailableStocksAsync trims
 * and deduplicates the SKUs, seeds each with zero, and then adds non-negative FBO counts followed
 * by FBS/rFBS free stock, in batches of 100. GetFbsStocksByWarehouseAsync returns the FBS rows
 * themselves and drops non-numeric SKUs instead of failing. Both paths share one HttpClient, a
 * request builder that sets the credential headers, a status check that throws with the start of
 * the response body, and case-insensitive JSON readers that fall back to empty text or zero. With
 * requireValidResponse set, missing or malformed fields throw instead of being passed over.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace SelmeBex.Services.Api;

/// <summary>
/// One FBS/rFBS stock row for a SKU at one warehouse, as built by LoadFbsStocksAsync after it
/// clamps every count to zero or more.
/// </summary>
public sealed record OzonFbsWarehouseStock
{
    public string Sku { get; init; } = "";
    public string OfferId { get; init; } = "";
    public string ProductName { get; init; } = "";
    public string WarehouseId { get; init; } = "";
    public string WarehouseName { get; init; } = "";
    public int Present { get; init; }
    public int Reserved { get; init; }
    /// <summary>
    /// When Present is nonzero, FreeStock never exceeds Present minus Reserved; when Present came
    /// back as zero, Present is rebuilt as FreeStock plus Reserved.
    /// </summary>
    public int FreeStock { get; init; }
}

/// <summary>
/// Точный последний срез остатков Ozon: FBO через аналитику остатков, FBS и rFBS через информацию склада.
/// </summary>
public sealed class OzonSellerStockApiService : IDisposable
{
    /// <summary>
    /// Used for both FBO and FBS requests, so 250 SKUs become calls for 100, 100 and 50.
    /// </summary>
    public const int FbsSkuBatchSize = 100;
    private static readonly Uri BaseUri = new("https://api-seller.ozon.ru/");
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor created the client, so Dispose leaves a caller-supplied
    /// HttpClient open.
    /// </summary>
    private readonly bool _ownsClient;

    public OzonSellerStockApiService(HttpClient? httpClient = null)
    {
        _ownsClient = httpClient is null;
        _httpClient = httpClient ?? OzonSellerApiHttp.Create(TimeSpan.FromMinutes(2));
    }

    /// <summary>
    /// Every requested SKU appears as a key, with 0 when Ozon returns nothing for it. Sums are
    /// computed in checked context, so an int overflow throws OverflowException.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, int>> GetAvailableStocksAsync(
        string clientId,
        string apiKey,
        IReadOnlyCollection<string> sourceSkus,
        CancellationToken cancellationToken,
        bool requireValidResponse = false)
    {
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("Для проверки остатков Ozon нужны Client-Id и Seller API-Key.");
        }

        // Blank and duplicate entries are removed before validation, so " 123 " and "123" count as
        // one SKU.
        var skus = sourceSkus
            .Select(sku => sku?.Trim() ?? "")
            .Where(sku => sku.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (skus.Length == 0)
        {
            return new Dictionary<string, int>(StringComparer.Ordinal);
        }
        // Here a single non-numeric SKU fails the whole call. NumberStyles.None also rejects signs
        // and inner spaces, such as "-5" or "1 2".
        if (skus.Any(sku => !ulong.TryParse(sku, NumberStyles.None, CultureInfo.InvariantCulture, out _)))
        {
            throw new InvalidOperationException("Для проверки остатков переданы некорректные SKU Ozon.");
        }

        // Seeding with zeros fixes the key set, because later steps only add to existing keys and
        // ignore rows for SKUs that were not requested.
        var result = skus.ToDictionary(sku => sku, _ => 0, StringComparer.Ordinal);
        foreach (var batch in skus.Chunk(FbsSkuBatchSize))
        {
            await AddFboStocksAsync(clientId.Trim(), apiKey.Trim(), batch, result, cancellationToken, requireValidResponse);
        }
        // All FBO batches finish before any FBS batch starts, and each request is awaited in turn,
        // never in parallel.
        foreach (var batch in skus.Chunk(FbsSkuBatchSize))
        {
            await AddFbsStocksAsync(clientId.Trim(), apiKey.Trim(), batch, result, cancellationToken, requireValidResponse);
        }
        return result;
    }

    /// <summary>
    /// Для проверки остатка FBS берётся именно free_stock, а не простой present-reserved.
    /// </summary>
    public async Task<IReadOnlyList<OzonFbsWarehouseStock>> GetFbsStocksByWarehouseAsync(
        string clientId,
        string apiKey,
        IReadOnlyCollection<string> skus,
        CancellationToken cancellationToken)
    {
        // Responses are read leniently here because requireValidResponse keeps its false default.
        // If no SKU survives the filter, no request is sent.
        ArgumentNullException.ThrowIfNull(skus);
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("Для получения FBS/rFBS-остатков нужны Client-Id и Seller API-Key.");
        }

        var distinct = skus
            .Select(sku => sku?.Trim() ?? "")
            .Where(sku => ulong.TryParse(sku, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (distinct.Length == 0)
        {
            return [];
        }
        var result = new List<OzonFbsWarehouseStock>();
        foreach (var batch in distinct.Chunk(FbsSkuBatchSize))
        {
            result.AddRange(await LoadFbsStocksAsync(clientId.Trim(), apiKey.Trim(), batch, cancellationToken));
        }
        return result;
    }

    /// <summary>
    /// Posts the batch to v1/analytics/stocks and adds each row's available_stock_count, with
    /// negative counts raised to 0. Several rows for one SKU accumulate. In lenient mode a missing
    /// items array adds nothing, and a missing or unparsable count adds 0.
    /// </summary>
    private async Task AddFboStocksAsync(
        string clientId,
        string apiKey,
        IReadOnlyCollection<string> skus,
        IDictionary<string, int> result,
        CancellationToken cancellationToken,
        bool requireValidResponse)
    {
        var payload = JsonSerializer.Serialize(new { skus });
        using var request = SellerRequest(new Uri(BaseUri, "v1/analytics/stocks"), clientId, apiKey, payload);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, "получения FBO-остатков Ozon", cancellationToken);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        if (!TryProperty(document.RootElement, "items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            if (requireValidResponse)
            {
                throw new InvalidOperationException("Ozon не вернул корректный список FBO-остатков.");
            }
            return;
        }
        foreach (var row in items.EnumerateArray())
        {
            var sku = PropertyText(row, "sku");
            // In strict mode one incomplete row aborts the whole call, and totals from earlier
            // batches are discarded with it.
            if (requireValidResponse && (sku.Length == 0 || !HasInteger(row, "available_stock_count")))
            {
                throw new InvalidOperationException("Ozon вернул неполные FBO-остатки.");
            }
            var available = PropertyInteger(row, "available_stock_count");
            if (result.ContainsKey(sku))
            {
                result[sku] = checked(result[sku] + Math.Max(0, available));
            }
        }
    }

    /// <summary>
    /// Adds per-warehouse free stock for each row, so a SKU with 3 free in one warehouse and 4 in
    /// another gains 7.
    /// </summary>
    private async Task AddFbsStocksAsync(
        string clientId,
        string apiKey,
        IReadOnlyCollection<string> skus,
        IDictionary<string, int> result,
        CancellationToken cancellationToken,
        bool requireValidResponse)
    {
        foreach (var row in await LoadFbsStocksAsync(clientId, apiKey, skus, cancellationToken, requireValidResponse))
        {
            if (result.ContainsKey(row.Sku))
            {
                result[row.Sku] = checked(result[row.Sku] + Math.Max(0, row.FreeStock));
            }
        }
    }

    /// <summary>
    /// Pages through the FBS endpoint, starting from an empty cursor and asking for 1000 rows per
    /// page, for at most 10000 pages. It stops when has_next is false or the returned cursor is
    /// blank or unchanged, which keeps a repeating cursor from looping forever.
    /// </summary>
    private async Task<IReadOnlyList<OzonFbsWarehouseStock>> LoadFbsStocksAsync(
        string clientId,
        string apiKey,
        IReadOnlyCollection<string> skus,
        CancellationToken cancellationToken,
        bool requireValidResponse = false)
    {
        var result = new List<OzonFbsWarehouseStock>();
        var cursor = "";
        for (var page = 0; page < 10000; page++)
        {
            var payload = JsonSerializer.Serialize(new { cursor, limit = 1000, sku = skus });
            using var request = SellerRequest(new Uri(BaseUri, "v2/product/info/stocks-by-warehouse/fbs"), clientId, apiKey, payload);
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            await EnsureSuccessAsync(response, "получения FBS/rFBS-остатков Ozon", cancellationToken);
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            if (TryProperty(document.RootElement, "products", out var products) &&
                products.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in products.EnumerateArray())
                {
                    var sku = PropertyText(row, "sku");
                    // Strict mode accepts a row that has free_stock, or else both present and
                    // reserved; a row without sku always fails.
                    if (requireValidResponse &&
                        (sku.Length == 0 || !HasInteger(row, "free_stock") && (!HasInteger(row, "present") || !HasInteger(row, "reserved"))))
                    {
                        throw new InvalidOperationException("Ozon вернул неполные FBS-остатки.");
                    }
                    // In lenient mode, rows without a sku are skipped.
                    if (string.IsNullOrWhiteSpace(sku))
                    {
                        continue;
                    }
                    var present = Math.Max(0, PropertyInteger(row, "present"));
                    var reserved = Math.Max(0, PropertyInteger(row, "reserved"));
                    // The reported free_stock is used when the field exists; otherwise present
                    // minus reserved, floored at 0.
                    var freeStock = TryProperty(row, "free_stock", out var freeValue)
                        ? Math.Max(0, Integer(freeValue))
                        : Math.Max(0, present - reserved);
                    // For example, present 0, reserved 2 and free_stock 5 give present 7. Present
                    // 10, reserved 12 and free_stock 4 give reserved 10 and free stock 0.
                    if (present == 0)
                    {
                        present = checked(freeStock + reserved);
                    }
                    else
                    {
                        reserved = Math.Min(reserved, present);
                        freeStock = Math.Min(freeStock, present - reserved);
                    }
                    result.Add(new OzonFbsWarehouseStock
                    {
                        Sku = sku,
                        OfferId = FirstNotEmpty(PropertyText(row, "offer_id"), PropertyText(row, "offerId")),
                        ProductName = FirstNotEmpty(PropertyText(row, "product_name"), PropertyText(row, "name")),
                        WarehouseId = PropertyText(row, "warehouse_id"),
                        WarehouseName = PropertyText(row, "warehouse_name"),
                        Present = present,
                        Reserved = reserved,
                        FreeStock = freeStock
                    });
                }
            }
            else if (requireValidResponse)
            {
                throw new InvalidOperationException("Ozon не вернул корректный список FBS-остатков.");
            }
            // Counts as true for a JSON true or for a string that parses as "true".
            var hasNext = PropertyBoolean(document.RootElement, "has_next");
            var next = PropertyText(document.RootElement, "cursor");
            // In strict mode, a promise of another page without a new usable cursor throws instead
            // of ending quietly.
            if (requireValidResponse && hasNext && (string.IsNullOrWhiteSpace(next) || next == cursor))
            {
                throw new InvalidOperationException("Ozon не вернул следующую страницу FBS-остатков.");
            }
            if (!hasNext || string.IsNullOrWhiteSpace(next) || next == cursor)
            {
                break;
            }
            cursor = next;
            // In strict mode, still having a next cursor after the last allowed page throws. In
            // lenient mode the loop simply ends and returns the rows read so far.
            if (requireValidResponse && page == 9999)
            {
                throw new InvalidOperationException("Не удалось получить все страницы FBS-остатков Ozon.");
            }
        }
        return result;
    }

    /// <summary>
    /// The property's text must parse as an Int32, so 3.5 or a value beyond int range fails, while
    /// the JSON string "7" passes.
    /// </summary>
    private static bool HasInteger(JsonElement row, string property) =>
        TryProperty(row, property, out var value) &&
        int.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _);

    /// <summary>
    /// The caller disposes the returned message. TryAddWithoutValidation skips the header format
    /// checks.
    /// </summary>
    private static HttpRequestMessage SellerRequest(Uri uri, string clientId, string apiKey, string payload)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, uri);
        request.Headers.TryAddWithoutValidation("Client-Id", clientId);
        request.Headers.TryAddWithoutValidation("Api-Key", apiKey);
        request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        return request;
    }

    /// <summary>
    /// Cuts the body to 500 characters, giving a message like "Ошибка …: HTTP 403 — {…}", or one
    /// ending in "." when the body is blank.
    /// </summary>
    private static async Task EnsureSuccessAsync(
        HttpResponseMessage response,
        string operation,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (body.Length > 500)
        {
            body = body[..500];
        }
        throw new InvalidOperationException(
            $"Ошибка {operation}: HTTP {(int)response.StatusCode}" +
            (string.IsNullOrWhiteSpace(body) ? "." : " — " + body));
    }

    /// <summary>
    /// Scans the properties in order with a case-insensitive match, so the first name that matches
    /// wins. A non-object element yields false and a default value.
    /// </summary>
    private static bool TryProperty(JsonElement row, string name, out JsonElement value)
    {
        if (row.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in row.EnumerateObject())
            {
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// A null or missing value becomes "", and numbers come back as their JSON text, trimmed.
    /// </summary>
    private static string PropertyText(JsonElement row, string name)
    {
        return TryProperty(row, name, out var value) &&
            value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            ? value.ToString().Trim()
            : "";
    }

    private static int PropertyInteger(JsonElement row, string name)
    {
        return TryProperty(row, name, out var value) ? Integer(value) : 0;
    }

    /// <summary>
    /// Non-integer or out-of-range text becomes 0, so in lenient mode a bad count is treated as no
    /// stock rather than as an error.
    /// </summary>
    private static int Integer(JsonElement value)
    {
        return int.TryParse(
            value.ToString(),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var number)
                ? number
                : 0;
    }

    /// <summary>
    /// Returns "" when every value is blank.
    /// </summary>
    private static string FirstNotEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";

    private static bool PropertyBoolean(JsonElement row, string name)
    {
        return TryProperty(row, name, out var value) &&
            (value.ValueKind == JsonValueKind.True || bool.TryParse(value.ToString(), out var flag) && flag);
    }

    public void Dispose()
    {
        if (_ownsClient)
        {
            _httpClient.Dispose();
        }
    }
}
