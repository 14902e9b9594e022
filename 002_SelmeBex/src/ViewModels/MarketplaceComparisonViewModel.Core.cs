using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.Dashboard;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.ViewModels;

/// <summary>
/// Notification plumbing, the report workspace, the load steps and the dashboard settings that the
/// other pieces of this view model call.
/// </summary>
public sealed partial class MarketplaceComparisonViewModel
{
    private MarketplaceProfitabilityContext _profitabilityContext = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised when the active view's layout (sections, cards, columns) changes.
    /// </summary>
    public event EventHandler? DashboardLayoutChanged;

    public DashboardViewOption? SelectedDashboardView
    {
        get => _selectedDashboardView;
        set
        {
            // The list writes null while it is rebuilt; that is not a choice.
            if (value is null || !SetField(ref _selectedDashboardView, value) || _isApplyingDashboardView) return;
            ApplyDashboardView(value.Id);
        }
    }

    public int ChartMetricIndex
    {
        get => _chartMetricIndex;
        set => SetChartChoice(ref _chartMetricIndex, Math.Clamp(value, 0, ChartMetricKeys.Length - 1));
    }

    public int ChartDimensionIndex
    {
        get => _chartDimensionIndex;
        set => SetChartChoice(ref _chartDimensionIndex, Math.Clamp(value, 0, ChartDimensionKeys.Length - 1));
    }

    public int ChartAggregationIndex
    {
        get => _chartAggregationIndex;
        set => SetChartChoice(ref _chartAggregationIndex, Math.Clamp(value, 0, ChartAggregationKeys.Length - 1));
    }

    public int ChartTypeIndex
    {
        get => _chartTypeIndex;
        set => SetChartChoice(ref _chartTypeIndex, Math.Clamp(value, 0, ChartTypeKeys.Length - 1));
    }

    public bool ComparePreviousPeriod
    {
        get => _comparePreviousPeriod;
        set => SetChartChoice(ref _comparePreviousPeriod, value);
    }

    public string ChartTitle { get => _chartTitle; private set => SetField(ref _chartTitle, value); }

    public string ChartCaption { get => _chartCaption; private set => SetField(ref _chartCaption, value); }

    /// <summary>
    /// 0 groups the summary report by weeks, 1 by months.
    /// </summary>
    public int SummaryGroupingIndex
    {
        get => _summaryGroupingIndex;
        set
        {
            if (!SetField(ref _summaryGroupingIndex, Math.Clamp(value, 0, 1)) || _isApplyingDashboardView) return;
            RefreshSummaryReport();
            QueueActiveViewSave();
        }
    }

    public string SummaryReportStatus { get => _summaryReportStatus; private set => SetField(ref _summaryReportStatus, value); }

    public double SummaryTableWidth { get => _summaryTableWidth; private set => SetField(ref _summaryTableWidth, value); }

