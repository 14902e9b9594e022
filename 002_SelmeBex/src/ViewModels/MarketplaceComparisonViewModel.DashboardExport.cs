/*
 * Supports custom dashboard metric editing, workbook export and the product rows behind the
 * dashboard table. A metric edit checks its formula against the last report, replaces the metric
 * in _dashboardInsights, saves it and rebuilds the metric list and KPI cards. Export turns the KPI
 * cards and the visible, sorted product table into sheets for the workbook service.
 * BuildProductExportItems joins each product with catalog entries, the lazily built Ozon catalog
 * index, previous-period data, inventory positions and events. SortDashboardProductItems then
 * orders those rows by the active view's sort settings, with pinned rows first.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using Windows.Storage;
using System.IO.Compression;
using System.Threading.Channels;
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.Profitability;
using SelmeBex.ViewModels.DataTable;
using WinRT;
using System.ComponentModel;
using WinRT.Interop;

namespace SelmeBex.ViewModels;

public sealed partial class MarketplaceComparisonViewModel :
    IDataTableHost,
    IDataTableRowPinHost,
    IDataTableColumnPresetHost
{
    /// <summary>
    /// Replaces one custom metric in place, keeping its Id and its position in the Metrics array.
    /// Every check runs before _dashboardInsights is reassigned, so a rejected edit leaves the
    /// stored metrics untouched.
    /// </summary>
    public async Task EditCustomDashboardMetricAsync(
        Guid metricId,
        string name,
        string formula,
        int unitIndex,
        int growthDirectionIndex)
    {
        // Looking the metric up first means an edit of a metric that is no longer present fails
        // with a message instead of silently adding nothing.
        var original = _dashboardInsights.Metrics.FirstOrDefault(metric => metric.Id == metricId)
                       ?? throw new InvalidOperationException("Показатель уже удалён.");
        var trimmedName = name.Trim();
        var trimmedFormula = formula.Trim();
        if (trimmedName.Length == 0 || trimmedFormula.Length == 0)
        {
            throw new InvalidOperationException("Укажите название и формулу показателя.");
        }

        // With no report loaded yet, the formula is checked against an empty metrics object, so a
        // valid formula can still be saved before any data arrives.
        var baseline = _lastDashboardReport?.Current ?? new MarketplaceDashboardMetrics();
        // The result is discarded; the call only runs the formula against the known variables, and
        // any exception it raises stops the edit before state changes.
        _dashboardMetricEvaluator.Evaluate(trimmedFormula, DashboardVariables(baseline));

        // Out-of-range indexes are clamped rather than rejected, e.g. unitIndex 7 becomes 3 and -1
        // becomes 0.
        var updated = original with
        {
            Name = trimmedName,
            Formula = trimmedFormula,
            Unit = (MetricUnit)Math.Clamp(unitIndex, 0, 3),
            GrowthDirection = (MetricGrowthDirection)Math.Clamp(growthDirectionIndex, 0, 2)
        };
        _dashboardInsights = _dashboardInsights with
        {
            Metrics = _dashboardInsights.Metrics
                .Select(metric => metric.Id == metricId ? updated : metric)
                .ToArray()
        };
        // Saving comes before the rebuilds so the list and cards reflect what was persisted;
        // during an edit session the save is skipped (see PersistDashboardInsightsAsync).
        await PersistDashboardInsightsAsync();
        RebuildAvailableDashboardMetrics();
        RebuildKpiCards(_lastDashboardReport);
        Status = $"Показатель «{updated.Name}» обновлён.";
    }

    /// <summary>
    /// Writes up to two sheets and reports the outcome only through Status, so callers never see an
    /// exception from here.
    /// </summary>
    public async Task ExportDashboardAsync()
    {
        // Returns early only when both sources are empty; with one of them present, only that
        // sheet is written.
        if (!KpiCards.Any() && !Products.Any())
        {
            Status = "Сначала загрузите данные для выгрузки.";
            return;
        }
        try
        {
            var sheets = new List<SupplyWorkbookService.WorkbookSheet>();
            if (KpiCards.Count > 0)
            {
                sheets.Add(new SupplyWorkbookService.WorkbookSheet(
                    "Главная",
                    ["Показатель", "Значение", "Изменение", "Контроль"],
                    KpiCards.Select(card => new object[] { card.Name, card.ValueText, card.ChangeText, "" }).ToArray()));
            }
            if (Products.Count > 0)
            {
                // The headers and each row's cells come from the same column list, so they stay
                // aligned and follow the view's visible columns in their Order.
                var columns = VisibleTableColumns();
                sheets.Add(new SupplyWorkbookService.WorkbookSheet(
                    "Товары",
                    columns.Select(column => DashboardTableColumnName(column.Key)).ToArray(),
                    SortDashboardProducts(Products)
                        .Select(item => columns.Select(column => DashboardTableExportValue(item, column.Key)).ToArray())
                        .ToArray()));
            }
            var file = await _dashboardWorkbookService.SaveCustomToDownloadsAsync(
                "SytaBex_главная",
                sheets);
            Status = $"Выгрузка «{file.Name}» сохранена в папку «Загрузки».";
        }
        catch (Exception exception)
        {
            Status = $"Ошибка выгрузки: {exception.Message}";
        }
    }

    /// <summary>
    /// Saves only while _dashboardEditBackup is null; while a backup exists, changes stay in memory
    /// and the returned task does no work.
    /// </summary>
    private Task PersistDashboardCustomizationAsync()
    {
        return _dashboardEditBackup is null
            ? _dashboardCustomizationService.SaveAsync(_dashboardCustomization)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Same rule as PersistDashboardCustomizationAsync, but gated on _dashboardInsightsEditBackup.
    /// </summary>
    private Task PersistDashboardInsightsAsync()
    {
        return _dashboardInsightsEditBackup is null
            ? _dashboardInsightsService.SaveAsync(_dashboardInsights)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Picks the products for one dashboard section: either the globally filtered list as-is, or
    /// the section's own marketplace, store and search filters applied to the unfiltered source.
    /// </summary>
    private IReadOnlyList<MarketplaceProductMetric> ProductsForDashboardWidget(
        string sectionKey,
        IReadOnlyList<MarketplaceProductMetric> source,
        IReadOnlyList<MarketplaceProductMetric> globallyFiltered)
    {
        var filter = GetDashboardWidgetFilter(sectionKey);
        if (filter.UseGlobalFilters)
        {
            return globallyFiltered;
        }
        // Index 1 selects Wildberries and 2 selects Ozon; any other value means no marketplace
        // restriction.
        var marketplace = filter.MarketplaceFilterIndex switch
        {
            1 => MarketplaceKind.Wildberries,
            2 => MarketplaceKind.Ozon,
            _ => (MarketplaceKind?)null
        };
        // Even without a marketplace restriction, products from marketplaces other than
        // Wildberries and Ozon are dropped from a widget that uses its own filter.
        return source
            .Where(product => product.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon)
            .Where(product => !marketplace.HasValue || product.Marketplace == marketplace)
            .Where(product => string.IsNullOrWhiteSpace(filter.StoreId) || product.StoreId == filter.StoreId)
            .Where(product => MatchesProduct(product, filter.ProductSearch))
            .ToArray();
    }

    /// <summary>
    /// Hidden columns are excluded and the rest follow their Order value, which drives both export
    /// headers and cell order.
    /// </summary>
    private IReadOnlyList<DashboardTableColumnLayout> VisibleTableColumns()
    {
        return ActiveDashboardView().TableColumns
            .Where(column => column.IsVisible)
            .OrderBy(column => column.Order)
            .ToArray();
    }

    private IEnumerable<DashboardProductExportItem> SortDashboardProducts(
        IEnumerable<MarketplaceProductMetric> products)
    {
        return SortDashboardProductItems(BuildProductExportItems(products));
    }

    /// <summary>
    /// Sorts by the active view's TableSortKey, breaks ties by display name and then moves pinned
    /// rows ahead of the rest.
    /// </summary>
    private IEnumerable<DashboardProductExportItem> SortDashboardProductItems(
        IEnumerable<DashboardProductExportItem> items)
    {
        var view = ActiveDashboardView();
        // The input is materialized once so the first row can be inspected and the sequence is not
        // enumerated twice.
        var rows = items as IReadOnlyList<DashboardProductExportItem> ?? items.ToArray();
        // Text or numeric ordering is chosen only from the first row's sort value; an empty list
        // takes the numeric path, which has nothing to order.
        IOrderedEnumerable<DashboardProductExportItem> sorted =
            rows.Count > 0 && DashboardTableSortValue(rows[0], view.TableSortKey) is string
                ? SortByText(rows, view.TableSortKey, view.TableSortDescending)
                : SortByNumber(rows, view.TableSortKey, view.TableSortDescending);
        sorted = sorted.ThenBy(
            item => item.Product.DisplayName,
            StringComparer.CurrentCultureIgnoreCase);
        // The final OrderBy replaces the primary key, but LINQ ordering is stable, so rows keep
        // their earlier order within the pinned and unpinned groups. For example, with B pinned,
        // rows A(9), B(5), C(7) sorted descending become B, A, C.
        return _pinnedProductAnalyticsKeys.Count == 0
            ? sorted
            : sorted.OrderBy(
                item => IsProductAnalyticsRowPinned(ProductTableKey(item.Product)) ? 0 : 1);
    }

    /// <summary>
    /// A sort value that is not a decimal, including null, is ordered as 0.
    /// </summary>
    private static IOrderedEnumerable<DashboardProductExportItem> SortByNumber(
        IEnumerable<DashboardProductExportItem> items,
        string key,
        bool descending)
    {
        return descending
            ? items.OrderByDescending(item => DashboardTableSortValue(item, key) as decimal? ?? 0)
            : items.OrderBy(item => DashboardTableSortValue(item, key) as decimal? ?? 0);
    }

    /// <summary>
    /// A sort value that is not a string, including null, is ordered as an empty string, so such
    /// rows come first when ascending.
    /// </summary>
    private static IOrderedEnumerable<DashboardProductExportItem> SortByText(
        IEnumerable<DashboardProductExportItem> items,
        string key,
        bool descending)
    {
        return descending
            ? items.OrderByDescending(
                item => DashboardTableSortValue(item, key) as string ?? "",
                StringComparer.CurrentCultureIgnoreCase)
            : items.OrderBy(
                item => DashboardTableSortValue(item, key) as string ?? "",
                StringComparer.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Returns null when the Ozon catalog is empty or no key matches the product's store and
    /// product id.
    /// </summary>
    private OzonProductCatalogItem FindOzonCatalogItem(MarketplaceProductMetric product)
    {
        if (_ozonCatalog.Count == 0)
        {
            return null;
        }

        // The index is built on first use and then reused from _ozonCatalogIndex; this method
        // never rebuilds it.
        _ozonCatalogIndex ??= BuildOzonCatalogIndex();
        return _ozonCatalogIndex.GetValueOrDefault(
            OzonCatalogKey(product.StoreId, product.ProductId));
    }

    /// <summary>
    /// Each catalog item is registered under its SKUs, its platform product id and, if present, its
    /// group id, all scoped by store, so a product id of any of these kinds finds the item.
    /// </summary>
    private Dictionary<string, OzonProductCatalogItem> BuildOzonCatalogIndex()
    {
        var index = new Dictionary<string, OzonProductCatalogItem>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var item in _ozonCatalog)
        {
            foreach (var sku in item.Skus)
            {
                // TryAdd keeps the first item registered for a key, so when two items share an SKU
                // or id within a store, the earlier one in _ozonCatalog wins.
                index.TryAdd(OzonCatalogKey(item.StoreId, sku), item);
            }
            index.TryAdd(OzonCatalogKey(item.StoreId, item.PlatformProductId), item);
            if (!string.IsNullOrWhiteSpace(item.GroupId))
            {
                index.TryAdd(OzonCatalogKey(item.StoreId, item.GroupId), item);
            }
        }
        return index;
    }

    private static string OzonCatalogKey(string storeId, string productId)
    {
        // The control-character separator keeps the store and product parts apart, so "a"+"bc" and
        // "ab"+"c" give different keys.
        return storeId + "\x1f" + productId;
    }

    /// <summary>
    /// Builds one export row per product. The compact mode skips metric calculation and uses empty
    /// metrics, while the full mode calculates per-product metrics, comments, revenue share and
    /// size rows.
    /// </summary>
    private IReadOnlyList<DashboardProductExportItem> BuildProductExportItems(
        IEnumerable<MarketplaceProductMetric> products,
        bool includeDashboardDetails = true)
    {
        var source = products.ToArray();
        if (!includeDashboardDetails)
        {
            // Compact ABC classes use raw Profit and Revenue, while the full path uses effective
            // profit and sales amount.
            var compactProfitAbc = BuildAbcClasses(source, row => row.Profit);
            var compactRevenueAbc = BuildAbcClasses(source, row => row.Revenue);
            return source
                .Select(product =>
                {
                    var catalogProduct = FindCatalogProduct(product);
                    var ozonProduct = FindOzonCatalogItem(product);
                    return new DashboardProductExportItem
                    {
                        Product = product,
                        Current = new MarketplaceDashboardMetrics(),
                        Previous = new MarketplaceDashboardMetrics(),
                        Article = ProductAnalyticsArticle(product, catalogProduct, ozonProduct),
                        PhotoUrl = !string.IsNullOrWhiteSpace(catalogProduct?.ImageUrl)
                            ? catalogProduct.ImageUrl
                            : !string.IsNullOrWhiteSpace(ozonProduct?.PrimaryImage)
                                ? ozonProduct.PrimaryImage
                                : product.PhotoUrl,
                        Category = ProductAnalyticsCategoryName(product, ozonProduct),
                        Barcode = ProductAnalyticsBarcodeText(product, catalogProduct),
                        ProfitAbc = compactProfitAbc.GetValueOrDefault(ProductTableKey(product), "—"),
                        RevenueAbc = compactRevenueAbc.GetValueOrDefault(ProductTableKey(product), "—"),
                        SizeRowCount = CountProductAnalyticsSizeRows(product, catalogProduct)
                    };
                })
                .ToArray();
        }

        // The period counts both ends, e.g. 1 to 7 of a month gives 7 days. A reversed range is
        // raised to 1, and a missing date also gives 1.
        var periodDays = DateFrom.HasValue && DateTo.HasValue
            ? Math.Max(1, (DateTo.Value.Date - DateFrom.Value.Date).Days + 1)
            : 1;
        var profitAbc = BuildAbcClasses(source, row => row.EffectiveProfit);
        var revenueAbc = BuildAbcClasses(source, EffectiveSalesAmount);
        var totalRevenue = source.Sum(EffectiveSalesAmount);
        return source
            .Select(product =>
            {
                // Only the first matching previous-period product is used; with none, the
                // calculator gets an empty previous list.
                var previous = _previousProducts.FirstOrDefault(candidate => SameProduct(product, candidate));
                var positions = _inventoryPositions.Where(position => MatchesInventory(product, position)).ToArray();
                // Running the dashboard calculator on a single product yields that product's
                // current and previous metrics using the same formulas as the dashboard totals.
                var report = MarketplaceDashboardCalculator.Calculate(
                    [product],
                    previous is null ? [] : [previous],
                    positions,
                    periodDays);
                var ozonProduct = FindOzonCatalogItem(product);
                var catalogProduct = FindCatalogProduct(product);
                var productKey = ProductTableKey(product);
                // Events linked by product id or, when the product has one, by article are taken
                // newest first. Distinct runs after Take(3), so duplicate texts among those three
                // leave fewer than three comments.
                var comments = _dashboardInsights.Events
                    .Where(item => item.AppliesTo(product.ProductId) ||
                                   !string.IsNullOrWhiteSpace(product.Article) &&
                                   item.AppliesTo(product.Article))
                    .Where(item => !string.IsNullOrWhiteSpace(item.Text))
                    .OrderByDescending(item => item.OccurredAt)
                    .Take(3)
                    .Select(item => item.Text.Trim())
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .ToArray();
                return new DashboardProductExportItem
                {
                    Product = product,
                    PreviousProduct = previous,
                    Current = report.Current,
                    Previous = report.Previous,
                    Article = ProductAnalyticsArticle(product, catalogProduct, ozonProduct),
                    PhotoUrl = !string.IsNullOrWhiteSpace(catalogProduct?.ImageUrl)
                        ? catalogProduct.ImageUrl
                        : !string.IsNullOrWhiteSpace(ozonProduct?.PrimaryImage)
                            ? ozonProduct.PrimaryImage
                            : product.PhotoUrl,
                    Category = ProductAnalyticsCategoryName(product, ozonProduct),
                    Barcode = ProductAnalyticsBarcodeText(product, catalogProduct),
                    Comments = string.Join(" · ", comments),
                    RevenueShare = totalRevenue == 0
                        ? 0
                        : EffectiveSalesAmount(product) / totalRevenue,
                    ProfitAbc = profitAbc.GetValueOrDefault(productKey, "—"),
                    RevenueAbc = revenueAbc.GetValueOrDefault(productKey, "—"),
                    InWayToClientUnits = positions.Sum(position => position.InWayToClientUnits),
                    InWayFromClientUnits = positions.Sum(position => position.InWayFromClientUnits),
                    SizeRows = BuildProductAnalyticsSizeRows(product, catalogProduct),
                    SizeRowCount = 0
                };
            })
            .ToArray();
    }

    /// <summary>
    /// Prefers the catalog vendor code (trimmed), then the product's own article as stored, then
    /// the Ozon offer id, and finally an empty string.
    /// </summary>
    private static string ProductAnalyticsArticle(
        MarketplaceProductMetric product,
        MarketplaceCatalogProduct productCatalog,
        OzonProductCatalogItem ozonCatalog)
    {
        if (!string.IsNullOrWhiteSpace(productCatalog?.VendorCode))
        {
            return productCatalog.VendorCode.Trim();
        }
        if (!string.IsNullOrWhiteSpace(product.Article))
        {
            return product.Article;
        }
        return ozonCatalog?.OfferId ?? "";
    }
}
