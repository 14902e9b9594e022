/*
 * Backs the supply planning page for one Wildberries or Ozon store. It reads orders, sales, stock,
 * finance and availability history for the chosen analysis period and turns them into
 * SupplyProductRow items, each with a suggested quantity, buyout and economics, plus page-level
 * inventory summaries. The rows reach the screen through externally supplied product groups, which
 * this class filters and sorts into ProductTable; column layout, sort and presets are stored under
 * the "excel.products" scope. Loading and Excel export share one busy flag and one cancellation
 * source. The page is expected to call Initialize, LoadCalculationSettingsAsync and
 * LoadTableLayoutAsync, then LoadAsync or ShowRecommendationsAsync, and finally
 * CreateWorkbookAsync for the selected visible rows.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.UI.Xaml;
using System.Globalization;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.SupplyExcel;
using SelmeBex.Domain.Tables;
using SelmeBex.Services.Api;
using SelmeBex.Services;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.SupplyExcel;
using SelmeBex.Services.Tables;
using SelmeBex.Services.Security;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.ViewModels;

/// <summary>Состояние страницы загрузки товаров и статистики WB.</summary>
/// <remarks>Выделено из UI, чтобы загрузка, расчёт, фильтрация, сортировка и экспорт Excel тестировались без WinUI Page.</remarks>
public sealed class SupplyExcelViewModel : IDataTableColumnPresetHost, INotifyPropertyChanged, IDisposable, IDataTableHost
{
    /// <summary>
    /// The same "excel.products" literal scopes presets here and the table layout section in
    /// LoadTableLayoutAsync and SaveTableLayoutAsync, so changing it in one place alone splits
    /// where the page's table settings are read and written.
    /// </summary>
    string IDataTableColumnPresetHost.ColumnPresetScopeKey => "excel.products";

    /// <summary>
    /// Presets are kept by the table layout service under the same scope as the column layout, so
    /// both are stored side by side.
    /// </summary>
    Task<IReadOnlyList<TableColumnPreset>> IDataTableColumnPresetHost.LoadColumnPresetsAsync()
    {
        return _tableLayoutService.LoadPresetsAsync("excel.products");
    }

    Task IDataTableColumnPresetHost.SaveColumnPresetsAsync(IReadOnlyList<TableColumnPreset> presets)
    {
        return _tableLayoutService.SavePresetsAsync("excel.products", presets);
    }

    /// <summary>
    /// Created lazily on the first user edit of a calculation setting, so opening the page without
    /// touching the settings never schedules a preferences write.
    /// </summary>
    private DebouncedAction? _calculationSettingsSave;
    /// <summary>
    /// True only while LoadCalculationSettingsAsync copies stored values into the properties, so
    /// their setters recalculate rows but neither mark the settings as touched nor queue a save.
    /// </summary>
    private bool _applyingCalculationSettings;
    /// <summary>
    /// Set by the first user edit; once true, a LoadCalculationSettingsAsync that finishes later
    /// leaves the user's values in place instead of overwriting them with stored ones.
    /// </summary>
    private bool _calculationSettingsTouched;
    private readonly OzonSupplyApiService _ozonSupplyApi;
    private readonly SupplyPlanningDataService _planningDataService;
    private readonly TokenVaultService _tokenVault;
    private readonly SupplyWorkbookService _workbookService;
    private readonly UserPreferencesService _preferencesService;
    private readonly SupplyAvailabilityHistoryService _availabilityHistoryService;
    /// <summary>
    /// A second instance of the same history service type, used only by the Ozon load path; the
    /// Wildberries path reads the other one.
    /// </summary>
    private readonly SupplyAvailabilityHistoryService _ozonAvailabilityHistoryService;
    private readonly SupplyExcelConfigurationStore _excelConfigurationStore;
    private readonly MarketplaceAnalyticsStore? _analyticsStore;
    /// <summary>
    /// Captured in the constructor so analytics change events raised on another thread can be
    /// posted back before touching Items and bound properties.
    /// </summary>
    private readonly SynchronizationContext? _uiContext;
    private readonly DebouncedAction? _analyticsChangedReload;
    private MarketplaceKind _activeMarketplace = MarketplaceKind.Wildberries;
    private SupplyStoreOption? _selectedStoreFilter;
    /// <summary>
    /// Suppresses ApplySelectedStore while RefreshStoreFilters rewrites the option list and the
    /// selected option.
    /// </summary>
    private bool _syncingStoreFilters;
    /// <summary>
    /// One source shared by the Wildberries load, the Ozon load and Excel export; Cancel stops
    /// whichever of them is running, and each path disposes it and sets it to null in its finally
    /// block.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Set when LoadAsync is called during a running load; the running LoadAsync loop then performs
    /// one more full load after the current one finishes.
    /// </summary>
    private bool _reloadPending;
    private DateOnly _analysisPeriodFrom;
    private DateOnly _analysisPeriodTo;
    private bool _includeBuyer;
    private bool _isBusy;
    private bool _hasData;
    private const string LoadingBusyMessage = "Загружаем товары и статистику…";
    /// <summary>
    /// Copied onto every row's IsRecommendationShown by ApplyPlanningConstraints; reset whenever
    /// another store is applied, so a new store starts with recommendations hidden.
    /// </summary>
    private bool _recommendationsShown;
    /// <summary>
    /// While true, row IsSelected and QuantityToSupply changes do not raise CanCreate one by one;
    /// batch edits raise it once afterwards.
    /// </summary>
    private bool _selectionChangeDeferred;
    private const string NotCalculatedStatus = "Нажмите «Рассчитать поставку», чтобы получить рекомендацию.";
    private readonly TableLayoutService _tableLayoutService;

    /// <summary>Загрузить сохранённые параметры расчёта после создания страницы.</summary>
    public async Task LoadCalculationSettingsAsync()
    {
        // Called once the page is created; a read failure only writes Status and keeps the field
        // defaults.
        UserPreferences preferences;
        try
        {
            preferences = await _preferencesService.LoadAsync();
        }
        catch (Exception exception)
        {
            Status = "Не удалось прочитать параметры расчёта: " + exception.Message;
            return;
        }
        // Stored values are ignored when the user has already changed a setting while preferences
        // were loading, or when nothing was ever saved.
        if (_calculationSettingsTouched || preferences.SupplyCalculation is not { } settings) return;

        // Values are normalized once here and again by each setter; the guard flag keeps
        // OnCalculationSettingChanged from treating these assignments as user edits that need
        // saving.
        var normalized = settings.Normalize();
        _applyingCalculationSettings = true;
        try
        {
            PurchaseDays = normalized.PurchaseDays;
            LeadTimeDays = normalized.LeadTimeDays;
            SafetyStockPercent = normalized.SafetyStockPercent;
        }
        finally
        {
            _applyingCalculationSettings = false;
        }
    }

    /// <summary>
    /// Recalculation runs before the guard check, so rows already loaded follow restored settings
    /// too; only genuine user edits set the touched flag and queue a save.
    /// </summary>
    private void OnCalculationSettingChanged()
    {
        // Rows are recalculated on every accepted change, even while stored settings are being
        // applied, so the table never shows numbers based on the previous settings.
        if (Items.Count > 0) Recalculate();
        if (_applyingCalculationSettings) return;
        _calculationSettingsTouched = true;
        (_calculationSettingsSave ??= new DebouncedAction(
            TimeSpan.FromMilliseconds(500),
            SaveCalculationSettings)).Queue();
    }

    /// <summary>
    /// Fire-and-forget wrapper for the debounced callback; SaveCalculationSettingsAsync catches its
    /// own exceptions and reports them through Status.
    /// </summary>
    private void SaveCalculationSettings() => _ = SaveCalculationSettingsAsync();

    private async Task SaveCalculationSettingsAsync()
    {
        // Values are read when the debounced save fires rather than when the edit happened, so
        // several quick edits persist only the final state.
        var settings = new SupplyCalculationSettings
        {
            PurchaseDays = PurchaseDays,
            LeadTimeDays = LeadTimeDays,
            SafetyStockPercent = SafetyStockPercent,
        };
        try
        {
            // The `with` expression replaces only SupplyCalculation on the current preferences
            // record and leaves the other stored preferences as they are.
            await _preferencesService.UpdateAsync(current =>
                current with { SupplyCalculation = settings });
        }
        catch (Exception exception)
        {
            Status = "Не удалось сохранить параметры расчёта: " + exception.Message;
        }
    }

    /// <summary>Последний фактически сохранённый файл.</summary>
    public string? LastWorkbookPath { get; private set; }

    private readonly ProfitabilityCalculator _profitabilityCalculator = new();
    /// <summary>
    /// Thirty days matches the default period built in the constructor: to equals today and from
    /// equals today minus 29, inclusive on both ends.
    /// </summary>
    private double _analysisDays = 30;
    private double _purchaseDays = 30;
    private double _leadTimeDays = 14;
    private double _safetyStockPercent = 20;
    /// <summary>
    /// Percent of orders assumed to be bought out when a row has no measured buyout; it is clamped
    /// to 0–100 by its setter and is not written to preferences.
    /// </summary>
    private double _fallbackBuyoutPercent = 80;
    private bool _includeFulfillment = true;
    private string _status = "Загрузите товары, продажи и остатки из Wildberries.";
    private string _rowsSummary = "Данные ещё не загружены";
    private string _stockCostSummary = "0,00 ₽";
    private string _stockRetailSummary = "0,00 ₽";
    private string _daysOfStockSummary = "—";
    private string _slowStockSummary = "0 товаров";
    private string _busyMessage = LoadingBusyMessage;
    /// <summary>Расчётные строки после локальной фильтрации и сортировки.</summary>
    public ObservableCollection<SupplyProductRow> Items { get; } = new();

    /// <summary>Листы пользовательского шаблона с локальным признаком включения в Excel.</summary>
    public ObservableCollection<SupplySheetOption> CustomSheets { get; } = new();
    /// <summary>
    /// Remembers each template sheet's checkbox by key across RefreshTemplateSheetsAsync calls, so
    /// reloading the template keeps the user's choices; keys compare ordinally.
    /// </summary>
    private readonly Dictionary<string, bool> _customSheetSelection = new(StringComparer.Ordinal);

    /// <summary>Объединённый фильтр WB и Ozon по магазинам.</summary>
    public ObservableCollection<SupplyStoreOption> StoreFilters { get; } = new();

    /// <summary>
    /// Catalog defaults apply until LoadTableLayoutAsync or a layout save replaces them.
    /// </summary>
    private IReadOnlyList<TableColumnLayout> _tableColumns = SupplyTableColumns.Catalog.DefaultLayout();
    /// <summary>
    /// Source of the visible table, VisibleRows, filter value lists and export; it stays empty
    /// until SetProductGroups is called, independently of Items.
    /// </summary>
    private IReadOnlyList<SupplyProductTableGroup> _productGroups = Array.Empty<SupplyProductTableGroup>();
    /// <summary>
    /// An empty key means no sorting: groups keep the order in which SetProductGroups supplied
    /// them.
    /// </summary>
    private string _sortColumnKey = "";
    private bool _sortDescending = true;
    /// <summary>
    /// Columns whose values change when quantities are edited; EditQuantities rebuilds the table
    /// when one of them is filtered or sorted on, so row order and filter matches stay current.
    /// </summary>
    private static readonly string[] QuantityColumnKeys = new[] { "supply_quantity", "supply_cost" };

    /// <summary>Унифицированная модель таблицы поставки.</summary>
    public DataTableModel ProductTable { get; } = new(SupplyTableColumns.Catalog);

    /// <summary>Создать ViewModel с загрузчиком WB и xlsx-сервисом.</summary>
    public SupplyExcelViewModel(OzonSupplyApiService ozonSupplyApi, SupplyPlanningDataService planningDataService, TokenVaultService tokenVault, SupplyWorkbookService workbookService, UserPreferencesService preferencesService, SupplyAvailabilityHistoryService availabilityHistoryService, SupplyAvailabilityHistoryService ozonAvailabilityHistoryService, SupplyExcelConfigurationStore excelConfigurationStore, TableLayoutService tableLayoutService, MarketplaceAnalyticsStore? analyticsStore = null)
    {
        // Dependencies are only stored here; nothing is loaded until the page calls Initialize and
        // the load methods.
        _tableLayoutService = tableLayoutService;
        _ozonSupplyApi = ozonSupplyApi;
        _planningDataService = planningDataService;
        _tokenVault = tokenVault;
        _workbookService = workbookService;
        _preferencesService = preferencesService;
        _availabilityHistoryService = availabilityHistoryService;
        _ozonAvailabilityHistoryService = ozonAvailabilityHistoryService;
        _excelConfigurationStore = excelConfigurationStore;
        // The period ends on today's UTC+3 date and starts 29 days earlier, giving 30 inclusive
        // days that match the _analysisDays default.
        _analysisPeriodTo = MoscowToday();
        _analysisPeriodFrom = _analysisPeriodTo.AddDays(-29);
        _analyticsStore = analyticsStore;
        // Null when constructed without a synchronization context; AnalyticsStore_Changed then
        // handles events on the thread that raised them.
        _uiContext = SynchronizationContext.Current;
        if (_analyticsStore is not null)
        {
            // Bursts of analytics change events within 800 ms collapse into one reload request;
            // the store subscription exists only when a store was passed and is removed in
            // Dispose.
            _analyticsChangedReload = new DebouncedAction(TimeSpan.FromMilliseconds(800), ReloadAfterAnalyticsChange);
            _analyticsStore.Changed += AnalyticsStore_Changed;
        }
    }

    /// <summary>Страница перестроила видимую таблицу и может скрыть рекомендации.</summary>
    public event EventHandler? CalculationReloaded;

    /// <summary>Человекочитаемое имя текущего маркетплейса.</summary>
    public string MarketplaceName => _activeMarketplace == MarketplaceKind.Ozon ? "Ozon" : "Wildberries";

    /// <summary>Признак Ozon для скрытия WB-only кнопки склада.</summary>
    public bool IsOzonMarketplace => _activeMarketplace == MarketplaceKind.Ozon;

    /// <summary>Описание страницы зависит от выбранного маркетплейса.</summary>
    public string PageDescription => _activeMarketplace == MarketplaceKind.Ozon
        ? "Заказы FBO и FBS, выкуп, остатки и подтверждённые поставки по кластерам Ozon"
        : "Заказы, выкуп, дни в наличии, возвраты и остатки по складам WB";

    /// <summary>Подпись источника данных в параметрах.</summary>
    public string DataSourceText => _activeMarketplace == MarketplaceKind.Ozon
        ? "Заказы Ozon FBO и FBS"
        : "Заказы Wildberries";

    /// <summary>Текст кнопки загрузки.</summary>
    public string LoadButtonText => _activeMarketplace == MarketplaceKind.Ozon
        ? "Загрузить данные Ozon"
        : "Загрузить данные WB";

    /// <summary>Колонка склада/кластера в таблице и выгрузке.</summary>
    public string WarehouseHeader => _activeMarketplace == MarketplaceKind.Ozon ? "Кластер Ozon" : "Склад WB";
    /// <summary>Артикул продавца или SKU Ozon.</summary>
    public string ProductIdHeader => _activeMarketplace == MarketplaceKind.Ozon ? "SKU Ozon" : "Артикул WB";

    /// <summary>Пояснение формулы для пользователя.</summary>
    public string FormulaDescription => "Сначала определяем, сколько штук товара в среднем продаётся за день с учётом возвратов. Если данных о продажах ещё нет, оцениваем темп по заказам и проценту выкупа. Затем прогнозируем, сколько товара останется к началу продаж новой поставки. Рекомендуем довезти столько, чтобы оставшегося товара вместе с поставкой хватило на выбранное число дней и страховой запас. Количество для поставки округляем вверх до целых штук.";

    /// <summary>Колонка WB возвратов или Ozon резерва.</summary>
    public string TransitHeader => _activeMarketplace == MarketplaceKind.Ozon ? "В резерве" : "Возвраты в пути";
    /// <summary>Колонка WB поставок или Ozon FBO заказов.</summary>
    public string IncomingHeader => _activeMarketplace == MarketplaceKind.Ozon ? "Ожидается FBO" : "Поставки в пути";

    /// <summary>Число дней анализа продаж.</summary>
    public double AnalysisDays
    {
        get => _analysisDays;
        // The value is rounded, clamped to 1 through MaximumAnalysisDays and turned into a period
        // ending today; for example 45.6 becomes 46 days running from today minus 45 to today, and
        // the getter then returns 46.
        set => SetAnalysisPeriodEndingToday(Convert.ToInt32(Math.Clamp(Math.Round(value), 1, MaximumAnalysisDays)));
    }

    /// <summary>
    /// At least 90 days are allowed, more when the store's history starts earlier; if
    /// EarliestAnalysisDate is 200 days before today, the limit is 201.
    /// </summary>
    private int MaximumAnalysisDays => Math.Max(90, MoscowToday().DayNumber - EarliestAnalysisDate.DayNumber + 1);

    /// <summary>Начало выбранного периода анализа.</summary>
    public DateOnly AnalysisPeriodFrom => _analysisPeriodFrom;

    /// <summary>Конец выбранного периода анализа.</summary>
    public DateOnly AnalysisPeriodTo => _analysisPeriodTo;

    /// <summary>Компактное представление периода для элементов управления.</summary>
    public string AnalysisPeriodText => $"{AnalysisPeriodFrom:dd.MM.yyyy} — {AnalysisPeriodTo:dd.MM.yyyy}";

    /// <summary>Задать произвольный диапазон дат без произвольного смещения от сегодняшнего дня.</summary>
    public void SetAnalysisPeriod(DateOnly from, DateOnly to)
    {
        // A reversed range only writes Status, while a range outside the store's history or past
        // today throws ArgumentOutOfRangeException, so callers must keep dates within
        // EarliestAnalysisDate and today.
        var today = MoscowToday();
        var earliest = EarliestAnalysisDate;
        if (from > to) { Status = "Расчёт не выполнен: дата начала позже даты конца. Выберите корректный период."; return; }
        if (from < earliest || to > today)
            throw new ArgumentOutOfRangeException(nameof(from), "Период вне доступной истории магазина.");
        ApplyAnalysisPeriod(from, to);
    }

    private void SetAnalysisPeriodEndingToday(int days)
    {
        var today = MoscowToday();
        // Whole-day arithmetic: days = 1 gives a period of today only, days = 30 starts 29 days
        // back.
        ApplyAnalysisPeriod(today.AddDays(-days + 1), today);
    }

    private void ApplyAnalysisPeriod(DateOnly from, DateOnly to)
    {
        // Inclusive day count; from equal to to yields 1.
        var days = to.DayNumber - from.DayNumber + 1;
        // Re-applying the same range returns early, so no property notifications fire and no rows
        // are recalculated.
        if (_analysisPeriodFrom == from && _analysisPeriodTo == to && Convert.ToInt32(_analysisDays) == days) return;
        _analysisPeriodFrom = from;
        _analysisPeriodTo = to;
        _analysisDays = days;
        OnPropertyChanged(nameof(AnalysisPeriodFrom));
        OnPropertyChanged(nameof(AnalysisPeriodTo));
        OnPropertyChanged(nameof(AnalysisPeriodText));
        OnPropertyChanged(nameof(AnalysisDays));
        // Rows keep the counts aggregated for the earlier period; only suggestions and economics
        // are recomputed with the new day count, which is why Recalculate asks for a reload in its
        // status text.
        if (Items.Count > 0) Recalculate();
    }

    /// <summary>Горизонт планирования поставки.</summary>
    public double PurchaseDays
    {
        get => _purchaseDays;
        set
        {
            // The value is normalized before comparison, so input that normalizes to the current
            // value neither recalculates nor saves.
            if (SetField(ref _purchaseDays, SupplyCalculationSettings.NormalizePurchaseDays(value)))
                OnCalculationSettingChanged();
        }
    }

    /// <summary>Время доставки.</summary>
    public double LeadTimeDays
    {
        get => _leadTimeDays;
        set
        {
            if (SetField(ref _leadTimeDays, SupplyCalculationSettings.NormalizeLeadTimeDays(value)))
                OnCalculationSettingChanged();
        }
    }

    /// <summary>Страховой запас в процентах.</summary>
    public double SafetyStockPercent
    {
        get => _safetyStockPercent;
        set
        {
            if (SetField(ref _safetyStockPercent, SupplyCalculationSettings.NormalizeSafetyStockPercent(value)))
                OnCalculationSettingChanged();
        }
    }

    /// <summary>Резервный процент выкупа для заказов без измеренного выкупа.</summary>
    public double FallbackBuyoutPercent
    {
        get => _fallbackBuyoutPercent;
        set
        {
            // Out-of-range input is clamped, e.g. 120 becomes 100 and −5 becomes 0; an accepted
            // change recalculates loaded rows only.
            var normalized = Math.Clamp(value, 0, 100);
            if (SetField(ref _fallbackBuyoutPercent, normalized) && Items.Count > 0) Recalculate();
        }
    }

    /// <summary>Входит ли Fulfillment в выбранные файлы.</summary>
    public bool IncludeFulfillment
    {
        get => _includeFulfillment;
        set
        {
            // The Fulfillment sheet choice is part of CreateBlockMessage, so CanCreate and its
            // dependent properties must be re-raised.
            if (SetField(ref _includeFulfillment, value)) OnPropertyChanged(nameof(CanCreate));
        }
    }

    /// <summary>Входит ли лист выкупающего в WB-поставку.</summary>
    public bool IncludeBuyer
    {
        get => _includeBuyer;
        set { if (SetField(ref _includeBuyer, value)) OnPropertyChanged(nameof(CanCreate)); }
    }

    /// <summary>Обновить список пользовательских листов шаблона без изменения рассчитанных строк.</summary>
    public async Task RefreshTemplateSheetsAsync(CancellationToken cancellationToken = default)
    {
        // The current checkbox states are stored before the options are discarded, and each old
        // option is unsubscribed so it can no longer raise CanCreate.
        foreach (var sheet in CustomSheets)
        {
            _customSheetSelection[sheet.Key] = sheet.IsSelected;
            sheet.PropertyChanged -= CustomSheet_PropertyChanged;
        }
        CustomSheets.Clear();
        // Without a resolvable store the sheet list stays empty, leaving only the Fulfillment and
        // buyer sheets as export choices.
        if (SelectedStore() is not null)
        {
            // Called with the same arguments as CreateWorkbookAsync, so the sheets offered here
            // are those the export filters by key.
            var template = await _excelConfigurationStore.LoadTemplateAsync("*", "*", cancellationToken);
            foreach (var sheet in template.Sheets)
            {
                // A sheet key never seen before starts unchecked, since GetValueOrDefault yields
                // false.
                var item = new SupplySheetOption(sheet.Key, sheet.Title, _customSheetSelection.GetValueOrDefault(sheet.Key));
                item.PropertyChanged += CustomSheet_PropertyChanged;
                CustomSheets.Add(item);
            }
        }
        OnPropertyChanged(nameof(CanCreate));
    }

    /// <summary>
    /// Ticking or unticking a template sheet changes whether at least one sheet is selected, which
    /// CreateBlockMessage checks.
    /// </summary>
    private void CustomSheet_PropertyChanged(object? sender, PropertyChangedEventArgs e) => OnPropertyChanged(nameof(CanCreate));

    /// <summary>Идёт ли загрузка или расчёт.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Load, cancel and export availability all derive from IsBusy, so each busy transition
            // re-raises them.
            if (SetField(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanLoad));
                OnPropertyChanged(nameof(CanCancel));
                OnPropertyChanged(nameof(CanCreate));
            }
        }
    }

    /// <summary>Сообщение занятого состояния режима черновика создания поставок.</summary>
    public string BusyMessage
    {
        get => _busyMessage;
        private set => SetField(ref _busyMessage, value);
    }

    /// <summary>Доступен ли запуск новой загрузки.</summary>
    public bool CanLoad => !IsBusy;

    /// <summary>Доступна ли отмена.</summary>
    public bool CanCancel => IsBusy;

    /// <summary>Доступно ли создание Excel-файла.</summary>
    public bool CanCreate => !IsBusy && CreateBlockMessage.Length == 0;
    /// <summary>Почему output guard запрещает создание выгрузки в текущем состоянии.</summary>
    public string CreateBlockMessage
    {
        // Sheet selection is checked before rows, so with no sheet chosen the message asks for a
        // sheet even when rows are valid; an empty string means export is allowed.
        get
        {
            if (!IncludeFulfillment && !IncludeBuyer && !CustomSheets.Any(sheet => sheet.IsSelected))
                return "Отметьте хотя бы один лист.";
            // Only rows passing the current column filters count, since VisibleRows is built from
            // the filtered groups; it is recomputed on every evaluation.
            return VisibleRows.Any(x => x.IsSelected && x.QuantityToSupply > 0)
                ? string.Empty : "Выберите товары, у которых «К поставке» больше нуля.";
        }
    }
    /// <summary>Есть ли активная причина блокировки кнопки Excel.</summary>
    public bool HasCreateBlockMessage => CreateBlockMessage.Length > 0;
    /// <summary>Заголовок основного пустого состояния товаров анализа.</summary>
    public string EmptyStateTitle => _hasData ? "Товаров в выборке нет" : "Товары ещё не загружены";
    /// <summary>Описание основного пустого состояния товаров анализа.</summary>
    public string EmptyStateDescription => _hasData
        ? "Измените поиск или сбросьте фильтры столбцов"
        : "Статистика подтянется из локальной базы";

    /// <summary>Последнее сообщение состояния.</summary>
    public string Status { get => _status; private set => SetField(ref _status, value); }
    /// <summary>Сводка текущей таблицы.</summary>
    public string RowsSummary { get => _rowsSummary; private set => SetField(ref _rowsSummary, value); }
    /// <summary>Себестоимость всех доступных складских остатков в текущей выборке.</summary>
    public string StockCostSummary { get => _stockCostSummary; private set => SetField(ref _stockCostSummary, value); }
    /// <summary>Розничная стоимость всех доступных складских остатков в текущей выборке.</summary>
    public string StockRetailSummary { get => _stockRetailSummary; private set => SetField(ref _stockRetailSummary, value); }
    /// <summary>Сводное покрытие текущей выборки.</summary>
    public string DaysOfStockSummary { get => _daysOfStockSummary; private set => SetField(ref _daysOfStockSummary, value); }
    /// <summary>Сводка капитализации слабого спроса.</summary>
    public string SlowStockSummary { get => _slowStockSummary; private set => SetField(ref _slowStockSummary, value); }
    /// <summary>Выбранный пользователем магазин.</summary>
    public SupplyStoreOption? SelectedStoreFilter
    {
        // Assigning the same option is ignored by SetField, and assignments made while
        // RefreshStoreFilters synchronizes the list skip ApplySelectedStore.
        get => _selectedStoreFilter;
        set
        {
            if (!SetField(ref _selectedStoreFilter, value) || _syncingStoreFilters) return;
            ApplySelectedStore();
        }
    }

    /// <summary>
    /// The selected option's store id is looked up in the current catalog; with no selection, or an
    /// id the catalog no longer contains, the active store is used instead, which may be null.
    /// </summary>
    private StoreProfile? SelectedStore()
    {
        var stores = StoreCatalogService.GetStores();
        var selectedId = _selectedStoreFilter?.StoreId ?? "";
        if (selectedId.Length > 0)
        {
            var selectedStore = stores.FirstOrDefault(store => string.Equals(store.Id, selectedId, StringComparison.Ordinal));
            if (selectedStore is not null) return selectedStore;
        }
        return StoreCatalogService.GetActiveStore();
    }

    private void RefreshStoreFilters()
    {
        // Only Wildberries and Ozon stores become options, ordered by marketplace and then by name
        // ignoring case in the current culture.
        var storeOptions = StoreCatalogService.GetStores()
            .Where(store => store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon)
            .OrderBy(store => store.Marketplace)
            .ThenBy(store => store.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(store => new SupplyStoreOption(store.Id, store.Name, store.Marketplace == MarketplaceKind.Ozon))
            .ToArray();
        _syncingStoreFilters = true;
        try
        {
            // The bound collection is rebuilt only when the option sequence actually differs, so
            // an unchanged list is not cleared and refilled.
            if (!StoreFilters.SequenceEqual(storeOptions))
            {
                StoreFilters.Clear();
                foreach (var option in storeOptions) StoreFilters.Add(option);
            }
            // The previously selected store stays selected if its id is still offered; otherwise
            // the first option is taken, or null when the list is empty. The field is written
            // directly and the change raised by hand, so the setter's store switch is bypassed.
            var current = _selectedStoreFilter;
            _selectedStoreFilter = (current is null
                ? null
                : StoreFilters.FirstOrDefault(option => string.Equals(option.StoreId, current.StoreId, StringComparison.Ordinal)))
                ?? StoreFilters.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedStoreFilter));
        }
        finally
        {
            _syncingStoreFilters = false;
        }
        // ApplySelectedStore runs only when the option's id and the store SelectedStore resolves
        // differ, for example when no option exists but an active store does.
        if (!string.Equals(_selectedStoreFilter?.StoreId, SelectedStore()?.Id, StringComparison.Ordinal))
            ApplySelectedStore();
    }

    /// <summary>Применить выбранный магазин и маркетплейс к странице.</summary>
    private void ApplySelectedStore()
    {
        // With no store the page falls back to Wildberries labels; rows, the data flag and
        // recommendation visibility are all reset.
        var store = SelectedStore();
        _activeMarketplace = store?.Marketplace ?? MarketplaceKind.Wildberries;
        NotifyMarketplaceChanged();
        ClearItems();
        SetHasData(false);
        _recommendationsShown = false;
        UpdateInventorySummary();
        NotifySelectionChanged();
        // No data is loaded here; the page is told through StoreFilterChanged that it needs to
        // start a reload.
        StoreFilterChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Селектор магазинов реально изменил данные и требует перезагрузки страницы.</summary>
    public event EventHandler? StoreFilterChanged;

    /// <summary>Самая ранняя доступная дата выбранного магазина.</summary>
    public DateOnly EarliestAnalysisDate
    {
        get
        {
            // With no store, 90 days including today are available (today minus 89); otherwise the
            // history policy decides from the store and today.
            var store = SelectedStore();
            var today = MoscowToday();
            return store is null ? today.AddDays(-89)
                : MarketplaceHistoryPolicy.GetStoreEarliestDate(store, today);
        }
    }

    /// <summary>Инициализация страницы без обязательного запроса при открытии.</summary>
    public void Initialize()
    {
        // Refreshing the filters may already apply a store and raise StoreFilterChanged; nothing
        // is loaded here, the status only tells the user to select a store or start the
        // calculation.
        RefreshStoreFilters();
        var selectedStore = SelectedStore();
        _activeMarketplace = selectedStore?.Marketplace ?? MarketplaceKind.Wildberries;
        NotifyMarketplaceChanged();
        Status = selectedStore is null ? "Сначала выберите магазин." : NotCalculatedStatus;
    }

    /// <summary>Выполняет расчёт только по явному запросу пользователя.</summary>
    public async Task ShowRecommendationsAsync()
    {
        // The flag is set before the busy check so a load already running shows recommendations
        // when it applies its rows, because its apply step calls ApplyPlanningConstraints.
        _recommendationsShown = true;
        if (IsBusy) return;
        // Without data a full load runs, and its apply step displays the recommendations; the
        // status then comes from that load.
        if (!_hasData)
        {
            await LoadAsync();
            return;
        }
        ApplyRecommendationVisibility();
        Status = "Рекомендация рассчитана по загруженной статистике.";
    }

    /// <summary>Скрывает результат расчёта. Статистика остаётся загруженной, но данные больше не считаются выбранными.</summary>
    public void HideRecommendations()
    {
        // Already hidden recommendations cause no row updates or CalculationReloaded event.
        if (!_recommendationsShown) return;
        _recommendationsShown = false;
        ApplyRecommendationVisibility();
    }

    /// <summary>
    /// Pushes the flag to every row, refreshes export availability and tells the page the
    /// calculation view changed.
    /// </summary>
    private void ApplyRecommendationVisibility()
    {
        ApplyPlanningConstraints();
        NotifySelectionChanged();
        CalculationReloaded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The empty-state texts depend only on this flag, so they are raised just when it actually
    /// flips.
    /// </summary>
    private void SetHasData(bool value)
    {
        if (_hasData == value) return;
        _hasData = value;
        OnPropertyChanged(nameof(EmptyStateTitle));
        OnPropertyChanged(nameof(EmptyStateDescription));
    }

    /// <summary>
    /// Every marketplace-dependent caption is raised together after the active marketplace may have
    /// changed, including FormulaDescription, which does not vary.
    /// </summary>
    private void NotifyMarketplaceChanged()
    {
        OnPropertyChanged(nameof(MarketplaceName));
        OnPropertyChanged(nameof(IsOzonMarketplace));
        OnPropertyChanged(nameof(PageDescription));
        OnPropertyChanged(nameof(DataSourceText));
        OnPropertyChanged(nameof(LoadButtonText));
        OnPropertyChanged(nameof(WarehouseHeader));
        OnPropertyChanged(nameof(ProductIdHeader));
        OnPropertyChanged(nameof(FormulaDescription));
        OnPropertyChanged(nameof(TransitHeader));
        OnPropertyChanged(nameof(IncomingHeader));
    }

    /// <summary>Выполняет загрузку и расчёт.</summary>
    public async Task LoadAsync(bool restartRunning = false)
    {
        // A call during a running load or export only marks a reload as pending; with
        // restartRunning the running operation is also cancelled through the shared cancellation
        // source.
        if (IsBusy)
        {
            _reloadPending = true;
            if (restartRunning) _cancellation?.Cancel();
            return;
        }
        // Each pass clears the pending flag before loading, so calls arriving during that pass
        // trigger exactly one more pass however many there were; three calls during one load still
        // lead to a single extra load.
        do
        {
            _reloadPending = false;
            await LoadCoreAsync();
        }
        while (_reloadPending);
    }

    private async Task LoadCoreAsync()
    {
            // Ozon stores take a separate path; any other non-Wildberries case, including no store
            // at all, ends with a status message without marking the page busy.
            var store = SelectedStore();
            if (store?.Marketplace == MarketplaceKind.Ozon)
            {
                await LoadOzonSupplyAsync(store);
                return;
            }
            if (store is null || store.Marketplace != MarketplaceKind.Wildberries)
            {
                Status = "Подключите магазин Wildberries, чтобы рассчитать поставку.";
                return;
            }
            try
            {
                // The busy flag is set before the cancellation source exists, so a Cancel call in
                // between finds nothing to cancel.
                BusyMessage = LoadingBusyMessage;
                IsBusy = true;
                _cancellation = new CancellationTokenSource();
                Status = "Читаю продажи и остатки из локальной базы…";
                // Preferences are re-read on every load, so edits to unit costs or expenses take
                // effect on the next load without restarting the page.
                var preferences = await _preferencesService.LoadAsync();
                var costs = CsvDataParser.ParseUnitCosts(preferences.UnitCostsText);
                // The period is captured once, so both reads and ApplyData use the same range even
                // if the user changes dates while the load runs.
                var period = (from: AnalysisPeriodFrom, to: AnalysisPeriodTo);
                // Данные планирования и хронология наличия независимы, поэтому читаются одновременно.
                var planningTask = _planningDataService.LoadWildberriesAsync(store, period.from, period.to, _cancellation.Token);
                // Both reads receive the same token, so one Cancel stops both.
                var availabilityTask = _availabilityHistoryService.LoadConfirmedOutOfStockDatesAsync(store.Id, period.from, period.to, _cancellation.Token);
                // If either read fails, the exception surfaces here and goes to the catch blocks
                // below; the awaits that follow only unwrap results already completed.
                await Task.WhenAll(planningTask, availabilityTask);
                SupplyPlanningDataResult planning = await planningTask;
                IReadOnlyDictionary<string, IReadOnlyCollection<DateOnly>> outOfStockDates = await availabilityTask;
                // Cancellation requested after both reads completed still stops here, before any
                // rows are replaced.
                _cancellation.Token.ThrowIfCancellationRequested();
                ProfitabilityReport? profitability = null;
                // Without finance rows no profitability report is built, and the economics lookup
                // then gives every row a retail price of zero while unit costs still come from the
                // entered purchase costs.
                if (planning.FinanceRows.Count > 0)
                {
                    // Paid storage is passed as an empty list, so storage charges do not enter the
                    // per-unit revenue used for retail prices.
                    profitability = _profitabilityCalculator.Calculate(
                        planning.FinanceRows,
                        costs,
                        CsvDataParser.ParseExternalExpenses(preferences.ExternalExpensesText),
                        Array.Empty<PaidStorageRecord>(),
                        MarketplaceProfitabilityContextFactory.CreateSettings(preferences, store));
                }
                var cards = planning.Products;
                var orders = planning.Orders;
                var sales = planning.Sales;
                var stocks = planning.Stocks;

                // Rows are replaced only after every read succeeded; on cancellation or error the
                // previous rows stay on screen.
                ApplyData(cards, orders, sales, stocks, outOfStockDates, costs, profitability, planning.FinanceRows, planning.OrderCoverage, period.from, period.to);
                Status = planning.Message;
            }
            catch (OperationCanceledException)
            {
                Status = "Загрузка отменена.";
            }
            catch (Exception exception)
            {
                Status = "Ошибка: " + exception.Message;
            }
            finally
            {
                // Disposal and reset happen on every outcome, so a later Cancel never touches a
                // disposed source.
                _cancellation?.Dispose();
                _cancellation = null;
                IsBusy = false;
            }
    }

    /// <summary>
    /// Mirrors the Wildberries load: busy flag, a fresh cancellation source, a period captured
    /// once, and the same cleanup in finally.
    /// </summary>
    private async Task LoadOzonSupplyAsync(StoreProfile store)
    {
        try
        {
            BusyMessage = LoadingBusyMessage;
            IsBusy = true;
            _cancellation = new CancellationTokenSource();
            var token = _cancellation.Token;
            var period = (from: AnalysisPeriodFrom, to: AnalysisPeriodTo);
            Status = "Читаю поставки, остатки и экономику Ozon из SQLite…";
            OzonSupplyPlanningDataResult data = await _planningDataService.LoadOzonAsync(store, period.from, period.to, token);
            token.ThrowIfCancellationRequested();
            // With no snapshot the table is emptied but marked as loaded, so the empty state reads
            // as an empty selection and the service's message explains why.
            if (data.Snapshot is null)
            {
                ClearItems();
                SetHasData(true);
                Status = data.Message;
                return;
            }

            // Выбор источника спроса: заказы Ozon или начисления за выбранный период.
            OzonHistoricalDemandResult financeDemand = OzonHistoricalDemandCalculator.Calculate(
                data.FinanceInputs, data.FinanceCoverage, period.from, period.to);
            bool hasPostings = data.Snapshot.Postings.Count > 0;
            // Finance counts as usable only when it covers at least one day and at least one SKU;
            // the policy also receives whether postings exist and where they start.
            var demandSource = OzonSupplyDemandSourcePolicy.Resolve(
                period.from, period.to, data.PostingsFrom, hasPostings, financeDemand.CoveredDays.Count > 0 && financeDemand.BySku.Count > 0);
            bool useFinance = demandSource == SupplyDemandSource.RealizationReports;

            // Unlike the Wildberries path this read runs after the planning data rather than
            // alongside it, and it uses the Ozon-specific history service.
            IReadOnlyDictionary<string, IReadOnlyCollection<DateOnly>> outOfStockDates = await _ozonAvailabilityHistoryService
                .LoadConfirmedOutOfStockDatesAsync(store.Id, period.from, period.to, token);
            token.ThrowIfCancellationRequested();
            ApplyOzonData(data.Snapshot, data.Catalog, data.Economics, data.FinanceInputs, period.from, period.to,
                outOfStockDates, demandSource, financeDemand,
                economicsWarning: data.Economics.Count > 0 ? "" : "финансовая аналитика в SQLite пока отсутствует");
            // The finance explanation is appended only when demand comes from realization reports.
            Status = useFinance
                ? data.Message + " " + OzonFinanceDemandStatus(financeDemand, period.from, period.to, hasPostings, data.PostingsFrom)
                : data.Message;
        }
        catch (OperationCanceledException)
        {
            Status = "Загрузка данных Ozon отменена.";
        }
        catch (Exception exception)
        {
            Status = "Ошибка Ozon: " + exception.Message;
        }
        finally
        {
            _cancellation?.Dispose();
            _cancellation = null;
            IsBusy = false;
        }
    }

    /// <summary>
    /// All row construction, including the calculation settings, is delegated to
    /// OzonSupplyRowBuilder; rows are added as built, without the per-row ApplySuggestion and
    /// ApplyEconomics calls made on the Wildberries path.
    /// </summary>
    private void ApplyOzonData(OzonSupplySnapshot snapshot, IReadOnlyList<OzonProductModel> catalog, IReadOnlyCollection<MarketplaceProductMetric> economics, IReadOnlyList<OzonProfitabilityInput> financeInputs, DateOnly periodFrom, DateOnly periodTo, IReadOnlyDictionary<string, IReadOnlyCollection<DateOnly>> outOfStockDates, SupplyDemandSource demandSource, OzonHistoricalDemandResult financeDemand, string economicsWarning)
    {
        OzonSupplyRowBuildResult built = OzonSupplyRowBuilder.Build(new OzonSupplyRowBuildRequest
        {
            Snapshot = snapshot,
            Catalog = catalog,
            Economics = economics,
            PeriodFrom = periodFrom,
            PeriodTo = periodTo,
            OutOfStockDates = outOfStockDates,
            DemandSource = demandSource,
            FinanceDemand = financeDemand,
            FinanceInputs = financeInputs,
            AnalysisDays = AnalysisDays,
            PurchaseDays = PurchaseDays,
            LeadTimeDays = LeadTimeDays,
            SafetyStockPercent = SafetyStockPercent,
            FallbackBuyoutPercent = FallbackBuyoutPercent
        });
        ClearItems();
        foreach (SupplyProductRow row in built.Rows)
        {
            // Each new row is subscribed so selection and quantity edits re-evaluate export
            // availability; ClearItems has already detached the previous rows.
            row.PropertyChanged += Row_PropertyChanged;
            Items.Add(row);
        }
        ApplyPlanningConstraints();
        UpdateInventorySummary();
        RowsSummary = built.Summary + (string.IsNullOrWhiteSpace(economicsWarning) ? "" : " · экономика частичная");
        NotifySelectionChanged();
        SetHasData(true);
        CalculationReloaded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Пояснение источника спроса Ozon для строки статуса, чтобы пользователь видел покрытие.</summary>
    private static string OzonFinanceDemandStatus(OzonHistoricalDemandResult financeDemand, DateOnly periodFrom, DateOnly periodTo, bool hasPostings, DateOnly? postingsFrom)
    {
        // Inclusive period length; a period from day 1 to day 30 counts 30 days.
        int days = periodTo.DayNumber - periodFrom.DayNumber + 1;
        // The order-range text is returned only when finance covers no day; otherwise coverage is
        // reported, e.g. 21 of 30 days.
        string orderRange = hasPostings && postingsFrom is { } from
            ? $"Заказы Ozon в снимке есть только с {from:dd.MM.yyyy}"
            : "В снимке Ozon пока нет отправлений";
        if (financeDemand.CoveredDays.Count == 0)
            return orderRange + ", а аналитики и начислений за период в SQLite ещё нет: дождитесь фоновой синхронизации.";
        return "Спрос посчитан по чистым продажам из начислений Ozon в SQLite: "
            + $"накрыто {financeDemand.CoveredDays.Count:N0} из {days:N0} дней.";
    }

    /// <summary>
    /// Events from another thread are posted to the captured UI context and re-evaluated there,
    /// because the check reads Items and period state.
    /// </summary>
    private void AnalyticsStore_Changed(object? sender, MarketplaceAnalyticsChangedEventArgs args)
    {
        // Перезагружаем поставку только когда изменилась аналитика активного магазина WB
        // и она пересекается с выбранным периодом.
        if (_uiContext is not null && SynchronizationContext.Current != _uiContext)
        {
            _uiContext.Post(_ => AnalyticsChanged(), null);
            return;
        }
        AnalyticsChanged();

        void AnalyticsChanged()
        {
            var store = StoreCatalogService.GetActiveStore();
            // Ignored unless rows are loaded, Wildberries is active, the event names the active
            // store and its range overlaps the period; a period of days 1–30 and an event for days
            // 25–40 overlap, while an event ending on day 0 does not.
            if (Items.Count == 0 || _activeMarketplace != MarketplaceKind.Wildberries
                || !string.Equals(store?.Id, args.StoreId, StringComparison.Ordinal)
                || args.From > AnalysisPeriodTo || args.To < AnalysisPeriodFrom) return;
            // Only queues the debounced reload; the reload itself happens after the 800 ms delay.
            _analyticsChangedReload?.Queue();
        }
    }

    /// <summary>Перезагрузить расчёт, если загрузка сейчас не идёт.</summary>
    private void ReloadAfterAnalyticsChange()
    {
        // A reload that comes due while a load or export is running is skipped, not deferred.
        if (IsBusy) return;
        _ = LoadAsync();
    }

    /// <summary>Применить WB-снимок, загруженный атомарным менеджером WB.</summary>
    /// <remarks>Расчёт перезагружается, только если данные уже загружены и снимок относится к активному магазину WB.</remarks>
    public async Task ApplyAutomaticSnapshotAsync(WbApiRefreshSnapshot snapshot)
    {
        // A snapshot is applied only when the page is idle, already has data, shows Wildberries,
        // and the snapshot's store id equals the active store's id.
        var store = StoreCatalogService.GetActiveStore();
        if (IsBusy || !_hasData || _activeMarketplace != MarketplaceKind.Wildberries
            || !string.Equals(store?.Id, snapshot.StoreId, StringComparison.Ordinal))
            return;
        await LoadAsync();
    }

    /// <summary>Прочитать папку выгрузки только для текущего пользователя.</summary>
    public async Task<string> GetSupplyExcelFolderAsync()
    {
        // The stored folder is handed to the workbook service, which resolves it to an existing
        // directory.
        UserPreferences p = await _preferencesService.LoadAsync();
        return SupplyWorkbookService.ResolveExistingDirectory(p.SupplyExcelFolder);
    }

    /// <summary>Сохранить существующую папку выгрузки без затрагивания диалогового окна.</summary>
    public async Task SetSupplyExcelFolderAsync(string folder)
    {
        // Blank or missing folders are rejected before anything is written to preferences.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            throw new InvalidOperationException("Выберите существующую папку для выгрузки.");
        // Only SupplyExcelFolder is replaced in the stored preferences record.
        await _preferencesService.UpdateAsync(current => current with { SupplyExcelFolder = folder });
    }

    /// <summary>Предлагаемое имя Excel-файла.</summary>
    public string SuggestedWorkbookFileName()
    {
        // The marketplace label and local time go into the suggested name; the file name itself is
        // produced by the workbook service.
        return SupplyWorkbookService.CreateSupplyFileName(_activeMarketplace == MarketplaceKind.Ozon ? "Ozon" : "WB", DateTime.Now);
    }

    /// <summary>Создаёт Excel с формулами по выбранным строкам.</summary>
    public async Task CreateWorkbookAsync(string filePath)
    {
        // Cleared first so that on a block, cancellation or error LastWorkbookPath stays null
        // rather than pointing at an earlier file.
        LastWorkbookPath = null;
        if (!CanCreate)
        {
            Status = "Выберите строки с количеством больше нуля и хотя бы один лист Excel.";
            return;
        }
        try
        {
            BusyMessage = "Создаём Excel-файл…";
            IsBusy = true;
            _cancellation = new CancellationTokenSource();
            Status = "Создаю Excel-файл…";
            // Export uses the filtered rows with the same selection rule as CreateBlockMessage, so
            // hidden rows are never exported even if selected.
            IReadOnlyList<SupplyProductRow> source = VisibleRows;
            IReadOnlyList<SupplyExportRow> rows = source
                .Where(x => x.IsSelected && x.QuantityToSupply > 0)
                .Select(x => x.ToExportRow())
                .ToArray();
            // A missing store throws and ends up in the error status through the general catch.
            StoreProfile selectedStore = SelectedStore() ?? throw new InvalidOperationException("Не выбран магазин.");
            // Rows are enriched per store and marketplace name before photos are resolved, and the
            // enriched rows are what gets exported.
            rows = await _excelConfigurationStore.EnrichExportRowsAsync(selectedStore.Id, MarketplaceName, rows, _cancellation.Token);
            var template = await _excelConfigurationStore.LoadTemplateAsync("*", "*", _cancellation.Token);
            // Rows whose photo URL resolved to a file get that file as PhotoUrl; the rest keep
            // their original value.
            IReadOnlyDictionary<string, string> photoFiles = await _planningDataService.ResolvePhotoFilesAsync(rows.Select(row => row.PhotoUrl), _cancellation.Token);
            if (photoFiles.Count > 0)
                rows = rows.Select(row => photoFiles.TryGetValue(row.PhotoUrl, out var file) ? row with { PhotoUrl = file } : row).ToArray();
            // Sheets are matched by key against the template loaded for this export, so a sheet
            // removed from the template is skipped even if still ticked.
            var selectedSheets = CustomSheets.Where(option => option.IsSelected).Select(option => option.Key).ToHashSet(StringComparer.Ordinal);
            // The service returns the path it actually wrote, which is what LastWorkbookPath and
            // the status report, even if it differs from the requested one.
            filePath = await _workbookService.SaveToFileAsync(
                filePath,
                rows,
                new SupplyWorkbookOptions
                {
                    IncludeFulfillment = IncludeFulfillment,
                    IncludeBuyer = IncludeBuyer,
                    CustomSheets = template.Sheets
                        .Where(sheet => selectedSheets.Contains(sheet.Key))
                        .Select(sheet => new SupplyWorkbookCustomSheet(sheet.Key, sheet.Title))
                        .ToArray(),
                    ColumnSettings = template.Columns,
                },
                _cancellation.Token);
            LastWorkbookPath = filePath;
            Status = $"Файл «{Path.GetFileName(filePath)}» сохранён в папку " +
                $"«{Path.GetDirectoryName(filePath)}».";
        }
        catch (OperationCanceledException)
        {
            Status = "Создание файла отменено.";
        }
        catch (Exception exception)
        {
            Status = "Ошибка: " + exception.Message;
        }
        finally
        {
            _cancellation?.Dispose();
            _cancellation = null;
            IsBusy = false;
        }
    }

    /// <summary>Выбирает все видимые строки или снимает с них выбор.</summary>
    public void SetAllSelected(bool selected)
    {
        // Only rows passing the current filters change; per-row notifications are held back during
        // the loop and CanCreate is raised once after it.
        DeferSelectionChanged(() =>
        {
            foreach (var row in VisibleRows) row.IsSelected = selected;
        });
        NotifySelectionChanged();
    }

    /// <summary>Выполнить правку строк без уведомления о выборе на каждое изменение.</summary>
    private void DeferSelectionChanged(Action edit)
    {
        // The previous flag value is restored rather than cleared, so nested deferred edits do not
        // re-enable notifications too early.
        bool previous = _selectionChangeDeferred;
        _selectionChangeDeferred = true;
        try { edit(); }
        finally { _selectionChangeDeferred = previous; }
    }

    /// <summary>Отменяет текущее действие.</summary>
    public void Cancel()
    {
        // Cancels whatever load or export currently owns the shared source; with nothing running
        // it does nothing.
        _cancellation?.Cancel();
    }

    /// <summary>
    /// Builds Wildberries rows from aggregated stock, orders, cards, buyouts and finance demand,
    /// then applies suggestions and economics and replaces Items. One row is produced per
    /// product-warehouse key, and since every warehouse name is overwritten below, normally one row
    /// per barcode and size.
    /// </summary>
    private void ApplyData(
        IReadOnlyList<SupplyProductCard> products,
        IReadOnlyList<SupplyOrderRecord> orders,
        IReadOnlyList<SupplySaleRecord> sales,
        IReadOnlyList<SupplyStockRecord> stocks,
        IReadOnlyDictionary<string, IReadOnlyCollection<DateOnly>> outOfStockDates,
        IReadOnlyList<UnitCostEntry> unitCosts,
        ProfitabilityReport? profitability,
        IReadOnlyList<RealizationRecord> financeRows,
        IReadOnlyList<MarketplaceHistoryPeriod> orderCoverage,
        DateOnly periodFrom,
        DateOnly periodTo)
    {
        // Склады WB объединяются: потребность собирается по артикулу и размеру.
        stocks = stocks
            .Select(stock => stock with { WarehouseName = "Склад WB" })
            .ToArray();
        orders = orders
            .Select(order => order with { WarehouseName = "Склад WB" })
            .ToArray();
        // Detaches the old rows before they are cleared so removed rows can no longer raise
        // CanCreate.
        foreach (SupplyProductRow oldRow in Items) oldRow.PropertyChanged -= Row_PropertyChanged;
        // Integer day count used for available-day resolution; ApplySuggestion and ApplyEconomics
        // receive the double value.
        var days = Convert.ToInt32(AnalysisDays);
        // Orders with a non-positive NmId are excluded from lookups, buyout counters and the order
        // count in the summary.
        var aggregatedOrders = orders.Where(x => x.NmId > 0).ToArray();
        // Quantities and both in-transit amounts are summed per key, and the first record serves
        // as the sample for descriptive fields; keys compare ignoring case.
        var stockLookup = stocks.GroupBy(x => SupplyPlanningKey.ProductWarehouse(x.Barcode, x.NmId, x.TechSize, x.WarehouseName))
            .ToDictionary(x => x.Key, x => new StockAggregate(x.Sum(y => y.Quantity), x.Sum(y => y.InWayToClient), x.Sum(y => y.InWayFromClient), x.First()), StringComparer.OrdinalIgnoreCase);
        // Orders are counted per key and per UTC+3 calendar day, matching the day boundary used by
        // MoscowToday.
        var orderLookup = aggregatedOrders.GroupBy(x => SupplyPlanningKey.ProductWarehouse(x.Barcode, x.NmId, x.TechSize, x.WarehouseName))
            .ToDictionary(x => x.Key, x => new OrderAggregate(x.Count(), x.GroupBy(y => DateOnly.FromDateTime(y.OrderedAt.ToOffset(TimeSpan.FromHours(3)).Date)).ToDictionary(y => y.Key, y => y.Count()), x.First()), StringComparer.OrdinalIgnoreCase);
        // Each non-blank barcode of each card size becomes an entry keyed by product; when two
        // entries share a key only the first is kept.
        var cardLookup = products.SelectMany(product => product.Sizes.SelectMany(size => size.Barcodes
                .Where(barcode => !string.IsNullOrWhiteSpace(barcode))
                .Select(barcode => new CardAggregate(SupplyPlanningKey.Product(barcode, product.NmId, size.TechSize), product, size, barcode))))
            .GroupBy(x => x.ProductKey, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        // Order and sale counts per size, used when finance data gives no measured buyout.
        IReadOnlyDictionary<string, SizeBuyoutCounter> sizeBuyoutCounters = BuildSizeBuyoutCounters(aggregatedOrders, sales);
        var seeds = new Dictionary<string, PlanningSeed>(StringComparer.OrdinalIgnoreCase);
        // Stock keys seed rows first, so a product with stock takes its warehouse name and product
        // key from the stock sample.
        foreach (KeyValuePair<string, StockAggregate> pair in stockLookup)
        {
            SupplyStockRecord stock = pair.Value.Sample;
            seeds[pair.Key] = new PlanningSeed(pair.Key, SupplyPlanningKey.Product(stock.Barcode, stock.NmId, stock.TechSize), stock.WarehouseName);
        }
        foreach (KeyValuePair<string, OrderAggregate> pair in orderLookup)
        {
            SupplyOrderRecord order = pair.Value.Sample;
            // TryAdd keeps the stock seed when orders share its key, so only products with orders
            // but no stock add a seed here.
            seeds.TryAdd(pair.Key, new PlanningSeed(pair.Key, SupplyPlanningKey.Product(order.Barcode, order.NmId, order.TechSize), order.WarehouseName));
        }
        foreach (KeyValuePair<string, CardAggregate> cardPair in cardLookup)
        {
            // A card already represented by a stock or order seed for the same product key is
            // skipped; the check scans all seeds for each card.
            if (seeds.Values.Any(x => string.Equals(x.ProductKey, cardPair.Key, StringComparison.OrdinalIgnoreCase))) continue;
            var card = cardPair.Value;
            // Cards with neither stock nor orders still get a row, keyed with an empty warehouse
            // name.
            string key = SupplyPlanningKey.ProductWarehouse(card.Barcode, card.Product.NmId, card.Size.TechSize, "");
            seeds[key] = new PlanningSeed(key, cardPair.Key, "");
        }

        SupplyHistoricalDemandResult financeDemand = SupplyHistoricalDemandCalculator.Calculate(
            financeRows, periodFrom, periodTo);
        // The policy picks between order-based demand and realization reports from the period,
        // today, order coverage and whether finance covers any day.
        SupplyDemandSource demandSource = SupplyDemandSourcePolicy.Resolve(
            periodFrom, periodTo, MoscowToday(), orderCoverage, financeDemand.CoveredDays.Count > 0);
        bool useFinanceDemand = demandSource == SupplyDemandSource.RealizationReports;
        // Finance-based buyout counts per size for the period, consulted before the order and sale
        // counters.
        SupplyFinanceBuyoutProfile financeBuyouts = SupplyFinanceBuyoutCalculator.Calculate(financeRows, periodFrom, periodTo);
        var rows = new List<SupplyProductRow>();
        foreach (PlanningSeed seed in seeds.Values)
        {
            stockLookup.TryGetValue(seed.Key, out StockAggregate? stock);
            orderLookup.TryGetValue(seed.Key, out OrderAggregate? orderAggregate);
            cardLookup.TryGetValue(seed.ProductKey, out CardAggregate? card);
            // Identity fields prefer the card, then the stock sample, then the order sample,
            // falling back to 0 or an empty string.
            int nmId = card?.Product.NmId ?? stock?.Sample.NmId ?? orderAggregate?.Sample.NmId ?? 0;
            string barcode = card?.Barcode ?? stock?.Sample.Barcode ?? orderAggregate?.Sample.Barcode ?? "";
            string size = card?.Size.TechSize ?? stock?.Sample.TechSize ?? orderAggregate?.Sample.TechSize ?? "";
            outOfStockDates.TryGetValue(seed.Key, out IReadOnlyCollection<DateOnly>? unknownStockDates);
            // Out-of-stock dates are looked up by the seed's product-warehouse key; a key without
            // dates passes an empty list.
            int availableDays = SupplyPlanningProfileCalculator.ResolveAvailableDays(days, unknownStockDates ?? Array.Empty<DateOnly>());
            // A size with no orders or sales gets the default counter with zero orders and zero
            // buyouts.
            SizeBuyoutCounter size2BuyoutCounter = sizeBuyoutCounters.GetValueOrDefault(SupplyBuyoutProfilePolicy.SizeKey(nmId, barcode, size));
            // Выкуп сначала берётся из финансовых данных, иначе из счётчика заказов и продаж размера.
            SupplyFinanceBuyoutCounter financeCounter = financeBuyouts.FindSize(nmId, barcode, size);
            // A finance-measured buyout wins; only when finance cannot measure one is the rate
            // derived from this size's order and buyout counts.
            SupplyBuyoutMeasurement measuredBuyout = financeBuyouts.Resolve(nmId, barcode, size);
            if (!measuredBuyout.IsMeasured)
                measuredBuyout = SupplyBuyoutProfilePolicy.Resolve(size2BuyoutCounter.Orders, size2BuyoutCounter.Buyouts);
            decimal buyoutRate = measuredBuyout.Rate;
            // Historical demand is attached only when realization reports were chosen; otherwise
            // the demand fields below stay zero.
            SupplyHistoricalDemand? historicalDemand = useFinanceDemand
                ? financeDemand.Find(nmId, barcode, size)
                : null;
            // Computed even when order demand is used, so HistoryAvailableDays is filled on every
            // row.
            int historyAvailableDays = financeDemand.ResolveAvailableDays(unknownStockDates ?? Array.Empty<DateOnly>());
            var row = new SupplyProductRow
            {
                NmId = nmId,
                WarehouseId = stock?.Sample.WarehouseId ?? 0,
                WarehouseName = seed.WarehouseName,
                RegionName = stock?.Sample.RegionName ?? "",
                VendorCode = card?.Product.VendorCode ?? stock?.Sample.VendorCode ?? orderAggregate?.Sample.VendorCode ?? "",
                Title = card?.Product.Title ?? stock?.Sample.Title ?? "",
                Brand = card?.Product.Brand ?? stock?.Sample.Brand ?? "",
                Category = card?.Product.Subject ?? "",
                NeedsMarking = card?.Product.NeedsMarking,
                TechSize = size,
                WbSize = card?.Size.WbSize ?? "",
                Barcode = barcode,
                Color = card?.Product.Color ?? "",
                Tnved = card?.Product.Tnved ?? "",
                PhotoUrl = card?.Product.PhotoUrl ?? "",
                OrdersCount = orderAggregate?.Count ?? 0,
                SalesCount = size2BuyoutCounter.Orders > 0 ? Math.Max(0, size2BuyoutCounter.Buyouts) : Convert.ToInt32(Math.Round((orderAggregate?.Count ?? 0) * buyoutRate, MidpointRounding.AwayFromZero)),
                HasMeasuredBuyoutRate = measuredBuyout.IsMeasured,
                MeasuredBuyoutRate = buyoutRate,
                BuyoutSource = measuredBuyout.Source,
                BuyoutOrderCount = measuredBuyout.OrderCount,
                FinanceBuyout = financeCounter,
                AvailableDays = availableDays,
                StockQuantity = stock?.Quantity ?? 0,
                InWayToClient = stock?.InWayToClient ?? 0,
                InWayFromClient = stock?.InWayFromClient ?? 0,
                IncomingSupply = 0,
                DemandSource = demandSource,
                RedeemedUnits = historicalDemand?.RedeemedUnits ?? 0,
                HistoryAvailableDays = historyAvailableDays,
                RedeemedUnitsPerDay = historicalDemand?.UnitsPerAvailableDay(historyAvailableDays) ?? 0
            };
            rows.Add(row);
        }

        // Экономика берётся из основного отчёта по каждому размеру.
        var economicsLookup = BuildEconomicsLookup(unitCosts, profitability);
        // Handlers were already detached above, so clearing directly is enough here.
        Items.Clear();
        // Rows are sorted by vendor code, NmId, size and warehouse and then grouped by product
        // key; GroupBy keeps the order of each key's first row, so Items follows this order.
        foreach (IGrouping<string, SupplyProductRow> group in rows
                     .OrderBy(x => x.VendorCode, StringComparer.CurrentCultureIgnoreCase)
                     .ThenBy(x => x.NmId)
                     .ThenBy(x => x.TechSize, StringComparer.CurrentCultureIgnoreCase)
                     .ThenBy(x => x.WarehouseName, StringComparer.CurrentCultureIgnoreCase)
                     .GroupBy(x => SupplyPlanningKey.Product(x.Barcode, x.NmId, x.TechSize)))
        {
            foreach (SupplyProductRow row in group.ToArray())
            {
                // Suggestions are applied before economics, the same order Recalculate uses.
                row.ApplySuggestion(AnalysisDays, PurchaseDays, LeadTimeDays, FallbackBuyoutPercent, SafetyStockPercent);
                InventoryBasis basis = economicsLookup.Resolve(row.NmId, row.Barcode);
                row.ApplyEconomics(AnalysisDays, basis.UnitCost, basis.RetailPrice);
                // Subscribed after the row's values are set, so the calculation itself does not
                // raise CanCreate for every row.
                row.PropertyChanged += Row_PropertyChanged;
                Items.Add(row);
            }
        }
        ApplyPlanningConstraints();
        UpdateInventorySummary();

        SupplyProductRow[] resultRows = Items.ToArray();
        // Counts rows that found a positive unit cost, reported in the summary as found out of all
        // rows.
        var withCost = resultRows.Count(x => x.UnitCost > 0);
        // The finance coverage part appears only when realization reports drive demand, e.g. 21 of
        // 30 days covered.
        RowsSummary = $"{resultRows.Length:N0} расчётных строк · {products.Count:N0} карточек · {aggregatedOrders.Length:N0} заказов · склады WB объединены · себестоимость: {withCost:N0}/{resultRows.Length:N0}"
                      + (useFinanceDemand
                          ? $" · спрос по чистым продажам из отчётов реализации: накрыли {financeDemand.CoveredDays.Count:N0} из "
                            + $"{periodTo.DayNumber - periodFrom.DayNumber + 1:N0} дней"
                          : "");
        NotifySelectionChanged();
        SetHasData(true);
        CalculationReloaded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reuses each row's current unit cost and retail price and does not re-read data, so changes
    /// to the analysis days do not re-aggregate counts, as the status text points out.
    /// </summary>
    private void Recalculate()
    {
        foreach (SupplyProductRow row in Items)
        {
            row.ApplySuggestion(AnalysisDays, PurchaseDays, LeadTimeDays, FallbackBuyoutPercent, SafetyStockPercent);
            row.ApplyEconomics(AnalysisDays, row.UnitCost, row.RetailPrice);
        }
        ApplyPlanningConstraints();
        UpdateInventorySummary();
        NotifySelectionChanged();
        Status = "Показатели пересчитаны. Загрузите данные " + MarketplaceName + " заново, если изменили дни анализа.";
    }

    /// <summary>
    /// Loops over every row, not only visible ones, so hidden rows agree with the page-level flag
    /// when filters change.
    /// </summary>
    private void ApplyPlanningConstraints()
    {
        // Рекомендации показываются только после явного запроса пользователя.
        foreach (SupplyProductRow row in Items)
            row.IsRecommendationShown = _recommendationsShown;
    }

    private void Row_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Batch edits raise CanCreate once at the end instead of per row.
        if (_selectionChangeDeferred) return;
        // Only selection and quantity affect whether export is allowed, so other row changes are
        // ignored.
        if (e.PropertyName is nameof(SupplyProductRow.IsSelected) or nameof(SupplyProductRow.QuantityToSupply))
            NotifySelectionChanged();
    }

    /// <summary>
    /// Raising CanCreate also raises CreateBlockMessage and HasCreateBlockMessage through
    /// OnPropertyChanged.
    /// </summary>
    private void NotifySelectionChanged()
    {
        OnPropertyChanged(nameof(CanCreate));
    }

    /// <summary>
    /// Totals cover all Items regardless of table filters.
    /// </summary>
    private void UpdateInventorySummary()
    {
        SupplyProductRow[] rows = Items.ToArray();
        decimal totalCost = rows.Sum(x => x.CapitalizationAtCost);
        decimal totalRetail = rows.Sum(x => x.CapitalizationAtRetail);
        decimal totalDailySales = rows.Sum(x => x.DailySales);
        // Negative stock is counted as zero units.
        decimal totalUnits = rows.Sum(x => Math.Max(0, x.StockQuantity));
        // Blended coverage is total positive stock over total daily sales; 120 plus 30 units
        // selling 5 a day give 30 days, and no sales yields null.
        decimal? blendedDays = totalDailySales <= 0 ? null : totalUnits / totalDailySales;
        // A row counts as slow when it holds inventory units and its days of stock are unknown or
        // above 90.
        SupplyProductRow[] slowRows = rows.Where(x => x.InventoryUnits > 0 && x.DaysOfStock is null or > 90).ToArray();
        StockCostSummary = Money(totalCost);
        StockRetailSummary = Money(totalRetail);
        // Without sales the summary shows "∞" if stock exists and "—" if there is none.
        DaysOfStockSummary = blendedDays is { } daysValue
            ? daysValue.ToString("N1", CultureInfo.CurrentCulture) + " дн."
            : totalUnits <= 0 ? "—" : "∞";
        SlowStockSummary = $"{slowRows.Length:N0} товаров · {Money(slowRows.Sum(x => x.CapitalizationAtCost))}";
    }

    /// <summary>
    /// Produces, from the profitability report, revenue per net unit per NmId and normalized
    /// barcode and per NmId alone; Resolve uses it as the retail price, while unit cost comes from
    /// the purchase cost entries.
    /// </summary>
    private static EconomicsLookup BuildEconomicsLookup(
        IReadOnlyList<UnitCostEntry> unitCosts,
        ProfitabilityReport? profitability)
    {
        var purchaseCosts = new SupplyPlanningUnitCostLookup(unitCosts);
        // Only barcode rows with a positive NmId and a non-blank barcode enter the exact lookup;
        // barcodes are normalized the same way Resolve normalizes them.
        var reportExact = (profitability?.Items ?? Array.Empty<ProfitabilityResultRow>())
            .SelectMany(x => x.BarcodeRows)
            .Where(x => x.NmId > 0 && !string.IsNullOrWhiteSpace(x.Barcode))
            .GroupBy(x => (x.NmId, Barcode: NormalizeBarcode(x.Barcode)))
            .ToDictionary(x => x.Key, x =>
            {
                ProfitabilityBarcodeRow[] rows = x.ToArray();
                decimal units = rows.Sum(y => y.NetUnits);
                // Revenue is divided by summed net units, e.g. 5000 over 10 units gives 500; zero
                // or negative net units give 0, which Resolve treats as missing.
                return units <= 0 ? 0m : rows.Sum(y => y.Revenue) / units;
            });
        // The NmId-level value pools every barcode of the product and also includes rows with a
        // blank barcode.
        var reportByNm = (profitability?.Items ?? Array.Empty<ProfitabilityResultRow>())
            .SelectMany(x => x.BarcodeRows).Where(x => x.NmId > 0)
            .GroupBy(x => x.NmId).ToDictionary(x => x.Key, x =>
            {
                ProfitabilityBarcodeRow[] rows = x.ToArray();
                decimal units = rows.Sum(y => y.NetUnits);
                return units <= 0 ? 0m : rows.Sum(y => y.Revenue) / units;
            });
        return new EconomicsLookup(reportExact, reportByNm, purchaseCosts);
    }

    /// <summary>
    /// Keys are built by SupplyBuyoutProfilePolicy.SizeKey for both orders and sales, so the two
    /// sides meet on the same size; keys compare ignoring case.
    /// </summary>
    private static IReadOnlyDictionary<string, SizeBuyoutCounter> BuildSizeBuyoutCounters(
        IReadOnlyCollection<SupplyOrderRecord> orders,
        IReadOnlyCollection<SupplySaleRecord> sales)
    {
        var counters = new Dictionary<string, SizeBuyoutCounter>(StringComparer.OrdinalIgnoreCase);
        foreach (SupplyOrderRecord order in orders)
        {
            string key = SupplyBuyoutProfilePolicy.SizeKey(order.NmId, order.Barcode, order.TechSize);
            SizeBuyoutCounter current = counters.GetValueOrDefault(key);
            // Every order counts once, e.g. five orders for a size give Orders = 5.
            counters[key] = current with { Orders = current.Orders + 1 };
        }
        foreach (SupplySaleRecord sale in sales)
        {
            // Sale ids starting with R subtract one and those starting with S add one,
            // case-insensitively; S, S, S, R give Buyouts = 2.
            int signal = sale.SaleId.StartsWith("R", StringComparison.OrdinalIgnoreCase) ? -1
                : sale.SaleId.StartsWith("S", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // Any other id prefix leaves the counters unchanged.
            if (signal == 0) continue;
            string key = SupplyBuyoutProfilePolicy.SizeKey(sale.NmId, sale.Barcode, sale.TechSize);
            SizeBuyoutCounter current = counters.GetValueOrDefault(key);
            counters[key] = current with { Buyouts = current.Buyouts + signal };
        }

        return counters;
    }

    /// <summary>
    /// Default value is zero orders and zero buyouts, which is what sizes without records receive.
    /// </summary>
    private readonly record struct SizeBuyoutCounter(int Orders, int Buyouts);

    /// <summary>Агрегат остатков по ключу товара и склада WB.</summary>
    private sealed record StockAggregate(int Quantity, int InWayToClient, int InWayFromClient, SupplyStockRecord Sample);

    /// <summary>Агрегат заказов по ключу товара и склада WB.</summary>
    private sealed record OrderAggregate(int Count, IReadOnlyDictionary<DateOnly, int> DailyOrders, SupplyOrderRecord Sample);

    /// <summary>Карточка WB по ключу товара.</summary>
    private sealed record CardAggregate(string ProductKey, SupplyProductCard Product, SupplyProductSize Size, string Barcode);

    /// <summary>Уникальная строка расчёта нового контекста поставки WB.</summary>
    private sealed record PlanningSeed(string Key, string ProductKey, string WarehouseName);

    /// <summary>Экономика одного размера WB.</summary>
    private sealed record InventoryBasis(decimal UnitCost, decimal RetailPrice);
    /// <summary>Прямое сопоставление экономики по nm_id и barcode для строки расчёта поставки.</summary>
    private sealed record EconomicsLookup(IReadOnlyDictionary<(int NmId, string Barcode), decimal> ReportExact, IReadOnlyDictionary<int, decimal> ReportByNm, SupplyPlanningUnitCostLookup PurchaseCosts)
    {
        /// <summary>Определять экономику одной строки через отчёт WB и затем себестоимость складов.</summary>
        public InventoryBasis Resolve(int nmId, string barcode)
        {
            // The barcode is normalized exactly as in BuildEconomicsLookup, so differences in case
            // and surrounding spaces still match.
            var key = (nmId, Barcode: NormalizeBarcode(barcode));
            ReportExact.TryGetValue(key, out decimal reportUnitCost);
            ReportByNm.TryGetValue(nmId, out decimal nmUnitCost);
            // The exact barcode price is used when positive, otherwise the NmId-level price, which
            // is 0 when the product is absent from the report.
            return new InventoryBasis(PurchaseCosts.Resolve(nmId, barcode),
                reportUnitCost > 0 ? reportUnitCost : nmUnitCost);
        }
    }

    /// <summary>
    /// All "today" values in this class use UTC+3, independent of the machine's time zone.
    /// </summary>
    private static DateOnly MoscowToday()
    {
        // Wildberries returns operational days in UTC+3.
        return DateOnly.FromDateTime(DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(3)).Date);
    }

    private static int ParseNmId(string? value)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int nmId) ? nmId : 0;
    }

    private void ClearItems()
    {
        // Detaches handlers before clearing, so removed rows stop raising CanCreate.
        foreach (SupplyProductRow oldRow in Items) oldRow.PropertyChanged -= Row_PropertyChanged;
        Items.Clear();
    }

    private static string FirstNotEmpty(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
    }

    private static string NormalizeProductId(string? value)
    {
        return value?.Trim().ToUpperInvariant() ?? "";
    }

    private static string NormalizeBarcode(string? barcode)
    {
        return barcode?.Trim().ToUpperInvariant() ?? "";
    }

    private static string Money(decimal value)
    {
        // Formatted with two decimals in the current culture and the ruble sign appended.
        return value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";
    }

    private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Uses default equality, so assigning an equal value neither writes the field nor raises
        // PropertyChanged, and callers use the false result to skip side effects.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        // CanCreate is the single notification point for export availability: raising it also
        // raises CreateBlockMessage and HasCreateBlockMessage.
        if (propertyName == nameof(CanCreate))
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CreateBlockMessage)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasCreateBlockMessage)));
        }
    }

    /// <summary>Событие обновления интерфейса.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Освободить клиент Ozon и активную задачу.</summary>
    public void Dispose()
    {
        // Flushes any pending debounced save so the last calculation edit is written even within
        // its 500 ms delay.
        _calculationSettingsSave?.Flush();
        if (_analyticsStore is not null) _analyticsStore.Changed -= AnalyticsStore_Changed;
        // A running load or export is cancelled before its source is disposed.
        _cancellation?.Cancel();
        _cancellation?.Dispose();
        _ozonSupplyApi.Dispose();
    }

    /// <summary>
    /// The host interface exposes the same ProductTable instance the view model fills.
    /// </summary>
    DataTableModel IDataTableHost.Table => ProductTable;

    public async Task LoadTableLayoutAsync()
    {
        // A stored sort key that is unknown or not sortable in the catalog is dropped, leaving the
        // table unsorted.
        var layout = TableLayoutService.Section(await _tableLayoutService.LoadAsync(), "excel.products", SupplyTableColumns.Catalog);
        _tableColumns = layout.Columns;
        _sortColumnKey = IsSortableColumn(layout.SortKey) ? layout.SortKey : "";
        _sortDescending = layout.SortDescending;
        RebuildProductTable();
    }

    /// <summary>
    /// Groups are supplied from outside and contain the row objects; filtering, sorting,
    /// VisibleRows and export all read this list.
    /// </summary>
    public void SetProductGroups(IReadOnlyList<SupplyProductTableGroup> groups)
    {
        _productGroups = groups;
        RebuildProductTable();
    }

    /// <summary>
    /// Quantity edits run with deferred notifications; the table is rebuilt only when quantity or
    /// cost is sorted or filtered on, otherwise CanCreate is raised once.
    /// </summary>
    public void EditQuantities(Action edit)
    {
        DeferSelectionChanged(edit);
        if (IsTableOrderedByQuantity()) RebuildProductTable();
        else NotifySelectionChanged();
    }

    /// <summary>
    /// True when a filter on, or the current sort by, the quantity or supply cost column exists.
    /// </summary>
    private bool IsTableOrderedByQuantity() => QuantityColumnKeys.Any(key =>
        ProductTable.Filters.IsActive(key)
        || string.Equals(_sortColumnKey, key, StringComparison.Ordinal));

    /// <summary>
    /// Rebuilds columns from the visible layout and rows from the filtered and sorted groups, then
    /// refreshes empty and selection indicators and CanCreate.
    /// </summary>
    private void RebuildProductTable()
    {
        TableColumnCatalog catalog = SupplyTableColumns.Catalog;
        IReadOnlyList<TableColumnLayout> visible = TableLayoutPolicy.Visible(_tableColumns);
        // Every visible key must exist in the catalog, since Require is called for each one.
        ProductTable.SetColumns(visible.Select(column => new DataTableColumn
        {
            Key = column.Key,
            Name = catalog.Require(column.Key).DisplayName,
            Description = catalog.Require(column.Key).Description,
            ValueKind = catalog.Require(column.Key).ValueKind,
            IsFrozen = column.IsFrozen == true,
            Width = column.Width,
            IsFilterable = catalog.Require(column.Key).IsFilterable,
            IsFilterActive = ProductTable.Filters.IsActive(column.Key),
            IsSorted = _sortColumnKey.Length > 0 && string.Equals(column.Key, _sortColumnKey, StringComparison.Ordinal),
            SortDescending = _sortDescending
        }).ToArray());
        IReadOnlyList<SupplyProductTableGroup> groups = SortedGroups();
        ProductTable.SetRows(groups.Select(group => BuildRow(group, visible)));
        ProductTable.EmptyVisibility = groups.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        bool filtering = ProductTable.Filters.HasAny;
        ProductTable.SelectionVisibility = filtering ? Visibility.Visible : Visibility.Collapsed;
        // Shown only while filtering, e.g. 12 matching groups out of 40 give "Отобрано 12 из 40
        // товаров".
        ProductTable.SelectionSummary = filtering ? $"Отобрано {groups.Count:N0} из {_productGroups.Count:N0} товаров" : "";
        NotifySelectionChanged();
    }

    /// <summary>
    /// Groups without a value sort last in both directions, through MinValue when descending and
    /// MaxValue when ascending; ties are broken by display name ignoring case.
    /// </summary>
    private IReadOnlyList<SupplyProductTableGroup> SortedGroups()
    {
        IReadOnlyList<SupplyProductTableGroup> filtered = FilteredGroups();
        if (_sortColumnKey.Length == 0) return filtered;
        var key = _sortColumnKey;
        return (_sortDescending
                ? filtered.OrderByDescending(group => SortValue(group, key) ?? decimal.MinValue)
                : filtered.OrderBy(group => SortValue(group, key) ?? decimal.MaxValue))
            .ThenBy(group => group.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>Строки текущего фильтра в расчётном порядке. Одни и те же элементы наблюдаются скрытой и видимой таблицей.</summary>
    public IReadOnlyList<SupplyProductRow> VisibleRows => FilteredGroups().SelectMany(group => group.Rows).ToArray();

    /// <summary>
    /// A group passes only when every active filter matches it; with no filters the original list
    /// is returned as is.
    /// </summary>
    private IReadOnlyList<SupplyProductTableGroup> FilteredGroups()
    {
        if (!ProductTable.Filters.HasAny) return _productGroups;
        IReadOnlyList<string> activeKeys = ProductTable.Filters.ActiveKeys();
        return _productGroups.Where(group => activeKeys.All(key =>
        {
            // Numeric filters need a value, so a group whose SortValue is null, such as one
            // without a measured buyout, fails any numeric filter on that column.
            if (!IsTextColumn(key)) return SortValue(group, key) is { } value && ProductTable.Filters.MatchesNumeric(key, value);
            return ProductTable.Filters.MatchesText(key, CellText(group, key));
        })).ToArray();
    }

    /// <summary>
    /// Keys missing from the catalog count as non-text and go through the numeric path.
    /// </summary>
    private static bool IsTextColumn(string key)
    {
        return SupplyTableColumns.Catalog.Keys.Contains(key)
               && SupplyTableColumns.Catalog.Require(key).ValueKind == TableValueKind.Text;
    }

    /// <summary>
    /// Numeric values per group, used for both sorting and numeric filters; text columns and
    /// unknown keys yield null.
    /// </summary>
    private static decimal? SortValue(SupplyProductTableGroup group, string key) => key switch
    {
        "supply_sales" => group.Rows.Sum(row => row.SalesCount),
        "supply_orders" => group.Rows.Sum(row => row.OrdersCount),
        "supply_orders_per_day" => group.Rows.Sum(row => row.OrdersPerAvailableDay),
        // Группа без измеренного выкупа не получает значения для сортировки и фильтра.
        "supply_buyout" => group.Rows.Any(row => row.HasMeasuredBuyoutRate)
            ? BuyoutSortValue(group) : null,
        "supply_stock" => group.Rows.Sum(row => row.StockQuantity),
        "supply_days_of_stock" => DaysOfStockSortValue(group),
        "supply_in_way_to_client" => group.Rows.Sum(row => row.InWayToClient),
        "supply_in_way_from_client" => group.Rows.Sum(row => row.InWayFromClient),
        "supply_recommendation" => group.Rows.Sum(row => row.SuggestedQuantity),
        "supply_quantity" => Convert.ToDecimal(group.QuantityToSupplyTotal),
        "supply_cost" => group.SupplyCostTotal,
        _ => null
    };

    /// <summary>
    /// With orders, sales divided by orders clamped to 0–1, e.g. 7 of 10 gives 0.7 and 12 of 10
    /// gives 1; without orders, the average of the measured rates, which SortValue requests only
    /// when at least one row is measured.
    /// </summary>
    private static decimal BuyoutSortValue(SupplyProductTableGroup group)
    {
        int orders = group.Rows.Sum(row => row.OrdersCount);
        return orders > 0
            ? Math.Clamp((decimal)group.Rows.Sum(row => row.SalesCount) / orders, 0m, 1m)
            : group.Rows.Where(row => row.HasMeasuredBuyoutRate).Average(row => row.BuyoutRate);
    }

    /// <summary>Дни запаса группы: суммарные единицы запаса на суммарные продажи в день.</summary>
    private static decimal? DaysOfStockSortValue(SupplyProductTableGroup group)
    {
        decimal totalDaily = group.Rows.Sum(row => row.DailySales);
        int totalUnits = group.Rows.Sum(row => row.InventoryUnits);
        return totalDaily <= 0 ? (totalUnits <= 0 ? null : decimal.MaxValue) : (decimal)totalUnits / totalDaily;
    }

    /// <summary>
    /// Only catalog keys marked sortable are accepted; sort requests for other keys are ignored by
    /// the host methods.
    /// </summary>
    private static bool IsSortableColumn(string key) => key.Length > 0
        && SupplyTableColumns.Catalog.Keys.Contains(key)
        && SupplyTableColumns.Catalog.Require(key).IsSortable;

    /// <summary>
    /// Builds one table row per product group with a lazily created child row per size and
    /// warehouse; all cells share the group's row key for keyboard navigation.
    /// </summary>
    private static DataTableRow BuildRow(SupplyProductTableGroup group, IReadOnlyList<TableColumnLayout> columns)
    {
        var rowKey = "supply:" + group.GroupKey;
        var cells = columns.Select((column, index) => new SupplyTableCell
        {
            Text = CellText(group, column.Key),
            Width = column.Width,
            IsFrozen = column.IsFrozen == true,
            NavigationRowKey = rowKey,
            NavigationColumnIndex = index,
            TemplateKey = column.Key,
            Group = group
        }).ToArray();
        // Child rows are created by the factory when the table asks for them; size cells use the
        // column key plus the size suffix as their template key.
        var row = new DataTableRow(rowKey, cells, group.Rows.Count,
            () => group.Rows.Select(size => new DataTableRow("",
                columns.Select((column, index) => new SupplySizeTableCell
                {
                    Text = SizeCellText(size, column.Key),
                    Width = column.Width,
                    IsFrozen = column.IsFrozen == true,
                    NavigationRowKey = rowKey,
                    NavigationColumnIndex = index,
                    TemplateKey = column.Key + SizeTemplateSuffix,
                    Row = size
                }).ToArray(), 0))
                .ToArray(),group.IsExpanded, "Размеры и склады") { Model = group, CanExpand = false };
        // Expansion state is copied back to the group, so a rebuilt row starts with the same
        // IsExpanded value.
        row.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(DataTableRow.IsExpanded)) group.IsExpanded = row.IsExpanded;
        };
        return row;
    }

    /// <summary>
    /// Rows are matched by reference to the group object; an unknown group changes nothing.
    /// </summary>
    public void ToggleSizeRows(SupplyProductTableGroup group)
    {
        foreach (DataTableRow row in ProductTable.Rows)
            if (row.Model == group)
            {
                row.IsExpanded = !row.IsExpanded;
                return;
            }
    }

    private const string SizeTemplateSuffix = "_size";

    /// <summary>
    /// Per-size cell text; keys without a size-level text, and unknown keys, render empty.
    /// </summary>
    private static string SizeCellText(SupplyProductRow row, string key) => key switch
    {
        "supply_product" => row.TechSizeText,
        "supply_sales" => row.SalesCountText,
        "supply_stock" => row.StockQuantity.ToString("N0", CultureInfo.CurrentCulture),
        "supply_orders" => row.OrdersCountText,
        "supply_buyout" => row.BuyoutRateText,
        "supply_orders_per_day" => row.OrdersPerDayText,
        "supply_days_of_stock" => row.DaysOfStockText,
        "supply_in_way_to_client" => row.InWayToClientText,
        "supply_in_way_from_client" => row.InWayFromClientText,
        "supply_recommendation" => row.RecommendationText,
        "supply_quantity" => row.QuantityToSupply.ToString("N0", CultureInfo.CurrentCulture),
        "supply_cost" => row.SupplyCostText,
        _ => ""
    };

    /// <summary>
    /// The same text serves as display, as the value checked by text filters and as the entries of
    /// filter value lists, so changing a format also changes which filter entries match.
    /// </summary>
    private static string CellText(SupplyProductTableGroup group, string key) => key switch
    {
        "supply_product" => group.DisplayName,
        "supply_sales" => group.SalesCountText,
        "supply_orders" => group.OrdersCountText,
        "supply_orders_per_day" => group.OrdersPerDayText,
        "supply_buyout" => group.BuyoutRateText,
        "supply_stock" => group.StockQuantityText,
        "supply_days_of_stock" => group.DaysOfStockText,
        "supply_in_way_to_client" => group.InWayToClientText,
        "supply_in_way_from_client" => group.InWayFromClientText,
        "supply_recommendation" => group.RecommendationTotalText,
        "supply_quantity" => group.QuantityToSupplyTotalText,
        "supply_cost" => group.SupplyCostTotalText,
        _ => ""
    };

    /// <summary>
    /// The sort policy decides the next state from whether this column is already sorted and in
    /// which direction; None clears the key, and every state except Ascending stores descending.
    /// </summary>
    Task IDataTableHost.ToggleSortAsync(string columnKey)
    {
        if (!IsSortableColumn(columnKey)) return Task.CompletedTask;
        TableSortState state = TableSortPolicy.Next(TableSortPolicy.Resolve(
            string.Equals(_sortColumnKey, columnKey, StringComparison.Ordinal), _sortDescending));
        _sortColumnKey = state == TableSortState.None ? "" : columnKey;
        _sortDescending = state != TableSortState.Ascending;
        // Saving the layout also rebuilds the table with the new sort.
        return SaveTableLayoutAsync(_tableColumns);
    }

    Task IDataTableHost.SetSortAsync(string columnKey, bool descending)
    {
        if (!IsSortableColumn(columnKey)) return Task.CompletedTask;
        _sortColumnKey = columnKey;
        _sortDescending = descending;
        return SaveTableLayoutAsync(_tableColumns);
    }

    Task IDataTableHost.ResetSortAsync()
    {
        _sortColumnKey = "";
        // Resetting restores the default descending direction, used when a column is next sorted.
        _sortDescending = true;
        return SaveTableLayoutAsync(_tableColumns);
    }

    TableColumnFilterState IDataTableHost.GetColumnFilter(string columnKey)
    {
        TableColumnDefinition column = SupplyTableColumns.Catalog.Require(columnKey);
        // Numeric columns get no value list; their current numeric filter is returned instead.
        IReadOnlyList<string> values = IsTextColumn(columnKey) ? FilterValues(columnKey) : Array.Empty<string>();
        var allowed = ProductTable.Filters.TextFilter(columnKey);
        // Without a text filter every value shows as checked; with one, only the values it still
        // allows.
        var hashSet = allowed is null
            ? values.ToHashSet(StringComparer.CurrentCultureIgnoreCase)
            : values.Where(allowed.Contains).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        return new TableColumnFilterState(column.Key, column.DisplayName, column.ValueKind,
            values, hashSet, ProductTable.Filters.NumericFilter(columnKey));
    }

    /// <summary>
    /// Values come from all groups rather than the filtered ones, so a column's list keeps entries
    /// hidden by other filters.
    /// </summary>
    private IReadOnlyList<string> FilterValues(string columnKey)
    {
        return _productGroups
            .Select(group => CellText(group, columnKey))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    void IDataTableHost.ApplyTextFilter(string columnKey, IReadOnlyCollection<string> selectedValues)
    {
        if (!IsTextColumn(columnKey)) return;
        IReadOnlyList<string> available = FilterValues(columnKey);
        // Selections not present among the current values are dropped before the filter is stored
        // together with the count of available values.
        var selected = selectedValues.Where(value => available.Contains(value, StringComparer.CurrentCultureIgnoreCase))
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        ProductTable.Filters.SetText(columnKey, selected, available.Count);
        RebuildProductTable();
    }

    void IDataTableHost.ApplyNumericFilter(string columnKey, TableNumericFilter filter)
    {
        // Numeric filters are ignored for text columns, and text filters for numeric columns.
        if (IsTextColumn(columnKey)) return;
        ProductTable.Filters.SetNumeric(columnKey, filter);
        RebuildProductTable();
    }

    void IDataTableHost.ClearColumnFilter(string columnKey)
    {
        // Clearing a column without an active filter skips the rebuild.
        if (!ProductTable.Filters.IsActive(columnKey)) return;
        ProductTable.Filters.Clear(columnKey);
        RebuildProductTable();
    }

    void IDataTableHost.ClearAllFilters()
    {
        // With no filters active nothing is rebuilt.
        if (!ProductTable.Filters.HasAny) return;
        ProductTable.Filters.ClearAll();
        RebuildProductTable();
    }

    /// <summary>
    /// Editor rows follow the layout's order and include hidden columns, so they can be turned back
    /// on.
    /// </summary>
    IReadOnlyList<DataTableColumnEditorRow> IDataTableHost.GetColumnEditorRows()
    {
        return TableLayoutPolicy.Order(_tableColumns).Select(column => new DataTableColumnEditorRow
        {
            Key = column.Key,
            Name = SupplyTableColumns.Catalog.Require(column.Key).DisplayName,
            Description = SupplyTableColumns.Catalog.Require(column.Key).Description,
            IsVisible = column.IsVisible,
            IsFrozen = column.IsFrozen == true,
            Width = column.Width
        }).ToArray();
    }

    Task IDataTableHost.SaveColumnLayoutAsync(IReadOnlyList<DataTableColumnEditorRow> rows)
    {
        // The product column is forced visible and frozen whatever the editor sends, so the table
        // always keeps its identifying column.
        TableColumnEdit[] edits = rows.Select(row => row.ToEdit()).Select(edit =>
            edit.Key == "supply_product" ? edit with { IsVisible = true, IsFrozen = true } : edit).ToArray();
        return SaveTableLayoutAsync(TableLayoutPolicy.ApplyEditorOrder(SupplyTableColumns.Catalog, _tableColumns, edits));
    }

    Task IDataTableHost.SaveColumnWidthAsync(string columnKey, double width)
    {
        return SaveTableLayoutAsync(TableLayoutPolicy.Resize(SupplyTableColumns.Catalog, _tableColumns, columnKey, width));
    }

    /// <summary>
    /// A measured width of zero or less saves nothing.
    /// </summary>
    Task IDataTableHost.AutoSizeColumnAsync(string columnKey)
    {
        var width = ProductTable.MeasureColumnWidth(columnKey);
        return width > 0 ? ((IDataTableHost)this).SaveColumnWidthAsync(columnKey, width) : Task.CompletedTask;
    }

    /// <summary>
    /// State is updated and the table rebuilt before the write, so the screen reflects the change
    /// even if saving fails; the stored section carries the current sort key and direction.
    /// </summary>
    private async Task SaveTableLayoutAsync(IReadOnlyList<TableColumnLayout> columns)
    {
        _tableColumns = columns;
        RebuildProductTable();
        await _tableLayoutService.SaveSectionAsync("excel.products", new TableSectionLayout
        {
            Columns = columns, SortKey = _sortColumnKey, SortDescending = _sortDescending
        });
    }
}
