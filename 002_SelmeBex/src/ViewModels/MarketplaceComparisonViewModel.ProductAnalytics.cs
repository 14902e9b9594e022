/*
 * Supports the product analytics for the marketplace comparison view model. It fills in missing
 * Ozon brands from the cached Ozon catalog, builds stock KPI cards and per-store status texts, and
 * loads and indexes store catalogs so sales rows can be matched to catalog products. Catalog
 * loading shares one task through a lock. A catalog change event discards the whole index cache
 * under its own lock, invalidates analytics items and then reacts on the UI context if one is
 * captured. Lookups go through ProductAnalyticsCatalogIndex, which builds each store's
 * case-insensitive key map on first use and keeps it until the next change.
 */
using System.Globalization;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Catalog;

namespace SelmeBex.ViewModels;

public sealed partial class MarketplaceComparisonViewModel
{
    /// <summary>
    /// Only an Ozon row with an empty brand whose catalog item has a non-blank brand attribute gets
    /// a copy with the trimmed brand. Other rows pass through in their original order.
    /// </summary>
    private IReadOnlyList<MarketplaceProductMetric> EnrichOzonFacets(IReadOnlyList<MarketplaceProductMetric> products)
    {
        // With an empty catalog no row can be enriched, so the input is returned without
        // allocating a copy.
        if (_ozonCatalog.Count == 0)
        {
            return products;
        }

        var result = new List<MarketplaceProductMetric>(products.Count);
        var changed = false;
        foreach (var product in products)
        {
            // Short-circuit order keeps the catalog lookup to Ozon rows that still lack a brand.
            if (product.Marketplace is not MarketplaceKind.Ozon ||
                product.Brand.Length > 0 ||
                FindOzonCatalogItem(product) is not { } catalogItem ||
                !catalogItem.Attributes.TryGetValue(OzonBrandAttributeId, out var brand) ||
                string.IsNullOrWhiteSpace(brand))
            {
                result.Add(product);
                continue;
            }

            result.Add(product with { Brand = brand.Trim() });
            changed = true;
        }

        // If nothing changed, the original list instance is returned instead of the identical
        // copy.
        return changed ? result : products;
    }

    /// <summary>
    /// Each card compares the current and previous period for one stock measure: FBO, FBS and the
    /// total. The trailing Card arguments are the same for all three.
    /// </summary>
    private static MarketplaceKpiCard[] BuildStockKpiCards(
        MarketplaceDashboardMetrics current,
        MarketplaceDashboardMetrics previous) =>
        [
            Card("stock", "FBO остатки", Pieces(current.FboStockUnits), current.FboStockUnits, previous.FboStockUnits, false, false, null, true, false),
            Card("own_stock", "FBS остатки", Pieces(current.FbsStockUnits), current.FbsStockUnits, previous.FbsStockUnits, false, false, null, true, false),
            Card("total_stock", "Всего остатков", Pieces(current.TotalStockUnits), current.TotalStockUnits, previous.TotalStockUnits, false, false, null, true, false)
        ];

    /// <summary>
    /// Checks run in priority order: no status, failed, incomplete coverage, then the timestamp. A
    /// pending or running store gets the updating prefix only after passing the coverage check,
    /// giving for example "Обновляется · Обновлено" followed by the local day, month and time.
    /// </summary>
    private string DashboardStoreUpdatedText(string storeId)
    {
        if (!_dashboardStorePeriods.TryGetValue(storeId, out var status))
        {
            return "Ожидает данных";
        }

        if (status.State == MarketplaceAnalyticsSyncState.Failed)
        {
            return "Требует внимания";
        }

        if (!MarketplaceReportCoverage.IsComplete(status))
        {
            return "Данные неполные";
        }

        var updatedText = status.CompletedAt is { } completed
            ? string.Format(
                CultureInfo.CurrentCulture,
                "Обновлено {0}",
                completed.ToLocalTime().ToString("dd.MM HH:mm", CultureInfo.CurrentCulture))
            : "Нет времени обновления";

        return status.State is MarketplaceAnalyticsSyncState.Pending or MarketplaceAnalyticsSyncState.Running
            ? "Обновляется · " + updatedText
            : updatedText;
    }

