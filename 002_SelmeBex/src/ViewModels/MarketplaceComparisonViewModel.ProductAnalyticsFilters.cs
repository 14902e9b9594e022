/*
 * Builds the filters, row pins, period comparison and row cache for the product analytics table.
 * Column filters live in ProductTable.Filters, and the article text filter is held beside them;
 * each filter change rebuilds the table from Products right away, while article text, grouping and
 * comparison changes go through debounced queues. Export items are built lazily from every product
 * and reused until InvalidateProductAnalyticsItems drops them. Filter value lists and the
 * selection summary are derived from those items. The IDataTableHost members forward the generic
 * table UI to the methods here.
 */
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Tables;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.Pricing;
using SelmeBex.Services;
using SelmeBex.ViewModels.DataTable;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.Storage.Pickers;
using System.Text.Json;
using System.Text.Json.Serialization;
using WinRT.Interop;

namespace SelmeBex.ViewModels;

public sealed partial class MarketplaceComparisonViewModel : IDataTableHost, IDataTableColumnPresetHost, IDataTableRowPinHost
{
    // ── Product Analytics table ──────────────────────────────────────────────
    private static IReadOnlyList<ProductAnalyticsSizeRow> CompleteProductAnalyticsSizeRows(IReadOnlyList<ProductAnalyticsSizeRow> rows, decimal advertising)
    {
        // Each row becomes one metric keyed by SizeRowKey, so the classification result is looked
        // up by that same key below.
        var classifications = ProductAnalyticsSizePolicy.Calculate(rows.Select(row => new ProductAnalyticsSizeMetric(SizeRowKey(row), row.Revenue, row.Profit)).ToArray(), advertising);
        // Rows that share a size and barcode key get the same Advertising, AbcClass and
        // RevenueAbcClass values, because they resolve to the same classification entry.
        return rows.Select(row => row with { Advertising = classifications[SizeRowKey(row)].Advertising, AbcClass = classifications[SizeRowKey(row)].AbcClass, RevenueAbcClass = classifications[SizeRowKey(row)].RevenueAbcClass }).ToArray();
    }

    /// <summary>
    /// The unit separator character keeps the two parts apart, so size "A" with barcodes "BC" and
    /// size "AB" with barcodes "C" give different keys.
    /// </summary>
    private static string SizeRowKey(ProductAnalyticsSizeRow row) => row.Size.Trim() + "\u001F" + row.Barcodes.Trim();

    /// <summary>
    /// Blank input and a trimmed "0" both map to NoSizeLabel, so " 0 " shows NoSizeLabel while " M
    /// " shows "M".
    /// </summary>
    private static string SizeLabel(string value) => string.IsNullOrWhiteSpace(value) || value.Trim() == "0" ? NoSizeLabel : value.Trim();

    /// <summary>
    /// Reported size barcodes come first and catalog variant barcodes follow; a null catalog adds
    /// nothing.
    /// </summary>
    private static string ProductAnalyticsBarcodeText(MarketplaceProductMetric product, MarketplaceCatalogProduct? catalog) =>
        BarcodeLabel(product.SizeMetrics.Select(metric => metric.Barcode).Concat(catalog?.Variants.SelectMany(variant => variant.Barcodes) ?? []));

    private static string BarcodeLabel(IEnumerable<string> values)
    {
        // Blank values are dropped, the rest are trimmed, and duplicates are removed
        // case-insensitively, keeping first-seen order: [" 12", "12", ""] becomes ["12"].
        var barcodes = values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // An empty list gets the fixed no-barcode label instead of an empty string.
        return barcodes.Length == 0 ? "Без баркода" : string.Join(", ", barcodes);
    }

    private static string FirstNotEmptySizeArticle(IEnumerable<string> reported, string? catalogVendorCode)
    {
        // The first non-blank reported article wins over the catalog vendor code.
        var source = reported.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        if (!string.IsNullOrWhiteSpace(source))
            return source.Trim();
        // With no reported article, the result is the trimmed catalog vendor code, or "" when that
        // is null.
        return catalogVendorCode?.Trim() ?? "";
    }
    /// <summary>
    /// Decimal division by zero would throw, so a zero denominator yields 0; for example, 5 over 0
    /// gives 0.
    /// </summary>
    private static decimal SizeRatio(decimal numerator, decimal denominator) => denominator == 0 ? 0 : numerator / denominator;