    /// <summary>
    /// A chart setting redraws the chart through the dashboard filters and is kept in the view.
    /// </summary>
    private void SetChartChoice<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (!SetField(ref field, value, propertyName) || _isApplyingDashboardView) return;
        ApplyDashboardFilters();
        QueueActiveViewSave();
    }

    // ── report workspace ──────────────────────────────────────────────

    private bool HasActiveReport => _reportWorkspace != ReportWorkspace.None;

    public void ActivateProductReport() => ActivateReport(ReportWorkspace.Products);

    public void ActivateDashboardReport() => ActivateReport(ReportWorkspace.Dashboard);

    /// <summary>
    /// The two workspaces read different comparison ranges, so a switch owes a reload: after the
    /// running load, or on the next EnsureActiveReportAsync.
    /// </summary>
    private void ActivateReport(ReportWorkspace workspace)
    {
        if (_reportWorkspace == workspace) return;
        var hadReport = HasActiveReport;
        _reportWorkspace = workspace;
        if (IsBusy) _reloadAfterWorkspaceChange = true;
        else if (hadReport) _reportNeedsReload = true;
    }

    /// <summary>
    /// Loads the active report when it is owed and nothing is loading.
    /// </summary>
    public Task EnsureActiveReportAsync() =>
        _reportNeedsReload && !IsBusy && !_disposed ? LoadAsync(userInitiated: true) : Task.CompletedTask;

    /// <summary>
    /// The first load of a page also refreshes stored periods older than the refresh interval.
    /// </summary>
    public Task LoadStartupAsync() => LoadAsync(userInitiated: true, refreshCoveredData: true);

    public Task InitializeCustomizationAsync() =>
        _dashboardCustomizationInitializationTask ??= InitializeCustomizationCoreAsync();

    private async Task InitializeCustomizationCoreAsync()
    {
        _dashboardCustomization = DashboardCustomizationManager.Normalize(await _dashboardCustomizationService.LoadAsync());
        _dashboardInsights = await _dashboardInsightsService.LoadAsync();
        RebuildAvailableDashboardMetrics();
        RebuildDashboardViews(_dashboardCustomization.ActiveViewId);
        ApplyDashboardView(ActiveDashboardView().Id);
    }

    // ── load steps ──────────────────────────────────────────────

    private (DateOnly From, DateOnly To) ValidatePeriod()
    {
        if (DateFrom is not { } start || DateTo is not { } end)
            throw new InvalidOperationException("Выберите период.");
        var from = DateOnly.FromDateTime(start.Date);
        var to = DateOnly.FromDateTime(end.Date);
        if (from > to)
            throw new InvalidOperationException("Дата начала периода позже даты окончания.");
        return (from, to);
    }

    /// <summary>
    /// Data of another period is dropped before the new one streams in; for the same period the
    /// shown data stays until each store republishes its own part.
    /// </summary>
    private void BeginDashboardLoad(DateOnly from, DateOnly to)
    {
        if (_displayedDashboardPeriod == (from, to)) return;
        _displayedDashboardPeriod = (from, to);
        _allProducts = [];
        _previousProducts = [];
        _wbProductReportPeriods = [];
        _dashboardStorePeriods = new Dictionary<string, MarketplacePeriodDisplayStatus>(StringComparer.Ordinal);
        _dashboardPreviousPeriods = new Dictionary<string, MarketplacePeriodDisplayStatus>(StringComparer.Ordinal);
        _dashboardFacetIndex = null;
        InvalidateProductAnalyticsItems();
    }

    /// <summary>
    /// Replaces one store's products and status for the current or previous period and republishes
    /// the dashboard.
    /// </summary>
    private void PublishDashboardPeriod(
        MarketplacePeriodDisplayStatus status,
        IReadOnlyList<MarketplaceProductMetric> products,
        bool previous)
    {
        if (previous)
        {
            _previousProducts = [.. _previousProducts.Where(product => product.StoreId != status.StoreId), .. products];
            _dashboardPreviousPeriods = new Dictionary<string, MarketplacePeriodDisplayStatus>(_dashboardPreviousPeriods, StringComparer.Ordinal)
            {
                [status.StoreId] = status
            };
        }
        else
        {
            _allProducts = [.. _allProducts.Where(product => product.StoreId != status.StoreId), .. products];
            _dashboardStorePeriods = new Dictionary<string, MarketplacePeriodDisplayStatus>(_dashboardStorePeriods, StringComparer.Ordinal)
            {
                [status.StoreId] = status
            };
            _dashboardFacetIndex = null;
        }
        ApplyDashboardFilters();
    }

    private void PublishPreparedProductReports(DashboardCalculationCache cache)
    {
        _wbProductReportPeriods = cache.WbReports.ToArray();
        InvalidateProductAnalyticsItems();
    }

    /// <summary>
    /// Weekly and monthly data always; daily data only when the trend shows days.
    /// </summary>
    private async Task LoadSummaryReportDataAsync(
        IReadOnlyCollection<StoreProfile> stores,
        DateOnly from,
        DateOnly to,
        MarketplaceProfitabilityContext profitability,
        CancellationToken cancellationToken)
    {
        var periodDays = to.DayNumber - from.DayNumber + 1;
        var daily = DashboardTrendGroupingPolicy.Resolve(RequestedTrendGrouping(periodDays), periodDays) == MarketplaceSummaryGrouping.Day;
        MarketplaceSummaryGrouping[] groupings = daily
            ? [MarketplaceSummaryGrouping.Day, MarketplaceSummaryGrouping.Week, MarketplaceSummaryGrouping.Month]
            : [MarketplaceSummaryGrouping.Week, MarketplaceSummaryGrouping.Month];
        var groups = await _summaryReportService.LoadGroupsAsync(
            stores, from, to, groupings, profitability, false, false, DateTimeOffset.Now, cancellationToken);
        _weeklySummaryData = groups[MarketplaceSummaryGrouping.Week];
        _monthlySummaryData = groups[MarketplaceSummaryGrouping.Month];
        if (daily) _dailySummaryData = groups[MarketplaceSummaryGrouping.Day];
    }

    /// <summary>
    /// Daily trend data is read on demand when the trend switches to days after the load.
    /// </summary>
    private async Task EnsureTrendDataAsync()
    {
        if (DateFrom is not { } start || DateTo is not { } end || _dailySummaryLoading || IsBusy)
        {
            RebuildSalesProfitTrend();
            return;
        }
        var from = DateOnly.FromDateTime(start.Date);
        var to = DateOnly.FromDateTime(end.Date);
        var periodDays = Math.Max(1, to.DayNumber - from.DayNumber + 1);
        var needsDays = DashboardTrendGroupingPolicy.Resolve(RequestedTrendGrouping(periodDays), periodDays) == MarketplaceSummaryGrouping.Day;
        if (!needsDays || _dailySummaryData.Periods.Count > 0 || _allProducts.Count == 0)
        {
            RebuildSalesProfitTrend();
            return;
        }
        _dailySummaryLoading = true;
        _trendCancellation?.Cancel();
        var cancellation = _trendCancellation = new CancellationTokenSource();
        try
        {
            var stores = StoreCatalogService.GetStores()
                .Where(store => store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon)
                .ToArray();
            _dailySummaryData = await _summaryReportService.LoadAsync(
                stores, from, to, MarketplaceSummaryGrouping.Day, _profitabilityContext, false, false,
                DateTimeOffset.Now, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Status = $"Не удалось построить динамику по дням: {exception.Message}";
        }
        finally
        {
            _dailySummaryLoading = false;
        }
        if (!_disposed) RebuildSalesProfitTrend();
    }

    /// <summary>
    /// Stocks are refreshed from the marketplaces in the background; the dashboard is republished
    /// when they arrive.
    /// </summary>
    private void QueueInventoryRefresh()
    {
        if (_inventoryRefreshTask is { IsCompleted: false }) return;
        _inventoryRefreshCancellation?.Dispose();
        _inventoryRefreshCancellation = new CancellationTokenSource();
        var refresh = _inventoryRefreshTask = _dashboardInventoryService.RefreshAsync(_inventoryRefreshCancellation.Token);
        _ = ApplyInventoryRefreshAsync(refresh);
    }

    private async Task ApplyInventoryRefreshAsync(Task<DashboardInventorySnapshot> refresh)
    {
        try
        {
            var snapshot = await refresh;
            if (_disposed) return;
            _inventoryPositions = snapshot.Positions;
            ApplyDashboardFilters();
            if (Status is InventoryRefreshEmptyStatus or InventoryRefreshPendingStatus)
                Status = "Остатки обновлены, расчёт пересчитан.";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            if (!_disposed) Status = $"Не удалось обновить остатки: {exception.Message}";
        }
    }

    /// <summary>
    /// Runs the reload a change asked for while the last load was busy. A period or workspace
    /// change reloads at once; synchronization and cost changes go back through their debounce.
    /// </summary>
    private void ContinuePendingReloads()
    {
        if (_disposed) return;
        if (_reloadAfterPeriodChange || _reloadAfterWorkspaceChange)
        {
            _reloadAfterPeriodChange = false;
            _reloadAfterWorkspaceChange = false;
            _reloadAfterSynchronization = false;
            _ = LoadAsync(userInitiated: true);
        }
        else if (_reloadAfterSynchronization)
        {
            _reloadAfterSynchronization = false;
            _synchronizationReloadDebounce.Queue();
        }
        else if (_recalculateCostsAfterLoad)
        {
            _recalculateCostsAfterLoad = false;
            _costsRecalculateDebounce.Queue();
        }
    }

    private void ClearFiltersForPeriodChange()
    {
        // Facet values depend on the period, so picks from the old one are dropped.
        if (BrandFilter.Clear() | CategoryFilter.Clear() | ArticleFilter.Clear())
            RaiseDashboardFilterStateChanged();
    }

    private DashboardLoadAvailability DashboardLoadState()
    {
        var storeIds = StoreCatalogService.GetStores()
            .Where(store => store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon)
            .Where(store => SelectedMarketplace() is not { } marketplace || store.Marketplace == marketplace)
            .Where(store => string.IsNullOrWhiteSpace(SelectedStoreFilter?.StoreId) || store.Id == SelectedStoreFilter.StoreId)
            .Select(store => store.Id)
            .ToArray();
        return DashboardLoadAvailability.Resolve(storeIds, _dashboardStorePeriods, _dashboardPreviousPeriods);
    }

    /// <summary>
    /// WB rows take the row of the prepared WB product report for the same store, product and
    /// period when there is one; all other rows pass unchanged.
    /// </summary>
    private IReadOnlyList<MarketplaceProductMetric> ProductReportProducts(
        IReadOnlyList<MarketplaceProductMetric> products,
        PeriodComparisonRange? range = null)
    {
        if (_wbProductReportPeriods.Count == 0) return products;
        if (range is null && (DateFrom is null || DateTo is null)) return products;
        var from = range?.From ?? DateOnly.FromDateTime(DateFrom!.Value.Date);
        var to = range?.To ?? DateOnly.FromDateTime(DateTo!.Value.Date);
        var reportRows = _wbProductReportPeriods
            .Where(report => report.From == from && report.To == to)
            .SelectMany(report => report.Products)
            .GroupBy(ProductTableKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        return products
            .Select(product => product.Marketplace == MarketplaceKind.Wildberries
                && reportRows.TryGetValue(ProductTableKey(product), out var reportRow) ? reportRow : product)
            .ToArray();
    }

    // ── metric layout editor ──────────────────────────────────────────────

    /// <summary>
    /// Every available metric in the active view's order; visibility follows the current selection.
    /// </summary>
    public IReadOnlyList<DashboardMetricEditorRow> GetMetricEditorRows()
    {
        var layout = ActiveDashboardView().Metrics.ToDictionary(metric => metric.Key, StringComparer.Ordinal);
        return AvailableDashboardMetrics
            .OrderBy(option => layout.TryGetValue(option.Key, out var metric) ? metric.Order : int.MaxValue)
            .Select((option, order) => new DashboardMetricEditorRow
            {
                Key = option.Key,
                Name = option.Name,
                IsCustom = option.IsCustom,
                IsVisible = _selectedMetricKeys.Contains(option.Key),
                SizeIndex = (int)(layout.GetValueOrDefault(option.Key)?.Size ?? DashboardWidgetSize.Standard),
                AlertBelow = layout.GetValueOrDefault(option.Key)?.AlertBelow,
                AlertAbove = layout.GetValueOrDefault(option.Key)?.AlertAbove,
                Order = order
            })
            .ToArray();
    }

    /// <summary>
    /// Stores the edited order, visibility, size and alert bounds. The cards are rebuilt before the
    /// view is captured, because the capture takes the card order.
    /// </summary>
    public async Task SaveMetricLayoutAsync(IReadOnlyList<DashboardMetricEditorRow> rows)
    {
        var metrics = rows
            .OrderBy(row => row.Order)
            .Select((row, order) => new DashboardMetricLayout
            {
                Key = row.Key,
                Order = order,
                IsVisible = row.IsVisible,
                Size = Enum.IsDefined((DashboardWidgetSize)row.SizeIndex) ? (DashboardWidgetSize)row.SizeIndex : DashboardWidgetSize.Standard,
                AlertBelow = row.AlertBelow,
                AlertAbove = row.AlertAbove
            })
            .ToArray();
        _selectedMetricKeys = rows.Where(row => row.IsVisible).Select(row => row.Key).ToHashSet(StringComparer.Ordinal);
        _dashboardCustomization = DashboardCustomizationManager.Upsert(_dashboardCustomization, ActiveDashboardView() with { Metrics = metrics });
        RebuildKpiCards(_lastDashboardReport);
        OnPropertyChanged(nameof(SelectedDashboardMetricKeys));
        await ReplaceActiveViewAsync(ActiveDashboardView());
    }

    // ── product analytics row keys ──────────────────────────────────────────────

    private static string StableOperationalKey(string value) => value.Trim().ToUpperInvariant();

    private static string ProductAnalyticsGroupRowKey(string groupName) =>
        OperationalKeys.Combine(DataTableRowIdentity.DashboardProductGroupNamespace, StableOperationalKey(groupName));

    private static string ProductAnalyticsGroupSizeRowKey(
        string groupName,
        DashboardProductExportItem item,
        ProductAnalyticsSizeRow size,
        int sizeIndex) =>
        OperationalKeys.Combine(
            ProductAnalyticsGroupRowKey(groupName),
            ProductTableKey(item.Product),
            size.Size,
            sizeIndex.ToString(CultureInfo.InvariantCulture));

    // ── change handlers ──────────────────────────────────────────────

    private void AnalyticsStore_Changed(object? sender, MarketplaceAnalyticsChangedEventArgs args)
    {
        if (_disposed) return;
        PostToUi(() =>
        {
            if (!_disposed && IsRelevantChange(args)) _synchronizationReloadDebounce.Queue();
        });
    }

    /// <summary>
    /// A change matters when its store is known and its days overlap the current period or the
    /// previous one it is compared with.
    /// </summary>
    private bool IsRelevantChange(MarketplaceAnalyticsChangedEventArgs args)
    {
        if (DateFrom is not { } start || DateTo is not { } end) return false;
        if (!StoreCatalogService.GetStores().Any(store => store.Id == args.StoreId)) return false;
        var from = DateOnly.FromDateTime(start.Date);
        var to = DateOnly.FromDateTime(end.Date);
        var previous = PeriodComparisonPolicy.Resolve(PeriodComparisonMode.PreviousPeriod, from, to);
        var earliest = previous is { } range && range.From < from ? range.From : from;
        return args.From <= to && args.To >= earliest;
    }

    /// <summary>
    /// The debounce calls this off the UI thread; the reload itself starts on the UI thread.
    /// </summary>
    private void ReloadAfterSynchronization() => PostToUi(() =>
    {
        if (_disposed) return;
        if (IsBusy)
        {
            _reloadAfterSynchronization = true;
            return;
        }
        if (!HasActiveReport || !_hasLoadedProductAnalytics)
        {
            _reportNeedsReload = true;
            return;
        }
        // A background reload: the synchronization that caused it is not requested again.
        _ = LoadAsync(userInitiated: false, requestSynchronization: false);
    });

    private void Preferences_CostsChanged(object? sender, EventArgs args)
    {
        if (_disposed) return;
        PostToUi(() =>
        {
            if (!_disposed) _costsRecalculateDebounce.Queue();
        });
    }

    /// <summary>
    /// Costs enter every product's profit, so the loaded period is recalculated from the database.
    /// </summary>
    private Task RecalculateCostsAsync()
    {
        if (_disposed || !_hasLoadedProductAnalytics) return Task.CompletedTask;
        if (IsBusy)
        {
            _recalculateCostsAfterLoad = true;
            return Task.CompletedTask;
        }
        return LoadAsync(userInitiated: false, requestSynchronization: false);
    }

    private void HandleCatalogChangedOnUi()
    {
        if (_disposed || !_productAnalyticsTableEnabled) return;
        RebuildProductAnalyticsTable(Products);
    }

    /// <summary>
    /// A hidden table drops its rows and cached rows; it is rebuilt when enabled again.
    /// </summary>
    private void ReleaseProductAnalyticsTable()
    {
        ClearProductAnalyticsRowCache();
        ProductTable.SetRows([]);
        _productAnalyticsTableDirty = true;
    }

    private void PostToUi(Action action)
    {
        if (_uiContext is null || ReferenceEquals(SynchronizationContext.Current, _uiContext))
        {
            action();
            return;
        }
        _uiContext.Post(_ => action(), null);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first, so posted callbacks and a running load's finally block stop scheduling work.
        _disposed = true;
        _analyticsStore.Changed -= AnalyticsStore_Changed;
        _productCatalogService.CatalogChanged -= ProductCatalogService_CatalogChanged;
        _preferencesService.CostsChanged -= Preferences_CostsChanged;
        _productSearchDebounce.Dispose();
        _productAnalyticsRebuildDebounce.Dispose();
        _productArticleFilterDebounce.Dispose();
        _synchronizationReloadDebounce.Dispose();
        _costsRecalculateDebounce.Dispose();
        _cancellation?.Cancel();
        _trendCancellation?.Cancel();
        _inventoryRefreshCancellation?.Cancel();
    }

    // ── helpers ──────────────────────────────────────────────

    private static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> values)
    {
        target.Clear();
        foreach (var value in values)
            target.Add(value);
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
