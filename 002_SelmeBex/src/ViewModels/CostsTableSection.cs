/*
 * Keeps a set of cost editor objects (products with their barcode sizes, supply lists, supply
 * goods and external expenses) and turns them into the columns and rows of a DataTableModel. Every
 * change to rows, search text, sort, filters or column layout ends in Rebuild, which filters,
 * searches, sorts and recreates all rows from scratch. The text of each cell comes from CellText,
 * which switches on editor type and column key, and that same text drives filtering, searching and
 * sorting. Restore loads the saved layout and supplies the layout service. Before it is called,
 * the default layout is used and layout edits are not persisted. The explicit IDataTableHost
 * members are the callbacks the table UI uses to sort, filter and edit columns.
 */
using System.Globalization;
using SelmeBex.Domain.Tables;
using SelmeBex.Services.Tables;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.ViewModels;

/// <summary>Section of cost rows with its own view, sort, filters, and saved layout.</summary>
public sealed class CostsTableSection : IDataTableHost
{
    /// <summary>
    /// Source of column definitions: Require is used where the key must exist, Find where an
    /// unknown key should simply be skipped.
    /// </summary>
    private readonly TableColumnCatalog _catalog;
    /// <summary>
    /// Identifies this section both when reading the saved layout state and when saving it.
    /// </summary>
    private readonly string _sectionKey;
    /// <summary>
    /// Stays null until Restore; until then SaveAsync changes the layout in memory only.
    /// </summary>
    private TableLayoutService? _layoutService;
    /// <summary>
    /// Full column layout, hidden columns included; TableLayoutPolicy.Visible picks the ones shown.
    /// </summary>
    private IReadOnlyList<TableColumnLayout> _columns;
    /// <summary>
    /// Unfiltered rows: filter choices are drawn from all of these, not only from those currently
    /// matched.
    /// </summary>
    private IReadOnlyList<object> _editors = [];
    /// <summary>
    /// Null means unsorted; otherwise the column key and direction used by Sort.
    /// </summary>
    private (string ColumnKey, bool Descending)? _sort;
    private string _rowPrefix = "row";

    public CostsTableSection(
        TableColumnCatalog catalog,
        string sectionKey,
        bool fitsViewport = false)
    {
        _catalog = catalog;
        _sectionKey = sectionKey;
        // Seeding the catalog default lets Rebuild run before Restore has been called.
        _columns = catalog.DefaultLayout();
        Table = new(catalog, fitsViewport: fitsViewport);
    }

    public DataTableModel Table { get; }
    DataTableModel IDataTableHost.Table => Table;