    public PeriodComparisonMode ProductAnalyticsComparisonMode
    {
        get => _productAnalyticsComparisonMode;
        set
        {
            // SetField returns false for an unchanged value, and then no notification,
            // invalidation or rebuild happens.
            if (!SetField(ref _productAnalyticsComparisonMode, value))
                return;
            // ShowProductAnalyticsChange is computed from the mode, so it needs its own change
            // notification.
            OnPropertyChanged(nameof(ShowProductAnalyticsChange));
            // The comparison data depends on the mode, so the cached export items must be dropped
            // before the queued rebuild reads them.
            InvalidateProductAnalyticsItems();
            QueueProductAnalyticsRebuild();
        }
    }

    /// <summary>
    /// Setting either custom date only stores it; nothing is invalidated or queued here, and the
    /// value is read the next time ResolveProductAnalyticsComparison runs.
    /// </summary>
    public DateTimeOffset? ProductAnalyticsComparisonDateFrom { get => _productAnalyticsComparisonDateFrom; set => SetField(ref _productAnalyticsComparisonDateFrom, value); }

    public DateTimeOffset? ProductAnalyticsComparisonDateTo { get => _productAnalyticsComparisonDateTo; set => SetField(ref _productAnalyticsComparisonDateTo, value); }

    public bool ShowProductAnalyticsChange => ProductAnalyticsComparisonMode != PeriodComparisonMode.None;

    /// <summary>
    /// The custom dates are reduced to their calendar date, or null when unset, and
    /// PeriodComparisonPolicy.Resolve picks the range from the mode and both periods.
    /// </summary>
    private PeriodComparisonRange? ResolveProductAnalyticsComparison(DateOnly currentFrom, DateOnly currentTo) =>
        PeriodComparisonPolicy.Resolve(
            ProductAnalyticsComparisonMode,
            currentFrom,
            currentTo,
            ProductAnalyticsComparisonDateFrom is DateTimeOffset comparisonFrom ? DateOnly.FromDateTime(comparisonFrom.Date) : null,
            ProductAnalyticsComparisonDateTo is DateTimeOffset comparisonTo ? DateOnly.FromDateTime(comparisonTo.Date) : null);

    private IReadOnlyList<MarketplaceProductMetric> FilteredProductAnalyticsComparisonProducts()
    {
        // Without a current period there is nothing to compare against, so the result is empty.
        if (DateFrom is null || DateTo is null)
            return [];
        PeriodComparisonRange? previousRange = ResolveProductAnalyticsComparison(DateOnly.FromDateTime(DateFrom.Value.Date), DateOnly.FromDateTime(DateTo.Value.Date));
        // A null range gives no comparison products; otherwise the comparison products pass
        // through the same FilterProducts step and are reported over the previous range.
        return previousRange is null ? [] : ProductReportProducts(FilterProducts(_productAnalyticsComparisonProducts), previousRange);
    }

    public string ProductArticleFilterText
    {
        get => _productArticleFilterText;
        // Null is stored as "", and a real change queues the debounced filter rather than
        // rebuilding on every keystroke.
        set { if (SetField(ref _productArticleFilterText, value ?? "")) _productArticleFilterDebounce.Queue(); }
    }
    private TableFilterStore ProductAnalyticsFilters => ProductTable.Filters;
    /// <summary>
    /// The article text counts as an active filter even though it is not kept in the filter store.
    /// </summary>
    public bool HasProductAnalyticsFilters => ProductAnalyticsFilters.HasAny || !string.IsNullOrWhiteSpace(ProductArticleFilterText);
    private bool IsProductAnalyticsFilterActive(string key) => ProductAnalyticsFilters.IsActive(key);

    public TableColumnFilterState GetProductAnalyticsColumnFilter(string key)
    {
        // The lookup uses the current marketplace's column set, and an unknown key throws; the
        // apply methods use Find and simply return instead.
        var definition = ProductAnalyticsWorkbookColumns.FindForMarketplace(key, ProductAnalyticsColumnMarketplace())
            ?? throw new InvalidOperationException("Неизвестный столбец отчёта: " + key);
        // Only text columns get a value list; numeric columns rely on the stored numeric filter.
        IReadOnlyList<string> available = definition.ValueKind == TableValueKind.Text ? ProductAnalyticsTextFilterValues(definition) : [];
        var selected = ProductAnalyticsFilters.TextFilter(key);
        // With no stored text filter every available value starts checked; otherwise only stored
        // values that still exist are checked, so stored {B, X} against available {A, B, C} gives
        // {B}.
        HashSet<string> chosen = selected is null
            ? available.ToHashSet(StringComparer.CurrentCultureIgnoreCase)
            : available.Where(selected.Contains).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        return new TableColumnFilterState(definition.Key, definition.DisplayName, definition.ValueKind, available, chosen, ProductAnalyticsFilters.NumericFilter(key));
    }

