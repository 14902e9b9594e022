/*
 * Backs an editable table of supply products: each row is one product size with its barcodes,
 * read-only card data and a dictionary of user-entered template values kept per sheet, and the
 * section turns those rows plus the enabled columns of the current sheet into a DataTableModel.
 * Every change to the sheet, column set, search text, row list or a column width goes through
 * Rebuild, which recreates the columns, the filtered rows and all cells from scratch. Column
 * widths are read lazily per sheet from the layout state loaded by RestoreAsync and cached until
 * the next restore. Sorting and per-column filters of the host interface do nothing; only the
 * free-text search narrows rows. Editing a row's values raises PropertyChanged for CustomValues
 * instead of rebuilding the table.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using SelmeBex.Domain.SupplyExcel;
using SelmeBex.Domain.Tables;
using SelmeBex.Services.SupplyExcel;
using SelmeBex.Services.Tables;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.ViewModels;

public sealed class SupplyProductDataEditorRow(
  string storeId,
  string marketplace,
  string marketplaceProductId,
  string vendorCode,
  string displayName,
  string photoUrl,
  string size,
  IReadOnlyList<string> barcodes,
  SupplyProductExcelMetadata metadata,
  SupplyProductPreview? preview = null,
  string groupKey = "",
  bool? cardNeedsMarking = null) : INotifyPropertyChanged
{
  /// <summary>
  /// A fresh ordinal-keyed copy of the metadata's values, so edits never write into the metadata's
  /// own dictionary; with null metadata the row starts from SupplyCustomValues.Empty.
  /// </summary>
  private readonly Dictionary<string, string> _values =
    new(metadata?.CustomValues ?? SupplyCustomValues.Empty, StringComparer.Ordinal);

  public string MarketplaceProductId { get; } = marketplaceProductId;
  public string StoreId { get; } = storeId;
  public string Marketplace { get; } = marketplace;
  public string StoreName { get; init; } = "";
  /// <summary>
  /// Compared exactly after trimming, so any other marketplace text collapses both this and the
  /// Ozon marker.
  /// </summary>
  public Visibility WbVisibility
    => Marketplace.Trim() == "Wildberries" ? Visibility.Visible : Visibility.Collapsed;
  public Visibility OzonVisibility
    => Marketplace.Trim() == "Ozon" ? Visibility.Visible : Visibility.Collapsed;
  public string MarketplaceTooltip
    => StoreName.Length > 0 ? StoreName : Marketplace.Trim();
  /// <summary>
  /// A blank group key falls back to the product id, so such rows group by product.
  /// </summary>
  public string GroupKey { get; } = string.IsNullOrWhiteSpace(groupKey) ? marketplaceProductId : groupKey;
  public string VendorCode { get; } = vendorCode;
  public string DisplayName { get; } = displayName;
  public string PhotoUrl { get; } = photoUrl;
  public string Size { get; } = size;
  public SupplyProductPreview Preview { get; } = preview ?? SupplyProductPreview.Empty;
  public bool? CardNeedsMarking { get; } = cardNeedsMarking;
  public string SizeText => SupplySizeText.Display(Size);
  public IReadOnlyList<string> Barcodes { get; } = barcodes;
  /// <summary>
  /// The first barcode stands for the row; a row without barcodes shows an empty string.
  /// </summary>
  public string Barcode => Barcodes.Count > 0 ? Barcodes[0] : "";
  /// <summary>
  /// The full list, one per line, appears only when the size has more than one barcode.
  /// </summary>
  public string BarcodeToolTip => Barcodes.Count <= 1
    ? Barcode
    : "Идентификаторы размера:"
      + Environment.NewLine
      + string.Join(Environment.NewLine, Barcodes);
  public string ArticleText => VendorCode.Length > 0 ? VendorCode + " · " + MarketplaceProductId : MarketplaceProductId;
  public event PropertyChangedEventHandler? PropertyChanged;

  public IReadOnlyDictionary<string, string> CustomValues => _values;

  /// <summary>
  /// Template fields are read from stored values under the key built from sheet and field; other
  /// fields map to card properties, and an unknown field yields "".
  /// </summary>
  public string GetValue(string sheet, string field)
  {
    if (SupplyTemplateValueKeys.IsTemplateValueField(field))
    {
      // A known card marking flag wins over any stored value on every sheet: true shows "1", false
      // shows "".
      if (field == "marking" && CardNeedsMarking is bool cardNeedsMarking)
        return cardNeedsMarking ? "1" : "";
      var stored = _values.GetValueOrDefault(SupplyTemplateValueKeys.For(sheet, field), "");
      return field == "opt_price"
        ? SupplyTemplateValues.DisplayPrice(stored)
        : stored;
    }
    return field switch
    {
      "title" => DisplayName,
      "sizes" => SizeText,
      "marketplace_product_id" => MarketplaceProductId,
      "seller_article" => VendorCode,
      "barcode" => Barcode,
      "color" => Preview.Color,
      "wb_size" => Preview.WbSize,
      "tnved" => Preview.Tnved,
      "brand" => Preview.Brand,
      "category" => Preview.Category,
      "region" => Preview.Region,
      "marketplace" => Preview.Marketplace,
      "photo_url" => PhotoUrl,
      "unit_cost" => Preview.UnitCostText,
      _ => "",
    };
  }

  /// <summary>
  /// Non-template fields and a marking decided by the card are ignored. A null value becomes "",
  /// opt_price is normalized before the comparison, and the change event is raised only when the
  /// stored text really differs.
  /// </summary>
  public void SetValue(string sheet, string field, string value)
  {
    if (!SupplyTemplateValueKeys.IsTemplateValueField(field)
      || field == "marking" && CardNeedsMarking is not null)
      return;
    var normalized = field == "opt_price"
      ? SupplyTemplateValues.NormalizePrice(value)
      : value ?? "";
    var key = SupplyTemplateValueKeys.For(sheet, field);
    if (string.Equals(_values.GetValueOrDefault(key, ""), normalized, StringComparison.Ordinal))
      return;
    _values[key] = normalized;
    OnValuesChanged();
  }

  /// <summary>
  /// Only keys under this sheet's prefix that hold non-empty text are blanked; the keys stay in the
  /// dictionary, and one event is raised for the whole batch, or none when nothing changed.
  /// </summary>
  public void ClearSheet(string sheet)
  {
    var prefix = SupplyTemplateValueKeys.Prefix(sheet);
    var keys = _values.Keys.Where(key =>
      key.StartsWith(prefix, StringComparison.Ordinal) && _values[key].Length > 0).ToArray();
    if (keys.Length == 0)
      return;
    foreach (var key in keys)
      _values[key] = "";
    OnValuesChanged();
  }

  /// <summary>
  /// Each item is removed as a full stored key, not combined with a sheet, and no change
  /// notification is raised.
  /// </summary>
  public void ForgetCustomValues(IEnumerable<string> fields)
  {
    foreach (var field in fields)
      _values.Remove(field);
  }

  /// <summary>
  /// Yields one record per barcode, each with its own copy of the values and the same timestamp; a
  /// row without barcodes yields nothing. The projection is deferred, so the values are copied when
  /// the result is enumerated, not when this is called.
  /// </summary>
  public IEnumerable<SupplyProductExcelMetadata> ToMetadata(DateTimeOffset updatedAt) =>
    Barcodes.Select(barcode => new SupplyProductExcelMetadata
    {
      StoreId = StoreId,
      Marketplace = Marketplace,
      MarketplaceProductId = MarketplaceProductId,
      Barcode = barcode,
      CustomValues = new Dictionary<string, string>(_values, StringComparer.Ordinal),
      UpdatedAt = updatedAt,
    });

  /// <summary>
  /// Works on a copy; when the card decides marking, that flag overwrites the marking value for
  /// each given sheet.
  /// </summary>
  public SupplyProductSettingsTemplateItem ToTemplateItem(IEnumerable<string> sheets)
  {
    var values = new Dictionary<string, string>(_values, StringComparer.Ordinal);
    if (CardNeedsMarking is bool cardNeedsMarking)
      foreach (var sheet in sheets)
        values[SupplyTemplateValueKeys.For(sheet, "marking")] =
          cardNeedsMarking ? "1" : "";
    return new SupplyProductSettingsTemplateItem
    {
      MarketplaceProductId = MarketplaceProductId,
      VendorCode = VendorCode,
      ProductName = DisplayName,
      Size = Size,
      Barcode = Barcode,
      CustomValues = values,
    };
  }

  /// <summary>
  /// A single notification named CustomValues covers any key that changed.
  /// </summary>
  private void OnValuesChanged() =>
    PropertyChanged?.Invoke(this, new(nameof(CustomValues)));
}

public sealed class SupplyProductDataTableSection : IDataTableHost, IDataTableColumnEditHost
{
  private readonly TableColumnCatalog _catalog = SupplyProductDataTableColumns.Catalog;
  /// <summary>
  /// Cache of saved widths: sheet key, then column key, then width.
  /// </summary>
  private readonly Dictionary<string, Dictionary<string, double>> _widthsBySheet = new(StringComparer.Ordinal);
  private TableLayoutService? _layoutService;
  private TableLayoutState? _layoutState;
  /// <summary>
  /// Also the sheet RemoveSheet falls back to when the current one is removed.
  /// </summary>
  private string _sheet = "fulfillment";
  private SupplyTemplateColumnSet? _columns;
  private IReadOnlyList<SupplyProductDataEditorRow> _rows = [];
  private string _searchText = "";

  public SupplyProductDataTableSection() => Table = new(_catalog, 0, false);
  public DataTableModel Table { get; }
  DataTableModel IDataTableHost.Table => Table;
  public string Sheet => _sheet;
  public SupplyTemplateColumnSet? Columns => _columns;
  public event EventHandler? ColumnsChanged;
  /// <summary>
  /// Both lists are empty until a column set has been supplied.
  /// </summary>
  public IReadOnlyList<SupplyExcelColumnSetting> EnabledColumns =>
    _columns?.Enabled(_sheet) ?? [];
  public IReadOnlyList<SupplyExcelColumnSetting> HiddenColumns =>
    _columns?.Hidden(_sheet) ?? [];

  /// <summary>
  /// Replaces the column set and sheet and rebuilds, but does not raise ColumnsChanged; only
  /// changes made through this section do.
  /// </summary>
  public void SetColumns(SupplyTemplateColumnSet columns, string sheet)
  {
    _columns = columns;
    _sheet = sheet;
    Rebuild();
  }

  public void SetSheet(string sheet)
  {
    if (string.Equals(_sheet, sheet, StringComparison.Ordinal))
      return;
    _sheet = sheet;
    Rebuild();
  }

  public string SearchText
  {
    get => _searchText;
    set
    {
      // Null becomes "" and surrounding spaces are dropped, so "  abc " after "abc" causes no
      // rebuild.
      var normalized = value?.Trim() ?? "";
      if (string.Equals(_searchText, normalized, StringComparison.Ordinal))
        return;
      _searchText = normalized;
      Rebuild();
    }
  }

  /// <summary>
  /// Cached widths are dropped so every sheet rereads them from the newly loaded state.
  /// </summary>
  public async Task RestoreAsync(TableLayoutService layoutService)
  {
    _layoutService = layoutService;
    _layoutState = await layoutService.LoadAsync();
    _widthsBySheet.Clear();
    Rebuild();
  }

  public void SetRows(IEnumerable<SupplyProductDataEditorRow> rows)
  {
    // Takes a snapshot; later changes to the source sequence appear only after another SetRows.
    _rows = rows.ToArray();
    Rebuild();
  }

  public void AddStandardColumn(string field)
  {
    // Notifies only when AddStandard returns a column; nothing happens before templates are
    // loaded.
    if (_columns?.AddStandard(_sheet, field) is not null)
      NotifyColumnsChanged();
  }

  public string AddCustomColumn(string title, bool isYesNo = false)
  {
    // Unlike the other column edits, adding a column throws before templates are loaded, since the
    // caller needs the new field key.
    if (_columns is null)
      throw new InvalidOperationException("Шаблоны ещё не загружены.");
    var column = _columns.AddCustom(_sheet, title, isYesNo);
    NotifyColumnsChanged();
    return column.Field;
  }

  public void ResetColumns()
  {
    if (_columns is null)
      return;
    _columns.Reset(_sheet);
    NotifyColumnsChanged();
  }

  public string AddSheet(string title)
  {
    if (_columns is null)
      throw new InvalidOperationException("Шаблоны ещё не загружены.");
    var sheet = _columns.AddSheet(title);
    // The new sheet becomes the current one before the rebuild.
    _sheet = sheet.Key;
    NotifyColumnsChanged();
    return sheet.Key;
  }

  public void RenameSheet(string sheet, string title)
  {
    if (_columns?.RenameSheet(sheet, title) == true)
      NotifyColumnsChanged();
  }

  public void RemoveSheet(string sheet)
  {
    if (_columns?.RemoveSheet(sheet) != true)
      return;
    // Removing the sheet on screen switches to "fulfillment" so the table never shows a missing
    // sheet.
    if (string.Equals(_sheet, sheet, StringComparison.Ordinal))
      _sheet = "fulfillment";
    NotifyColumnsChanged();
  }

  private void NotifyColumnsChanged()
  {
    // Rebuild runs before the event so handlers already see the updated table.
    Rebuild();
    ColumnsChanged?.Invoke(this, EventArgs.Empty);
  }

  /// <summary>
  /// The frozen product column always comes first, then the enabled columns of the current sheet in
  /// their stored order. Row keys are positions in the filtered list, so the same product can get a
  /// different key after the search changes; a search matching 3 of 120 rows shows "Отобрано 3 из
  /// 120".
  /// </summary>
  private void Rebuild()
  {
    var widths = Widths();
    var enabled = EnabledColumns;
    var columns = new List<DataTableColumn>(enabled.Count + 1)
    {
      new()
      {
        Key = "supply_data_product", Name = "Товар", ValueKind = TableValueKind.Text,
        IsFrozen = true, IsFilterable = false,
        Width = Width("supply_data_product", widths)
      },
    };
    columns.AddRange(enabled.Select(column => new DataTableColumn
    {
      Key = column.Field,
      Name = column.Title,
      ValueKind = TableValueKind.Text,
      IsFilterable = false,
      IsEditable = true,
      IsValueEditable = SupplyTemplateFields.IsEditable(column.Field),
      Width = Width(column.Field, widths),
    }));
    var rows = Match();
    Table.SetColumns(columns);
    Table.SetRows(rows.Select((row, index) => new DataTableRow($"data:{index}", BuildCells(
      row, $"data:{index}", _sheet, columns), 0)));
    Table.EmptyVisibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    var searching = _searchText.Length > 0;
    Table.SelectionVisibility = searching ? Visibility.Visible : Visibility.Collapsed;
    Table.SelectionSummary = searching
      ? $"Отобрано {rows.Count:N0} из {_rows.Count:N0}"
      : "";
  }

  /// <summary>
  /// Each cell keeps its row, sheet and field together with its row key and column position.
  /// </summary>
  private static IReadOnlyList<SupplyProductDataCell> BuildCells(SupplyProductDataEditorRow row,
    string rowKey, string sheet, IReadOnlyList<DataTableColumn> columns) =>
    columns.Select((column, columnIndex) => new SupplyProductDataCell
    {
      Text = CellText(row, sheet, column.Key),
      Width = column.Width,
      IsFrozen = column.IsFrozen,
      NavigationRowKey = rowKey,
      NavigationColumnIndex = columnIndex,
      TemplateKey = SupplyProductDataTableColumns.TemplateKey(column.Key),
      Sheet = sheet,
      Field = column.Key,
      Title = column.Name,
      Placeholder = SupplyProductDataTableColumns.Placeholder(column.Key),
      Row = row,
    }).ToArray();

  /// <summary>
  /// The product column shows the display name; every other column reads the row's value for the
  /// current sheet.
  /// </summary>
  private static string CellText(SupplyProductDataEditorRow row, string sheet, string key) =>
    key == "supply_data_product" ? row.DisplayName : row.GetValue(sheet, key);

  /// <summary>
  /// An empty search returns the full list; otherwise a row stays if any of its search texts
  /// contains the query, ignoring case under the current culture.
  /// </summary>
  private IReadOnlyList<SupplyProductDataEditorRow> Match()
  {
    if (_searchText.Length == 0)
      return _rows;
    return _rows.Where(row => SearchTexts(row).Any(value =>
      value.Contains(_searchText, StringComparison.CurrentCultureIgnoreCase))).ToArray();
  }

  /// <summary>
  /// Besides the card data and every barcode, the values of the current sheet's enabled columns are
  /// searched, so typed template values can be found.
  /// </summary>
  private IEnumerable<string> SearchTexts(SupplyProductDataEditorRow row)
  {
    yield return row.DisplayName;
    yield return row.MarketplaceProductId;
    yield return row.VendorCode;
    yield return row.SizeText;
    foreach (var barcode in row.Barcodes)
      yield return barcode;
    foreach (var column in EnabledColumns)
      yield return row.GetValue(_sheet, column.Field);
  }

  /// <summary>
  /// On the first request for a sheet the saved section is copied into a new dictionary and cached.
  /// The returned dictionary is the cached one, so SaveWidthAsync writes straight into it.
  /// </summary>
  private Dictionary<string, double> Widths()
  {
    if (_widthsBySheet.TryGetValue(_sheet, out var widths))
      return widths;
    widths = new(StringComparer.Ordinal);

    var section = _layoutState?.Section(SupplyProductDataTableColumns.SectionKey(_sheet));
    foreach (var column in section?.Columns ?? [])
      widths[column.Key] = column.Width;
    _widthsBySheet[_sheet] = widths;
    return widths;
  }

  /// <summary>
  /// Uses the saved width or the column default, then clamps it through ClampWidth.
  /// </summary>
  private static double Width(string key, IReadOnlyDictionary<string, double> widths) =>
    SupplyProductDataTableColumns.ClampWidth(key,
      widths.TryGetValue(key, out var width) ? width : SupplyProductDataTableColumns.DefaultWidth(key));

  /// <summary>
  /// Sorting is not offered here, so these complete at once without changing anything.
  /// </summary>
  Task IDataTableHost.ToggleSortAsync(string columnKey) => Task.CompletedTask;
  Task IDataTableHost.SetSortAsync(string columnKey, bool descending) => Task.CompletedTask;
  Task IDataTableHost.ResetSortAsync() => Task.CompletedTask;
  /// <summary>
  /// Always reports an empty filter, because per-column filters are not kept.
  /// </summary>
  TableColumnFilterState IDataTableHost.GetColumnFilter(string columnKey) =>
    new(columnKey, columnKey, TableValueKind.Text, [],
      new HashSet<string>(StringComparer.CurrentCultureIgnoreCase), TableNumericFilter.Empty);
  void IDataTableHost.ApplyTextFilter(string columnKey, IReadOnlyCollection<string> selectedValues) { }
  void IDataTableHost.ApplyNumericFilter(string columnKey, TableNumericFilter filter) { }
  void IDataTableHost.ClearColumnFilter(string columnKey) { }
  /// <summary>
  /// Clearing all filters only clears the search text, and rebuilds only when there was one.
  /// </summary>
  void IDataTableHost.ClearAllFilters()
  {
    if (_searchText.Length == 0)
      return;
    _searchText = "";
    Rebuild();
  }
  IReadOnlyList<DataTableColumnEditorRow> IDataTableHost.GetColumnEditorRows() => [];
  Task IDataTableHost.SaveColumnLayoutAsync(IReadOnlyList<DataTableColumnEditorRow> rows) =>
    Task.CompletedTask;
  Task IDataTableHost.SaveColumnWidthAsync(string columnKey, double width) =>
    SaveWidthAsync(columnKey, width);

  Task IDataTableHost.AutoSizeColumnAsync(string columnKey)
  {
    var width = Table.MeasureColumnWidth(columnKey);
    // The negated comparison also skips a NaN measurement, not just zero or negative widths.
    return !(width > 0) ? Task.CompletedTask : SaveWidthAsync(columnKey, width);
  }

  /// <summary>
  /// The cache and table are updated before saving, so the new width shows even with no layout
  /// service. The save then writes every current column with its order, frozen flag and width, all
  /// marked visible.
  /// </summary>
  private async Task SaveWidthAsync(string key, double width)
  {
    Widths()[key] = SupplyProductDataTableColumns.ClampWidth(key, width);
    Rebuild();
    if (_layoutService is null)
      return;
    await _layoutService.SaveSectionAsync(SupplyProductDataTableColumns.SectionKey(_sheet),
      new TableSectionLayout
      {
        Columns = Table.Columns.Select((column, order) => new TableColumnLayout
        {
          Key = column.Key,
          Order = order,
          IsVisible = true,
          IsFrozen = column.IsFrozen,
          Width = column.Width,
        }).ToArray(),
      });
  }

  /// <summary>
  /// Matches the field ignoring case; a key not among the enabled columns gets an empty title.
  /// Custom columns are offered for deletion, standard ones only for leaving out of the file.
  /// </summary>
  public DataTableColumnEditState GetColumnEditState(string columnKey)
  {
    var enabled = EnabledColumns;
    var index = -1;
    for (var i = 0; i < enabled.Count; i++)
    {
      if (!string.Equals(enabled[i].Field, columnKey, StringComparison.OrdinalIgnoreCase))
        continue;
      index = i;
      break;
    }
    var custom = SupplyWorkbookFieldKeys.IsCustom(columnKey);
    return new(columnKey, index >= 0 ? enabled[index].Title : "",
      custom ? "Удалить столбец" : "Убрать из файла");
  }

  public Task RenameColumnAsync(string columnKey, string title)
  {
    if (_columns?.Rename(_sheet, columnKey, title) == true)
      NotifyColumnsChanged();
    return Task.CompletedTask;
  }

  public Task MoveColumnAsync(string columnKey, int offset)
  {
    if (_columns?.Move(_sheet, columnKey, offset) == true)
      NotifyColumnsChanged();
    return Task.CompletedTask;
  }

  public Task RemoveColumnAsync(string columnKey)
  {
    // Checked before Remove, so with a single enabled column this throws even for a key that is
    // not in the sheet.
    if (EnabledColumns.Count <= 1)
      throw new InvalidOperationException("В файле должен остаться хотя бы один столбец.");
    if (_columns?.Remove(_sheet, columnKey) == true)
      NotifyColumnsChanged();
    return Task.CompletedTask;
  }
}

public sealed record SupplyTemplateColumnOption(string Field, string Title);
