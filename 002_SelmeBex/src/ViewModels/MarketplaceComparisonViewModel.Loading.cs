/*
 * Loads the marketplace report for the selected period and publishes it in stages. A first pass
 * over the stores reads each one's stored period data from the summary report service and turns
 * raw snapshots into product metrics. Each store's current-period result goes to the dashboard as
 * soon as it is ready. A second pass optionally asks the analytics store to synchronize, then
 * reads the previous period, any extra product-analytics comparison range and Ozon catalog items.
 * The collected results then replace the shared product, error and period fields, filters are
 * reapplied, the summary and trend may be recalculated, and one status message is chosen.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using WinRT.Interop;
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Supplies;
using SelmeBex.Services;
using SelmeBex.Services.Dashboard;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Updates;
using SelmeBex.Services.Supplies;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.ViewModels;

public sealed partial class MarketplaceComparisonViewModel : IDataTableColumnPresetHost, IDataTableRowPinHost, IDataTableHost, INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// userInitiated false marks the run as a background reload. requestSynchronization gates both
    /// the inventory refresh queue and the analytics store requests. forceRefresh and
    /// refreshCoveredData are passed to every RequestAsync call, with refreshCoveredData choosing
    /// AnalyticsRefreshInterval over null. clearFiltersOnSuccess clears filters only after new data
    /// has been published.
    /// </summary>
    private async Task LoadAsync(bool userInitiated = true, bool requestSynchronization = true, bool forceRefresh = false, bool refreshCoveredData = false, bool clearFiltersOnSuccess = false)
    {
        // With no active report nothing is read; the flag records that a load is still owed.
        if (!HasActiveReport)
        {
            _reportNeedsReload = true;
            return;
        }
        // A run already in progress wins: this call returns without setting any reload flag, so
        // the request is simply dropped.
        if (IsBusy) return;

        try
        {
            var (from, to) = ValidatePeriod();
            // Booleans sort true first when descending, so the filtered store comes first, then
            // stores of the selected marketplace. For example, with filter B and marketplace Ozon,
            // A(WB), B(WB), C(Ozon) become B, C, A, and their results appear on screen in that
            // order.
            var stores = StoreCatalogService.GetStores()
                .OrderByDescending(store => store.Id == SelectedStoreFilter?.StoreId)
                .ThenByDescending(store => store.Marketplace == SelectedMarketplace())
                .ToArray();
            if (stores.Length == 0)
            {
                // The message reaches the user through the general catch, which copies it into
                // Status.
                throw new InvalidOperationException("Сначала добавьте хотя бы один магазин.");
            }

            _isBackgroundReload = !userInitiated;
            _hasPublishedCurrentLoad = false;
            IsBusy = true;
            _cancellation = new CancellationTokenSource();
            var cancellationToken = _cancellation.Token;
            // A trend calculation still running from earlier data is cancelled before new data
            // starts arriving.
            _trendCancellation?.Cancel();
            // These pending-reload flags are cleared because this run satisfies them; the catch
            // blocks set _reportNeedsReload again if it fails.
            _reportNeedsReload = false;
            _reloadAfterWorkspaceChange = false;
            _reloadAfterPeriodChange = false;
            _reloadAfterSynchronization = false;
            _recalculateCostsAfterLoad = false;
            // The workspace is captured once, so switching workspace mid-load doesn't change this
            // run's read plan.
            var productAnalyticsRequested = _reportWorkspace == ReportWorkspace.Products;
            BeginDashboardLoad(from, to);
            Status = $"Обновляю данные за период {from:dd.MM.yyyy}–{to:dd.MM.yyyy}…";
            // Yielding lets the busy state and status text render before the first awaited read.
            await Task.Yield();

            var preferences = await _preferencesService.LoadAsync();
            _profitabilityContext = MarketplaceProfitabilityContextFactory.Create(preferences, stores);
            var hasPendingAnalyticsRefresh = false;
            try
            {
                var inventorySnapshot = await _dashboardInventoryService.LoadCachedAsync();
                _inventoryPositions = inventorySnapshot.Positions;
                if (requestSynchronization && inventorySnapshot.RefreshRequired)
                {
                    QueueInventoryRefresh();
                    hasPendingAnalyticsRefresh = true;
                }
            }
            catch { _inventoryPositions = Array.Empty<MarketplaceInventoryPosition>(); }
            var productAnalyticsProducts = new List<MarketplaceProductMetric>();
            var productAnalyticsPreviousProducts = new List<MarketplaceProductMetric>();
            var productAnalyticsComparisonProducts = new List<MarketplaceProductMetric>();
            var ozonCatalog = new List<OzonProductCatalogItem>();
            // The catalog task is started without being awaited; the load doesn't wait for it.
            if (_productAnalyticsTableEnabled) _ = EnsureProductAnalyticsCatalogAsync();
            var storeErrors = new Dictionary<string, string>();
            var previousStoreErrors = new Dictionary<string, string>();
            // The day count is inclusive: 1 to 31 March gives 30 + 1 = 31 days.
            var currentDays = to.DayNumber - from.DayNumber + 1;
            var previousRange = PeriodComparisonPolicy.Resolve(PeriodComparisonMode.PreviousPeriod, from, to)!.Value;
            var previousFrom = previousRange.From;
            var previousTo = previousRange.To;
            var productAnalyticsComparison = ResolveProductAnalyticsComparison(from, to);
            var readPlan = MarketplaceReportReadPlan.Create(productAnalyticsRequested, previousRange, productAnalyticsComparison);
            // When the plan skips the previous period, the old previous data is cleared so a stale
            // comparison isn't shown beside newly published current data.
            if (!readPlan.IncludePrevious)
            {
                _previousProducts = Array.Empty<MarketplaceProductMetric>();
                _dashboardPreviousPeriods = new Dictionary<string, MarketplacePeriodDisplayStatus>();
            }
            var completedPeriods = new List<MarketplacePeriodDisplayStatus>();
            var completedPreviousPeriods = new List<MarketplacePeriodDisplayStatus>();
            // One clock value is shared by every synchronization request in this run.
            var dashboardClock = DateTimeOffset.Now;
            // The cache is shared by all metric calculations in this run and is read by
            // PublishPreparedProductReports and for the WB report periods kept afterwards.
            var dashboardCache = new DashboardCalculationCache();

            // This first pass only reads stored data and sends no synchronization requests, so
            // current numbers appear before any sync work starts.
            foreach (var store in stores)
            {
                var currentPeriod = await _summaryReportService.ReadPeriodAsync(store, from, to, cancellationToken);
                IReadOnlyList<MarketplaceProductMetric> currentProducts;
                if (currentPeriod.RawSnapshot is not null)
                {
                    currentProducts = await CalculateMetricsForSnapshotAsync(currentPeriod.RawSnapshot, stores, _profitabilityContext, dashboardCache, cancellationToken);
                }
                else
                {
                    currentProducts = Array.Empty<MarketplaceProductMetric>();
                }
                // Checking after the calculation keeps a cancelled run from publishing this
                // store's result.
                cancellationToken.ThrowIfCancellationRequested();
                productAnalyticsProducts.AddRange(currentProducts);
                var currentStatus = MarketplaceReportCoverage.ForDisplay(currentPeriod);
                completedPeriods.Add(currentStatus);
                if (currentPeriod.State == MarketplaceAnalyticsSyncState.Failed) storeErrors[store.Id] = currentPeriod.Error;
                PublishPreparedProductReports(dashboardCache);
                // false marks this as current-period data.
                PublishDashboardPeriod(currentStatus, currentProducts, false);
                Status = $"Показаны текущие данные: {completedPeriods.Count} из {stores.Length} магазинов. Загрузка продолжается…";
                await Task.Yield();
            }

            // The second pass handles synchronization, the previous period, the extra comparison
            // range and Ozon catalogs for each store, in the same store order.
            foreach (var store in stores)
            {
                if (requestSynchronization)
                {
                    await _analyticsStore.RequestAsync(
                        store,
                        from,
                        to,
                        dashboardClock,
                        forceRefresh,
                        refreshCoveredData ? AnalyticsRefreshInterval : null,
                        cancellationToken);
                    if (readPlan.IncludePrevious)
                        await _analyticsStore.RequestAsync(
                            store,
                            previousFrom,
                            previousTo,
                            dashboardClock,
                            forceRefresh,
                            refreshCoveredData ? AnalyticsRefreshInterval : null,
                            cancellationToken);
                }
                if (readPlan.IncludePrevious)
                {
                    var previousPeriod = await _summaryReportService.ReadPeriodAsync(store, previousFrom, previousTo, cancellationToken);
                    var previousStatus = MarketplaceReportCoverage.ForDisplay(previousPeriod);
                    completedPreviousPeriods.Add(previousStatus);
                    IReadOnlyList<MarketplaceProductMetric> previousProducts;
                    if (previousPeriod.RawSnapshot is not null)
                    {
                        previousProducts = await CalculateMetricsForSnapshotAsync(previousPeriod.RawSnapshot, stores, _profitabilityContext, dashboardCache, cancellationToken);
                    }
                    else
                    {
                        previousProducts = Array.Empty<MarketplaceProductMetric>();
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    productAnalyticsPreviousProducts.AddRange(previousProducts);
                    PublishPreparedProductReports(dashboardCache);
                    PublishDashboardPeriod(previousStatus, previousProducts, true);
                    if (previousPeriod.State == MarketplaceAnalyticsSyncState.Failed) previousStoreErrors[store.Id] = previousPeriod.Error;
                }
                // Extra comparison metrics are only collected here, not published per store; they
                // become visible after both passes.
                if (readPlan.ExtraComparison is { } productComparison)
                {
                    var comparisonPeriod = await _summaryReportService.ReadPeriodAsync(store, productComparison.From, productComparison.To, cancellationToken);
                    if (comparisonPeriod.RawSnapshot is { } rawSnapshot)
                    {
                        var products = await CalculateMetricsForSnapshotAsync(rawSnapshot, stores, _profitabilityContext, dashboardCache, cancellationToken);
                        productAnalyticsComparisonProducts.AddRange(products);
                    }
                }
                // Catalogs are read only for Ozon stores, and a null catalog is skipped.
                if (store.Marketplace == MarketplaceKind.Ozon && await _analyticsStore.ReadCatalogAsync(store.Id, cancellationToken) is { } catalog) ozonCatalog.AddRange(catalog.Products);
            }
            // Shared fields are replaced only after both passes finish; a cancellation before this
            // point leaves them as they were, except for what was already cleared or published.
            cancellationToken.ThrowIfCancellationRequested();
            _ozonCatalog = ozonCatalog;
            // The indexes are reset to null so they aren't used against the new product lists.
            _ozonCatalogIndex = null;
            _allProducts = EnrichOzonFacets(productAnalyticsProducts);
            _previousProducts = EnrichOzonFacets(productAnalyticsPreviousProducts);
            _dashboardFacetIndex = null;
            // If the comparison range equals the previous range, the already enriched previous
            // products are reused. No comparison range gives an empty list; otherwise the
            // separately read comparison products are used.
            _productAnalyticsComparisonProducts = productAnalyticsComparison is { } publishedComparison && publishedComparison == previousRange
                ? _previousProducts
                : productAnalyticsComparison is null
                    ? Array.Empty<MarketplaceProductMetric>()
                    : productAnalyticsComparisonProducts;
            _storeErrors = storeErrors;
            // ToDictionary throws on a repeated StoreId, which would end in the general catch.
            _dashboardStorePeriods = completedPeriods.ToDictionary(snapshot => snapshot.StoreId);
            _dashboardPreviousPeriods = completedPreviousPeriods.ToDictionary(snapshot => snapshot.StoreId);
            _wbProductReportPeriods = dashboardCache.WbReports.ToArray();
            _hasLoadedProductAnalytics = true;
            // Takes the latest CompletedAt. With none, DefaultIfEmpty yields default, which the
            // next line turns into null.
            var displayedAt = completedPeriods.Select(snapshot => snapshot.CompletedAt).OfType<DateTimeOffset>().DefaultIfEmpty().Max();
            _lastUpdatedAt = displayedAt == default ? null : displayedAt.ToLocalTime();
            LastUpdatedText = _lastUpdatedAt is { } lastUpdatedAt ? $"Обновлено {lastUpdatedAt:dd.MM.yyyy, HH:mm}" : "В SQLite пока нет данных за выбранный период";
            InitializeDashboardFilters(stores);
            if (clearFiltersOnSuccess) ClearFiltersForPeriodChange();
            // Summary data is kept only if it still starts at from and ends at to. Empty weekly
            // data gives null on both sides, which compares unequal, so all three are reset.
            if (_weeklySummaryData.Periods.FirstOrDefault()?.Period.From != from || _weeklySummaryData.Periods.LastOrDefault()?.Period.To != to)
            {
                _dailySummaryData = new MarketplaceSummaryReportData();
                _weeklySummaryData = new MarketplaceSummaryReportData();
                _monthlySummaryData = new MarketplaceSummaryReportData();
            }
            ApplyDashboardFilters();

            // The current load is marked published before the slower summary step, and
            // IsRecalculating is raised again after the flag changes.
            _hasPublishedCurrentLoad = true;
            OnPropertyChanged(nameof(IsRecalculating));
            if (readPlan.IncludeSummary)
            {
                Status = "Показаны данные за выбранный период. Рассчитываю график и сводный отчёт…";
                await LoadSummaryReportDataAsync(stores, from, to, _profitabilityContext, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                RebuildSalesProfitTrend();
                RefreshSummaryReport();
            }
            // The missing-cost count comes from the current-period products, checked against the
            // previous products and inventory.
            var missingPurchasePrices = MarketplaceDashboardCalculator.Calculate(productAnalyticsProducts, productAnalyticsPreviousProducts, _inventoryPositions, currentDays).Current.MissingCostProducts;
            // This counts periods, across both periods, that are still queued or being updated.
            var storesWithErrors = completedPeriods.Concat(completedPreviousPeriods)
                .Count(snapshot => snapshot.State is MarketplaceAnalyticsSyncState.Pending or MarketplaceAnalyticsSyncState.Running);
            // The first matching branch sets the status, so a pending inventory refresh outranks
            // sync progress. For example, one store still Running and no products gives the
            // background-loading message even if connection errors exist.
            if (hasPendingAnalyticsRefresh && _inventoryRefreshTask is { IsCompleted: false })
                Status = productAnalyticsProducts.Count == 0 ? InventoryRefreshEmptyStatus : InventoryRefreshPendingStatus;
            else if (storesWithErrors > 0 && productAnalyticsProducts.Count == 0)
                Status = "Данные загружаются в SQLite в фоне. Можно продолжать работу в приложении — сводка обновится автоматически.";
            else if (storesWithErrors > 0)
                Status = "Показан пересчёт из исходных данных SQLite. Обновление продолжается в фоне.";
            else if (storeErrors.Count > 0)
                Status = $"Сводка готова частично: ошибок подключения {storeErrors.Count:N0}. Подробности показаны по магазинам.";
            else if (missingPurchasePrices > 0)
                Status = $"Расчёт готов; у {missingPurchasePrices:N0} товаров нет себестоимости. Добавьте цены в разделе «Затраты».";
            else if (previousStoreErrors.Count > 0)
                Status = "Текущий период рассчитан. Сравнение с прошлым периодом доступно частично.";
            else
                Status = "Сводка пересчитана из исходных данных SQLite по актуальным формулам.";
        }
        catch (OperationCanceledException)
        {
            // Marking the report for reload lets a later trigger retry a cancelled or failed run.
            _reportNeedsReload = true;
            Status = "Загрузка отменена.";
        }
        catch (Exception exception)
        {
            _reportNeedsReload = true;
            Status = $"Ошибка: {exception.Message}";
        }
        finally
        {
            // Disposing and clearing the source leaves the next run to create a fresh one.
            _cancellation?.Dispose();
            _cancellation = null;
            IsBusy = false;
            // KPI cards are rebuilt from the last report only while the view model isn't disposed.
            if (!_disposed) RebuildKpiCards(_lastDashboardReport);
            // This runs after IsBusy is cleared, so any reload it starts isn't turned away by the
            // IsBusy check at the top.
            ContinuePendingReloads();
        }
    }
}
