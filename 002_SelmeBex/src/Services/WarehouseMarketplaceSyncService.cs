/*
 * Refreshes a warehouse book with per-warehouse stock for each Wildberries and Ozon store in the
 * store catalog, then saves Wildberries stock history and office metrics when those stores are
 * supplied. NeedsRefresh reads the book's sync states to decide whether a run is due. SyncAsync
 * walks the stores one by one: it loads each token, fetches rows through LoadWildberriesAsync or
 * LoadOzonAsync, and folds them into the book with MarketplaceWarehouseSynchronizer.Apply, so each
 * store builds on the previous store's result. Unit costs are read once from user preferences and
 * matched to every row through ResolveCost. A failing store is recorded as a message and the loop
 * goes on, but cancellation stops the whole run.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.SupplyExcel;
using SelmeBex.Domain.Warehouse;
using SelmeBex.Services.Api;
using SelmeBex.Services.MarketplaceReferences;
using SelmeBex.Services.Security;
using SelmeBex.Services.Warehouse;

namespace SelmeBex.Services;

/// <summary>
/// Holds optional persistence stores plus its own token vault and preferences service; the API
/// clients are created per SyncAsync call.
/// </summary>
public sealed class WarehouseMarketplaceSyncService
{
    /// <summary>
    /// A store synced 5 hours ago counts as fresh; one synced 7 hours ago is due again.
    /// </summary>
    private static readonly TimeSpan AutomaticRefreshInterval = TimeSpan.FromHours(6);
    /// <summary>
    /// Captured once, when the class's static fields are initialized, and compared with sync times
    /// so a store holding aggregate WB stock is refreshed once per process run even while its sync
    /// is still fresh.
    /// </summary>
    private static readonly DateTimeOffset ProcessStartedAt = DateTimeOffset.Now;
    /// <summary>
    /// Each optional store may be null, and a null store turns off its step: history saving, office
    /// metric saving, or the Ozon catalog SKU lookup.
    /// </summary>
    private readonly WarehouseStockHistoryStore? _stockHistoryStore;
    private readonly WarehouseOfficeMetricsStore? _officeMetricsStore;
    private readonly MarketplaceReferenceDataStore? _referenceStore;
    private readonly TokenVaultService _tokenVault = new();
    private readonly UserPreferencesService _preferencesService = new();

    public WarehouseMarketplaceSyncService(
        WarehouseStockHistoryStore? stockHistoryStore = null,
        WarehouseOfficeMetricsStore? officeMetricsStore = null,
        MarketplaceReferenceDataStore? referenceStore = null)
    {
        _stockHistoryStore = stockHistoryStore;
        _officeMetricsStore = officeMetricsStore;
        _referenceStore = referenceStore;
    }

    /// <summary>
    /// Returns true as soon as one Wildberries or Ozon store has no sync state, has a state older
    /// than the refresh interval, or is fresh but holds aggregate WB stock synced before this
    /// process started. Stores on other marketplaces are ignored, and an empty or fully fresh list
    /// gives false.
    /// </summary>
    public static bool NeedsRefresh(
        WarehouseBook book,
        IReadOnlyCollection<StoreProfile> stores,
        DateTimeOffset now)
    {
        foreach (var store in stores.Where(store =>
            store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon))
        {
            // Only the first state with a matching store id (ordinal compare) is used.
            var state = book.MarketplaceSyncStates.FirstOrDefault(candidate =>
                string.Equals(candidate.StoreId, store.Id, StringComparison.Ordinal));
            if (state is not null)
            {
                if (now - state.SyncedAt.ToUniversalTime() < AutomaticRefreshInterval)
                {
                    // A fresh sync without aggregate stock needs nothing more.
                    if (!HasAggregateWbStock(book, store.Id))
                    {
                        continue;
                    }

                    // Fresh aggregate stock written during this process is kept; if it came from
                    // an earlier run, control falls through to a refresh.
                    if (state.SyncedAt.ToUniversalTime() >= ProcessStartedAt.ToUniversalTime())
                    {
                        continue;
                    }
                }
            }

            // Reached for a missing state, a stale state, or aggregate stock left by an earlier
            // process.
            return true;
        }

        return false;
    }

    /// <summary>
    /// Finds the store's warehouses marked as the aggregate WB warehouse, by the literal external
    /// id or by the name compared without case. It returns true only if one of them holds a stock
    /// row with a positive total quantity.
    /// </summary>
    private static bool HasAggregateWbStock(WarehouseBook book, string storeId)
    {
        var aggregateWarehouseIds = book.Warehouses
            .Where(warehouse => string.Equals(warehouse.StoreId, storeId, StringComparison.Ordinal))
            .Where(warehouse =>
                string.Equals(warehouse.ExternalId, "-999999", StringComparison.Ordinal) ||
                string.Equals(warehouse.Name, "Склад WB", StringComparison.OrdinalIgnoreCase))
            .Select(warehouse => warehouse.Id)
            .ToHashSet();

        return book.MarketplaceStocks.Any(stock =>
            string.Equals(stock.StoreId, storeId, StringComparison.Ordinal) &&
            aggregateWarehouseIds.Contains(stock.WarehouseId) &&
            stock.TotalQuantity > 0);
    }

    /// <summary>
    /// Stores come from StoreCatalogService, not from the book. The returned outcome carries the
    /// book after every store's Apply, along with synced and skipped counts and error messages.
    /// </summary>
    public async Task<WarehouseMarketplaceSyncOutcome> SyncAsync(
        WarehouseBook source,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var stores = StoreCatalogService.GetStores()
            .Where(store => store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon)
            .ToArray();
        // With no marketplace stores, the source book is returned untouched with zero counts.
        if (stores.Length == 0)
        {
            return new WarehouseMarketplaceSyncOutcome { Book = source };
        }

        IReadOnlyList<UnitCostEntry> costs;
        try
        {
            var settings = await _preferencesService.LoadAsync();
            costs = CsvDataParser.ParseUnitCosts(settings.UnitCostsText);
        }
        catch (Exception exception)
        {
            progress?.Report($"Не удалось прочитать себестоимость для складов: {exception.Message}");
            costs = [];
        }

        // Each successful store replaces this book, so later stores are applied on top of earlier
        // ones.
        var current = source;
        var syncedStores = 0;
        var skippedStores = 0;
        var errors = new List<string>();
        // All three clients are shared by every store in the loop and disposed when the method
        // returns.
        using var wbApi = new WbApiClient();
        using var ozonApi = new OzonSupplyApiService();
        using var ozonStockApi = new OzonSellerStockApiService();
        foreach (var store in stores)
        {
            // Cancellation is checked before each store and is also rethrown from inside the
            // per-store work.
            cancellationToken.ThrowIfCancellationRequested();
            var token = _tokenVault.Load(store.Id);
            // A store without a token, or an Ozon store without a client id, counts as skipped
            // rather than failed.
            if (string.IsNullOrWhiteSpace(token) ||
                (store.Marketplace == MarketplaceKind.Ozon && string.IsNullOrWhiteSpace(store.ClientId)))
            {
                skippedStores++;
                continue;
            }

            try
            {
                progress?.Report($"Обновляю склады {store.MarketplaceText} · {store.Name}…");
                // The Wildberries payload is kept apart from its stocks so its office metrics can
                // be saved after Apply.
                var wildberriesPayload = store.Marketplace == MarketplaceKind.Wildberries
                    ? await LoadWildberriesAsync(
                        wbApi,
                        store,
                        token,
                        costs,
                        progress,
                        cancellationToken)
                    : null;
                var stocks = store.Marketplace switch
                {
                    MarketplaceKind.Wildberries => wildberriesPayload?.Stocks ?? [],
                    MarketplaceKind.Ozon => await LoadOzonAsync(
                        ozonApi,
                        ozonStockApi,
                        store,
                        token,
                        costs,
                        progress,
                        cancellationToken),
                    _ => []
                };
                // SyncedAt is local now; NeedsRefresh later compares it with the refresh interval
                // and the process start time.
                var synchronized = MarketplaceWarehouseSynchronizer.Apply(
                    current,
                    new MarketplaceWarehouseSyncBatch
                    {
                        StoreId = store.Id,
                        StoreName = store.Name,
                        Marketplace = store.MarketplaceText,
                        SyncedAt = DateTimeOffset.Now,
                        Stocks = stocks
                    });
                // The book is updated before analytics are saved. If saving then throws, the
                // store's stock stays in the book, but the store is not counted as synced and its
                // error is recorded.
                current = synchronized.Book;
                if (store.Marketplace == MarketplaceKind.Wildberries && wildberriesPayload is not null)
                {
                    // The synchronized book is passed so stock rows can be resolved to the
                    // warehouse names and product ids that Apply assigned.
                    await PersistWildberriesAnalyticsAsync(
                        store.Id,
                        synchronized.Book,
                        wildberriesPayload,
                        cancellationToken);
                }
                syncedStores++;
                progress?.Report(
                    $"{store.MarketplaceText} · {store.Name}: {synchronized.WarehouseCount:N0} складов, " +
                    $"{synchronized.ProductCount:N0} товаров, {synchronized.TotalUnits:N0} единиц " +
                    "с учётом пути и резерва.");
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation ends the run instead of being logged as a store error.
                throw;
            }
            catch (Exception exception)
            {
                // Any other failure is recorded with the store label, and the loop moves on to the
                // next store.
                errors.Add($"{store.MarketplaceText} · {store.Name}: {exception.Message}");
            }
        }

        return new WarehouseMarketplaceSyncOutcome
        {
            Book = current,
            SyncedStoreCount = syncedStores,
            SkippedStoreCount = skippedStores,
            Errors = errors
        };
    }

    /// <summary>
    /// Writes a dated history snapshot of this store's stock and, when present, the office metrics.
    /// The date is the local calendar day.
    /// </summary>
    private async Task PersistWildberriesAnalyticsAsync(
        string storeId,
        WarehouseBook book,
        WildberriesSyncPayload payload,
        CancellationToken cancellationToken)
    {
        var snapshotDate = DateOnly.FromDateTime(DateTime.Today);
        // ToDictionary throws on a duplicate id; that exception reaches SyncAsync's per-store
        // catch.
        var warehouseNames = book.Warehouses
            .Where(warehouse => string.Equals(warehouse.StoreId, storeId, StringComparison.Ordinal))
            .ToDictionary(warehouse => warehouse.Id, warehouse => warehouse.Name);
        var products = book.Products
            .Where(product => string.Equals(product.StoreId, storeId, StringComparison.Ordinal))
            .ToDictionary(product => product.Id);
        if (_stockHistoryStore is not null)
        {
            // Takes every stock row the book holds for this store, not just this payload's rows.
            // Negative quantities are clamped to zero, and rows with no warehouse name or
            // marketplace product id are dropped.
            var historyRows = book.MarketplaceStocks
                .Where(stock => string.Equals(stock.StoreId, storeId, StringComparison.Ordinal))
                .Select(stock =>
                {
                    products.TryGetValue(stock.ProductId, out var product);
                    warehouseNames.TryGetValue(stock.WarehouseId, out var warehouseName);

                    return new WarehouseStockDailySnapshot
                    {
                        Date = snapshotDate,
                        WarehouseName = warehouseName ?? "",
                        ProductId = product?.MarketplaceProductId ?? "",
                        OnHandQuantity = Math.Max(0, stock.OnHandQuantity),
                        InWayToClientQuantity = Math.Max(0, stock.InWayToClientQuantity),
                        InWayFromClientQuantity = Math.Max(0, stock.InWayFromClientQuantity)
                    };
                })
                .Where(row =>
                    !string.IsNullOrWhiteSpace(row.WarehouseName) &&
                    !string.IsNullOrWhiteSpace(row.ProductId))
                .ToArray();

            // Called even when no rows remain, so the day's snapshot is written empty.
            await _stockHistoryStore.AppendDailySnapshotAsync(
                storeId,
                snapshotDate,
                historyRows,
                cancellationToken);
        }

        // Office metrics are saved only when the payload has any.
        if (_officeMetricsStore is not null && payload.OfficeMetrics.Count > 0)
        {
            await _officeMetricsStore.SaveSnapshotAsync(
                storeId,
                snapshotDate,
                payload.OfficeMetrics,
                DateTimeOffset.Now,
                cancellationToken);
        }
    }

    /// <summary>
    /// Builds Wildberries stock rows in two sets: FBW rows from supply stocks, refined with CSV
    /// warehouse detail when needed, and FBS rows from the seller's own warehouses. The product
    /// list links both sets to articles, barcodes and costs.
    /// </summary>
    private static async Task<WildberriesSyncPayload> LoadWildberriesAsync(
        WbApiClient api,
        StoreProfile store,
        string token,
        IReadOnlyList<UnitCostEntry> costs,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var fboStocksTask = api.GetSupplyStocksAsync(token, progress, cancellationToken);
        var productsTask = api.GetSupplyProductsAsync(token, progress, cancellationToken);
        var warehousesTask = api.GetSellerWarehousesAsync(token, progress, cancellationToken);
        // The three requests run at once; a failure in any of them fails this store.
        await Task.WhenAll(fboStocksTask, productsTask, warehousesTask);
        var products = await productsTask;
        var fboStocks = await fboStocksTask;
        IReadOnlyList<SupplyStockRecord> csvStocks = Array.Empty<SupplyStockRecord>();
        // CSV detail is fetched only when the selector asks for it. If it fails, the aggregate
        // rows already loaded are kept and a note is reported; cancellation is still rethrown.
        if (WbWarehouseStockDetailSelector.NeedsCsvDetail(fboStocks))
        {
            try
            {
                csvStocks = await api.GetSupplyInventoryMetricsCsvAsync(
                    token,
                    products.Select(product => product.NmId).ToArray(),
                    progress,
                    cancellationToken);
                fboStocks = WbWarehouseStockDetailSelector.PreferCsvDetail(fboStocks, csvStocks);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                progress?.Report(
                    "WB не отдал детализацию CSV по физическим складам. Сохраняю текущий " +
                    $"агрегированный остаток: {exception.Message}");
            }
        }
        // Only FBS warehouses are queried for seller stock.
        var fbsWarehouses = (await warehousesTask)
            .Where(warehouse => warehouse.IsFbs)
            .ToArray();
        // Stock is requested for every size ChrtId across all products.
        var sellerStocks = await api.GetSellerWarehouseStocksAsync(
            token,
            fbsWarehouses,
            products
                .SelectMany(product => product.Sizes)
                .Select(size => size.ChrtId)
                .ToArray(),
            progress,
            cancellationToken);

        // The enriched rows feed both the stock inputs and BuildOfficeMetrics.
        var fboRows = SupplyStockEnricher.Enrich(fboStocks, products);
        // Rows with neither NmId nor ChrtId are dropped. The product id prefers NmId: a row with
        // NmId 0 and ChrtId 555 becomes product "555".
        var fbo = fboRows
            .Where(stock => stock.NmId > 0 || stock.ChrtId > 0)
            .Select(stock =>
            {
                var productId = stock.NmId > 0 ? stock.NmId : stock.ChrtId;
                var cost = ResolveCost(costs, productId.ToString(System.Globalization.CultureInfo.InvariantCulture), stock.Barcode);
                return new MarketplaceWarehouseStockInput
                {
                    StoreId = store.Id,
                    StoreName = store.Name,
                    Marketplace = store.MarketplaceText,
                    WarehouseExternalId = !string.IsNullOrWhiteSpace(stock.WarehouseExternalId)
                        ? stock.WarehouseExternalId
                        : stock.WarehouseId
                            .ToString(System.Globalization.CultureInfo.InvariantCulture),
                    WarehouseName = string.IsNullOrWhiteSpace(stock.WarehouseName)
                        ? $"Склад WB {stock.WarehouseId}"
                        : stock.WarehouseName,
                    ProductExternalId = productId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    VendorCode = stock.VendorCode,
                    Barcode = stock.Barcode,
                    ProductName = stock.Title,
                    OnHandQuantity = Math.Max(0, stock.Quantity),
                    InWayToClientQuantity = Math.Max(0, stock.InWayToClient),
                    InWayFromClientQuantity = Math.Max(0, stock.InWayFromClient),
                    HasCost = cost is not null,
                    UnitCost = cost?.UnitCost ?? 0m,
                    FulfillmentCost = cost?.FulfillmentCost ?? 0m
                };
            })
            .ToArray();

        // Maps each positive ChrtId to the first product and size that carry it; later duplicates
        // are dropped by First.
        var productsByChrtId = products
            .SelectMany(product => product.Sizes.Select(size => new { Product = product, Size = size }))
            .Where(value => value.Size.ChrtId > 0)
            .GroupBy(value => value.Size.ChrtId)
            .ToDictionary(group => group.Key, group => group.First());
        // Only positive amounts for known ChrtIds become FBS rows.
        var fbs = sellerStocks
            .Where(stock => stock.Amount > 0 && productsByChrtId.ContainsKey(stock.ChrtId))
            .Select(stock =>
            {
                var value = productsByChrtId[stock.ChrtId];
                // Takes the size's first non-blank barcode. With none, the barcode is empty, so
                // ResolveCost matches on the product id alone.
                var barcode = value.Size.Barcodes.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
                var productId = value.Product.NmId > 0 ? value.Product.NmId : stock.ChrtId;
                var cost = ResolveCost(costs, productId.ToString(System.Globalization.CultureInfo.InvariantCulture), barcode);
                // Adds the FBS suffix unless the name already contains FBS in any case.
                var warehouseName = stock.WarehouseName.Contains("FBS", StringComparison.OrdinalIgnoreCase)
                    ? stock.WarehouseName
                    : stock.WarehouseName + " · FBS";

                return new MarketplaceWarehouseStockInput
                {
                    StoreId = store.Id,
                    StoreName = store.Name,
                    Marketplace = store.MarketplaceText,
                    WarehouseExternalId = "FBS:" + stock.WarehouseId
                        .ToString(System.Globalization.CultureInfo.InvariantCulture),
                    WarehouseName = warehouseName,
                    ProductExternalId = productId
                        .ToString(System.Globalization.CultureInfo.InvariantCulture),
                    VendorCode = value.Product.VendorCode,
                    Barcode = barcode,
                    ProductName = value.Product.Title,
                    OnHandQuantity = stock.Amount,
                    HasCost = cost is not null,
                    UnitCost = cost?.UnitCost ?? 0m,
                    FulfillmentCost = cost?.FulfillmentCost ?? 0m
                };
            })
            .ToArray();

        progress?.Report(
            $"WB · {store.Name}: FBW-строк {fbo.Length:N0}, " +
            $"FBS-строк {fbs.Length:N0}.");
        // Metrics come from the enriched FBW rows before the id filter; BuildOfficeMetrics applies
        // its own filter.
        var officeMetrics = BuildOfficeMetrics(fboRows);
        return new WildberriesSyncPayload
        {
            Stocks = fbo.Concat(fbs).ToArray(),
            OfficeMetrics = officeMetrics
        };
    }

    /// <summary>
    /// Groups rows by warehouse name and NmId, skipping rows with no NmId or name. Counts, sums and
    /// quantities add up: two rows with OrdersCount 3 and 4 give 7. Buyout percent, turnover days
    /// and vendor code come from the group's first row.
    /// </summary>
    private static IReadOnlyList<WarehouseOfficeMetricSnapshot> BuildOfficeMetrics(
        IReadOnlyCollection<SupplyStockRecord> stocks)
    {
        return stocks
            .Where(stock => stock.NmId > 0 && !string.IsNullOrWhiteSpace(stock.WarehouseName))
            .GroupBy(stock => (stock.WarehouseName, stock.NmId))
            .Select(group =>
            {
                var first = group.First();
                return new WarehouseOfficeMetricSnapshot
                {
                    ProductId = first.NmId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    VendorCode = first.VendorCode,
                    WarehouseName = first.WarehouseName,
                    OrdersCount = group.Sum(item => item.OrdersCount),
                    BuyoutCount = group.Sum(item => item.BuyoutCount),
                    BuyoutPercent = first.BuyoutPercent,
                    LostOrdersCount = group.Sum(item => item.LostOrdersCount),
                    LostOrdersSum = group.Sum(item => item.LostOrdersSum),
                    AvgStockTurnoverDays = first.AvgStockTurnoverDays,
                    StockCount = group.Sum(item => item.Quantity)
                };
            })
            .ToArray();
    }

    /// <summary>
    /// Carries a Wildberries store's stock rows together with its office metrics from
    /// LoadWildberriesAsync to SyncAsync.
    /// </summary>
    private sealed record WildberriesSyncPayload
    {
        public IReadOnlyList<MarketplaceWarehouseStockInput> Stocks { get; init; } = [];
        public IReadOnlyList<WarehouseOfficeMetricSnapshot> OfficeMetrics { get; init; } = [];
    }

    /// <summary>
    /// Builds Ozon FBO and FBS/rFBS rows. It loads the store's cached catalog SKUs when a reference
    /// store is present, otherwise it passes null data to OzonCatalogSkus. Both stock requests then
    /// run at once, and a failure in either fails the store.
    /// </summary>
    private async Task<IReadOnlyList<MarketplaceWarehouseStockInput>> LoadOzonAsync(
        OzonSupplyApiService fboApi,
        OzonSellerStockApiService fbsApi,
        StoreProfile store,
        string apiKey,
        IReadOnlyList<UnitCostEntry> costs,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var referenceSnapshot = _referenceStore is null
            ? null
            : await _referenceStore.LoadCatalogAsync(store.Id, cancellationToken);
        var references = MarketplaceReferenceDataStore.OzonCatalogSkus(referenceSnapshot?.Data);
        var fboTask = fboApi.GetFboStocksAsync(
            store.ClientId,
            apiKey,
            references,
            progress,
            cancellationToken);
        var fbsTask = fbsApi.GetFbsStocksByWarehouseAsync(
            store.ClientId,
            apiKey,
            references,
            cancellationToken);
        await Task.WhenAll(fboTask, fbsTask);
        var fboStocks = await fboTask;
        var fbsStocks = await fbsTask;
        // Rows without a SKU are skipped. Free-to-sell stock becomes on-hand stock and promised
        // stock becomes incoming.
        var fbo = fboStocks
            .Where(stock => !string.IsNullOrWhiteSpace(stock.Sku))
            .Select(stock =>
            {
                // The SKU serves as both id and barcode, so a cost entry matches either by NmId,
                // when the SKU is numeric, or by barcode.
                var cost = ResolveCost(costs, stock.Sku, stock.Sku);
                return new MarketplaceWarehouseStockInput
                {
                    StoreId = store.Id,
                    StoreName = store.Name,
                    Marketplace = store.MarketplaceText,
                    WarehouseExternalId = stock.WarehouseName,
                    WarehouseName = string.IsNullOrWhiteSpace(stock.WarehouseName) ? "Склад Ozon" : stock.WarehouseName,
                    ProductExternalId = stock.Sku,
                    VendorCode = stock.OfferId,
                    Barcode = stock.Sku,
                    ProductName = stock.ProductName,
                    OnHandQuantity = Math.Max(0, stock.FreeToSell),
                    IncomingQuantity = Math.Max(0, stock.Promised),
                    HasCost = cost is not null,
                    UnitCost = cost?.UnitCost ?? 0m,
                    FulfillmentCost = cost?.FulfillmentCost ?? 0m
                };
            })
            .ToArray();
        var fbs = fbsStocks
            .Where(stock => !string.IsNullOrWhiteSpace(stock.Sku))
            .Select(stock =>
            {
                var cost = ResolveCost(costs, stock.Sku, stock.Sku);
                // The FBS warehouse key prefers the warehouse id, then the name, then the literal
                // default.
                var warehouseKey = FirstNotEmpty(stock.WarehouseId, stock.WarehouseName, "default");
                var warehouseName = string.IsNullOrWhiteSpace(stock.WarehouseName)
                    ? "Склад продавца Ozon · FBS/rFBS"
                    : stock.WarehouseName + " · FBS/rFBS";

                return new MarketplaceWarehouseStockInput
                {
                    StoreId = store.Id,
                    StoreName = store.Name,
                    Marketplace = store.MarketplaceText,
                    WarehouseExternalId = "FBS:" + warehouseKey,
                    WarehouseName = warehouseName,
                    ProductExternalId = stock.Sku,
                    VendorCode = stock.OfferId,
                    Barcode = stock.Sku,
                    ProductName = stock.ProductName,
                    OnHandQuantity = Math.Max(0, stock.FreeStock),
                    ReservedQuantity = Math.Max(0, stock.Reserved),
                    HasCost = cost is not null,
                    UnitCost = cost?.UnitCost ?? 0m,
                    FulfillmentCost = cost?.FulfillmentCost ?? 0m
                };
            })
            .ToArray();
        progress?.Report(
            $"Ozon · {store.Name}: FBO-строк {fbo.Length:N0}, " +
            $"FBS/rFBS-строк {fbs.Length:N0}.");
        return fbo.Concat(fbs).ToArray();
    }

    /// <summary>
    /// Considers only cost entries without a SupplyId. It first looks for an exact barcode match
    /// (case ignored) that also matches the NmId when the id is a positive number; otherwise it
    /// tries NmId entries with a blank barcode, then any entry with that NmId. In every stage the
    /// latest entry in the list wins. For product "123" with barcode "B2", given entries (123,"B1")
    /// and (123,""), the second one is returned.
    /// </summary>
    private static UnitCostEntry? ResolveCost(
        IReadOnlyList<UnitCostEntry> costs,
        string productId,
        string barcode)
    {
        // Ids that do not parse, such as non-numeric Ozon SKUs, become 0. That turns off NmId
        // matching and the fallback stages, leaving only a barcode match or null.
        var numericId = long.TryParse(
            productId,
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var value)
            ? value
            : 0;
        var normalizedBarcode = barcode.Trim();
        var indexed = costs
            .Select((cost, index) => (cost, index))
            .Where(value => value.cost.SupplyId is null)
            .ToArray();
        if (normalizedBarcode.Length > 0)
        {
            // Ordering by index and then taking the last item picks the latest matching entry.
            var exact = indexed
                .Where(value =>
                    string.Equals(value.cost.Barcode, normalizedBarcode, StringComparison.OrdinalIgnoreCase) &&
                    (numericId <= 0 || value.cost.NmId == numericId))
                .OrderBy(value => value.index)
                .Select(value => value.cost)
                .LastOrDefault();
            if (exact is not null)
            {
                return exact;
            }
        }

        return numericId <= 0
            ? null
            : indexed
                .Where(value => value.cost.NmId == numericId && string.IsNullOrWhiteSpace(value.cost.Barcode))
                .OrderBy(value => value.index)
                .Select(value => value.cost)
                .LastOrDefault() ??
              indexed
                .Where(value => value.cost.NmId == numericId)
                .OrderBy(value => value.index)
                .Select(value => value.cost)
                .LastOrDefault();
    }

    private static string FirstNotEmpty(params string[] values)
    {
        // Returns an empty string when every value is null or whitespace.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
    }
}
