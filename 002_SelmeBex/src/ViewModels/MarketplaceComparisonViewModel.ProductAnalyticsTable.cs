/*
 * Builds the product analytics grid and the workbook column list for the marketplace comparison
 * view. Column layouts come from the active dashboard view and are narrowed to selectable workbook
 * keys. The on-screen table drops the WB size column and puts frozen columns first, while export
 * can add that column back. RebuildProductAnalyticsTable caches export items and sets columns,
 * then rows: either one row per product from the row cache, or one row per brand, category or
 * store, each with size child rows built on demand. Cells carry formatted text, a value signal
 * and, when change display is on, a percent change against previous-period items indexed by
 * product key.
 */
using System.Globalization;
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Tables;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.ViewModels;

public sealed partial class MarketplaceComparisonViewModel
{
    /// <summary>
    /// Keeps visible layouts whose key is a selectable workbook key and sorts them by stored Order
    /// only. Frozen state is ignored here, so callers reorder as needed.
    /// </summary>
    private IReadOnlyList<DashboardTableColumnLayout> VisibleProductAnalyticsWorkbookColumns() =>
        ActiveDashboardView().TableColumns
            .Where(column => column.IsVisible)
            .Where(column => ProductAnalyticsWorkbookColumns.SelectableKeys.Contains(column.Key))
            .OrderBy(column => column.Order)
            .ToArray();

    /// <summary>
    /// Removes the WB size column and sorts frozen columns first. OrderBy on IsFrozen != true sorts
    /// false (frozen) before true, and a null IsFrozen counts as not frozen. Example: A (Order 3,
    /// frozen), B (Order 1) and C (Order 2) come out as A, B, C.
    /// </summary>
    private static IReadOnlyList<DashboardTableColumnLayout> VisibleProductAnalyticsTableColumns(
        IReadOnlyList<DashboardTableColumnLayout> visibleColumns) =>
        visibleColumns
            .Where(column => column.Key != "excel_product_wb_size")
            .OrderBy(column => column.IsFrozen != true)
            .ThenBy(column => column.Order)
            .ToArray();

    /// <summary>Workbook columns are a superset of the UI table. WB size must remain exportable when hidden on analytics tabs.</summary>
    private IReadOnlyList<DashboardTableColumnLayout> ExportProductAnalyticsWorkbookColumns(bool includeSizes)
    {
        var visible = VisibleProductAnalyticsWorkbookColumns();
        // Without sizes, export matches the on-screen table exactly, so WB size is removed even
        // when it is visible.
        if (!includeSizes)
        {
            return VisibleProductAnalyticsTableColumns(visible);
        }

        // With sizes, the same frozen-first ordering is applied, but a visible WB size column is
        // kept in place.
        var export = visible
            .OrderBy(column => column.IsFrozen != true)
            .ThenBy(column => column.Order)
            .ToList();
        if (export.Any(column => column.Key == "excel_product_wb_size"))
        {
            return export;
        }

        // When WB size is not visible, a layout for it is created and inserted just after the
        // product name column. If there is no name column, FindIndex returns -1 and the layout is
        // appended at the end. The width falls back to 105 when the catalog has no definition.
        // Order and IsFrozen are left unset, so only the list position places it.
        var nameIndex = export.FindIndex(column => column.Key == "excel_product_name");
        var definition = ProductAnalyticsWorkbookColumns.Find("excel_product_wb_size");
        export.Insert(nameIndex < 0 ? export.Count : nameIndex + 1, new DashboardTableColumnLayout
        {
            Key = "excel_product_wb_size",
            IsVisible = true,
            Width = definition?.DefaultWidth ?? 105
        });
        return export;
    }

