/*
 * Backs a supply product-data editor. It loads the shared column templates and sheets, builds one
 * editable row per product size for the chosen marketplace filter and store, and saves, exports or
 * imports that data. InitializeAsync must run first: it stores the calculation rows, rebuilds the
 * store options and calls LoadTemplateAsync, which sets the table's columns before any rows load.
 * LoadRowsAsync merges catalog products, saved metadata and calculation previews into _allRows,
 * which TableSection displays and which saving, export and import all read. Column edits arrive
 * through TableSection.ColumnsChanged and keep HasChanges raised until a save or template reload
 * clears it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.SupplyExcel;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.SupplyExcel;
using SelmeBex.Services;
using SelmeBex.Services.Tables;
using SelmeBex.ViewModels.DataTable;
using Microsoft.UI.Xaml;
using Windows.Storage;

namespace SelmeBex.ViewModels;

public sealed class SupplyProductDataViewModel : INotifyPropertyChanged
{
    private readonly SupplyExcelConfigurationStore _store;
    private readonly MarketplaceProductCatalogService _catalog;
    private readonly SupplyProductSettingsWorkbookService _workbook;
    private readonly TableLayoutService _tableLayoutService;
    /// <summary>
    /// Every editor row for the current target stores, kept in display order. LoadRowsAsync
    /// replaces the whole contents, and save, export and import read it as the source of truth.
    /// </summary>
    private readonly List<SupplyProductDataEditorRow> _allRows = [];
    /// <summary>
    /// Set on the first LoadRowsAsync so the saved table layout is restored once, before rows are
    /// first given to TableSection. Later store switches and imports do not restore it again.
    /// </summary>
    private bool _tableLayoutLoaded;
    /// <summary>
    /// Snapshot of the supply calculation taken in InitializeAsync. It supplies previews and, when
    /// a store has no catalog rows, fallback rows.
    /// </summary>
    private IReadOnlyList<SupplyProductRow> _calculationRows = [];
    /// <summary>
    /// Empty means all available stores of the current marketplace filter. Otherwise it is one
    /// store id that RefreshStoreOptions found among the available stores.
    /// </summary>
    private string _storeId = "";
    private string _status = "";
    private bool _hasChanges;
    /// <summary>
    /// True from a column or sheet edit until a save or template reload. Store switches and imports
    /// restore HasChanges from it, so reloading rows does not hide pending column edits.
    /// </summary>
    private bool _columnsChanged;
    private int _marketplaceFilterIndex;
    /// <summary>
    /// Key of the active sheet. LoadTemplateAsync falls back to "fulfillment" when the loaded
    /// templates do not contain it.
    /// </summary>
    private string _selectedSheet = "fulfillment";
    private SupplyStoreOption _selectedStore;
    /// <summary>
    /// Store the calculation rows belong to. When it is empty, the calculation is not tied to a
    /// store and applies to any selection.
    /// </summary>
    private string _calculationStoreId = "";
    public SupplyProductDataTableSection TableSection { get; } = new();
    public ObservableCollection<SupplySheetTab> Sheets { get; } = [];

    public ObservableCollection<SupplyTemplateColumnOption> HiddenColumns { get; } = [];

    public ObservableCollection<SupplyStoreOption> StoreOptions { get; } = [];

    public SupplyProductDataViewModel(
        SupplyExcelConfigurationStore store,
        MarketplaceProductCatalogService catalog,
        SupplyProductSettingsWorkbookService workbook,
        TableLayoutService tableLayoutService)
    {
        _store = store;
        _catalog = catalog;
        _workbook = workbook;
        _tableLayoutService = tableLayoutService;
        // Any column or sheet edit marks the view dirty and adopts whichever sheet the table
        // section now reports. It then rebuilds the tabs and the hidden-column list, because the
        // column set behind all three may have changed.
        TableSection.ColumnsChanged += (_, _) =>
        {
            _columnsChanged = true;
            HasChanges = true;
            SelectSheetCore(TableSection.Sheet);
            RefreshSheets();
            RefreshHiddenColumns();
        };
    }

    public DataTableModel Table => TableSection.Table;

    public string SearchText
    {
        get => TableSection.SearchText;
        set
        {
            // Ordinal comparison skips the write and the change notification when the value is
            // unchanged.
            if (string.Equals(TableSection.SearchText, value, StringComparison.Ordinal)) return;
            TableSection.SearchText = value;
            OnPropertyChanged(nameof(SearchText));
        }
    }

    public string Status
    {
        get => _status;
        private set => SetField(ref _status, value);
    }

    public bool HasChanges
    {
        get => _hasChanges;
        private set => SetField(ref _hasChanges, value);
    }

    public event EventHandler<SupplyTemplateNotice>? NoticeRaised;

    public string SelectedSheet => _selectedSheet;
    /// <summary>
    /// Uses the loaded column set's title when templates are present. Before they load it falls
    /// back to the static title for the key.
    /// </summary>
    public string SelectedSheetTitle => TableSection.Columns?.SheetTitle(_selectedSheet) ?? SupplyWorkbookSheetKeys.Title(_selectedSheet);
    public bool IsCustomSheetSelected => SupplyWorkbookSheetKeys.IsCustom(_selectedSheet);

    public Visibility CustomSheetActionsVisibility => IsCustomSheetSelected
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility StandardSheetActionsVisibility => IsCustomSheetSelected
        ? Visibility.Collapsed
        : Visibility.Visible;

    /// <summary>
    /// Ignores keys that the current column set lacks (or, before templates load, keys outside the
    /// configurable list) and ignores re-selecting the active sheet. Otherwise it switches the
    /// table first, then the tabs and notifications, and last the hidden-column list, which reads
    /// the table's new sheet.
    /// </summary>
    public void SelectSheet(string sheet)
    {
        if (!(TableSection.Columns?.HasSheet(sheet) ?? SupplyWorkbookSheetKeys.Configurable.Contains(sheet)) ||
            string.Equals(_selectedSheet, sheet, StringComparison.Ordinal)) return;
        TableSection.SetSheet(sheet);
        SelectSheetCore(sheet);
        RefreshHiddenColumns();
    }

    private void SelectSheetCore(string sheet)
    {
        // Assigned before the tab loop because setting IsSelected calls back into SelectSheet.
        // That call then sees this sheet already active and returns without recursing.
        _selectedSheet = sheet;
        foreach (var tab in Sheets)
        {
            tab.IsSelected = string.Equals(tab.Key, sheet, StringComparison.Ordinal);
        }
        OnPropertyChanged(nameof(SelectedSheet));
        OnPropertyChanged(nameof(SelectedSheetTitle));
        OnPropertyChanged(nameof(TemplateFileName));
        OnPropertyChanged(nameof(IsCustomSheetSelected));
        OnPropertyChanged(nameof(CustomSheetActionsVisibility));
        OnPropertyChanged(nameof(StandardSheetActionsVisibility));
    }

    public void ResetSelectedSheet()
    {
        // Custom sheets are left untouched. For a standard sheet, every loaded row drops its
        // values for that sheet and the table section resets its columns.
        if (IsCustomSheetSelected) return;
        foreach (var row in _allRows)
        {
            row.ClearSheet(_selectedSheet);
        }
        TableSection.ResetColumns();
    }

    public void AddSheet(string title)
    {
        TableSection.AddSheet(title);
    }

    /// <summary>
    /// Rename and remove both act on the currently selected sheet key.
    /// </summary>
    public void RenameSheet(string title)
    {
        TableSection.RenameSheet(_selectedSheet, title);
    }

    public void RemoveSheet()
    {
        TableSection.RemoveSheet(_selectedSheet);
    }

    /// <summary>
    /// Depends on HiddenColumns, so RefreshHiddenColumns raises this property's notification itself
    /// after rebuilding the collection.
    /// </summary>
    public Visibility NoHiddenColumnsVisibility => HiddenColumns.Count == 0
        ? Visibility.Visible
        : Visibility.Collapsed;

    public void AddStandardColumn(string field)
    {
        TableSection.AddStandardColumn(field);
    }

    public string AddCustomColumn(string title, bool isYesNo = false)
    {
        return TableSection.AddCustomColumn(title, isYesNo);
    }

    /// <summary>
    /// Copies the calculation rows, so later changes to the caller's sequence are not seen. Resets
    /// the marketplace filter to index 0 and selects all stores, then loads templates and rows.
    /// </summary>
    public async Task InitializeAsync(
        IEnumerable<SupplyProductRow> calculationRows,
        string? calculationStoreId = null,
        CancellationToken cancellationToken = default)
    {
        _calculationRows = calculationRows.ToArray();
        _calculationStoreId = calculationStoreId ?? "";
        _marketplaceFilterIndex = 0;
        RefreshStoreOptions("");
        await LoadTemplateAsync(cancellationToken);
    }

    public int MarketplaceFilterIndex => _marketplaceFilterIndex;
    public SupplyStoreOption SelectedStore => _selectedStore;
    public string StoreId => _storeId;

    /// Несуществующий или запрошенный вручную "все магазины" всегда переводится в
    /// постоянное общее значение.
    public string ResolveStoreId(int marketplaceFilterIndex, string storeId)
    {
        if (SupplyTemplateStorePolicy.IsAllStores(storeId)) return "";
        // Example: with filter index 5 the index is clamped to 2. A store id that is not among the
        // stores available for that index then yields "".
        return SupplyTemplateStorePolicy.Available(
                StoreCatalogService.GetStores(),
                Math.Clamp(marketplaceFilterIndex, 0, 2))
            .Any(store => string.Equals(
                store.Id,
                storeId,
                StringComparison.Ordinal))
            ? storeId
            : "";
    }

    /// <summary>
    /// Clamps the filter to 0..2 and resolves the store first, so a request with the same filter
    /// and the same resolved store reloads nothing. Otherwise it rebuilds the options and reloads
    /// rows. HasChanges is then set to whether column edits are pending, which drops any dirty
    /// state left by row edits.
    /// </summary>
    public async Task SwitchStoreAsync(
        int marketplaceFilterIndex,
        string storeId,
        CancellationToken cancellationToken = default)
    {
        var marketplace = Math.Clamp(marketplaceFilterIndex, 0, 2);
        var resolvedStoreId = ResolveStoreId(marketplace, storeId);
        if (marketplace == _marketplaceFilterIndex &&
            string.Equals(resolvedStoreId, _storeId, StringComparison.Ordinal))
            return;
        _marketplaceFilterIndex = marketplace;
        RefreshStoreOptions(resolvedStoreId);
        await LoadRowsAsync(cancellationToken);
        HasChanges = _columnsChanged;
        Status = RowsStatus();
    }

    /// <summary>
    /// The option list is the all-stores entry followed by each available store, flagged when it is
    /// Ozon. The observable collection is rebuilt only when the sequence differs under
    /// SupplyStoreOption's default equality.
    /// </summary>
    private void RefreshStoreOptions(string preferredStoreId)
    {
        var stores = SupplyTemplateStorePolicy.Available(
            StoreCatalogService.GetStores(),
            _marketplaceFilterIndex);
        var options = new List<SupplyStoreOption>(stores.Count + 1)
        {
            SupplyStoreOption.AllStores,
        };
        options.AddRange(stores.Select(store => new SupplyStoreOption(
            store.Id,
            store.Name,
            store.Marketplace == MarketplaceKind.Ozon)));

        if (!StoreOptions.SequenceEqual(options))
        {
            StoreOptions.Clear();
            foreach (var option in options) StoreOptions.Add(option);
        }

        // A preferred id that is not among the available stores falls back to "", meaning all
        // stores.
        _storeId = stores.Any(store => string.Equals(
            store.Id,
            preferredStoreId,
            StringComparison.Ordinal))
            ? preferredStoreId
            : "";
        // Picks the option whose StoreId matches. Failing that, it picks the first option, which
        // is the all-stores entry because the list always starts with it.
        _selectedStore = StoreOptions.FirstOrDefault(option => string.Equals(
                option.StoreId,
                _storeId,
                StringComparison.Ordinal))
            ?? StoreOptions.FirstOrDefault();
        OnPropertyChanged(nameof(MarketplaceFilterIndex));
        OnPropertyChanged(nameof(SelectedStore));
        OnPropertyChanged(nameof(StoreId));
    }

    /// <summary>
    /// Returns all available stores for the filter when no store is chosen. Otherwise it returns at
    /// most the one matching store, or none if that store is no longer available.
    /// </summary>
    private IReadOnlyList<StoreProfile> TargetStores()
    {
        var availableStores = SupplyTemplateStorePolicy.Available(
            StoreCatalogService.GetStores(),
            _marketplaceFilterIndex);
        if (_storeId.Length == 0) return availableStores;
        return availableStores
            .Where(store => string.Equals(store.Id, _storeId, StringComparison.Ordinal))
            .ToArray();
    }

    /// <summary>
    /// Every non-Ozon store is labelled Wildberries. This label becomes the marketplace scope for
    /// loading and saving metadata.
    /// </summary>
    private static string MarketplaceNameOf(StoreProfile store)
    {
        return store.Marketplace == MarketplaceKind.Ozon ? "Ozon" : "Wildberries";
    }

    private string RowsStatus()
    {
        // The hint appears only when the current scope produced no rows. Any loaded row clears the
        // status.
        if (_allRows.Count != 0) return "";
        return "Данные товаров ещё не загружены. Сначала обновите расчёт поставки.";
    }

    private IReadOnlyList<SupplyProductRow> CalculationRowsForStore
    {
        get
        {
            // Calculation rows apply when all stores are shown, when the calculation has no store
            // id, or when both ids match. Example: a calculation for store A while store B is
            // selected yields an empty list, so B gets neither previews nor fallback rows.
            if (_storeId.Length != 0 &&
                _calculationStoreId.Length != 0 &&
                !string.Equals(_calculationStoreId, _storeId, StringComparison.Ordinal))
            {
                return Array.Empty<SupplyProductRow>();
            }
            return _calculationRows;
        }
    }

    private async Task LoadTemplateAsync(CancellationToken cancellationToken)
    {
        // Sheets and columns are loaded under the "*" store and marketplace scope, the same scope
        // SaveAsync writes to.
        var settings = await _store.LoadTemplateAsync("*", "*", cancellationToken);
        var columnSet = new SupplyTemplateColumnSet(settings.Sheets, settings.Columns);
        if (!columnSet.HasSheet(_selectedSheet)) _selectedSheet = "fulfillment";
        // Columns are set before rows load, so the first SetRows happens against the loaded
        // template.
        TableSection.SetColumns(columnSet, _selectedSheet);
        SelectSheetCore(_selectedSheet);
        RefreshSheets();
        await LoadRowsAsync(cancellationToken);
        RefreshHiddenColumns();
        // Flags are cleared only after loading, so change events raised during the load do not
        // leave the view marked dirty.
        _columnsChanged = false;
        HasChanges = false;
        Status = RowsStatus();
    }

    private async Task LoadRowsAsync(CancellationToken cancellationToken)
    {
        // For each target store, this loads saved metadata keyed by product id and barcode. It
        // builds rows from the cached catalog analytics, enriched with calculation previews
        // matched by product id and size.
        var stores = TargetStores();
        var previews = BuildPreviews(CalculationRowsForStore);
        var editorRows = new List<SupplyProductDataEditorRow>();
        foreach (var store in stores)
        {
            var marketplace = MarketplaceNameOf(store);
            var metadataRows = await _store.LoadProductMetadataAsync(store.Id, marketplace, cancellationToken);
            // ToDictionary throws on duplicate keys. Metadata for one store and marketplace must
            // therefore hold at most one entry per product id and barcode, compared
            // case-insensitively.
            var metadata = metadataRows.ToDictionary(item => VariantKey(item.MarketplaceProductId, item.Barcode), StringComparer.OrdinalIgnoreCase);
            var catalogRows = BuildCatalogRows(
                store.Id,
                store.Name,
                marketplace,
                _catalog.GetAnalyticsCached(store.Id),
                metadata,
                previews);
            if (catalogRows.Count == 0)
            {
                // Для отдельного магазина каталог ещё может не загрузиться. В общем
                // представлении расчёт без store_id не объединяется, чтобы строки
                // разных кабинетов не перемешивались.
                if (stores.Count == 1 || string.Equals(store.Id, _calculationStoreId, StringComparison.Ordinal))
                {
                    catalogRows = BuildCalculationRows(store.Id, store.Name, marketplace, CalculationRowsForStore, metadata);
                }
            }
            editorRows.AddRange(catalogRows);
        }

        foreach (var row in editorRows)
        {
            // Any edit to a loaded row marks the view dirty until the next reload, save or import
            // resets the flag.
            row.PropertyChanged += (_, _) => HasChanges = true;
        }

        _allRows.Clear();
        // Rows that share a store and group key stay adjacent, and groups are ordered by their
        // first row's display name in the current culture, ignoring case. The U+001F separator
        // keeps "ab"+"c" and "a"+"bc" as different keys.
        _allRows.AddRange(editorRows
            .GroupBy(row => row.StoreId + "\u001f" + row.GroupKey, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.First().DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .SelectMany(group => group));
        // The saved layout is restored only once, and before rows are set, so it shapes the first
        // display.
        if (!_tableLayoutLoaded)
        {
            _tableLayoutLoaded = true;
            await TableSection.RestoreAsync(_tableLayoutService);
        }
        TableSection.SetRows(_allRows);
    }

    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        var rows = _allRows.ToArray();
        // Throws when templates have not loaded, before anything is written.
        var columns = TableSection.Columns
            ?? throw new InvalidOperationException("Шаблоны ещё не загружены.");
        // Validate runs before any write, so an exception here leaves the stored data unchanged.
        // All metadata rows are then stamped with one shared UTC time.
        columns.Validate();
        var now = DateTimeOffset.UtcNow;
        await _store.SaveSheetsAsync("*", "*", columns.CustomSheets.ToArray(), cancellationToken);
        await _store.SaveColumnsAsync("*", "*", columns.All.ToArray(), cancellationToken);
        await _store.SaveProductMetadataAsync(rows.SelectMany(row => row.ToMetadata(now)).ToArray(), cancellationToken);
        // Deleting stored values is limited to the store and marketplace scopes present among the
        // loaded rows. Stores outside the current filter keep their values.
        var scopes = rows.Select(row => (row.StoreId, row.Marketplace)).Distinct().ToArray();
        if (columns.RemovedSheets.Count > 0)
        {
            var removed = columns.RemovedSheets.ToArray();
            await _store.DeleteSheetsAsync("*", "*", removed, cancellationToken);
            foreach (var scope in scopes) await _store.DeleteSheetValuesAsync(scope.StoreId, scope.Marketplace, removed, cancellationToken);
        }
        if (columns.RemovedCustomFields.Count > 0)
        {
            var removed = columns.RemovedCustomFields.ToArray();
            await _store.DeleteCustomColumnsAsync("*", "*", removed, cancellationToken);
            foreach (var scope in scopes) await _store.DeleteCustomColumnValuesAsync(scope.StoreId, scope.Marketplace, removed, cancellationToken);
            // Rows also drop the removed custom values in memory, matching the values just deleted
            // from storage.
            foreach (var row in rows) row.ForgetCustomValues(removed);
        }
        // MarkSaved and the flag reset run only after every write completes. An exception earlier
        // leaves the column set and HasChanges as they were.
        columns.MarkSaved();
        _columnsChanged = false;
        HasChanges = false;
        Status = $"Сохранено: шаблоны, столбцы файла и {rows.Length:N0} размеров товаров.";
    }

    // Один рабочий лист — один файл шаблона.
    public string TemplateFileName =>
        SupplyProductSettingsWorkbookService.TemplateFileName(SelectedSheetTitle);

    /// <summary>
    /// Rows and column lists are captured on the calling thread. Only workbook writing runs on the
    /// thread pool, into a memory buffer, and the bytes are then written to the destination and
    /// flushed. Items carry values for every sheet key, while the column list is built for the
    /// selected sheet only.
    /// </summary>
    public async Task ExportTemplateAsync(
        System.IO.Stream destination,
        string fileName,
        CancellationToken cancellationToken = default)
    {
        var sheetKeys = TableSection.Columns?.Sheets.Select(sheet => sheet.Key).ToArray()
            ?? Array.Empty<string>();
        var items = _allRows.Select(row => row.ToTemplateItem(sheetKeys)).ToArray();
        var customColumns = ExportTemplateColumns();
        // Captured before Task.Run so the background work does not read view-model state.
        var sheetTitle = SelectedSheetTitle;
        var data = await Task.Run(() =>
        {
            using var buffer = new MemoryStream();
            _workbook.WriteTemplate(buffer, items, customColumns, sheetTitle);
            return buffer.ToArray();
        }, cancellationToken);
        await destination.WriteAsync(data, cancellationToken);
        await destination.FlushAsync(cancellationToken);
        Status = $"Шаблон «{fileName}» сохранён.";
    }

    /// <summary>
    /// Parses the workbook with the current editable columns and the computed column titles. Each
    /// imported item is matched to a loaded row by product id and barcode, and only matched items
    /// are saved before rows reload. Unmatched items are counted in the status, and headers the
    /// parser could not map raise a warning notice.
    /// </summary>
    public async Task ImportTemplateAsync(StorageFile file, CancellationToken cancellationToken = default)
    {
        await using var source = await file.OpenStreamForReadAsync();
        // Итог собираем в памяти: представление меняем только после полной проверки
        // файла, чтобы пользователь не видел половину импорта.
        var result = _workbook.Import(
            source,
            "",
            "",
            DateTimeOffset.UtcNow,
            TableSection.Columns?.EditableColumns() ?? Array.Empty<SupplyTemplateCustomColumn>(),
            ComputedTemplateHeaders());
        // Every barcode of a row becomes a lookup key. When two rows share a key, the first row in
        // _allRows wins.
        var byMarketVariant = _allRows
            // Эту проекцию удерживаем в памяти: иначе каждый размер пересчитывался бы
            // при поиске каждой строки файла.
            .SelectMany(
                row => row.Barcodes.Select(
                    barcode => (Key: VariantKey(row.MarketplaceProductId, barcode), Row: row)))
            .GroupBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Row, StringComparer.OrdinalIgnoreCase);
        var mergedMetadata = new List<SupplyProductExcelMetadata>();
        var unmatchedCount = 0;
        foreach (var imported in result.Items)
        {
            if (byMarketVariant.TryGetValue(VariantKey(imported.MarketplaceProductId, imported.Barcode), out var row))
            {
                // The imported record is copied with the matched row's store and marketplace, so
                // it is saved in that row's scope.
                mergedMetadata.Add(imported with
                {
                    StoreId = row.StoreId,
                    Marketplace = row.Marketplace,
                });
            }
            else
            {
                unmatchedCount++;
            }
        }
        // Metadata is written before the reload, so the rebuilt rows pick up the imported values
        // from storage.
        await _store.SaveProductMetadataAsync(mergedMetadata, cancellationToken);
        await LoadRowsAsync(cancellationToken);
        // Row-level dirty state is reset because the reload reflects saved data. Pending column
        // edits still count.
        HasChanges = _columnsChanged;
        Status = $"Импортировано {mergedMetadata.Count:N0} строк из «{file.Name}»." +
            (unmatchedCount > 0 ? $" Пропущено {unmatchedCount:N0}: таких товаров нет в выбранных магазинах." : "");
        if (result.UnmatchedHeaders.Count > 0)
        {
            NoticeRaised?.Invoke(this, new SupplyTemplateNotice(
                true,
                "Не удалось соотнести столбцы",
                "В файле есть колонки, которых нет в шаблонах: " +
                string.Join(", ", result.UnmatchedHeaders.Select(header => $"«{header}»")) +
                ". Их значения не загружены. Заведите такие столбцы кнопкой «Добавить столбец» и повторите импорт."));
        }
    }

    /// <summary>
    /// Returns the editable columns laid out for the selected sheet, or an empty list before
    /// templates load.
    /// </summary>
    private IReadOnlyList<SupplyTemplateImportColumn> ExportTemplateColumns()
    {
        return SupplyProductSettingsWorkbookService.BuildSheetTemplateColumns(
            TableSection.Columns?.EditableColumns() ?? [],
            _selectedSheet);
    }

    /// <summary>
    /// Returns the titles of computed columns, de-duplicated ignoring case, so the importer can
    /// recognise those headers.
    /// </summary>
    private IReadOnlyList<string> ComputedTemplateHeaders() =>
        (TableSection.Columns?.ComputedColumns() ?? [])
        .Select(column => column.Title)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    public void ReportError(string message)
    {
        Status = message;
    }

    private void RefreshSheets()
    {
        // Before templates load, the tabs come from the configurable sheet keys with static
        // titles, none marked custom.
        var sheets = TableSection.Columns?.Sheets
            ?? SupplyWorkbookSheetKeys.Configurable.Select(key => new SupplyTemplateSheet(
                key,
                SupplyWorkbookSheetKeys.Title(key),
                false)).ToArray();
        // The tabs are kept only when the keys match in count and in order. Any other difference
        // rebuilds them all.
        if (sheets.Count == Sheets.Count &&
            sheets.Select(sheet => sheet.Key).SequenceEqual(Sheets.Select(tab => tab.Key)))
        {
            // Переименование не меняет набор вкладок: обновляем заголовки на месте.
            for (var i = 0; i < sheets.Count; i++) Sheets[i].Title = sheets[i].Title;
            return;
        }
        // Old tabs are unsubscribed before clearing, so their selection changes no longer reach
        // SelectSheet.
        foreach (var existing in Sheets) existing.PropertyChanged -= SheetTab_PropertyChanged;
        Sheets.Clear();
        foreach (var sheet in sheets)
        {
            var tab = new SupplySheetTab(
                sheet.Key,
                sheet.Title,
                sheet.IsCustom,
                string.Equals(sheet.Key, _selectedSheet, StringComparison.Ordinal));
            tab.PropertyChanged += SheetTab_PropertyChanged;
            Sheets.Add(tab);
        }
    }

    private void SheetTab_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only to a tab becoming selected and ignores deselection and other properties.
        // SelectSheet ignores the already-active sheet, which stops the loop with SelectSheetCore.
        if (e.PropertyName != nameof(SupplySheetTab.IsSelected)) return;
        if (sender is SupplySheetTab tab && tab.IsSelected)
        {
            SelectSheet(tab.Key);
        }
    }

    private void RefreshHiddenColumns()
    {
        // Rebuilt from scratch each time from the table section's hidden columns.
        HiddenColumns.Clear();
        foreach (var column in TableSection.HiddenColumns)
        {
            HiddenColumns.Add(new SupplyTemplateColumnOption(column.Field, column.Title));
        }
        OnPropertyChanged(nameof(NoHiddenColumnsVisibility));
    }

    private static Dictionary<string, SupplyProductPreview> BuildPreviews(IEnumerable<SupplyProductRow> rows)
    {
        // Keyed by product id text and tech size, ignoring case. On a duplicate key, TryAdd keeps
        // the first calculation row.
        var result = new Dictionary<string, SupplyProductPreview>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            result.TryAdd(VariantKey(row.ProductIdText, row.TechSize), new SupplyProductPreview(
                row.Color,
                row.WbSize,
                row.Tnved,
                row.Brand,
                row.Category,
                row.RegionName,
                row.MarketplaceName,
                row.UnitCostText));
        }
        return result;
    }

    /// <summary>
    /// Yields one row per variant that has at least one identifier. Identity comes from
    /// SupplyTemplateRowIdentityPolicy. Saved metadata is looked up under the resolved product id
    /// first, then under the legacy id when that is non-empty.
    /// </summary>
    private static List<SupplyProductDataEditorRow> BuildCatalogRows(
        string storeId,
        string storeName,
        string marketplace,
        IReadOnlyList<MarketplaceCatalogProduct> products,
        IReadOnlyDictionary<string, SupplyProductExcelMetadata> metadata,
        IReadOnlyDictionary<string, SupplyProductPreview> previews)
    {
        var rows = new List<SupplyProductDataEditorRow>();
        foreach (var product in products)
        {
            foreach (var variant in product.Variants)
            {
                var identifiers = Identifiers(variant);
                if (identifiers.Count == 0) continue;

                var identity = SupplyTemplateRowIdentityPolicy.Resolve(
                    product.Marketplace == MarketplaceKind.Ozon,
                    product.ProductId,
                    product.VendorCode,
                    variant.Id,
                    variant.VendorCode);
                var savedMetadata = Saved(metadata, identity.MarketplaceProductId, identifiers) ??
                    (identity.LegacyProductId.Length > 0 ? Saved(metadata, identity.LegacyProductId, identifiers) : null);
                rows.Add(new SupplyProductDataEditorRow(
                    storeId,
                    marketplace,
                    identity.MarketplaceProductId,
                    identity.VendorCode,
                    product.Name,
                    product.ImageUrl,
                    variant.Name,
                    identifiers,
                    savedMetadata,
                    CatalogPreview(product, previews.GetValueOrDefault(VariantKey(identity.MarketplaceProductId, variant.Name)), marketplace),
                    groupKey: identity.GroupKey,
                    cardNeedsMarking: product.NeedsMarking)
                {
                    StoreName = storeName,
                });
            }
        }

        // Rows with the same product id and barcode collapse to the first one. This grouping uses
        // the default case-sensitive comparison.
        return rows
            .GroupBy(row => VariantKey(row.MarketplaceProductId, row.Barcode))
            .Select(group => group.First())
            .ToList();
    }

    private static SupplyProductPreview CatalogPreview(
        MarketplaceCatalogProduct product,
        SupplyProductPreview? fromCalculation,
        string marketplace)
    {
        // Catalog data wins for brand and category, and for Tnved unless it is blank. Colour, size
        // and region come only from the calculation. Unit cost is always the fixed "Не задана"
        // text.
        return new SupplyProductPreview(
            fromCalculation?.Color ?? "",
            fromCalculation?.WbSize ?? "",
            string.IsNullOrWhiteSpace(product.Tnved) ? fromCalculation?.Tnved ?? "" : product.Tnved,
            product.Brand,
            product.Category,
            fromCalculation?.Region ?? "",
            marketplace,
            "Не задана");
    }

    /// <summary>
    /// Takes the barcodes followed by the variant id, trimmed, with blanks dropped and duplicates
    /// removed ignoring case, keeping first-seen order. Example: [" 123 ", "123", ""] with id "V1"
    /// gives ["123", "V1"].
    /// </summary>
    private static IReadOnlyList<string> Identifiers(MarketplaceCatalogVariant variant)
    {
        return variant.Barcodes
            .Append(variant.Id)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Tries the identifiers in their given order and returns the first metadata entry found, or
    /// null when none match.
    /// </summary>
    private static SupplyProductExcelMetadata? Saved(
        IReadOnlyDictionary<string, SupplyProductExcelMetadata> metadata,
        string productId,
        IReadOnlyList<string> barcodes)
    {
        foreach (var barcode in barcodes)
        {
            if (metadata.TryGetValue(VariantKey(productId, barcode), out var item)) return item;
        }
        return null;
    }

    /// <summary>
    /// Groups calculation rows by product id text and tech size. One editor row is built from the
    /// first row of each group, using the group's distinct trimmed barcodes. Rows whose Barcode
    /// ends up empty are dropped.
    /// </summary>
    private static List<SupplyProductDataEditorRow> BuildCalculationRows(
        string storeId,
        string storeName,
        string marketplace,
        IEnumerable<SupplyProductRow> rows,
        IReadOnlyDictionary<string, SupplyProductExcelMetadata> metadata)
    {
        return rows
            .GroupBy(row => VariantKey(row.ProductIdText, row.TechSize), StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var row = group.First();
                var identifiers = group
                    .Select(value => value.Barcode)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Select(value => value.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                return new SupplyProductDataEditorRow(
                    storeId,
                    marketplace,
                    row.ProductIdText,
                    row.VendorCode,
                    row.DisplayName,
                    row.PhotoUrl,
                    row.TechSize,
                    identifiers,
                    Saved(metadata, row.ProductIdText, identifiers),
                    new SupplyProductPreview(
                        row.Color,
                        row.WbSize,
                        row.Tnved,
                        row.Brand,
                        row.Category,
                        row.RegionName,
                        row.MarketplaceName,
                        row.UnitCostText),
                    "",
                    row.NeedsMarking)
                {
                    StoreName = storeName,
                };
            })
            .Where(row => row.Barcode.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Trims both parts and joins them with U+001F so an id and a barcode cannot run together.
    /// Example: (" 42 ", "ABC") becomes "42", U+001F, "ABC". Case is left as is, and each lookup
    /// chooses its own comparer.
    /// </summary>
    private static string VariantKey(string productId, string barcode)
    {
        return productId.Trim() + "\u001f" + barcode.Trim();
    }

    /// <summary>
    /// Returns false and raises nothing when the values are equal under default equality. The
    /// property name is filled in by CallerMemberName.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged(string? propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