    /// <summary>
    /// Appends status fragments to parts. An empty selection adds one message and stops, and each
    /// later check adds at most one fragment.
    /// </summary>
    private void AddDashboardCoverageIssues(List<string> parts, IReadOnlyCollection<string> storeIds)
    {
        if (storeIds.Count == 0)
        {
            parts.Add("нет выбранных магазинов");
            return;
        }

        // Stores with no recorded status are passed to IsComplete as null. For example, three
        // stores with one incomplete add "неполные данные магазинов: 1".
        var incompleteStores = storeIds.Count(
            id => !MarketplaceReportCoverage.IsComplete(_dashboardStorePeriods.GetValueOrDefault(id)));
        if (incompleteStores > 0)
        {
            parts.Add(string.Format(
                CultureInfo.CurrentCulture,
                "неполные данные магазинов: {0}",
                incompleteStores));
        }

        // The previous-period fragment appears if any store's previous period is incomplete or
        // failed.
        if (storeIds.Any(id => !MarketplaceReportCoverage.IsComplete(_dashboardPreviousPeriods.GetValueOrDefault(id)) ||
                               _dashboardPreviousPeriods.GetValueOrDefault(id)?.State ==
                               MarketplaceAnalyticsSyncState.Failed))
        {
            parts.Add("прошлый период загружен частично");
        }

        // Only the current period's pending or running state counts as an ongoing update.
        if (storeIds.Any(id => _dashboardStorePeriods.GetValueOrDefault(id)?.State is
            MarketplaceAnalyticsSyncState.Pending or MarketplaceAnalyticsSyncState.Running))
        {
            parts.Add("идёт обновление данных");
        }
    }

    /// <summary>
    /// While a load is still running, every caller gets the same task. A finished or faulted task
    /// is replaced by a fresh load, so a later call rechecks the stores.
    /// </summary>
    public Task EnsureProductAnalyticsCatalogAsync()
    {
        lock (_productAnalyticsCatalogLoadGate)
        {
            if (_productAnalyticsCatalogLoadTask is { IsCompleted: false } existing)
            {
                return existing;
            }

            // CancellationToken.None means this shared load cannot be cancelled by any single
            // caller.
            _productAnalyticsCatalogLoadTask = EnsureProductAnalyticsCatalogAsync(
                StoreCatalogService.GetStores(),
                CancellationToken.None);
            return _productAnalyticsCatalogLoadTask;
        }
    }

    /// <summary>
    /// Stores are fetched one at a time. Only Wildberries and Ozon stores with an empty cache
    /// trigger a request, so repeated calls are cheap once caches are filled.
    /// </summary>
    private async Task EnsureProductAnalyticsCatalogAsync(
        IReadOnlyCollection<StoreProfile> stores,
        CancellationToken cancellationToken)
    {
        foreach (var store in stores.Where(
            store => store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_productCatalogService.GetCached(store.Id).Count > 0)
            {
                continue;
            }

            try
            {
                await _productCatalogService.GetForStoreAsync(store, false, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation still propagates, while any other failure is swallowed so one store
                // cannot stop the rest from loading.
                throw;
            }
            catch
            {
                // A failed allocation source cannot invalidate sales analytics.
            }
        }
    }

    /// <summary>
    /// Ignored after disposal or when the analytics table is off. The index is cleared before the
    /// items are invalidated, so a rebuild reads the refreshed cache rather than stale keys.
    /// </summary>
    private void ProductCatalogService_CatalogChanged(
        object? sender,
        MarketplaceCatalogChangedEventArgs args)
    {
        if (_disposed || !_productAnalyticsTableEnabled)
        {
            return;
        }

        lock (_productAnalyticsCatalogIndexGate)
        {
            _productAnalyticsCatalogIndex = null;
        }

        InvalidateProductAnalyticsItems();
        // With no captured context the handler runs inline on the raising thread. Otherwise it is
        // posted and runs later on the UI thread.
        if (_uiContext is null)
        {
            HandleCatalogChangedOnUi();
            return;
        }

        _uiContext.Post(_ => HandleCatalogChangedOnUi(), null);
    }

    /// <summary>
    /// ProductId is tried before Article, and both are trimmed and matched case-insensitively
    /// against the store's index.
    /// </summary>
    private MarketplaceCatalogProduct? FindCatalogProduct(MarketplaceProductMetric product)
    {
        var index = ProductAnalyticsCatalogIndex(product.StoreId);
        if (index.Count == 0)
        {
            return null;
        }

        return TryFindCatalog(index, product.ProductId, out var match) ||
               TryFindCatalog(index, product.Article, out match)
            ? match
            : null;
    }

    /// <summary>
    /// The whole build happens under the lock, so two callers never build the same store twice.
    /// Product ids, platform id, vendor code, variant ids and barcodes all map to the same catalog
    /// product.
    /// </summary>
    private Dictionary<string, MarketplaceCatalogProduct> ProductAnalyticsCatalogIndex(string storeId)
    {
        lock (_productAnalyticsCatalogIndexGate)
        {
            _productAnalyticsCatalogIndex ??= new Dictionary<string, Dictionary<string, MarketplaceCatalogProduct>>(
                StringComparer.OrdinalIgnoreCase);
            if (_productAnalyticsCatalogIndex.TryGetValue(storeId, out var existing))
            {
                return existing;
            }

            var index = new Dictionary<string, MarketplaceCatalogProduct>(StringComparer.OrdinalIgnoreCase);
            foreach (var catalog in _productCatalogService.GetAnalyticsCached(storeId))
            {
                TryAddCatalogKey(index, catalog.ProductId, catalog);
                TryAddCatalogKey(index, catalog.PlatformProductId, catalog);
                TryAddCatalogKey(index, catalog.VendorCode, catalog);
                foreach (var variant in catalog.Variants)
                {
                    TryAddCatalogKey(index, variant.Id, catalog);
                    foreach (var barcode in variant.Barcodes)
                    {
                        TryAddCatalogKey(index, barcode, catalog);
                    }
                }
            }

            _productAnalyticsCatalogIndex[storeId] = index;
            return index;
        }
    }

    private static bool TryFindCatalog(
        Dictionary<string, MarketplaceCatalogProduct> index,
        string? key,
        out MarketplaceCatalogProduct? match)
    {
        match = null;
        // Blank keys never match, and keys are trimmed the same way as when the index was built.
        return !string.IsNullOrWhiteSpace(key) && index.TryGetValue(key.Trim(), out match);
    }

    private static void TryAddCatalogKey(
        Dictionary<string, MarketplaceCatalogProduct> index,
        string? key,
        MarketplaceCatalogProduct catalog)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // TryAdd keeps the first product for a key, so when keys collide the earlier catalog entry
        // wins.
        index.TryAdd(key.Trim(), catalog);
    }