    public void Restore(
        TableLayoutState state,
        TableLayoutService layoutService)
    {
        // The service is stored before rebuilding so later column edits made through SaveAsync are
        // persisted.
        _layoutService = layoutService;
        TableSectionLayout section = TableLayoutService.Section(
            state,
            _sectionKey,
            _catalog);
        _columns = section.Columns;
        Rebuild();
    }

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null becomes empty and whitespace is trimmed, so " tea " after "tea" counts as no
            // change and skips the rebuild.
            var normalized = value?.Trim() ?? "";
            if (string.Equals(_searchText, normalized, StringComparison.Ordinal))
            {
                return;
            }
            _searchText = normalized;
            Rebuild();
        }
    }

    public void SetRows(IEnumerable<object> editors, string rowPrefix)
    {
        // Materialized once because Rebuild, FilterValues and the search enumerate it many times.
        _editors = editors.ToArray();
        _rowPrefix = rowPrefix;
        Rebuild();
    }

    /// <summary>
    /// Only top-level rows are searched; the match is by reference against the editor held in the
    /// first cell, and the first hit is toggled. If no row matches, nothing happens.
    /// </summary>
    public void ToggleChildren(object editor)
    {
        foreach (DataTableRow row in Table.Rows)
        {
            if (row.Cells.Count == 0 ||
                row.Cells[0] is not CostsTableCell cell ||
                cell.Editor != editor)
            {
                continue;
            }

            row.IsExpanded = !row.IsExpanded;
            return;
        }
    }

    /// <summary>
    /// Recreates columns and rows from the current layout, filters, search and sort. Row objects
    /// are rebuilt, so any per-row state must live in the editors.
    /// </summary>
    private void Rebuild()
    {
        IReadOnlyList<TableColumnLayout> visible =
            TableLayoutPolicy.Visible(_columns);
        // Matching runs before the rows are built, so Table.Filters must already hold the new
        // filter state.
        IReadOnlyList<object> matched = Match(_editors);

        Table.SetColumns(visible.Select(column => new DataTableColumn
        {
            Key = column.Key,
            Name = _catalog.Require(column.Key).DisplayName,
            Description = _catalog.Require(column.Key).Description,
            ValueKind = _catalog.Require(column.Key).ValueKind,
            IsFrozen = column.IsFrozen ?? false,
            Width = column.Width,
            IsFilterable = _catalog.Require(column.Key).IsFilterable,
            IsFilterActive = Table.Filters.IsActive(column.Key),
            IsSorted = _sort is { } active &&
                        string.Equals(active.ColumnKey, column.Key, StringComparison.Ordinal),
            SortDescending = _sort is { Descending: var descending } && descending,
        }).ToArray());

        Table.SetRows(matched.Select((editor, index) =>
        {
            // Keys depend on position in the matched list: the third match with prefix "supply"
            // becomes "supply:2". A different filter or sort can give the same editor a different
            // key.
            var rowKey = $"{_rowPrefix}:{index}";
            IReadOnlyList<CostsTableCell> cells = BuildCells(
                editor,
                rowKey,
                visible,
                key => key);

            // Only product rows get child rows; every other editor type becomes a flat row.
            if (editor is not UnitCostProductRow product)
            {
                return new DataTableRow(rowKey, cells);
            }

            // Child rows are built lazily by the factory, one for each barcode, and the expanded
            // state starts from the product so it carries over from one rebuild to the next.
            var row = new DataTableRow(
                rowKey,
                cells,
                childCount: product.Barcodes.Count,
                childFactory: () => BuildBarcodeRows(product, rowKey, visible),
                isExpanded: product.IsExpanded,
                childCaption: "Размеры") { CanExpand = false };
            // Writes the expansion back to the product. Without this, the next Rebuild would reset
            // the row to its previous state.
            row.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(DataTableRow.IsExpanded))
                {
                    product.IsExpanded = row.IsExpanded;
                }
            };
            return row;
        }));

        // The empty indicator shows when filters or search leave no rows, and also when no rows
        // were set.
        Table.EmptyVisibility = matched.Count == 0
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    /// <summary>
    /// templateKey maps a column key to a cell template key. Top-level rows pass the key through
    /// unchanged, while barcode rows use BarcodeTemplateKey.
    /// </summary>
    private IReadOnlyList<CostsTableCell> BuildCells(
        object editor,
        string rowKey,
        IReadOnlyList<TableColumnLayout> visible,
        Func<string, string> templateKey)
    {
        // columnIndex counts visible columns only, so navigation indexes skip hidden ones.
        return visible.Select((column, columnIndex) =>
            new CostsTableCell
            {
                Text = CellText(editor, column.Key),
                Width = column.Width,
                IsFrozen = column.IsFrozen ?? false,
                NavigationRowKey = rowKey,
                NavigationColumnIndex = columnIndex,
                TemplateKey = templateKey(column.Key),
                Editor = editor,
            }).ToArray();
    }

    private IReadOnlyList<DataTableRow> BuildBarcodeRows(
        UnitCostProductRow product,
        string rowKey,
        IReadOnlyList<TableColumnLayout> visible)
    {
        return product.Barcodes.Select((barcode, index) =>
        {
            // Extends the parent key, so the second size of "row:0" is "row:0:size:1".
            var childKey = $"{rowKey}:size:{index}";
            return new DataTableRow(
                childKey,
                BuildCells(barcode, childKey, visible, BarcodeTemplateKey));
        }).ToArray();
    }

    /// <summary>
    /// Barcode child rows reuse the product columns: title, unit cost and fulfillment get barcode
    /// templates, and every other column gets a blank template.
    /// </summary>
    private static string BarcodeTemplateKey(string columnKey)
    {
        return columnKey switch
        {
            "costs_product_title" => "costs_barcode_size",
            "costs_product_unit_cost" => "costs_barcode_unit_cost",
            "costs_product_fulfillment" => "costs_barcode_fulfillment",
            _ => "costs_barcode_blank",
        };
    }

    /// <summary>
    /// Active column filters are combined with AND, then the search is applied, then the sort. The
    /// steps stay lazy until the end. With none of them active, the input list itself is returned.
    /// </summary>
    private IReadOnlyList<object> Match(IReadOnlyList<object> editors)
    {
        IEnumerable<object> matched = editors;
        if (Table.Filters.HasAny)
        {
            var activeKeys = Table.Filters.ActiveKeys();
            matched = matched.Where(editor => activeKeys.All(key =>
                MatchesColumnFilter(editor, key)));
        }

        if (_searchText.Length > 0)
        {
            // The search is a case-insensitive substring test against every catalog column, hidden
            // ones included, plus extra product fields.
            matched = matched.Where(editor =>
                SearchTexts(editor).Any(value => value.Contains(_searchText,
                    StringComparison.CurrentCultureIgnoreCase)));
        }

        matched = Sort(matched);
        return matched as IReadOnlyList<object> ?? matched.ToArray();
    }

    private bool MatchesColumnFilter(
        object editor,
        string columnKey)
    {
        // A filter on a key the catalog no longer knows lets every row through.
        TableColumnDefinition? column = _catalog.Find(columnKey);
        if (column is null)
        {
            return true;
        }
        var value = CellText(editor, columnKey);
        // Non-text columns parse the cell text as a number. An empty or unparseable cell fails an
        // active numeric filter and is dropped.
        return column.ValueKind switch
        {
            TableValueKind.Text =>
                Table.Filters.MatchesText(columnKey, value),
            _ =>
                TableNumericText.Parse(value, column.ValueKind)
                    is { } number &&
                    Table.Filters.MatchesNumeric(columnKey, number),
        };
    }

    private IEnumerable<object> Sort(IEnumerable<object> editors)
    {
        if (_sort is not { } sort)
        {
            return editors;
        }
        TableColumnDefinition? definition = _catalog.Find(sort.ColumnKey);
        if (definition is null)
        {
            return editors;
        }
        // Text columns sort with culture-aware, case-insensitive comparison. For numbers,
        // unparseable cells map to decimal.MinValue when descending and decimal.MaxValue when
        // ascending, so blanks end up last in both directions.
        return definition.ValueKind == TableValueKind.Text
            ? sort.Descending
                ? editors.OrderByDescending(
                    editor => CellText(editor, sort.ColumnKey),
                    StringComparer.CurrentCultureIgnoreCase)
                : editors.OrderBy(
                    editor => CellText(editor, sort.ColumnKey),
                    StringComparer.CurrentCultureIgnoreCase)
            : sort.Descending
                ? editors.OrderByDescending(editor =>
                    TableNumericText.Parse(
                        CellText(editor, sort.ColumnKey),
                        definition.ValueKind) ?? decimal.MinValue)
                : editors.OrderBy(editor =>
                    TableNumericText.Parse(
                        CellText(editor, sort.ColumnKey),
                        definition.ValueKind) ?? decimal.MaxValue);
    }

    /// <summary>
    /// Yields lazily, so Any in Match stops at the first matching value.
    /// </summary>
    private IEnumerable<string> SearchTexts(object editor)
    {
        foreach (TableColumnDefinition column in _catalog.All)
        {
            yield return CellText(editor, column.Key);
        }

        if (editor is UnitCostProductRow product)
        {
            yield return product.NmIdText;
            yield return product.VendorCode;
            // Barcodes are searched as part of their product, so a barcode match shows the parent
            // product row.
            foreach (BarcodeUnitCostEditorRow barcode in product.Barcodes)
            {
                yield return barcode.Barcode;
            }
        }
    }

    /// <summary>
    /// Any editor type not listed yields empty text in every column.
    /// </summary>
    private static string CellText(object editor, string key)
    {
        return editor switch
        {
            UnitCostProductRow product => ProductText(product, key),
            BarcodeUnitCostEditorRow barcode => BarcodeText(barcode, key),
            SupplyListEditorRow supply => SupplyListText(supply, key),
            SupplyGoodEditorRow good => SupplyGoodText(good, key),
            ExternalExpenseEditorRow expense => ExpenseText(expense, key),
            _ => "",
        };
    }

    private static string ProductText(UnitCostProductRow product, string key) =>
        key switch
        {
            "costs_product_title" => product.DisplayName,
            "costs_product_unit_cost" => Number(product.Cost.UnitCost),
            "costs_product_fulfillment" => Number(product.Cost.FulfillmentCost),
            _ => "",
        };

    private static string BarcodeText(BarcodeUnitCostEditorRow barcode, string key) =>
        key switch
        {
            "costs_product_title" => barcode.SizeText,
            "costs_product_unit_cost" => Number(barcode.UnitCost),
            "costs_product_fulfillment" => Number(barcode.FulfillmentCost),
            _ => "",
        };

    private static string SupplyListText(SupplyListEditorRow supply, string key) =>
        key switch
        {
            "costs_supply_list_number" => supply.SupplyNumberText,
            "costs_supply_list_fact_date" => supply.FactDateText,
            "costs_supply_list_create_date" => supply.CreateDateText,
            "costs_supply_list_warehouse" => supply.WarehouseName,
            "costs_supply_list_quantity" => supply.QuantityText,
            "costs_supply_list_costs" => supply.CostsText,
            _ => "",
        };

    private static string SupplyGoodText(SupplyGoodEditorRow good, string key) =>
        key switch
        {
            "costs_supply_product" => good.DisplayName,
            "costs_supply_size" => good.SizeText,
            "costs_supply_barcode" => good.Barcode,
            "costs_supply_quantity" => good.QuantityText,
            "costs_supply_unit_cost" => Number(good.UnitCost),
            "costs_supply_fulfillment" => Number(good.FulfillmentCost),
            _ => "",
        };

    private static string ExpenseText(ExternalExpenseEditorRow expense, string key) =>
        key switch
        {
            "costs_expense_year" => Number(expense.Year),
            "costs_expense_month" => MonthName(expense.MonthIndex),
            "costs_expense_article" => expense.ArticlesText,
            "costs_expense_stores" => expense.StoresText,
            "costs_expense_category" => expense.Category,
            "costs_expense_amount" => expense.HasAutomaticAmount
                ? "Автоматически"
                : Number(expense.Amount),
            "costs_expense_self_buyout_units" =>
                expense.IsSelfBuyout
                    ? Number(expense.SelfBuyoutUnits)
                    : "",
            "costs_expense_wb_srid" =>
                expense.IsWbSelfBuyout
                    ? expense.WbSelfBuyoutSrid
                    : "",
            _ => "",
        };

    /// <summary>
    /// Formats with at most two decimals in the current culture: 3 gives "3", 2.5 gives "2.5" and
    /// 1.236 gives "1.24". NaN and infinities give empty text.
    /// </summary>
    private static string Number(double value)
    {
        return double.IsFinite(value)
            ? value.ToString("0.##", CultureInfo.CurrentCulture)
            : "";
    }

    /// <summary>
    /// Expects a zero-based month, so 0 gives the culture's first month name; anything outside 0 to
    /// 11 gives empty text.
    /// </summary>
    private static string MonthName(int monthIndex)
    {
        return monthIndex is < 0 or > 11
            ? ""
            : CultureInfo.CurrentCulture.DateTimeFormat.MonthNames[monthIndex];
    }

    /// <summary>
    /// Clicking cycles the sort: a new or different column sorts descending, a second click sorts
    /// ascending, and a third click clears the sort.
    /// </summary>
    Task IDataTableHost.ToggleSortAsync(string columnKey)
    {
        if (_sort is not var (active, descending) ||
            !string.Equals(active, columnKey, StringComparison.Ordinal))
        {
            SetSort(columnKey, true);
        }
        else if (descending)
        {
            SetSort(columnKey, false);
        }
        else
        {
            SetSort("", null);
        }
        return Task.CompletedTask;
    }

    Task IDataTableHost.SetSortAsync(string columnKey, bool descending)
    {
        SetSort(columnKey, descending);
        return Task.CompletedTask;
    }

    Task IDataTableHost.ResetSortAsync()
    {
        SetSort("", null);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A null direction clears the sort whatever the key is. An unchanged sort skips the rebuild.
    /// </summary>
    private void SetSort(string columnKey, bool? descending)
    {
        var next = descending is null
            ? ((string ColumnKey, bool Descending)?)null
            : (columnKey, Value: descending.Value);
        if (_sort == next)
        {
            return;
        }

        _sort = next;
        Rebuild();
    }

    /// <summary>
    /// Only text columns offer a value list. With no text filter set, every value counts as
    /// selected; otherwise only listed values that are also in the saved selection are selected.
    /// </summary>
    TableColumnFilterState IDataTableHost.GetColumnFilter(string columnKey)
    {
        TableColumnDefinition column = _catalog.Require(columnKey);
        IReadOnlyList<string> values = column.ValueKind == TableValueKind.Text
            ? FilterValues(columnKey)
            : [];
        IReadOnlySet<string>? selectedText = Table.Filters.TextFilter(columnKey);
        HashSet<string> selected = selectedText is null
            ? values.ToHashSet(StringComparer.CurrentCultureIgnoreCase)
            : values.Where(selectedText.Contains)
                    .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        return new TableColumnFilterState(
            column.Key,
            column.DisplayName,
            column.ValueKind,
            values,
            selected,
            Table.Filters.NumericFilter(columnKey));
    }

    /// <summary>
    /// Distinct values across all rows, compared and ordered case-insensitively in the current
    /// culture, so "Box" and "box" show once.
    /// </summary>
    private IReadOnlyList<string> FilterValues(string columnKey) =>
        _editors
            .Select(editor => CellText(editor, columnKey))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

    void IDataTableHost.ApplyTextFilter(
        string columnKey,
        IReadOnlyCollection<string> selectedValues)
    {
        // Selected values missing from the current rows are dropped before the filter is stored,
        // together with the number of values available.
        var available = FilterValues(columnKey);
        var selected = selectedValues
            .Where(value => available.Contains(
                value,
                StringComparer.CurrentCultureIgnoreCase))
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        Table.Filters.SetText(columnKey, selected, available.Count);
        Rebuild();
    }

    void IDataTableHost.ApplyNumericFilter(
        string columnKey,
        TableNumericFilter filter)
    {
        Table.Filters.SetNumeric(columnKey, filter);
        Rebuild();
    }

    void IDataTableHost.ClearColumnFilter(string columnKey)
    {
        // Skips the rebuild when there is nothing to clear.
        if (!Table.Filters.IsActive(columnKey))
        {
            return;
        }
        Table.Filters.Clear(columnKey);
        Rebuild();
    }

    void IDataTableHost.ClearAllFilters()
    {
        // Also clears the search. The field is set directly instead of through SearchText, so only
        // one Rebuild runs.
        if (!Table.Filters.HasAny && _searchText.Length == 0)
        {
            return;
        }
        Table.Filters.ClearAll();
        _searchText = "";
        Rebuild();
    }

    IReadOnlyList<DataTableColumnEditorRow>
        IDataTableHost.GetColumnEditorRows()
    {
        // Lists all columns, hidden ones included, in the order the layout policy gives, for the
        // column editor.
        return TableLayoutPolicy.Order(_columns).Select(column => new DataTableColumnEditorRow
        {
            Key = column.Key,
            Name = _catalog.Require(column.Key).DisplayName,
            IsVisible = column.IsVisible,
            IsFrozen = column.IsFrozen ?? false,
            Width = column.Width,
        }).ToArray();
    }

    Task IDataTableHost.SaveColumnLayoutAsync(
        IReadOnlyList<DataTableColumnEditorRow> rows)
    {
        TableColumnEdit[] edits = rows.Select(row => row.ToEdit()).ToArray();
        // At least one column stays visible: if the editor hides all three of three columns, the
        // first one is turned back on.
        if (!edits.Any(edit => edit.IsVisible) && edits.Length > 0)
        {
            edits = edits.Select((edit, index) => index == 0
                ? edit with { IsVisible = true }
                : edit).ToArray();
        }
        return SaveAsync(TableLayoutPolicy.ApplyEditorOrder(
            _catalog,
            _columns,
            edits));
    }

    Task IDataTableHost.SaveColumnWidthAsync(
        string columnKey,
        double width)
    {
        return SaveAsync(TableLayoutPolicy.Resize(
            _catalog,
            _columns,
            columnKey,
            width));
    }

    Task IDataTableHost.AutoSizeColumnAsync(string columnKey)
    {
        var width = Table.MeasureColumnWidth(columnKey);
        // Written as a negated comparison so a NaN measurement is also rejected, not only zero or
        // negative widths.
        if (!(width > 0))
        {
            return Task.CompletedTask;
        }
        return SaveAsync(TableLayoutPolicy.Resize(
            _catalog,
            _columns,
            columnKey,
            width));
    }

    /// <summary>
    /// The in-memory layout and the rebuild are applied before awaiting the save, so the table
    /// updates even when no layout service is set.
    /// </summary>
    private async Task SaveAsync(
        IReadOnlyList<TableColumnLayout> columns)
    {
        _columns = columns;
        Rebuild();
        if (_layoutService is not null)
        {
            await _layoutService.SaveSectionAsync(_sectionKey, new TableSectionLayout { Columns = columns });
        }
    }
}
