/*
 * Holds the state behind the marketplace comparison dashboard and wires it to its services: KPI
 * summaries, product analytics table, charts, trends, summary reports, and filters by store,
 * brand, category and article. The constructor captures the UI synchronization context, creates
 * debouncers that coalesce bursts of search, filter, cost and synchronization events into single
 * rebuilds or reloads, and subscribes to change events from the analytics store, product catalog
 * and cost preferences. Loads run through a shared cancellation source and busy flag. IsBusy,
 * _isBackgroundReload and _hasPublishedCurrentLoad together drive the refresh text shown to the
 * user. A period change arriving during a load is deferred by setting a flag and cancelling that
 * load. Column presets for the product table are stored under one scope key, with a context key
 * that adds the active dashboard view.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Tables;
using SelmeBex.Services;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.Dashboard;
using SelmeBex.ViewModels.DataTable;
using SelmeBex.Services.Tables;
using Microsoft.UI.Xaml.Data;

namespace SelmeBex.ViewModels;

public sealed partial class MarketplaceComparisonViewModel :
    IDataTableColumnPresetHost,
    INotifyPropertyChanged,
    IDisposable,
    IDataTableHost,
    IDataTableRowPinHost
{
    /// <summary>
    /// Scope key used both for storing column presets and as the prefix of the per-view context
    /// key.
    /// </summary>
    private const string ProductColumnPresetScope = "dashboard.product-analytics";

    private readonly MarketplaceAnalyticsStore _analyticsStore;
    private readonly UserPreferencesService _preferencesService;
    private readonly DashboardInventorySnapshotService _dashboardInventoryService;
    private readonly MarketplaceSummaryReportService _summaryReportService;
    private readonly MarketplaceProductCatalogService _productCatalogService;
    /// <summary>
    /// Optional. When null, preset loading yields an empty list and saving completes without doing
    /// anything.
    /// </summary>
    private readonly TableLayoutService? _columnPresetStore;
    /// <summary>
    /// Captured in the constructor from SynchronizationContext.Current. It is null if the instance
    /// is built on a thread without a context.
    /// </summary>
    private readonly SynchronizationContext? _uiContext;
    /// <summary>
    /// The default period covers fourteen calendar days including today: if today is the 20th, the
    /// range runs from the 7th (20 − 13) to the 20th. Both ends are local midnights.
    /// </summary>
    private DateTimeOffset? _dateFrom = DateTimeOffset.Now.Date.AddDays(-13);
    private DateTimeOffset? _dateTo = DateTimeOffset.Now.Date;
    private string _status = "Загрузите магазины, чтобы сравнить Wildberries и Ozon.";
    private string _ordersSummary = "0";
    private string _unitsSummary = "0";
    private string _revenueSummary = "0,00 ₽";
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Set when a period change arrives while a load is running (see ReloadForPeriodChangeAsync).
    /// </summary>
    private bool _reloadAfterSynchronization;
    private bool _reloadAfterPeriodChange;
    /// <summary>
    /// _isBackgroundReload and _hasPublishedCurrentLoad are read by IsRecalculating and
    /// RefreshStateText to pick what the busy indicator says.
    /// </summary>
    private bool _isBackgroundReload;
    private bool _hasPublishedCurrentLoad;
    private Task<DashboardInventorySnapshot>? _inventoryRefreshTask;
    private CancellationTokenSource? _inventoryRefreshCancellation;
    /// <summary>
    /// Debouncers are readonly and created once in the constructor. Each collapses a burst of
    /// triggers into one delayed call.
    /// </summary>
    private readonly DebouncedAction _synchronizationReloadDebounce;
    private readonly DebouncedAction _costsRecalculateDebounce;
    private bool _recalculateCostsAfterLoad;
    private bool _disposed;

    string IDataTableColumnPresetHost.ColumnPresetScopeKey => ProductColumnPresetScope;

    /// <summary>
    /// Yields "dashboard.product-analytics:" followed by the active view's id. Each dashboard view
    /// gets its own context, while load and save below use only the shared scope.
    /// </summary>
    string IDataTableColumnPresetHost.ColumnPresetContextKey =>
        $"{ProductColumnPresetScope}:{ActiveDashboardView().Id}";

    /// <summary>
    /// The null-conditional call plus ?? returns an already-completed task with an empty list when
    /// no preset store was supplied.
    /// </summary>
    Task<IReadOnlyList<SelmeBex.Domain.Tables.TableColumnPreset>> IDataTableColumnPresetHost.LoadColumnPresetsAsync()
        => _columnPresetStore?.LoadPresetsAsync(ProductColumnPresetScope)
            ?? Task.FromResult<IReadOnlyList<SelmeBex.Domain.Tables.TableColumnPreset>>([]);

    Task IDataTableColumnPresetHost.SaveColumnPresetsAsync(IReadOnlyList<SelmeBex.Domain.Tables.TableColumnPreset> presets)
        => _columnPresetStore?.SavePresetsAsync(ProductColumnPresetScope, presets) ?? Task.CompletedTask;

    /// <summary>
    /// Builds the drill-down rows for one KPI card. It merges every filtered current product's
    /// breakdown items of the matching kind, and adds a balancing row when they do not add up to
    /// the card value. Shares are fractions of realization, not of the card value.
    /// </summary>
    private IReadOnlyList<MarketplaceKpiBreakdownRow> BuildKpiBreakdownRows(
        string key,
        decimal cardValue,
        decimal realization)
    {
        // Keys without a mapped breakdown kind produce no rows at all.
        if (BreakdownKind(key) is not { } kind)
        {
            return [];
        }

        var merged = MarketplaceMetricBreakdowns.Merge(FilteredCurrentProducts()
            .SelectMany(product => product.Breakdowns)
            .Where(item => item.Kind == kind));
        // If no product carries items of this kind, the result is empty, and no remainder row is
        // invented either.
        if (merged.Count == 0)
        {
            return [];
        }

        // Tolerance is one hundredth of a percent of the card value, but never below 0.01. For a
        // card of 10000 the tolerance is 1, so items summing to 9700 leave a remainder of 300 and
        // get a balancing row. For a card of 50 the tolerance stays at 0.01.
        var total = merged.Sum(item => item.Amount);
        var remainder = cardValue - total;
        var tolerance = Math.Max(0.01m, Math.Abs(cardValue) * 0.0001m);
        if (Math.Abs(remainder) > tolerance)
        {
            // The remainder row goes through Merge together with the product items, so it is
            // handled the same way as they are. It can be negative when the items exceed the card
            // value.
            merged = MarketplaceMetricBreakdowns.Merge(merged.Append(new MarketplaceMetricBreakdownItem
            {
                Kind = kind,
                Name = "Другие операции",
                Amount = remainder,
                Operations = 1,
            }));
        }

        // Share example: an item of 300 with realization 20000 gives 0.015. Zero realization
        // forces every share to 0 instead of dividing by zero.
        return merged.Select(item => new MarketplaceKpiBreakdownRow
        {
            Name = item.Name,
            Amount = item.Amount,
            Share = realization == 0 ? 0 : item.Amount / realization,
            Operations = item.Operations,
        }).ToArray();
    }

    /// <summary>
    /// Maps card keys to breakdown kinds. "other_deductions" maps to Deductions, and any key not
    /// listed returns null.
    /// </summary>
    private static MarketplaceMetricBreakdownKind? BreakdownKind(string key) => key switch
    {
        "logistics" => MarketplaceMetricBreakdownKind.Logistics,
        "storage" => MarketplaceMetricBreakdownKind.Storage,
        "acceptance" => MarketplaceMetricBreakdownKind.Acceptance,
        "other_deductions" => MarketplaceMetricBreakdownKind.Deductions,
        "penalties" => MarketplaceMetricBreakdownKind.Penalties,
        "commission" => MarketplaceMetricBreakdownKind.Commission,
        "acquiring" => MarketplaceMetricBreakdownKind.Acquiring,
        "advertising" => MarketplaceMetricBreakdownKind.Advertising,
        _ => null,
    };
    private bool _isBusy;
    private bool _hasLoadedProductAnalytics;
    private const string InventoryRefreshEmptyStatus =
        "Сохранённые данные рассчитаны. Свежие данные загружаются — сводка обновится автоматически.";
    private const string InventoryRefreshPendingStatus =
        "Показан расчёт по сохранённым данным. Свежие остатки загружаются — после загрузки расчёт обновится автоматически.";
    private readonly DashboardCustomizationService _dashboardCustomizationService;
    private readonly InsightsDataService _dashboardInsightsService;
    private Task? _dashboardCustomizationInitializationTask;
    private bool _isApplyingDashboardView;
    private DashboardViewOption? _selectedDashboardView;
    private DashboardCustomizationState _dashboardCustomization = DashboardCustomizationManager.Normalize(null);
    private InsightsData _dashboardInsights = new();
    private readonly MetricExpressionEvaluator _dashboardMetricEvaluator = new();
    private int _chartMetricIndex;
    private int _chartDimensionIndex;
    private int _chartTypeIndex;
    private int _chartAggregationIndex = 1;
    private bool _comparePreviousPeriod = true;
    private string _chartTitle = "Сравнение по площадкам";
    private string _chartCaption = "Текущий период и такой же предыдущий период";
    private Dictionary<string, OzonProductCatalogItem?> _ozonCatalogIndex;
    private MarketplaceDashboardReport? _lastDashboardReport;
    private bool _metricSelectionLoaded;
    private int _marketplaceFilterIndex;
    private MarketplaceStoreFilterOption? _selectedStoreFilter;
    private readonly DebouncedAction _productSearchDebounce;
    private DateTimeOffset? _lastUpdatedAt;
    private bool _trendGroupingChosen;
    private bool _trendSettingsLoaded;
    private const long OzonBrandAttributeId = 85;
    private Dictionary<string, DashboardProductFacets> _dashboardFacetIndex;
    private Task? _productAnalyticsCatalogLoadTask;
    private Dictionary<
        string,
        Dictionary<string, MarketplaceCatalogProduct?>> _productAnalyticsCatalogIndex;
    private readonly object _productAnalyticsCatalogLoadGate = new();
    private readonly object _productAnalyticsCatalogIndexGate = new();
    private const string NoSizeLabel = "Без размера";
    private PeriodComparisonMode _productAnalyticsComparisonMode;
    private DateTimeOffset? _productAnalyticsComparisonDateFrom;
    private DateTimeOffset? _productAnalyticsComparisonDateTo;
    private readonly DebouncedAction _productAnalyticsRebuildDebounce;
    private readonly DebouncedAction _productArticleFilterDebounce;
    private int _productAnalyticsGroupingIndex;
    private IReadOnlyList<MarketplaceProductMetric> _productAnalyticsComparisonProducts
        = Array.Empty<MarketplaceProductMetric>();
    private string _productArticleFilterText = "";
    /// <summary>
    /// Keyed by object identity, so two export items with equal contents but different instances
    /// get separate cached rows.
    /// </summary>
    private readonly Dictionary<DashboardProductExportItem, DataTableRow> _productAnalyticsRowCache =
        new(ReferenceEqualityComparer.Instance);
    private const int ProductAnalyticsRowCacheLimit = 512;
    private IReadOnlyList<DashboardProductExportItem>? _productAnalyticsCachedItems;
    private IReadOnlyDictionary<string, DashboardProductExportItem>? _productAnalyticsCachedPrevious;
    private DashboardTableColumnLayout[] _productAnalyticsCachedColumns = [];
    /// <summary>
    /// Ordinal comparer: pinned keys match case-sensitively and without culture rules.
    /// </summary>
    private readonly HashSet<string> _pinnedProductAnalyticsKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// The same width is passed to ProductTable below as its expander chrome width.
    /// </summary>
    internal const double ProductTableExpanderChromeWidth = 44;
    private IReadOnlyList<DashboardProductExportItem>? _productAnalyticsExportItems;
    private IReadOnlyDictionary<string, DashboardProductExportItem>? _productAnalyticsPreviousItems;
    private (DateOnly Current, DateOnly Previous)? _displayedDashboardPeriod;
    private ReportWorkspace _reportWorkspace;
    private bool _reloadAfterWorkspaceChange;
    private IReadOnlyList<WbProductReportPeriod> _wbProductReportPeriods = [];
    private bool _reportNeedsReload = true;
    private CancellationTokenSource? _trendCancellation;
    private bool _dailySummaryLoading;
    private MarketplaceSummaryReportData _dailySummaryData = new();
    private MarketplaceSummaryReportData _weeklySummaryData = new();
    private MarketplaceSummaryReportData _monthlySummaryData = new();
    private string _summaryReportStatus = "Сводный отчёт будет рассчитан после загрузки данных.";
    private int _summaryGroupingIndex;
    private double _summaryTableWidth = 360;
    private readonly HashSet<string> _expandedSummaryRowKeys = new(StringComparer.Ordinal);
    public const double SummaryToggleColumnWidth = 32;
    private readonly SupplyWorkbookService _dashboardWorkbookService;
    private DashboardCustomizationState? _dashboardEditBackup;
    private InsightsData? _dashboardInsightsEditBackup;
    private bool _productAnalyticsTableEnabled;
    private bool _productAnalyticsTableDirty = true;
    /// <summary>
    /// Per-store period statuses for the current and previous periods, keyed with ordinal
    /// comparison and empty until populated.
    /// </summary>
    private IReadOnlyDictionary<string, MarketplacePeriodDisplayStatus> _dashboardStorePeriods
        = new Dictionary<string, MarketplacePeriodDisplayStatus>(StringComparer.Ordinal);
    private IReadOnlyDictionary<string, MarketplacePeriodDisplayStatus> _dashboardPreviousPeriods
        = new Dictionary<string, MarketplacePeriodDisplayStatus>(StringComparer.Ordinal);

    public ObservableCollection<MarketplaceStoreSummary> Stores { get; } = [];
    public ObservableCollection<DashboardViewOption> DashboardViews { get; } = [];
    public ObservableCollection<DashboardMetricOption> DashboardMetricOptionsView { get; } = [];
    public ObservableCollection<MarketplaceProductMetric> Products { get; } = [];
    public IReadOnlyList<TableGroupingOption> ProductAnalyticsGroupingOptions { get; } =
        TableGroupingOption.WithNone(
        new TableGroupingOption("brand", "По бренду"),
        new TableGroupingOption("category", "По категории"),
        new TableGroupingOption("store", "По магазину"));
    /// <summary>
    /// Built from the fixed workbook column catalog. fitsViewport is false, so the table is not
    /// limited to the viewport width.
    /// </summary>
    public DataTableModel ProductTable { get; } = new(
        ProductAnalyticsWorkbookColumns.Catalog,
        ProductTableExpanderChromeWidth,
        fitsViewport: false);
    public ObservableCollection<DashboardSummaryHeader> SummaryReportHeaders { get; } = [];
    public ObservableCollection<DashboardSummaryRow> SummaryReportRows { get; } = [];
    public ObservableCollection<DashboardChartRow> ChartRows { get; } = [];
    private IReadOnlyList<MarketplaceProductMetric> _allProducts = [];
    private IReadOnlyList<MarketplaceProductMetric> _previousProducts = [];
    private IReadOnlyList<OzonProductCatalogItem> _ozonCatalog = [];
    private IReadOnlyList<MarketplaceInventoryPosition> _inventoryPositions = [];
    private IReadOnlyDictionary<string, string> _storeErrors = new Dictionary<string, string>();
    /// <summary>
    /// The selection starts from DefaultMetricKeys as an ordinal, case-sensitive set.
    /// </summary>
    private HashSet<string> _selectedMetricKeys = DefaultMetricKeys.ToHashSet(StringComparer.Ordinal);
    private string _productSearchText = "";
    private string _profitSummary = "0,00 ₽";
    private string _marginSummary = "0,0 %";
    private string _roiSummary = "0,0 %";
    private string _payoutSummary = "0,00 ₽";
    private string _marketplaceExpensesSummary = "0,00 ₽";
    private string _advertisingSummary = "0,00 ₽";
    private string _costSummary = "0,00 ₽";
    private string _averageCheckSummary = "0,00 ₽";
    private string _buyoutRateSummary = "0,0 %";
    private string _returnsSummary = "0";
    private string _qualitySummary = "Данные ещё не загружены";
    private string _lastUpdatedText = "Расчёт ещё не выполнялся";
    private string _salesProfitTrendSubtitle = "Динамика будет построена после загрузки данных";
    /// <summary>
    /// Trend metrics default to the catalog's default keys until trend settings are loaded.
    /// </summary>
    private IReadOnlyList<string> _selectedTrendMetricKeys = SelmeBex.Domain.Insights.DashboardTrendMetricCatalog.DefaultKeys;
    private int _trendGroupingIndex = 1;
    public ObservableCollection<MarketplaceStoreFilterOption> StoreFilters { get; } = [];
    public ObservableCollection<MarketplaceKpiCard> KpiCards { get; } = [];
    public ObservableCollection<MarketplaceBreakdownRow> ProfitStructureItems { get; } = [];
    public ObservableCollection<MarketplacePlatformRow> MarketplaceRows { get; } = [];
    public ObservableCollection<DashboardTrendPoint> SalesProfitTrend { get; } = [];
    public ObservableCollection<DashboardTrendSeries> SalesProfitTrendSeries { get; } = [];
    public ObservableCollection<DashboardStoreRow> StoreRows { get; } = [];
    public DashboardFacetFilter BrandFilter { get; } = new(
        "Бренды",
        "Без бренда",
        "Поиск по бренду",
        canApplyToChart: false);
    public DashboardFacetFilter CategoryFilter { get; } = new(
        "Категории",
        "Без категории",
        "Поиск по категории",
        canApplyToChart: false);
    public DashboardFacetFilter ArticleFilter { get; } = new(
        "Артикулы",
        "Без артикула",
        "Поиск по артикулу или названию",
        canApplyToChart: true);

    /// <summary>
    /// The column preset store is the only optional dependency. The other services are stored as
    /// given.
    /// </summary>
    public MarketplaceComparisonViewModel(
        MarketplaceAnalyticsStore analyticsStore,
        UserPreferencesService preferencesService,
        DashboardCustomizationService dashboardCustomizationService,
        InsightsDataService dashboardInsightsService,
        SupplyWorkbookService dashboardWorkbookService,
        DashboardInventorySnapshotService dashboardInventoryService,
        MarketplaceSummaryReportService summaryReportService,
        MarketplaceProductCatalogService productCatalogService,
        TableLayoutService? columnPresetStore = null)
    {
        _analyticsStore = analyticsStore;
        _preferencesService = preferencesService;
        _dashboardCustomizationService = dashboardCustomizationService;
        _dashboardInsightsService = dashboardInsightsService;
        _dashboardWorkbookService = dashboardWorkbookService;
        _dashboardInventoryService = dashboardInventoryService;
        _summaryReportService = summaryReportService;
        _productCatalogService = productCatalogService;
        _columnPresetStore = columnPresetStore;
        // Must be read on the thread that builds the view model for it to hold the UI context.
        _uiContext = SynchronizationContext.Current;
        // 250 ms of quiet after the last keystroke before ApplyDashboardFilters runs on the UI
        // thread, so fast typing triggers a single refilter.
        _productSearchDebounce = new(
            TimeSpan.FromMilliseconds(250),
            ApplyDashboardFilters,
            runOnUiThread: true);
        // The table rebuild and the article filter both rebuild from Products, with different
        // delays. The short 30 ms one merges several rebuild requests raised in quick succession.
        _productAnalyticsRebuildDebounce = new(
            TimeSpan.FromMilliseconds(30),
            () => RebuildProductAnalyticsTable(Products),
            runOnUiThread: true);
        _productArticleFilterDebounce = new(
            TimeSpan.FromMilliseconds(250),
            () => RebuildProductAnalyticsTable(Products),
            runOnUiThread: true);
        // Synchronization reloads wait two seconds of quiet and do not marshal to the UI thread,
        // unlike the other debouncers.
        _synchronizationReloadDebounce = new(
            TimeSpan.FromSeconds(2),
            ReloadAfterSynchronization,
            runOnUiThread: false);
        // The recalculation task is discarded, so the debouncer does not await it or observe its
        // failures.
        _costsRecalculateDebounce = new(
            TimeSpan.FromMilliseconds(300),
            () => _ = RecalculateCostsAsync(),
            runOnUiThread: true);
        // These subscriptions keep this instance reachable from the services for as long as they
        // stay attached.
        _analyticsStore.Changed += AnalyticsStore_Changed;
        _productCatalogService.CatalogChanged += ProductCatalogService_CatalogChanged;
        _preferencesService.CostsChanged += Preferences_CostsChanged;
        ObserveProductTable();
    }

    public DateTimeOffset? DateFrom
    {
        get => _dateFrom;
        set
        {
            // PeriodRangeText is derived from both dates, so it is re-raised only when SetField
            // returns true for a changed value.
            if (SetField(ref _dateFrom, value))
            {
                OnPropertyChanged(nameof(PeriodRangeText));
            }
        }
    }

    public DateTimeOffset? DateTo
    {
        get => _dateTo;
        set
        {
            if (SetField(ref _dateTo, value))
            {
                OnPropertyChanged(nameof(PeriodRangeText));
            }
        }
    }

    /// <summary>
    /// Both ends must be set. Otherwise a prompt to choose a period is shown instead of a
    /// "dd.MM.yyyy — dd.MM.yyyy" range.
    /// </summary>
    public string PeriodRangeText => DateFrom is not { } start || DateTo is not { } end
        ? "Выберите период"
        : $"{start:dd.MM.yyyy} — {end:dd.MM.yyyy}";

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // CanLoad, CanCancel, RefreshStateText and IsRecalculating all derive from IsBusy, so
            // each change notifies them as well.
            if (SetField(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanLoad));
                OnPropertyChanged(nameof(CanCancel));
                OnPropertyChanged(nameof(RefreshStateText));
                OnPropertyChanged(nameof(IsRecalculating));
            }
        }
    }
    public bool CanLoad => !IsBusy;
    public bool CanCancel => IsBusy;
    /// <summary>
    /// True only for a foreground load that has not yet published any results. Background reloads
    /// and loads that have already shown data do not count as recalculating.
    /// </summary>
    public bool IsRecalculating => IsBusy && !_isBackgroundReload && !_hasPublishedCurrentLoad;
    public bool HasLoadedProductAnalytics => _hasLoadedProductAnalytics;
    /// <summary>
    /// Empty when idle. While busy it reads "calculating" before the first publish and "preparing
    /// comparison and reports" after it.
    /// </summary>
    public string RefreshStateText => !IsBusy ? ""
        : !_hasPublishedCurrentLoad ? "Рассчитываем показатели…"
        : "Подготавливаем сравнение и отчёты…";
    public string Status { get => _status; private set => SetField(ref _status, value); }
    public string OrdersSummary { get => _ordersSummary; private set => SetField(ref _ordersSummary, value); }
    public string UnitsSummary { get => _unitsSummary; private set => SetField(ref _unitsSummary, value); }
    public string RevenueSummary { get => _revenueSummary; private set => SetField(ref _revenueSummary, value); }

    /// <summary>
    /// Reads the configured stores, builds the store filters from them, and sets a status that
    /// either asks the user to add a store or reports how many are connected.
    /// </summary>
    public void Initialize()
    {
        var stores = StoreCatalogService.GetStores();
        InitializeDashboardFilters(stores);
        Status = stores.Count == 0
            ? "Добавьте магазин в «Настройках»."
            : $"Подключено магазинов: {stores.Count:N0}. В сводку входят Wildberries и Ozon.";
    }

    /// <summary>
    /// A full user load that replaces the data, publishes the final state, and clears filters once
    /// it succeeds.
    /// </summary>
    public Task LoadAsync(bool forceRefresh = false) => LoadAsync(
        userInitiated: true,
        requestSynchronization: true,
        forceRefresh: forceRefresh,
        clearFiltersOnSuccess: true);

    /// <summary>
    /// Restarts loading for a new period. During a running load it defers the reload instead of
    /// starting a second one.
    /// </summary>
    public Task ReloadForPeriodChangeAsync()
    {
        // Filters are cleared before the busy check, so they are reset even when the reload itself
        // is deferred.
        ClearFiltersForPeriodChange();
        if (IsBusy)
        {
            // Records the request and cancels the current load. The returned task completes at
            // once, so a caller awaiting it does not wait for the deferred reload.
            _reloadAfterPeriodChange = true;
            _cancellation?.Cancel();
            return Task.CompletedTask;
        }

        // No clearFiltersOnSuccess argument is passed here, unlike LoadAsync(bool), because
        // filters were already cleared above.
        return LoadAsync(
            userInitiated: true,
            requestSynchronization: true,
            forceRefresh: false);
    }
}