    public void ApplyProductAnalyticsTextFilter(string key, IReadOnlyCollection<string> selectedValues)
    {
        ProductAnalyticsWorkbookColumnDefinition? definition = ProductAnalyticsWorkbookColumns.Find(key);
        if (definition is null || definition.ValueKind != TableValueKind.Text)
            return;
        IReadOnlyList<string> available = ProductAnalyticsTextFilterValues(definition);
        // Values that are no longer available are dropped, using the same case-insensitive
        // comparison as the value list.
        HashSet<string> chosen = selectedValues.Where(value => available.Contains(value, StringComparer.CurrentCultureIgnoreCase))
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        // The store receives the chosen set together with the number of available values.
        ProductAnalyticsFilters.SetText(key, chosen, available.Count);
        // Column filter changes rebuild at once rather than through the debounce.
        RebuildProductAnalyticsTable(Products);
    }

    public void ApplyProductAnalyticsNumericFilter(string key, TableNumericFilter filter)
    {
        ProductAnalyticsWorkbookColumnDefinition? definition = ProductAnalyticsWorkbookColumns.Find(key);
        if (definition is null || definition.ValueKind == TableValueKind.Text)
            return;
        ProductAnalyticsFilters.SetNumeric(key, filter);
        RebuildProductAnalyticsTable(Products);
    }

    public void ClearProductAnalyticsColumnFilter(string key)
    {
        // An inactive key returns early to avoid a needless rebuild.
        if (!ProductAnalyticsFilters.IsActive(key))
            return;
        ProductAnalyticsFilters.Clear(key);
        RebuildProductAnalyticsTable(Products);
    }

    public void ClearProductAnalyticsFilters()
    {
        if (!HasProductAnalyticsFilters)
            return;
        ProductAnalyticsFilters.ClearAll();
        // Writing the backing field directly skips the setter's debounce queue; the notification
        // is raised by hand, and a single rebuild follows.
        _productArticleFilterText = "";
        OnPropertyChanged(nameof(ProductArticleFilterText));
        RebuildProductAnalyticsTable(Products);
    }

    private void QueueProductAnalyticsRebuild() => _productAnalyticsRebuildDebounce.Queue();

    public bool IsProductAnalyticsRowPinned(string productKey) => _pinnedProductAnalyticsKeys.Contains(productKey);

    public void ToggleProductAnalyticsRowPin(string productKey)
    {
        if (string.IsNullOrEmpty(productKey))
            return;
        // Remove returns false when the key was not pinned, in which case it is added, so each
        // call flips the pin.
        if (!_pinnedProductAnalyticsKeys.Remove(productKey))
            _pinnedProductAnalyticsKeys.Add(productKey);
        RebuildProductAnalyticsTable(Products);
    }

    public int ProductAnalyticsGroupingIndex
    {
        get => _productAnalyticsGroupingIndex;
        set
        {
            // The index is clamped to 0..3, so 7 becomes 3 and -1 becomes 0, and a rebuild is
            // queued only if the clamped value changed.
            if (SetField(ref _productAnalyticsGroupingIndex, Math.Clamp(value, 0, 3)))
                QueueProductAnalyticsRebuild();
        }
    }
    /// <summary>
    /// These three properties proxy ProductTable state, and only this class can set them.
    /// </summary>
    public string ProductAnalyticsSelectionSummary
    {
        get => ProductTable.SelectionSummary;
        private set => ProductTable.SelectionSummary = value;
    }
    public Visibility ProductAnalyticsSelectionVisibility
    {
        get => ProductTable.SelectionVisibility;
        private set => ProductTable.SelectionVisibility = value;
    }
    public Visibility ProductAnalyticsEmptyVisibility
    {
        get => ProductTable.EmptyVisibility;
        private set => ProductTable.EmptyVisibility = value;
    }

    private void UpdateProductAnalyticsSelection(IReadOnlyList<DashboardProductExportItem> filtered, int totalCount)
    {
        var filtersActive = HasProductAnalyticsFilters;
        // The selection bar depends on whether any filter is active, while the empty-state flag
        // depends only on the filtered count.
        ProductAnalyticsSelectionVisibility = filtersActive ? Visibility.Visible : Visibility.Collapsed;
        ProductAnalyticsEmptyVisibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (!filtersActive)
        {
            ProductAnalyticsSelectionSummary = "";
            return;
        }
        // Revenue and profit are summed from the same workbook values the table shows, after
        // conversion with ToDecimal.
        var revenue = filtered.Sum(item => ToDecimal(ProductAnalyticsWorkbookValue(item, "excel_product_revenue")));
        var profit = filtered.Sum(item => ToDecimal(ProductAnalyticsWorkbookValue(item, "excel_product_profit")));
        // For example, 12 matches out of 340 rows gives "Отобрано 12 из 340" followed by the two
        // formatted money totals.
        ProductAnalyticsSelectionSummary = $"Отобрано {filtered.Count:N0} из {totalCount:N0} · выручка {Money(revenue)} · прибыль {Money(profit)}";
    }