    private void RebuildProductAnalyticsTable(IEnumerable<MarketplaceProductMetric> products)
    {
        // While the table is disabled, the rebuild is deferred and the dirty flag records that one
        // is owed.
        if (!_productAnalyticsTableEnabled)
        {
            _productAnalyticsTableDirty = true;
            return;
        }

        // Export items are built once and reused while the cached field is non-null. Until that
        // field is cleared, the products argument has no effect.
        var sourceItems = _productAnalyticsExportItems
            ?? BuildProductExportItems(ProductReportProducts([.. products]));
        _productAnalyticsExportItems = sourceItems;
        // Filtering runs on the full cached set, and the selection update receives both the
        // filtered items and the unfiltered count.
        var items = FilterProductAnalyticsItems(sourceItems);
        UpdateProductAnalyticsSelection(items, sourceItems.Count);
        // Expanded keys are read from the current rows before SetRows replaces them, so expansion
        // carries over to rebuilt rows with the same key.
        var expandedRowKeys = ProductTableRows
            .Where(row => row.IsExpanded)
            .Select(row => row.RowKey)
            .ToHashSet(StringComparer.Ordinal);
        var visibleColumns = VisibleProductAnalyticsWorkbookColumns();
        var productColumns = VisibleProductAnalyticsTableColumns(visibleColumns);
        var view = ActiveDashboardView();
        var marketplace = ProductAnalyticsColumnMarketplace();
        // Headers resolve each key for the current marketplace. An unknown key throws before any
        // rows are set and leaves the dirty flag untouched. The sort arrow appears only on the
        // column matching the view's sort key. Filterable defaults to true when the catalog has no
        // entry.
        ProductTable.SetColumns(productColumns.Select(column =>
        {
            var definition = ProductAnalyticsWorkbookColumns.FindForMarketplace(column.Key, marketplace)
                ?? throw new InvalidOperationException("Неизвестный столбец отчёта: " + column.Key);
            return new DataTableColumn
            {
                Key = column.Key,
                Name = definition.DisplayName,
                Description = definition.Description,
                ValueKind = definition.ValueKind,
                IsFilterActive = IsProductAnalyticsFilterActive(column.Key),
                IsSorted = view.TableSortKey == column.Key,
                SortDescending = view.TableSortDescending,
                IsFrozen = column.IsFrozen == true,
                Width = column.Width,
                IsFilterable = ProductAnalyticsWorkbookColumns.Catalog.Find(column.Key)?.IsFilterable ?? true
            };
        }).ToArray());
        // Null when change display is off, which blanks every cell's change text.
        var previousItems = ProductAnalyticsPreviousItems();
        var sorted = SortDashboardProductItems(items).ToArray();
        // The row cache is primed with the current columns, source items and previous items before
        // any cached row is requested.
        PrepareProductAnalyticsRowCache(productColumns, sourceItems, previousItems);
        // Unlike the header lookup, this uses Find without a marketplace. The resulting array is
        // index-aligned with productColumns, which the cell builders rely on.
        var definitions = productColumns
            .Select(column => ProductAnalyticsWorkbookColumns.Find(column.Key)
                ?? throw new InvalidOperationException("Неизвестный столбец отчёта: " + column.Key))
            .ToArray();
        // Grouping index 0 gives flat product rows; any other index gives group rows.
        ProductTable.SetRows(ProductAnalyticsGroupingIndex == 0
            ? sorted.Select(item => CachedProductAnalyticsRow(
                item, productColumns, definitions, expandedRowKeys, previousItems))
            : BuildProductAnalyticsGroupRows(sorted, productColumns, expandedRowKeys));
        // The flag is cleared only after both columns and rows have been set.
        _productAnalyticsTableDirty = false;
    }

    /// <summary>
    /// Builds previous-period items once, without dashboard details, and caches them in a field.
    /// They are keyed ordinally by ProductTableKey, and when two items share a key the later one
    /// wins.
    /// </summary>
    private IReadOnlyDictionary<string, DashboardProductExportItem>? ProductAnalyticsPreviousItems()
    {
        if (!ShowProductAnalyticsChange)
        {
            return null;
        }

        if (_productAnalyticsPreviousItems is not null)
        {
            return _productAnalyticsPreviousItems;
        }

        var items = BuildProductExportItems(
            FilteredProductAnalyticsComparisonProducts(),
            includeDashboardDetails: false);
        Dictionary<string, DashboardProductExportItem> indexed =
            new(StringComparer.Ordinal);
        foreach (var item in items)
        {
            indexed[ProductTableKey(item.Product)] = item;
        }

        _productAnalyticsPreviousItems = indexed;
        return indexed;
    }

