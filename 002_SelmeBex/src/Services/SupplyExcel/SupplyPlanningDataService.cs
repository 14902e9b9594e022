/*
 * Assembles supply-planning inputs for Wildberries and Ozon stores from locally stored data:
 * analytics periods, the warehouse book, stored marketplace source snapshots, reference snapshots
 * and user preferences. Each public load first awaits a request to the analytics store for the
 * period, then reads the independent sources in parallel and merges them into one result object
 * with a status message. Wildberries products are built from the union of product ids found in the
 * catalog, the book, the sales funnel, orders and sales. Stock lists let API seller stocks replace
 * the book's FBS stocks. Photo URLs are swapped for cached forms, and caching of remote images is
 * started without being awaited.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.SupplyExcel;
using SelmeBex.Domain.Warehouse;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Persistence;
using SelmeBex.Services.Catalog;
using SelmeBex.Domain.Integrations;
using SelmeBex.Services.MarketplaceReferences;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SelmeBex.Services.SupplyExcel;

public sealed class SupplyPlanningDataService
{
    /// <summary>
    /// Serves two roles: it is asked to prepare a period (RequestAsync) and is then read for that
    /// period and for the stored catalog.
    /// </summary>
    private readonly MarketplaceAnalyticsStore _analyticsStore;
    private readonly WarehouseBookService _warehouseBookService;
    private readonly OperationalSnapshotService _operationalSnapshotStore;
    private readonly MarketplaceReferenceDataStore _referenceStore;
    private readonly UserPreferencesService _preferencesService;
    /// <summary>
    /// Used synchronously to map a URL to its cached form and asynchronously to download remote
    /// images into the cache.
    /// </summary>
    private readonly MarketplaceProductImageCacheService _imageCache;

    public SupplyPlanningDataService(
        MarketplaceAnalyticsStore analyticsStore,
        WarehouseBookService warehouseBookService,
        OperationalSnapshotService operationalSnapshotStore,
        MarketplaceReferenceDataStore referenceStore,
        UserPreferencesService preferencesService,
        MarketplaceProductImageCacheService imageCache)
    {
        _analyticsStore = analyticsStore;
        _warehouseBookService = warehouseBookService;
        _operationalSnapshotStore = operationalSnapshotStore;
        _referenceStore = referenceStore;
        _preferencesService = preferencesService;
        _imageCache = imageCache;
    }

    /// <summary>
    /// Rejects non-Wildberries stores and reversed periods. The Ozon loader swaps a reversed period
    /// instead of rejecting it.
    /// </summary>
    public async Task<SupplyPlanningDataResult> LoadWildberriesAsync(StoreProfile store, DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (store.Marketplace != MarketplaceKind.Wildberries)
        {
            throw new ArgumentException("Локальный источник поставки WB поддерживает только Wildberries.", nameof(store));
        }
        if (from > to)
        {
            throw new ArgumentOutOfRangeException(nameof(from), "Начало периода не может быть позже окончания.");
        }

        // Awaited on its own so that all reads below start only after the period request has
        // returned.
        await _analyticsStore.RequestAsync(store, from, to, DateTimeOffset.UtcNow, cancellationToken: cancellationToken);
        Task<WarehouseBook> bookTask = _warehouseBookService.LoadAsync();
        Task<MarketplaceAnalyticsPeriod> periodTask = _analyticsStore.ReadAsync(store, from, to, cancellationToken);
        Task<WbApiRefreshSnapshot?> sourceTask = _operationalSnapshotStore.LoadWildberriesSourceAsync<WbApiRefreshSnapshot>(store.Id, cancellationToken);
        // All three reads are independent. After WhenAll the .Result calls below return completed
        // values without blocking.
        await Task.WhenAll(bookTask, periodTask, sourceTask);

        WarehouseBook book = bookTask.Result;
        MarketplaceAnalyticsPeriod period = periodTask.Result;
        // Null when the local base has no data for the period. Every snapshot-derived field below
        // then falls back to an empty array, and HasHistoricalData is false.
        MarketplaceRawAnalyticsSnapshot? snapshot = period.RawSnapshot;
        WbApiRefreshSnapshot? wbSource = sourceTask.Result;
        // The stored source cards are turned into catalog products first, so BuildProducts can
        // treat them like any other catalog source.
        IReadOnlyList<MarketplaceCatalogProduct> catalog = MapStoredCatalog(
            store,
            wbSource?.Products ?? Array.Empty<SupplyProductCard>());
        IReadOnlyList<SupplyProductCard> products = BuildProducts(store, book, snapshot, catalog);
        // Runs after BuildProducts because it reads the PhotoUrl values that BuildProducts has
        // already mapped through the cache.
        WarmUpPhotoCache(products);
        // Book stocks come first. When the source snapshot carries seller stocks, these replace
        // the book's FBS warehouse rows.
        IReadOnlyList<SupplyStockRecord> stocks = WithSellerStocks(
            BuildStocks(store, book),
            wbSource?.SellerStocks);

        return new SupplyPlanningDataResult
        {
            Products = products,
            Orders = MapOrders(snapshot?.WbWarehouseOrders ?? Array.Empty<MarketplaceWarehouseOrderSnapshot>()),
            Sales = MapSales(snapshot?.WbWarehouseSales ?? Array.Empty<MarketplaceWarehouseSaleSnapshot>()),
            Stocks = SupplyStockEnricher.Enrich(stocks, products),
            FinanceRows = snapshot?.WbFinanceRows ?? Array.Empty<RealizationRecord>(),
            OrderCoverage = snapshot?.WbWarehouseOrderCoverage ?? Array.Empty<MarketplaceHistoryPeriod>(),
            WarehouseBook = book,
            UpdatedAt = period.CompletedAt,
            HasHistoricalData = snapshot != null,
            Message = BuildMessage(period)
        };
    }

    /// <summary>
    /// Returns the current stock picture and its timestamp for availability checks, or null when
    /// the store's stored data is not complete enough. Marketplaces other than Wildberries and Ozon
    /// always get null.
    /// </summary>
    public async Task<SupplyAvailabilityStocks?> LoadAvailabilityStocksAsync(StoreProfile store, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (store.Marketplace == MarketplaceKind.Wildberries)
        {
            WbApiRefreshSnapshot? source = await _operationalSnapshotStore.LoadWildberriesSourceAsync<WbApiRefreshSnapshot>(store.Id, cancellationToken);
            // Both the stocks list and a refresh time for the Stocks source are required. Without
            // that time there is no timestamp to report, so null is returned.
            if (source?.Stocks is not { } stocks ||
                !source.RefreshedAt.TryGetValue(WbApiDataSource.Stocks, out DateTimeOffset updatedAt))
            {
                return null;
            }

            // Seller stocks are appended as extra rows and nothing from the main list is dropped,
            // unlike WithSellerStocks in the period load.
            IReadOnlyList<SupplyStockRecord> allStocks = stocks.Concat(source.SellerStocks ?? Array.Empty<SupplyStockRecord>()).ToArray();
            return new SupplyAvailabilityStocks(SupplyStockEnricher.Enrich(allStocks, source.Products ?? Array.Empty<SupplyProductCard>()), updatedAt);
        }
        if (store.Marketplace == MarketplaceKind.Ozon)
        {
            MarketplaceReferenceSnapshot<OzonSupplySnapshot>? supply = await _referenceStore.LoadOzonSupplyAsync(store.Id, cancellationToken);
            if (supply is null)
            {
                return null;
            }

            // The book is needed only as the fallback for FBS stocks when the Ozon snapshot has no
            // seller stocks.
            var book = await _warehouseBookService.LoadAsync();
            var fbsStocks = BuildOzonFbsStocks(store, book, supply.Data);
            return new SupplyAvailabilityStocks(OzonAvailabilityStocks(supply.Data, fbsStocks), supply.UpdatedAt);
        }
        return null;
    }

    /// <summary>
    /// Merges cluster stock and FBS stock into one record per SKU, using the SKU as the barcode and
    /// a fixed warehouse label. SKUs are trimmed and matched ignoring case, and negative quantities
    /// count as 0. Example: cluster rows "A" = 5 and " a" = 3 plus FBS "A" = 2 give one record "A"
    /// with quantity 10.
    /// </summary>
    private static IReadOnlyList<SupplyStockRecord> OzonAvailabilityStocks(
        OzonSupplySnapshot snapshot,
        IReadOnlyDictionary<string, int> fbsStockBySku)
    {
        var ordinary = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var stock in snapshot.Stocks.Where(stock => !string.IsNullOrWhiteSpace(stock.Sku)))
        {
            string sku = stock.Sku.Trim();
            // When a SKU differs only in case, the dictionary keeps the first-seen key and only
            // its value is updated.
            ordinary[sku] = ordinary.GetValueOrDefault(sku) + Math.Max(0, stock.FreeToSell);
        }
        foreach (var (sku, quantity) in fbsStockBySku)
        {
            string trimmedSku = sku.Trim();
            // FBS keys that are blank after trimming are skipped, so they never create an
            // empty-barcode record.
            if (trimmedSku.Length > 0)
            {
                ordinary[trimmedSku] = ordinary.GetValueOrDefault(trimmedSku) + Math.Max(0, quantity);
            }
        }
        return ordinary
            .Select(pair => new SupplyStockRecord { Barcode = pair.Key, WarehouseName = "Кластеры Ozon", Quantity = pair.Value })
            .ToArray();
    }

    /// <summary>
    /// Builds the Ozon planning input: supply snapshot, grouped catalog, per-product economics, FBS
    /// stock per SKU and finance inputs. Gaps in the local data become warnings in Message and do
    /// not cause exceptions.
    /// </summary>
    public async Task<OzonSupplyPlanningDataResult> LoadOzonAsync(StoreProfile store, DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (store.Marketplace != MarketplaceKind.Ozon)
        {
            throw new ArgumentException("Локальный источник поставки Ozon поддерживает только Ozon.", nameof(store));
        }
        // A reversed period is swapped, so from is never after to when the analytics store is
        // called.
        if (from > to)
        {
            (from, to) = (to, from);
        }

        // As in the Wildberries load, the period request finishes before the five parallel reads
        // begin.
        await _analyticsStore.RequestAsync(store, from, to, DateTimeOffset.UtcNow, cancellationToken: cancellationToken);
        Task<MarketplaceAnalyticsPeriod> periodTask = _analyticsStore.ReadAsync(store, from, to, cancellationToken);
        Task<MarketplaceReferenceSnapshot<OzonSupplySnapshot>?> supplyTask = _referenceStore.LoadOzonSupplyAsync(store.Id, cancellationToken);
        Task<IReadOnlyList<OzonProductModel>> catalogTask = LoadOzonCatalogAsync(store, cancellationToken);
        Task<WarehouseBook> bookTask = _warehouseBookService.LoadAsync();
        Task<UserPreferences> preferencesTask = _preferencesService.LoadAsync();
        await Task.WhenAll(periodTask, supplyTask, catalogTask, bookTask, preferencesTask);

        MarketplaceAnalyticsPeriod period = periodTask.Result;
        MarketplaceReferenceSnapshot<OzonSupplySnapshot>? supply = supplyTask.Result;
        // The profitability context depends on the loaded preferences, so it can only be built
        // after WhenAll.
        MarketplaceProfitabilityContext profitabilityContext =
            await MarketplaceProfitabilityContextFactory.CreateAsync(preferencesTask.Result, new[] { store });
        // Without a raw snapshot there is nothing to calculate, and Economics is an empty list.
        IReadOnlyList<MarketplaceProductMetric> metrics = period.RawSnapshot is null
            ? Array.Empty<MarketplaceProductMetric>()
            : MarketplaceRawAnalyticsCalculator.Calculate(
                period.RawSnapshot,
                profitabilityContext);
        IReadOnlyList<OzonProductModel> catalog = catalogTask.Result;
        var warnings = new List<string>();
        // Each missing or degraded source adds one warning. All warnings are joined with "; " into
        // the final message.
        if (catalog.Count == 0) warnings.Add("каталог товаров Ozon не прочитан");
        if (supply is null) warnings.Add("в SQLite ещё нет кластеров, остатков и отправлений Ozon");
        if (period.RawSnapshot is null) warnings.Add("в SQLite ещё нет финансовой аналитики за период");
        if (supply?.Data is { IsCurrentVersion: false }) warnings.Add("снимок заказов и остатков Ozon старого состава, фон перекачивает его");
        if (supply?.Data is { HasSellerStocksError: true }) warnings.Add($"FBS-остатки Ozon не загружены: {supply.Data.SellerStocksError}");
        // The returns warning applies only to current-version snapshots. The error text is
        // appended only when it is non-empty.
        if (supply?.Data is { IsCurrentVersion: true, HasSellerReturns: false })
            warnings.Add("Возвраты FBS/rFBS Ozon не загружены" + (supply.Data.SellerReturnsError.Length > 0 ? $": {supply.Data.SellerReturnsError}" : ""));
        // The book task is already complete after WhenAll, so this await returns at once.
        WarehouseBook book = await bookTask;
        var job = new OzonSupplyPlanningDataResult
        {
            Snapshot = supply?.Data,
            Catalog = catalog,
            Economics = metrics,
            PostingsFrom = supply is null ? null : DateOnly.FromDateTime(supply.UpdatedAt.UtcDateTime).AddDays(-89),
            WarehouseBook = book,
            FbsStockBySku = BuildOzonFbsStocks(store, book, supply?.Data),
            FinanceInputs = period.RawSnapshot?.OzonInputs ?? Array.Empty<OzonProfitabilityInput>(),
            FinanceCoverage = period.RawSnapshot?.OzonAnalyticsCoverage ?? Array.Empty<MarketplaceHistoryPeriod>(),
            UpdatedAt = supply?.UpdatedAt ?? period.CompletedAt,
            Message = warnings.Count == 0 ? "Данные Ozon прочитаны из SQLite." : string.Join("; ", warnings) + ". Дождитесь фоновой синхронизации."
        };
        return job;
    }

    /// <summary>
    /// Returns free FBS stock per SKU, matched ignoring case. Seller stocks from the Ozon snapshot
    /// are used when at least one is present. Otherwise the store's book stocks in FBS warehouses
    /// are summed per marketplace product id.
    /// </summary>
    private static IReadOnlyDictionary<string, int> BuildOzonFbsStocks(
        StoreProfile store,
        WarehouseBook book,
        OzonSupplySnapshot? snapshot)
    {
        // An empty seller-stock list counts as absent, so the book fallback is used in that case
        // too.
        if (snapshot?.SellerStocks is { Count: > 0 } apiStocks)
        {
            return apiStocks
                .Where(stock => !string.IsNullOrWhiteSpace(stock.Sku))
                .GroupBy(stock => stock.Sku.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.Sum(stock => Math.Max(0, stock.FreeStock)),
                    StringComparer.OrdinalIgnoreCase);
        }
        // ToDictionary throws if two book products share an Id, so product Ids must be unique in
        // the book.
        var products = book.Products.ToDictionary(product => product.Id);
        // A warehouse counts as FBS if its external id starts with "FBS:" or its name contains
        // "FBS", ignoring case in both checks.
        var fbsWarehouses = book.Warehouses
            .Where(warehouse => warehouse.ExternalId.StartsWith("FBS:", StringComparison.OrdinalIgnoreCase)
                || warehouse.Name.Contains("FBS", StringComparison.OrdinalIgnoreCase))
            .Select(warehouse => warehouse.Id)
            .ToHashSet();
        // Stocks of other stores, of non-FBS warehouses, or whose product is missing from the book
        // are dropped. The rest are grouped by the product's trimmed marketplace id, and groups
        // with a blank key are removed.
        return book.MarketplaceStocks
            .Where(stock => string.Equals(stock.StoreId, store.Id, StringComparison.Ordinal)
                && fbsWarehouses.Contains(stock.WarehouseId)
                && products.ContainsKey(stock.ProductId))
            .GroupBy(stock => products[stock.ProductId].MarketplaceProductId.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Key.Length > 0)
            .ToDictionary(
                group => group.Key,
                group => group.Sum(stock => Math.Max(0, stock.OnHandQuantity)),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns an empty list when no catalog snapshot is stored. LoadOzonAsync then reports the
    /// catalog as unread.
    /// </summary>
    private async Task<IReadOnlyList<OzonProductModel>> LoadOzonCatalogAsync(StoreProfile store, CancellationToken cancellationToken)
    {
        MarketplaceAnalyticsCatalogSnapshot? snapshot = await _analyticsStore.ReadCatalogAsync(store.Id, cancellationToken);
        if (snapshot is null)
        {
            return Array.Empty<OzonProductModel>();
        }
        // Each grouped model's primary image is replaced by its cached form before the models are
        // returned.
        OzonProductModel[] models = OzonProductModelGrouping.Build(snapshot.Products)
            .Select(model => model with { PrimaryImage = _imageCache.GetCachedImageUrl(model.PrimaryImage) })
            .ToArray();
        // Only images whose mapped URL still starts with "http" are queued for download.
        WarmUpOzonPhotoCache(models);
        return models;
    }

    /// <summary>
    /// Maps each distinct, non-blank http(s) URL to the value returned by CacheImageAsync. Other
    /// URLs are skipped. A URL whose caching throws is left out of the map, so callers must handle
    /// absent keys. Cancellation is checked before each URL.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> ResolvePhotoFilesAsync(IEnumerable<string> photoUrls, CancellationToken cancellationToken)
    {
        var resolved = new Dictionary<string, string>(StringComparer.Ordinal);
        // Distinct uses ordinal comparison, so URLs differing only in case are cached separately.
        foreach (string url in photoUrls.Where(url => !string.IsNullOrWhiteSpace(url)).Distinct(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) continue;
            try { resolved[url] = await _imageCache.CacheImageAsync(url); } catch { }
        }
        return resolved;
    }

    /// <summary>
    /// Starts a cache download for each distinct remote primary image and returns without waiting
    /// for any download.
    /// </summary>
    private void WarmUpOzonPhotoCache(IReadOnlyList<OzonProductModel> models)
    {
        foreach (string url in models.Select(model => model.PrimaryImage).Where(url => url.StartsWith("http", StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.Ordinal))
        {
            // The task is discarded, so this method's result does not depend on the downloads.
            _ = _imageCache.CacheImageAsync(url);
        }
    }
    /// <summary>
    /// Turns stored Wildberries source cards into catalog products. The NmId serves as both product
    /// id and platform id, and each size becomes a variant keyed by its ChrtId.
    /// </summary>
    private static IReadOnlyList<MarketplaceCatalogProduct> MapStoredCatalog(
        StoreProfile store,
        IReadOnlyCollection<SupplyProductCard> products)
    {
        return products
            .Select(product => new MarketplaceCatalogProduct
            {
                StoreId = store.Id,
                Marketplace = MarketplaceKind.Wildberries,
                ProductId = product.NmId.ToString(CultureInfo.InvariantCulture),
                PlatformProductId = product.NmId.ToString(CultureInfo.InvariantCulture),
                VendorCode = product.VendorCode,
                Name = product.Title,
                ImageUrl = product.PhotoUrl,
                Variants = product.Sizes
                    .Select(size => new MarketplaceCatalogVariant
                    {
                        Id = size.ChrtId.ToString(CultureInfo.InvariantCulture),
                        Name = FirstNotEmpty(size.TechSize, size.WbSize),
                        SecondaryName = MarketplaceSizeLabel.Secondary(size.TechSize, size.WbSize),
                        Barcodes = size.Barcodes
                    })
                    .ToArray()
            })
            .ToArray();
    }

    /// <summary>
    /// Builds one product card per distinct product id found in any source. The catalog is
    /// preferred for names, sizes and photos, then the warehouse book, then the sales funnel.
    /// </summary>
    private IReadOnlyList<SupplyProductCard> BuildProducts(
        StoreProfile store,
        WarehouseBook book,
        MarketplaceRawAnalyticsSnapshot? snapshot,
        IReadOnlyCollection<MarketplaceCatalogProduct> catalog)
    {
        // Only book products of this store take part. Their marketplace ids are matched to catalog
        // ids ignoring case.
        var warehouseProducts = book.Products.Where(product => string.Equals(product.StoreId, store.Id, StringComparison.Ordinal)).ToArray();
        // If the catalog holds a product id more than once, the first entry wins.
        var catalogByProductId = catalog
            .Where(product => !string.IsNullOrWhiteSpace(product.ProductId))
            .GroupBy(product => product.ProductId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var warehouseByMarketplaceId = warehouseProducts
            .Where(product => !string.IsNullOrWhiteSpace(product.MarketplaceProductId))
            .GroupBy(product => product.MarketplaceProductId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);
        var funnelByProduct = (snapshot?.WbSalesFunnel ?? Array.Empty<SalesFunnelProductHistory>())
            .Where(product => product.NmId > 0)
            .GroupBy(product => product.NmId.ToString(CultureInfo.InvariantCulture))
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // The id union means a product seen only in orders or sales still gets a card, with the id
        // itself as title fallback.
        string[] productIds = catalogByProductId.Keys
            .Concat(warehouseByMarketplaceId.Keys)
            .Concat(funnelByProduct.Keys)
            .Concat((snapshot?.WbWarehouseOrders ?? []).Select(row => row.ProductId))
            .Concat((snapshot?.WbWarehouseSales ?? []).Select(row => row.ProductId))
            .Where(productId => !string.IsNullOrWhiteSpace(productId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var result = new List<SupplyProductCard>(productIds.Length);
        foreach (string productId in productIds)
        {
            catalogByProductId.TryGetValue(productId, out MarketplaceCatalogProduct? catalogProduct);
            warehouseByMarketplaceId.TryGetValue(productId, out WarehouseProduct[]? warehouse);
            funnelByProduct.TryGetValue(productId, out SalesFunnelProductHistory? funnel);
            warehouse ??= Array.Empty<WarehouseProduct>();
            // NmId stays 0 when the id is not a plain run of digits or does not fit in an int.
            int.TryParse(productId, NumberStyles.None, CultureInfo.InvariantCulture, out int nmId);
            // Barcode rows for this product come from orders, from sales, and from book products.
            // Book rows have no tech size.
            IEnumerable<(string TechSize, string Barcode)> barcodeRows = (snapshot?.WbWarehouseOrders ?? [])
                .Where(row => string.Equals(row.ProductId, productId, StringComparison.OrdinalIgnoreCase))
                .Select(row => (row.TechSize, row.Barcode))
                .Concat((snapshot?.WbWarehouseSales ?? [])
                    .Where(row => string.Equals(row.ProductId, productId, StringComparison.OrdinalIgnoreCase))
                    .Select(row => (row.TechSize, row.Barcode)))
                .Concat(warehouse.Select(product => ("", product.Barcode)))
                .Where(row => !string.IsNullOrWhiteSpace(row.Barcode));
            // Catalog variants come first, then sizes derived from barcode rows grouped by tech
            // size, or by barcode when the tech size is blank. Sizes without barcodes are dropped.
            // Sizes with the same barcode set, compared as a sorted, case-insensitive list,
            // collapse to the first one, so a catalog variant wins over a derived size. Example:
            // catalog "M" with [B1] plus order rows "M"/B1 both have the key "B1" and keep the
            // catalog entry. An extra order "M"/B2 gives "B1|B2" and a second size.
            SupplyProductSize[] sizes = (catalogProduct?.Variants ?? Array.Empty<MarketplaceCatalogVariant>())
                .Select(variant => new SupplyProductSize
                {
                    ChrtId = int.TryParse(variant.Id, NumberStyles.None, CultureInfo.InvariantCulture, out int chrtId) ? chrtId : 0,
                    TechSize = variant.Name,
                    WbSize = string.IsNullOrWhiteSpace(variant.SecondaryName) ? variant.Name : variant.SecondaryName,
                    Barcodes = variant.Barcodes.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
                })
                .Concat(barcodeRows
                    .GroupBy(row => string.IsNullOrWhiteSpace(row.TechSize) ? row.Barcode : row.TechSize, StringComparer.OrdinalIgnoreCase)
                    .Select(group => new SupplyProductSize
                    {
                        TechSize = group.Select(row => row.TechSize).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "",
                        WbSize = group.Select(row => row.TechSize).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "",
                        Barcodes = group.Select(row => row.Barcode).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
                    }))
                .Where(size => size.Barcodes.Count > 0)
                .GroupBy(size => string.Join("|", size.Barcodes.OrderBy(value => value, StringComparer.OrdinalIgnoreCase)), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToArray();
            result.Add(new SupplyProductCard
            {
                NmId = nmId,
                VendorCode = FirstNotEmpty(catalogProduct?.VendorCode, warehouse.Select(product => product.VendorCode).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)), funnel?.VendorCode),
                Title = FirstNotEmpty(catalogProduct?.Name, warehouse.Select(product => product.Name).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)), funnel?.Title, productId),
                Brand = funnel?.BrandName ?? "",
                NeedsMarking = catalogProduct?.NeedsMarking,
                Tnved = catalogProduct?.Tnved ?? "",
                PhotoUrl = _imageCache.GetCachedImageUrl(catalogProduct?.ImageUrl ?? ""),
                PhotoUrls = string.IsNullOrWhiteSpace(catalogProduct?.ImageUrl)
                    ? Array.Empty<string>()
                    : new[] { _imageCache.GetCachedImageUrl(catalogProduct.ImageUrl) },
                Sizes = sizes
            });
        }

        return result;
    }

    /// <summary>
    /// Queues a download for each distinct remote product photo without awaiting it. The URLs here
    /// are already cache-mapped.
    /// </summary>
    private void WarmUpPhotoCache(IReadOnlyList<SupplyProductCard> products)
    {
        foreach (string url in products.Select(product => product.PhotoUrl).Where(url => url.StartsWith("http", StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.Ordinal))
        {
            _ = _imageCache.CacheImageAsync(url);
        }
    }

    /// <summary>
    /// With seller stocks present, book rows from warehouses whose external id starts with "FBS:"
    /// are removed, so FBS quantities are not counted twice. All other book rows are kept. With no
    /// seller stocks, the book rows pass through unchanged.
    /// </summary>
    private static IReadOnlyList<SupplyStockRecord> WithSellerStocks(
        IReadOnlyList<SupplyStockRecord> bookStocks,
        IReadOnlyList<SupplyStockRecord>? sellerStocks)
    {
        if (sellerStocks is null) return bookStocks;
        return bookStocks.Where(stock => !stock.WarehouseExternalId.StartsWith("FBS:", StringComparison.OrdinalIgnoreCase))
            .Concat(sellerStocks)
            .ToArray();
    }

    /// <summary>
    /// Turns the store's book stocks into supply stock records. Rows whose product or warehouse is
    /// not in the book are skipped.
    /// </summary>
    private static IReadOnlyList<SupplyStockRecord> BuildStocks(StoreProfile store, WarehouseBook book)
    {
        var productById = book.Products.ToDictionary(product => product.Id);
        var warehouseById = book.Warehouses.ToDictionary(warehouse => warehouse.Id);
        var result = new List<SupplyStockRecord>();
        foreach (MarketplaceWarehouseStock stock in book.MarketplaceStocks.Where(stock => string.Equals(stock.StoreId, store.Id, StringComparison.Ordinal)))
        {
            if (!productById.TryGetValue(stock.ProductId, out WarehouseProduct? product) ||
                !warehouseById.TryGetValue(stock.WarehouseId, out InventoryWarehouse? warehouse))
            {
                continue;
            }

            // NmId becomes 0 unless the marketplace id is plain digits. The warehouse id parse
            // allows sign and surrounding whitespace and becomes 0 on failure. The raw external id
            // is kept alongside it.
            int.TryParse(product.MarketplaceProductId, NumberStyles.None, CultureInfo.InvariantCulture, out int nmId);
            int.TryParse(warehouse.ExternalId, NumberStyles.Integer, CultureInfo.InvariantCulture, out int warehouseId);
            result.Add(new SupplyStockRecord
            {
                NmId = nmId,
                WarehouseId = warehouseId,
                WarehouseExternalId = warehouse.ExternalId,
                WarehouseName = warehouse.Name,
                VendorCode = product.VendorCode,
                Title = product.Name,
                Barcode = product.Barcode,
                Quantity = Math.Max(0, stock.OnHandQuantity),
                InWayToClient = Math.Max(0, stock.InWayToClientQuantity),
                InWayFromClient = Math.Max(0, stock.InWayFromClientQuantity)
            });
        }

        return result;
    }

    /// <summary>
    /// Maps order snapshots one to one. Product ids that are not plain digits become NmId 0.
    /// </summary>
    private static IReadOnlyList<SupplyOrderRecord> MapOrders(IReadOnlyCollection<MarketplaceWarehouseOrderSnapshot> rows) =>
        rows.Select(row => new SupplyOrderRecord
        {
            Srid = row.Srid,
            OrderedAt = row.OrderedAt,
            NmId = ParseProductId(row.ProductId),
            VendorCode = row.VendorCode,
            TechSize = row.TechSize,
            Barcode = row.Barcode,
            WarehouseName = row.WarehouseName,
            CountryName = row.CountryName,
            FederalDistrictName = row.FederalDistrictName,
            RegionName = row.RegionName,
            IsCancelled = row.IsCancelled
        }).ToArray();

    /// <summary>
    /// Maps sale snapshots one to one, carrying the snapshot revenue as the discounted price.
    /// </summary>
    private static IReadOnlyList<SupplySaleRecord> MapSales(IReadOnlyCollection<MarketplaceWarehouseSaleSnapshot> rows) =>
        rows.Select(row => new SupplySaleRecord
        {
            SaleId = row.SaleId,
            Srid = row.Srid,
            OccurredAt = row.OccurredAt,
            NmId = ParseProductId(row.ProductId),
            VendorCode = row.VendorCode,
            TechSize = row.TechSize,
            Barcode = row.Barcode,
            WarehouseName = row.WarehouseName,
            PriceWithDiscount = row.Revenue
        }).ToArray();

    /// <summary>
    /// Without a raw snapshot, the message depends on the sync state: pending or running, failed
    /// with its error, or otherwise still waiting. With a snapshot, it reports local calculation
    /// and, when known, the local completion time.
    /// </summary>
    private static string BuildMessage(MarketplaceAnalyticsPeriod period)
    {
        string completed = period.CompletedAt is DateTimeOffset value ? $" · база обновлена {value.ToLocalTime():dd.MM.yyyy HH:mm}" : "";
        if (period.RawSnapshot is null)
        {
            return period.State is MarketplaceAnalyticsSyncState.Pending or MarketplaceAnalyticsSyncState.Running
                ? "В локальной базе пока нет полного периода. Фоновая синхронизация продолжает загрузку."
                : period.State == MarketplaceAnalyticsSyncState.Failed
                    ? "В локальной базе нет данных за период. Ошибка фоновой синхронизации: " + period.Error
                    : "В локальной базе пока нет данных за выбранный период. Дождитесь фоновой синхронизации.";
        }

        return "Расчёт выполнен по данным локальной базы" + completed + ".";
    }

    /// <summary>
    /// Returns 0 for empty, signed, spaced, non-numeric or out-of-range values, because
    /// NumberStyles.None allows digits only.
    /// </summary>
    private static int ParseProductId(string value) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int productId) ? productId : 0;

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string when every value is null or
    /// blank.
    /// </summary>
    private static string FirstNotEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
}