    /// <summary>
    /// Values come from all export items, not the filtered rows, so a column's list still offers
    /// values hidden by other filters. Duplicates differing only in case collapse to the first
    /// spelling, and the list is sorted with the culture-aware comparer.
    /// </summary>
    private IReadOnlyList<string> ProductAnalyticsTextFilterValues(ProductAnalyticsWorkbookColumnDefinition definition) =>
        ProductAnalyticsExportItems()
            .Select(item => ProductAnalyticsTextFilterValue(item, definition))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

    private IReadOnlyList<DashboardProductExportItem> FilterProductAnalyticsItems(IReadOnlyList<DashboardProductExportItem> items)
    {
        IEnumerable<DashboardProductExportItem> query = items;
        var article = ProductArticleFilterText.Trim();
        // The article filter and the column filters are combined with AND.
        if (article.Length > 0)
            query = query.Where(item => MatchesProductAnalyticsArticle(item, article));
        if (HasProductAnalyticsFilters)
        {
            IReadOnlyList<string> activeKeys = ProductAnalyticsFilters.ActiveKeys();
            query = query.Where(item => MatchesProductAnalyticsFilters(item, activeKeys));
        }
        // With no filter applied, the input list is returned as is; a filtered query is
        // materialized into an array.
        return query as IReadOnlyList<DashboardProductExportItem> ?? query.ToArray();
    }

    private bool MatchesProductAnalyticsFilters(DashboardProductExportItem item, IReadOnlyList<string> activeKeys)
    {
        // An item must satisfy every active key; keys with no known column definition are skipped.
        foreach (var key in activeKeys)
        {
            ProductAnalyticsWorkbookColumnDefinition? definition = ProductAnalyticsWorkbookColumns.Find(key);
            if (definition is null)
                continue;
            if (definition.ValueKind != TableValueKind.Text)
            {
                var raw = ProductAnalyticsWorkbookValue(item, key);
                // A missing numeric value fails any numeric filter.
                if (raw is null || !ProductAnalyticsFilters.MatchesNumeric(key, ToDecimal(raw)))
                    return false;
            }
            else if (!ProductAnalyticsFilters.MatchesText(key, ProductAnalyticsTextFilterValue(item, definition)))
                return false;
        }
        return true;
    }

    private bool MatchesProductAnalyticsArticle(DashboardProductExportItem item, string article)
    {
        // The report article and product id are checked first; the catalog and Ozon lookups run
        // only when earlier checks fail.
        if (ProductAnalyticsProductIdentity.MatchesArticle(article, item.Article, item.Product.ProductId))
            return true;
        MarketplaceCatalogProduct? catalog = FindCatalogProduct(item.Product);
        if (ProductAnalyticsProductIdentity.MatchesArticle(article, null, null,
            catalog?.Variants.SelectMany(variant => new[] { variant.VendorCode, variant.Id })))
        {
            return true;
        }
        OzonProductCatalogItem? ozon = FindOzonCatalogItem(item.Product);
        // The last check matches against the Ozon offer id, platform product id and SKUs, and any
        // that are null come from a missing Ozon item.
        return ProductAnalyticsProductIdentity.MatchesArticle(article, ozon?.OfferId, ozon?.PlatformProductId, ozon?.Skus);
    }

    /// <summary>
    /// Text filtering compares the same formatted string that the value list offers, so checked
    /// values match rows exactly.
    /// </summary>
    private static string ProductAnalyticsTextFilterValue(DashboardProductExportItem item, ProductAnalyticsWorkbookColumnDefinition definition) =>
        FormatProductAnalyticsWorkbookValue(definition, ProductAnalyticsWorkbookValue(item, definition.Key));

    DataTableModel IDataTableHost.Table => ProductTable;

    Task IDataTableHost.ToggleSortAsync(string columnKey) => ToggleProductAnalyticsTableSortAsync(columnKey);
    Task IDataTableHost.SetSortAsync(string columnKey, bool descending) => SetProductAnalyticsTableSortAsync(columnKey, descending);
    Task IDataTableHost.ResetSortAsync() => ResetProductAnalyticsTableSortAsync();