    /// <summary>
    /// Items are grouped by ProductAnalyticsGroupName using case-insensitive current-culture
    /// comparison, and groups are sorted by name. A group row takes its values from the group's
    /// first item and uses the raw group name as its navigation key. It counts as mixed when
    /// Distinct().Skip(1).Any() finds more than one marketplace. The child count passed is the
    /// number of items. Size children are built lazily by flattening every item's size rows, so
    /// sizeIndex runs across the whole group, not per item. A group is shown expanded if its group
    /// row key was expanded before the rebuild.
    /// </summary>
    private IEnumerable<DataTableRow> BuildProductAnalyticsGroupRows(
        IReadOnlyList<DashboardProductExportItem> items,
        IReadOnlyList<DashboardTableColumnLayout> productColumns,
        IReadOnlySet<string> expandedRowKeys)
    {
        var definitions = productColumns
            .Select(column => ProductAnalyticsWorkbookColumns.Find(column.Key)
                ?? throw new InvalidOperationException("Неизвестный столбец отчёта: " + column.Key))
            .ToArray();
        return items
            .GroupBy(ProductAnalyticsGroupName, StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(group => new DataTableRow(
                ProductAnalyticsGroupRowKey(group.Key),
                [
                    .. definitions.Select((definition, index) =>
                        ProductAnalyticsWorkbookCell(
                            group.First(),
                            definition,
                            productColumns[index].Width,
                            productColumns[index].IsFrozen == true,
                            group.Key,
                            index,
                            isGroupCell: true,
                            isMixedMarketplaceGroup: group
                                .Select(item => item.Product.Marketplace)
                                .Distinct()
                                .Skip(1)
                                .Any())),
                ],
                group.Count(),
                () => group
                    .SelectMany(item => item.SizeRows.Select(size => (item, size)))
                    .Select((value, sizeIndex) => new DataTableRow(
                        ProductAnalyticsGroupSizeRowKey(
                            group.Key,
                            value.item,
                            value.size,
                            sizeIndex),
                        [.. definitions.Select((definition, index) =>
                            ProductAnalyticsWorkbookCell(
                                value.item,
                                value.size,
                                definition,
                                productColumns[index].Width,
                                productColumns[index].IsFrozen == true,
                                ProductAnalyticsGroupSizeRowKey(
                                    group.Key,
                                    value.item,
                                    value.size,
                                    sizeIndex),
                                index))],
                        ProductTableExpanderChromeWidth)
                    {
                        DrawsScrollingCells = true
                    })
                    .ToArray(),
                expandedRowKeys.Contains(ProductAnalyticsGroupRowKey(group.Key)),
                "В разрезе товаров, размеров и кабинетов",
                ProductTableExpanderChromeWidth)
            {
                DrawsScrollingCells = true,
                CanExpand = false
            });
    }

    /// <summary>
    /// Index 1 groups by brand, index 2 by category, and any other index by store name. Blank or
    /// null names get a placeholder, and other names are trimmed, so " Acme " becomes "Acme".
    /// Because grouping ignores case, "acme" and "Acme" fall into one group.
    /// </summary>
    private string ProductAnalyticsGroupName(DashboardProductExportItem item)
    {
        return ProductAnalyticsGroupingIndex switch
        {
            1 => Fallback(item.Product.Brand, "Без бренда"),
            2 => Fallback(item.Category, "Без категории"),
            _ => Fallback(item.Product.StoreName, "Без магазина")
        };
    }

    private static string Fallback(string? value, string empty) =>
        string.IsNullOrWhiteSpace(value) ? empty : value.Trim();

    public string? LastProductAnalyticsExportPath { get; private set; }

    /// <summary>
    /// The row key is "product:" plus the product key, while the previous item is looked up by the
    /// bare key. A missing entry leaves previousItem null, so the row shows no change text.
    /// </summary>
    private DataTableRow BuildProductAnalyticsTableRow(
        DashboardProductExportItem item,
        IReadOnlyList<DashboardTableColumnLayout> productColumns,
        IReadOnlyList<ProductAnalyticsWorkbookColumnDefinition> definitions,
        IReadOnlySet<string> expandedRowKeys,
        IReadOnlyDictionary<string, DashboardProductExportItem>? previousItems)
    {
        var productKey = ProductTableKey(item.Product);
        var productRowKey = "product:" + productKey;
        DashboardProductExportItem? previousItem = null;
        previousItems?.TryGetValue(productKey, out previousItem);
        var cells = definitions.Select((definition, index) =>
            ProductAnalyticsWorkbookCell(item, definition, productColumns[index].Width,
                productColumns[index].IsFrozen == true, productRowKey, index,
                previousItem)).ToArray();
        // SizeRowCount is preferred when it is positive; otherwise the count of loaded SizeRows is
        // used.
        var sizeSummary = item.SizeRowCount > 0 ? item.SizeRowCount : item.SizeRows.Count;
        // If the policy refuses expansion, the row reports zero children and has no factory. It
        // also stays collapsed even if its key was previously expanded.
        var expandableSizes = ProductAnalyticsSizePolicy.CanExpandSizes(sizeSummary);
        var row = new DataTableRow(
            productRowKey,
            cells,
            expandableSizes ? sizeSummary : 0,
            expandableSizes ? () => ResolveProductAnalyticsSizeRows(item)
                .Select((size, sizeIndex) => new DataTableRow(
                    "",
                    [.. definitions.Select((definition, index) =>
                        ProductAnalyticsWorkbookCell(
                            item,
                            size,
                            definition,
                            productColumns[index].Width,
                            productColumns[index].IsFrozen == true,
                            $"{productRowKey}\u001Fsize:{sizeIndex}",
                            index))],
                    ProductTableExpanderChromeWidth)
                {
                    DrawsScrollingCells = true
                }).ToArray() : null,
            expandableSizes && expandedRowKeys.Contains(productRowKey),
            "В разрезе размеров",
            ProductTableExpanderChromeWidth)
        {
            DrawsScrollingCells = true,
            CanExpand = false,
            IsPinned = IsProductAnalyticsRowPinned(productKey)
        };
        // Product-name cells can be bound only after the row exists, because the row itself needs
        // the cells to be constructed.
        foreach (var cell in cells.Where(cell => cell.IsProductCell))
        {
            cell.BindSizeRow(row, sizeSummary);
        }

        return row;
    }

    /// <summary>
    /// In a mixed-marketplace group, marketplace-exclusive columns get a null value, which also
    /// makes their change neutral, and the name cell omits the marketplace short name. An
    /// unallocated WB product is styled as a group cell and gets no article line. Revenue and
    /// profit columns are emphasized.
    /// </summary>
    private static ProductAnalyticsCell ProductAnalyticsWorkbookCell(
        DashboardProductExportItem item,
        ProductAnalyticsWorkbookColumnDefinition definition,
        double width,
        bool isFrozen,
        string navigationRowKey,
        int navigationColumnIndex,
        DashboardProductExportItem? previousItem = null,
        bool isGroupCell = false,
        bool isMixedMarketplaceGroup = false)
    {
        var isName = definition.Key == "excel_product_name";
        var suppressMixedExclusiveColumn = isMixedMarketplaceGroup &&
                                           ProductAnalyticsMarketplacePolicy.IsExclusive(definition.Key);
        var value = suppressMixedExclusiveColumn
            ? null
            : ProductAnalyticsWorkbookValue(item, definition.Key);
        var (changeText, changeSignal) =
            ProductAnalyticsCellChange(definition, value, previousItem);
        return new ProductAnalyticsCell
        {
            Width = width,
            Text = FormatProductAnalyticsWorkbookValue(definition, value),
            IsEmphasized = definition.Key is "excel_product_revenue"
                or "excel_product_profit",
            IsProductCell = isName,
            IsGroupCell = isGroupCell || IsUnallocatedWbProduct(item.Product),
            IsFrozen = isFrozen,
            PhotoUrl = isName ? item.PhotoUrl : "",
            MarketplaceShortName = isName && !isMixedMarketplaceGroup
                ? MarketplaceShortName(item.Product)
                : "",
            ArticleLine = isName && !isGroupCell && !IsUnallocatedWbProduct(item.Product)
                ? ProductAnalyticsArticleLine(item.Article, item.Product, null)
                : "",
            NavigationRowKey = navigationRowKey,
            NavigationColumnIndex = navigationColumnIndex,
            Signal = ProductAnalyticsCellSignal(definition, value),
            ChangeText = changeText,
            ChangeSignal = changeSignal
        };
    }

    /// <summary>
    /// No change is shown when there is no previous item, the value is null, the column is text, or
    /// the previous product lacks the key.
    /// </summary>
    private static (string Text, TableValueSignal Signal) ProductAnalyticsCellChange(
        ProductAnalyticsWorkbookColumnDefinition definition,
        object? value,
        DashboardProductExportItem? previousItem)
    {
        if (previousItem is null
            || value is null
            || definition.ValueKind == TableValueKind.Text
            || WbWorkbookReportValues.IsMissing(previousItem.Product, definition.Key))
        {
            return ("", TableValueSignal.Neutral);
        }

        var current = ToDecimal(value);
        var previous = ToDecimal(ProductAnalyticsWorkbookValue(previousItem, definition.Key));
        // A previous value of zero cannot be divided by: zero to zero stays blank, and zero to
        // nonzero is labelled with the marker text.
        if (previous == 0)
        {
            return current == 0
                ? ("", TableValueSignal.Neutral)
                : ("новый", TableValueSignal.Neutral);
        }

        // Dividing by the absolute previous value keeps the sign tied to direction. For example,
        // 200 to 250 gives 0.25, shown as "+25.0%" with the exact symbols depending on culture.
        // From -100 to -50 it gives +0.5, which is positive.
        var change = (current - previous) / Math.Abs(previous);
        var signal = change > 0 ? TableValueSignal.Positive
            : change < 0 ? TableValueSignal.Negative
            : TableValueSignal.Neutral;
        // Only gains get an explicit "+"; losses already carry a minus from P1 formatting.
        return ((change > 0 ? "+" : "") + change.ToString("P1", CultureInfo.CurrentCulture), signal);
    }

    /// <summary>
    /// Text columns are always neutral. Other columns pass their decimal value to the policy
    /// together with the key and value kind.
    /// </summary>
    private static TableValueSignal ProductAnalyticsCellSignal(
        ProductAnalyticsWorkbookColumnDefinition definition,
        object? value) => definition.ValueKind == TableValueKind.Text ? TableValueSignal.Neutral :
        ProductAnalyticsValueSignalPolicy.Evaluate(
            definition.Key,
            definition.ValueKind,
            ToDecimal(value));

    /// <summary>
    /// Size-row cell: the name column shows the size label instead of a formatted value. Its
    /// article line prefers the size's supplier article, falls back to the item article, and adds
    /// the size's marketplace article. There is no change text, photo or group styling, and the
    /// name cell is always neutral.
    /// </summary>
    private static ProductAnalyticsCell ProductAnalyticsWorkbookCell(
        DashboardProductExportItem item,
        ProductAnalyticsSizeRow size,
        ProductAnalyticsWorkbookColumnDefinition definition,
        double width,
        bool isFrozen,
        string navigationRowKey,
        int navigationColumnIndex)
    {
        var isName = definition.Key == "excel_product_name";
        var value = ProductAnalyticsWorkbookValue(item, size, definition.Key);
        return new ProductAnalyticsCell
        {
            Width = width,
            Text = isName ? size.Size : FormatProductAnalyticsWorkbookValue(definition, value),
            IsEmphasized = definition.Key is "excel_product_revenue"
                or "excel_product_profit",
            IsProductCell = isName,
            IsFrozen = isFrozen,
            ArticleLine = isName
                ? ProductAnalyticsArticleLine(
                    string.IsNullOrWhiteSpace(size.SupplierArticle) ? item.Article : size.SupplierArticle,
                    item.Product,
                    size.MarketplaceArticle)
                : "",
            NavigationRowKey = navigationRowKey,
            NavigationColumnIndex = navigationColumnIndex,
            Signal = isName ? TableValueSignal.Neutral : ProductAnalyticsCellSignal(definition, value)
        };
    }
}
