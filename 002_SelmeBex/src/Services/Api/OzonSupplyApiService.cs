using System.Globalization;
using System.Text.Json;
using SelmeBex.Domain.SupplyExcel;
using static SelmeBex.Services.Api.OzonSellerApiCalls;

namespace SelmeBex.Services.Api;

/// <summary>
/// FBO stock of an Ozon store from the stock analytics (v1/analytics/stocks), one row per SKU and
/// warehouse. It disposes the HttpClient only when it created that client itself.
/// </summary>
public sealed class OzonSupplyApiService : IDisposable
{
    /// <summary>Ozon accepts at most 100 SKUs per stock analytics request.</summary>
    public const int SkuBatchSize = 100;
    private readonly HttpClient _httpClient;
    private readonly bool _ownsHttpClient;

    public OzonSupplyApiService(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? OzonSellerApiHttp.Create(TimeSpan.FromMinutes(3));
        _ownsHttpClient = httpClient is null;
    }

    /// <summary>
    /// Only digit-only SKUs are asked for, each once; with none, no request is sent.
    /// </summary>
    public async Task<IReadOnlyList<OzonSupplyStock>> GetFboStocksAsync(
        string clientId,
        string apiKey,
        IReadOnlyCollection<string> skus,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(skus);
        // Blank, null and non-digit SKUs are dropped. NumberStyles.None rejects signs and
        // separators, so " 123" is trimmed to 123 but "-5" and "1,000" are dropped. Values beyond
        // ulong are dropped too.
        var ids = skus
            .Select(sku => sku?.Trim() ?? "")
            .Where(sku => ulong.TryParse(sku, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var result = new List<OzonSupplyStock>();
        // For example, 150 distinct SKUs make two requests, one of 100 and one of 50.
        foreach (var batch in ids.Chunk(SkuBatchSize))
        {
            progress?.Report($"Остатки Ozon FBO: загружено строк {result.Count:N0}…");
            using var document = await PostAsync(_httpClient, clientId, apiKey, "v1/analytics/stocks", new { skus = batch }, cancellationToken);
            // Rows without a sku are dropped. An empty warehouse_name falls back to cluster_name.
            // Promised adds transit and requested stock, so 3 in transit and 2 requested give 5.
            result.AddRange(Items(document.RootElement, "items")
                .Where(row => Text(row, "sku").Length > 0)
                .Select(row => new OzonSupplyStock
                {
                    Sku = Text(row, "sku"),
                    OfferId = Text(row, "offer_id"),
                    ProductName = Text(row, "name"),
                    WarehouseName = Text(row, "warehouse_name") is { Length: > 0 } warehouse ? warehouse : Text(row, "cluster_name"),
                    FreeToSell = (int)Number(row, "available_stock_count"),
                    Promised = (int)(Number(row, "transit_stock_count") + Number(row, "requested_stock_count")),
                    CustomerReturns = (int)Number(row, "return_from_customer_stock_count")
                }));
        }
        progress?.Report($"Остатки Ozon FBO: загружено строк {result.Count:N0}.");
        return result;
    }

    /// <summary>
    /// Supply orders (v2/supply-order/list, then v2/supply-order/get in batches of 50) with the goods of
    /// each supply (v1/supply-order/bundle).
    /// </summary>
    public async Task<IReadOnlyList<OzonSupplyAcceptance>> GetSupplyAcceptancesAsync(
        string clientId,
        string apiKey,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var orderIds = new List<string>();
        string? lastId = null;
        // Pages hold up to 100 order ids, newest first. Paging stops on an empty page or an empty
        // last_id.
        do
        {
            using var page = await PostAsync(_httpClient, clientId, apiKey, "v2/supply-order/list", new
            {
                filter = new { states = new[] { "COMPLETED", "ACCEPTED_AT_STORAGE_WAREHOUSE", "REPORTS_CONFIRMATION_AWAITING" } },
                last_id = lastId,
                limit = 100,
                sort_by = "ORDER_CREATION",
                sort_dir = "DESC"
            }, cancellationToken);
            var ids = Items(page.RootElement, "order_ids").Select(id => id.ValueKind == JsonValueKind.String ? id.GetString()! : id.GetRawText()).ToArray();
            orderIds.AddRange(ids);
            lastId = ids.Length == 0 ? null : Text(page.RootElement, "last_id") is { Length: > 0 } next ? next : null;
        }
        while (lastId is not null);

        var result = new List<OzonSupplyAcceptance>();
        // Order details are requested 50 ids at a time.
        foreach (var batch in orderIds.Chunk(50))
        {
            progress?.Report($"Поставки Ozon: загружено {result.Count:N0} из {orderIds.Count:N0}…");
            using var orders = await PostAsync(_httpClient, clientId, apiKey, "v2/supply-order/get", new { order_ids = batch }, cancellationToken);
            foreach (var order in Items(orders.RootElement, "orders"))
            {
                foreach (var supply in Items(order, "supplies"))
                {
                    var bundleId = Text(supply, "bundle_id");
                    // The supply's storage warehouse takes precedence over the order's drop-off
                    // warehouse. With neither, the default element makes Number return 0 and Text
                    // return "".
                    var warehouse = order.TryGetProperty("drop_off_warehouse", out var dropOff) ? dropOff : default;
                    if (supply.TryGetProperty("storage_warehouse", out var storage)) warehouse = storage;
                    // Bundle items are loaded per supply, so each supply with a bundle id costs at
                    // least one more request.
                    result.Add(new OzonSupplyAcceptance
                    {
                        SupplyOrderId = Number(order, "order_id"),
                        SupplyId = Number(supply, "supply_id"),
                        OrderNumber = Text(order, "order_number"),
                        State = Text(supply, "state") is { Length: > 0 } state ? state : Text(order, "state"),
                        WarehouseId = Number(warehouse, "warehouse_id"),
                        WarehouseName = Text(warehouse, "name"),
                        CreatedAt = Date(Text(order, "created_date")),
                        AcceptedAt = Date(Text(order, "state_updated_date")),
                        BundleId = bundleId,
                        Items = bundleId.Length == 0 ? [] : await GetBundleItemsAsync(clientId, apiKey, bundleId, cancellationToken)
                    });
                }
            }
        }
        progress?.Report($"Поставки Ozon: загружено {result.Count:N0}.");
        return result;
    }

    private async Task<IReadOnlyList<OzonSupplyAcceptanceItem>> GetBundleItemsAsync(string clientId, string apiKey, string bundleId, CancellationToken cancellationToken)
    {
        var items = new List<OzonSupplyAcceptanceItem>();
        string? lastId = null;
        do
        {
            using var page = await PostAsync(_httpClient, clientId, apiKey, "v1/supply-order/bundle", new { bundle_ids = new[] { bundleId }, is_asc = true, last_id = lastId, limit = 100 }, cancellationToken);
            items.AddRange(Items(page.RootElement, "items").Select(item => new OzonSupplyAcceptanceItem
            {
                Sku = Text(item, "sku"),
                OfferId = Text(item, "offer_id"),
                Barcode = Text(item, "barcode"),
                Name = Text(item, "name"),
                Quantity = (int)Number(item, "quantity"),
                VolumeInLiters = double.TryParse(Text(item, "volume_in_litres"), NumberStyles.Float, CultureInfo.InvariantCulture, out var volume) ? volume : 0
            }));
            // Paging continues only while has_next is JSON true and last_id is non-empty.
            lastId = page.RootElement.TryGetProperty("has_next", out var hasNext) && hasNext.ValueKind == JsonValueKind.True ? Text(page.RootElement, "last_id") : null;
        }
        while (!string.IsNullOrEmpty(lastId));
        return items;
    }

    /// <summary>
    /// Text without an offset is read as UTC, and the date is taken in UTC; unparsable text gives
    /// null.
    /// </summary>
    private static DateOnly? Date(string value)
        => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date) ? DateOnly.FromDateTime(date.UtcDateTime) : null;

    public void Dispose()
    {
        if (_ownsHttpClient)
            _httpClient.Dispose();
    }
}