    TableColumnFilterState? IDataTableHost.GetColumnFilter(string columnKey) => GetProductAnalyticsColumnFilter(columnKey);

    void IDataTableHost.ApplyTextFilter(string columnKey, IReadOnlyCollection<string> selectedValues) =>
        ApplyProductAnalyticsTextFilter(columnKey, selectedValues);

    void IDataTableHost.ApplyNumericFilter(string columnKey, TableNumericFilter filter) =>
        ApplyProductAnalyticsNumericFilter(columnKey, filter);

    void IDataTableHost.ClearColumnFilter(string columnKey) => ClearProductAnalyticsColumnFilter(columnKey);

    void IDataTableHost.ClearAllFilters() => ClearProductAnalyticsFilters();

    IReadOnlyList<DataTableColumnEditorRow> IDataTableHost.GetColumnEditorRows() => GetProductAnalyticsColumnEditorRows();

    Task IDataTableHost.SaveColumnLayoutAsync(IReadOnlyList<DataTableColumnEditorRow> rows) => SaveProductAnalyticsColumnLayoutAsync(rows);

    Task IDataTableHost.SaveColumnWidthAsync(string columnKey, double width) => SaveProductAnalyticsColumnWidthAsync(columnKey, width);

    Task IDataTableHost.AutoSizeColumnAsync(string columnKey) => AutoSizeProductAnalyticsColumnAsync(columnKey);

    /// <summary>
    /// Pins are keyed by the row's ProductKey, the same key IsProductAnalyticsRowPinned checks.
    /// </summary>
    void IDataTableRowPinHost.ToggleRowPin(DataTableRow row) => ToggleProductAnalyticsRowPin(row.ProductKey);

    private void PrepareProductAnalyticsRowCache(
        IReadOnlyList<DashboardTableColumnLayout> columns,
        IReadOnlyList<DashboardProductExportItem> items,
        IReadOnlyDictionary<string, DashboardProductExportItem>? previous)
    {
        // The cache stays valid only for the same item list and previous-period map instances and
        // column layouts that compare equal element by element; otherwise it is emptied and the
        // new inputs are recorded.
        if (ReferenceEquals(_productAnalyticsCachedItems, items)
            && ReferenceEquals(_productAnalyticsCachedPrevious, previous)
            && _productAnalyticsCachedColumns.SequenceEqual(columns))
        {
            return;
        }
        _productAnalyticsRowCache.Clear();
        _productAnalyticsCachedColumns = columns.ToArray();
        _productAnalyticsCachedItems = items;
        _productAnalyticsCachedPrevious = previous;
    }

    private DataTableRow CachedProductAnalyticsRow(
        DashboardProductExportItem item,
        IReadOnlyList<DashboardTableColumnLayout> columns,
        IReadOnlyList<ProductAnalyticsWorkbookColumnDefinition> definitions,
        IReadOnlySet<string> expandedKeys,
        IReadOnlyDictionary<string, DashboardProductExportItem>? previousItems)
    {
        var productKey = ProductTableKey(item.Product);
        // Rows are cached by item instance, and a cached row is reused only if its pin state still
        // matches, so toggling a pin rebuilds that row.
        if (_productAnalyticsRowCache.TryGetValue(item, out var cached)
            && cached.IsPinned == IsProductAnalyticsRowPinned(productKey))
        {
            return cached;
        }
        var row = BuildProductAnalyticsTableRow(item, columns, definitions, expandedKeys, previousItems);
        // Once the cache reaches ProductAnalyticsRowCacheLimit, new rows are still built but not
        // stored, and existing entries stay.
        if (_productAnalyticsRowCache.Count < ProductAnalyticsRowCacheLimit)
            _productAnalyticsRowCache[item] = row;
        return row;
    }

    private void ClearProductAnalyticsRowCache()
    {
        _productAnalyticsRowCache.Clear();
        // Setting the recorded references to null means the next PrepareProductAnalyticsRowCache
        // call with a real item list will not match them.
        _productAnalyticsCachedItems = null;
        _productAnalyticsCachedPrevious = null;
        _productAnalyticsCachedColumns = Array.Empty<DashboardTableColumnLayout>();
    }

    private void InvalidateProductAnalyticsItems()
    {
        // The table is marked dirty, and both item lists are dropped so they are rebuilt on next
        // use.
        _productAnalyticsTableDirty = true;
        _productAnalyticsExportItems = null;
        _productAnalyticsPreviousItems = null;
    }

    private IReadOnlyList<DashboardProductExportItem> ProductAnalyticsExportItems() =>
        _productAnalyticsExportItems ??= BuildProductExportItems(ProductReportProducts(Products.ToArray()), false);

}