    private IReadOnlyList<SelmeBex.Domain.Profitability.ProfitabilityCatalogProduct>
        ProductAnalyticsCatalogProducts(string storeId)
    {
        var result = new List<SelmeBex.Domain.Profitability.ProfitabilityCatalogProduct>();
        foreach (var catalog in _productCatalogService.GetAnalyticsCached(storeId))
        {
            // NumberStyles.None accepts digits only. For example, "12345" passes, while " 12345",
            // "-5" and "0" are skipped, as are non-Wildberries entries.
            if (catalog.Marketplace != MarketplaceKind.Wildberries ||
                !int.TryParse(
                    catalog.ProductId,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var nmId) ||
                nmId <= 0)
            {
                continue;
            }

            result.Add(new SelmeBex.Domain.Profitability.ProfitabilityCatalogProduct
            {
                NmId = nmId,
                PhotoUrl = catalog.ImageUrl,
                Variants = catalog.Variants
                    .Select(variant => new SelmeBex.Domain.Profitability.ProfitabilityCatalogVariant
                    {
                        Size = variant.Name,
                        Barcodes = variant.Barcodes
                    })
                    .ToArray()
            });
        }

        return result;
    }

    private IReadOnlyList<OzonProductModel> ProductAnalyticsOzonModels(string storeId)
    {
        var catalogProducts = _productCatalogService.GetAnalyticsCached(storeId);
        return OzonCatalogModelMapper.ToModels(catalogProducts);
    }

    private static int CountProductAnalyticsSizeRows(
        MarketplaceProductMetric product,
        MarketplaceCatalogProduct? catalog)
    {
        // Workbook reports ignore catalog variants entirely, so only their size metrics count.
        var variants = product.IsWbWorkbookReport
            ? Array.Empty<MarketplaceCatalogVariant>()
            : catalog?.Variants ?? Array.Empty<MarketplaceCatalogVariant>();
        var resolver = new ProductAnalyticsSizeVariantResolver(variants);
        var matchedKeys = product.SizeMetrics
            .Select(resolver.GroupKey)
            .ToHashSet(StringComparer.Ordinal);
        var matchedVariants = product.SizeMetrics
            .Select(resolver.Resolve)
            .OfType<MarketplaceCatalogVariant>()
            .ToHashSet();
        // Row count is the distinct group keys from the metrics plus catalog variants no metric
        // resolved to. For example, metrics S and M resolving to variants S and M, with a catalog
        // of S, M and L, give 2 + 1 = 3.
        return matchedKeys.Count +
               variants.Count(variant => !matchedVariants.Contains(variant));
    }

    /// <summary>
    /// Rows already on the export item are preferred. Otherwise they are built from the product and
    /// its catalog match, which may be null.
    /// </summary>
    private IReadOnlyList<ProductAnalyticsSizeRow> ResolveProductAnalyticsSizeRows(
        DashboardProductExportItem item) =>
        item.SizeRows.Count > 0
            ? item.SizeRows
            : BuildProductAnalyticsSizeRows(item.Product, FindCatalogProduct(item.Product));
}
