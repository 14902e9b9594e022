/*
 * Recomputes every figure on the marketplace comparison dashboard from in-memory current products,
 * previous-period products, inventory positions and store errors whenever the filters change.
 * ApplyDashboardFilters keeps Wildberries and Ozon stores, narrows them by the selected
 * marketplace and store, and applies the trimmed search text and facets to each collection. It
 * passes the results to the comparison and dashboard calculators. It then replaces the bound
 * Stores and Products collections, rewrites the summary strings, and rebuilds cards, charts,
 * tables and the summary report. The search matchers and the quality summary builder serve that
 * single pass.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.ViewModels;

public sealed partial class MarketplaceComparisonViewModel : IDataTableColumnPresetHost, IDataTableHost, IDataTableRowPinHost
{
    private void ApplyDashboardFilters()
    {
        // Returns at once while _isApplyingDashboardView is set, so no recompute runs during that
        // time.
        if (_isApplyingDashboardView) return;
        // A null selected marketplace or a blank store filter id leaves that condition open, so
        // all Wildberries and Ozon stores pass.
        var storeById = StoreCatalogService.GetStores()
            .Where(store => store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon)
            .Where(store => (SelectedMarketplace() is not { } selectedMarketplace) || store.Marketplace == selectedMarketplace)
            .Where(store => string.IsNullOrWhiteSpace(SelectedStoreFilter?.StoreId) || store.Id == SelectedStoreFilter.StoreId)
            .ToArray();
        // Store ids are matched case-sensitively here and in the error dictionary below.
        var allowedStoreIds = storeById.Select(store => store.Id).ToHashSet(StringComparer.Ordinal);
        var search = ProductSearchText.Trim();
        var marketplaceStoreProducts = _allProducts
            .Where(product => allowedStoreIds.Contains(product.StoreId))
            .Where(product => MatchesProduct(product, search))
            .ToArray();
        // Facet options are built after the store and search filters but before the facets
        // themselves, so the current facet selection does not shrink its own option lists.
        RebuildDashboardFacetOptions(marketplaceStoreProducts);
        var products = marketplaceStoreProducts
            .Where(MatchesDashboardFacets)
            .ToArray();
        // Previous-period products get the same store, search and facet filters, so period
        // comparisons cover the same scope as the current figures.
        var previousProducts = _previousProducts
            .Where(product => allowedStoreIds.Contains(product.StoreId))
            .Where(product => MatchesProduct(product, search))
            .Where(MatchesDashboardFacets)
            .ToArray();
        var inventoryPositions = _inventoryPositions
            .Where(position => allowedStoreIds.Contains(position.StoreId))
            .Where(position => MatchesInventoryPosition(position, search))
            .Where(MatchesDashboardFacets)
            .ToArray();
        var storeErrors = _storeErrors
            .Where(pair => allowedStoreIds.Contains(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // The comparison table gets products merged with inventory positions. The dashboard
        // calculator below gets the filtered products and inventory separately.
        var tableProducts = MarketplaceDashboardProductCatalog.IncludeInventoryProducts(products, inventoryPositions, storeById);
        var comparison = MarketplaceComparisonCalculator.Calculate(storeById, tableProducts, storeErrors);
        var filteredProducts = comparison.Products;
        Replace(Stores, comparison.Stores);
        Replace(Products, filteredProducts);
        InvalidateProductAnalyticsItems();
        RebuildStoreRows(comparison.Stores);
        // Counts days inclusively: 1 to 7 March gives 6 + 1 = 7. Without both dates, or with
        // DateTo before DateFrom, Math.Max yields 1.
        var periodDays = DateFrom.HasValue && DateTo.HasValue ? Math.Max(1, (DateTo.Value.Date - DateFrom.Value.Date).Days + 1) : 1;
        var dashboard = MarketplaceDashboardCalculator.Calculate(products, previousProducts, inventoryPositions, periodDays);
        _lastDashboardReport = dashboard;
        OrdersSummary = dashboard.Current.Orders.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        UnitsSummary = dashboard.Current.Units.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        RevenueSummary = Money(dashboard.Current.Revenue);
        // Profit and cost show the availability helper's explanatory text when missing, while
        // margin and ROI fall back to a dash.
        ProfitSummary = MarketplaceDashboardValueAvailability.IsMissing(dashboard.Current, "profit")
            ? MarketplaceDashboardValueAvailability.MissingText(dashboard.Current, "profit")
            : Money(dashboard.Current.Profit);
        MarginSummary = MarketplaceDashboardValueAvailability.IsMissing(dashboard.Current, "margin") ? "—" : Percent(dashboard.Current.Margin);
        RoiSummary = MarketplaceDashboardValueAvailability.IsMissing(dashboard.Current, "roi") ? "—" : Percent(dashboard.Current.Roi);
        PayoutSummary = Money(dashboard.Current.Payout);
        MarketplaceExpensesSummary = Money(dashboard.Current.MarketplaceExpenses);
        AdvertisingSummary = Money(dashboard.Current.AdvertisingTotal);
        CostSummary = MarketplaceDashboardValueAvailability.IsMissing(dashboard.Current, "cost")
            ? MarketplaceDashboardValueAvailability.MissingText(dashboard.Current, "cost")
            : Money(dashboard.Current.CostOfGoods);
        AverageCheckSummary = Money(dashboard.Current.AverageCheck);
        BuyoutRateSummary = Percent(dashboard.Current.BuyoutRate);
        // Returns and cancellations are shown as one combined count.
        ReturnsSummary = (dashboard.Current.Returns + dashboard.Current.Cancellations).ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        QualitySummary = BuildQualitySummary(dashboard.Current, storeErrors.Count, allowedStoreIds);
        RebuildKpiCards(dashboard);
        RebuildProfitStructure(dashboard.Current);
        RebuildSalesProfitTrend();
        // The chart helper receives both the unfiltered and the filtered lists for the current and
        // previous periods.
        var chartedProducts = ProductsForDashboardWidget("chart", _allProducts, products);
        var chartPreviousProducts = ProductsForDashboardWidget("chart", _previousProducts, previousProducts);
        RebuildMarketplaceRows(products);
        RebuildDashboardChart(chartedProducts, chartPreviousProducts);
        // The analytics table is rebuilt only when enabled, from the comparison's products rather
        // than the raw filtered list.
        if (_productAnalyticsTableEnabled) RebuildProductAnalyticsTable(filteredProducts);
        RefreshSummaryReport();
        RaiseDashboardFilterStateChanged();
    }

    private bool MatchesProduct(MarketplaceProductMetric product, string search)
    {
        // The caller trims the search text, so an empty or whitespace-only search matches every
        // product.
        if (search.Length == 0) return true;
        // Names are compared culture-aware, while ids and articles use ordinal case-insensitive
        // matching.
        if (product.DisplayName.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
            product.ProductId.Contains(search, StringComparison.OrdinalIgnoreCase) ||
            product.Article.Contains(search, StringComparison.OrdinalIgnoreCase) ||
            product.StoreName.Contains(search, StringComparison.CurrentCultureIgnoreCase)) return true;
        // Ozon products also match through a catalog entry for the same store whose Skus list the
        // product id. For example, searching an offer id finds the product even though none of its
        // own fields contain that text.
        return product.Marketplace == MarketplaceKind.Ozon && _ozonCatalog.Any(item => string.Equals(item.StoreId, product.StoreId, StringComparison.OrdinalIgnoreCase) && item.Skus.Contains(product.ProductId, StringComparer.OrdinalIgnoreCase) && (item.GroupId.Contains(search, StringComparison.OrdinalIgnoreCase) || item.PlatformProductId.Contains(search, StringComparison.OrdinalIgnoreCase) || item.OfferId.Contains(search, StringComparison.OrdinalIgnoreCase) || item.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase) || item.Attributes.Values.Any(value => value.Contains(search, StringComparison.CurrentCultureIgnoreCase))));
    }

    /// <summary>
    /// Inventory positions are searched by product id, vendor code and product name, with the same
    /// empty-search rule.
    /// </summary>
    private static bool MatchesInventoryPosition(MarketplaceInventoryPosition position, string search)
        => search.Length == 0 ||
           position.ProductId.Contains(search, StringComparison.OrdinalIgnoreCase) ||
           position.VendorCode.Contains(search, StringComparison.OrdinalIgnoreCase) ||
           position.ProductName.Contains(search, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Collects issue notes in a fixed order and joins them with " · ".
    /// </summary>
    private string BuildQualitySummary(MarketplaceDashboardMetrics metrics, int errorCount, IReadOnlyCollection<string> storeIds)
    {
        var issues = new List<string>();
        if (errorCount > 0) issues.Add($"ошибок подключения: {errorCount:N0}");
        if (metrics.MissingCostProducts > 0) issues.Add($"без себестоимости: {metrics.MissingCostProducts:N0}");
        // Coverage notes for the allowed stores come between the error counts and the accrual
        // note.
        AddDashboardCoverageIssues(issues, storeIds);
        issues.Add("Продажи и прибыль — по полученным начислениям WB и Ozon");
        if (metrics.SummaryOrdersUseFinance) issues.Add("Заказы за непокрытые оперативными данными даты — из финотчёта");
        // Either pending WB finance or Ozon orders without accruals marks the financial result as
        // provisional.
        if (metrics.HasPendingWbFinance || metrics.HasOzonOrdersWithoutAccruals) issues.Add("Финансовый результат ещё может уточняться");
        // Missing financial data is reported only when there are products.
        if (!metrics.HasFinancialData && metrics.Products > 0) issues.Add("финансовые данные ещё не получены");
        return issues.Count == 0 ? "Данные полные: прибыль, расходы и сравнение периодов рассчитаны" : string.Join(" · ", issues);
    }
}
