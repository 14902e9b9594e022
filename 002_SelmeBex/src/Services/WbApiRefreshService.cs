/*
 * Refreshes a store's WB API data sources and merges each result into one stored snapshot per
 * store. A run chooses either the six operational sources or all the others, checks the API key,
 * and seeds the refresh schedule from stored refresh times the first time it sees a store. It then
 * asks the schedule which sources are due and marks them attempted. Due sources are grouped by
 * endpoint: each group runs in order, and the groups run concurrently. Each source is loaded
 * without holding any lock, then merged into a freshly reloaded snapshot and saved under one gate
 * that covers every store.
 */
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Integrations;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.SupplyExcel;
using SelmeBex.Services.Advertising;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Api;
using SelmeBex.Services.Persistence;
using SelmeBex.Services.Security;
using SelmeBex.Services.Supplies;
using SelmeBex.Services.Synchronization;
using SelmeBex.Services.Warehouse;

namespace SelmeBex.Services;

/// <summary>
/// Pulls the WB API sources of a store that are due by the refresh schedule and merges each one
/// into the store's stored refresh snapshot. Sources of different endpoints run side by side;
/// sources sharing an endpoint run one after another.
/// </summary>
public sealed class WbApiRefreshService : IDisposable
{
    /// <summary>The operational sources of the primary run; the others run as secondary work.</summary>
    private static readonly WbApiDataSource[] ReportSources =
    [
        WbApiDataSource.Products, WbApiDataSource.Prices, WbApiDataSource.Stocks, WbApiDataSource.Sales,
        WbApiDataSource.SalesAnalytics, WbApiDataSource.Finance
    ];
    /// <summary>
    /// This is a day count, passed as-is to both the orders call and the sales call.
    /// </summary>
    private const int OrderDays = 30;
    /// <summary>
    /// Gives an inclusive window from today minus 29 days to today, which is 30 calendar days.
    /// </summary>
    private const int AdvertisingDays = 30;
    /// <summary>
    /// Gives the range from today minus 7 days to yesterday, which is seven days ending the day
    /// before today.
    /// </summary>
    private const int PaidStorageDays = 7;
    private readonly UserPreferencesService _preferences;
    private readonly TokenVaultService _tokens;
    private readonly WbApiClient _api;
    private readonly WbPaidStorageHistoryService _paidStorage;
    private readonly WbSalesFunnelHistoryStore _funnelHistory;
    private readonly WbPromotionStatisticsGateway _promotionStatistics;
    private readonly WbKeywordDailyAnalyticsService _keywords;
    private readonly WbApiRefreshSchedule _schedule;
    private readonly ApiSynchronizationStatusService _statuses;
    private readonly OperationalSnapshotService _snapshots;
    private readonly SupplyAcceptanceService _supplies;
    private readonly WbAdvertisingBudgetService _budgets;
    private readonly WbDailyStockHistoryService _dailyStock;
    /// <summary>
    /// Serializes every reload-merge-save of a snapshot across all stores and lanes. Without it,
    /// two lanes could load the same snapshot, and the later save would drop the fields the other
    /// lane merged.
    /// </summary>
    private readonly SemaphoreSlim _snapshotGate = new(1, 1);
    /// <summary>
    /// Guards _schedule and _primedStores, so concurrent runs compute due sources and record
    /// attempts one at a time.
    /// </summary>
    private readonly object _scheduleGate = new();
    /// <summary>
    /// Holds the ids of stores whose stored refresh times were already fed into the schedule during
    /// this instance's lifetime.
    /// </summary>
    private readonly HashSet<string> _primedStores = new(StringComparer.Ordinal);

    public WbApiRefreshService(
        UserPreferencesService preferences,
        TokenVaultService tokens,
        WbApiClient api,
        WbPaidStorageHistoryService paidStorage,
        WbSalesFunnelHistoryStore funnelHistory,
        WbPromotionStatisticsGateway promotionStatistics,
        WbKeywordDailyAnalyticsService keywords,
        WbApiRefreshSchedule schedule,
        ApiSynchronizationStatusService statuses,
        OperationalSnapshotService snapshots,
        SupplyAcceptanceService supplies,
        WbAdvertisingBudgetService budgets,
        WbDailyStockHistoryService dailyStock)
    {
        _preferences = preferences;
        _tokens = tokens;
        _api = api;
        _paidStorage = paidStorage;
        _funnelHistory = funnelHistory;
        _promotionStatistics = promotionStatistics;
        _keywords = keywords;
        _schedule = schedule;
        _statuses = statuses;
        _snapshots = snapshots;
        _supplies = supplies;
        _budgets = budgets;
        _dailyStock = dailyStock;
    }

    /// <summary>Raised after a source was merged and saved; handlers get the whole snapshot.</summary>
    public event EventHandler<WbApiRefreshEventArgs>? DataRefreshed;

    public event EventHandler<WbApiRefreshFailedEventArgs>? RefreshFailed;

    /// <summary>
    /// refreshReports selects the operational sources (products, prices, stocks, sales, funnel,
    /// finance); otherwise the secondary ones (paid storage, advertising, supplies, stock history).
    /// Sources that are not due are reported as cached.
    /// </summary>
    public async Task RunStoreAsync(StoreProfile store, DateTimeOffset now, bool refreshReports, CancellationToken token)
    {
        // A source joins the run when its membership in ReportSources equals refreshReports. The
        // primary run gets those six sources; the secondary run gets every other source in the
        // catalog.
        var sources = WbApiRefreshCatalog.Definitions
            .Select(definition => definition.DataSource)
            .Where(source => ReportSources.Contains(source) == refreshReports)
            .ToArray();
        // With a blank key, each selected source is marked failed and the run returns before the
        // schedule is touched.
        var key = _tokens.Load(store.Id);
        if (string.IsNullOrWhiteSpace(key))
        {
            foreach (var source in sources)
                _statuses.MarkFailed(store, DisplayName(source), now, "В настройках магазина заполните API-ключ.");
            return;
        }
        // Null when nothing has been stored yet. This copy is used only for priming and for cached
        // statuses; merging reloads the snapshot under the gate.
        var current = await _snapshots.LoadWildberriesSourceAsync<WbApiRefreshSnapshot>(store.Id, token).ConfigureAwait(false);
        // The preference is read on every run, so turning paid storage off takes effect on the
        // next run.
        if (!(await _preferences.LoadAsync().ConfigureAwait(false)).IncludePaidStorage)
            sources = sources.Where(source => source != WbApiDataSource.PaidStorage).ToArray();
        IReadOnlyList<WbApiDataSource> due;
        lock (_scheduleGate)
        {
            // After a restart, stored refresh times count as attempts, so fresh data is not reloaded.
            if (_primedStores.Add(store.Id) && current is not null)
                foreach (var (source, refreshedAt) in current.RefreshedAt)
                    _schedule.MarkAttempt(store.Id, source, refreshedAt);
            // Due sources are limited to this run's set and marked attempted at now while still
            // under the lock, before any loading starts. A concurrent run that takes the lock
            // afterwards therefore sees these attempts.
            due = _schedule.GetDue(store.Id, WbApiRefreshCatalog.Defaults, now).Where(sources.Contains).ToArray();
            foreach (var source in due)
                _schedule.MarkAttempt(store.Id, source, now);
        }
        // Only a source without any status yet is reported, so repeated runs raise no events.
        foreach (var source in sources.Except(due))
        {
            // Both conditions are required: the source has no status yet, and the snapshot has a
            // stored refresh time for it. A source that was never refreshed stays without a
            // status.
            if (_statuses.Get(store.Id, DisplayName(source)) is null && current?.RefreshedAt.TryGetValue(source, out var refreshedAt) == true)
                _statuses.MarkCached(store, DisplayName(source), refreshedAt);
        }
        // RefreshSourceAsync handles every error except a requested cancellation. A failing source
        // therefore does not stop the rest of its lane, while cancellation ends the whole WhenAll.
        await Task.WhenAll(WbApiRefreshEndpointLanes.Group(due).Select(async lane =>
        {
            foreach (var source in lane)
                await RefreshSourceAsync(store, key, source, now, token).ConfigureAwait(false);
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// Refreshes only the campaign list of the store and merges it into the stored snapshot; the
    /// advertising statistics stay with the scheduled refresh.
    /// </summary>
    public async Task RefreshAdvertisingCatalogAsync(StoreProfile store, DateTimeOffset now, CancellationToken token)
    {
        // Unlike RunStoreAsync, a missing key here throws to the caller instead of setting a
        // status.
        var key = _tokens.Load(store.Id);
        if (string.IsNullOrWhiteSpace(key))
            throw new InvalidOperationException("В настройках магазина заполните API-ключ.");
        // The network call runs before the gate is taken, so a slow response does not block other
        // stores' saves.
        var campaigns = await _api.GetPromotionCampaignsAsync(key, token).ConfigureAwait(false);
        WbApiRefreshSnapshot merged;
        await _snapshotGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // The snapshot is reloaded inside the gate, so the catalog is merged onto whatever the
            // lanes saved most recently.
            var current = await _snapshots.LoadWildberriesSourceAsync<WbApiRefreshSnapshot>(store.Id, token).ConfigureAwait(false)
                ?? new WbApiRefreshSnapshot { StoreId = store.Id };
            merged = WbAdvertisingSnapshotAccumulator.MergeCatalog(current, campaigns, now);
            await _snapshots.SaveWildberriesSourceAsync(store.Id, merged, now, token).ConfigureAwait(false);
        }
        finally
        {
            _snapshotGate.Release();
        }
        // Raised after the gate is released, so a handler that refreshes again cannot deadlock on
        // the gate.
        DataRefreshed?.Invoke(this, new WbApiRefreshEventArgs { DataSource = WbApiDataSource.Advertising, Snapshot = merged });
    }

    private async Task RefreshSourceAsync(StoreProfile store, string key, WbApiDataSource source, DateTimeOffset now, CancellationToken token)
    {
        var name = DisplayName(source);
        // The running mark uses the run's now; success and failure are stamped with the clock at
        // completion.
        _statuses.MarkRunning(store, name, now);
        try
        {
            // Loading happens outside the gate, so lanes fetch concurrently and only the merge and
            // save are serialized.
            var loaded = await LoadAsync(store, key, source, now, token).ConfigureAwait(false);
            WbApiRefreshSnapshot merged;
            await _snapshotGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                var current = await _snapshots.LoadWildberriesSourceAsync<WbApiRefreshSnapshot>(store.Id, token).ConfigureAwait(false)
                    ?? new WbApiRefreshSnapshot { StoreId = store.Id };
                // Merge and save are stamped with the current time rather than the run's now,
                // because the load may have taken a long while.
                merged = WbApiRefreshSnapshotMerger.Merge(current, loaded, source, DateTimeOffset.UtcNow);
                await _snapshots.SaveWildberriesSourceAsync(store.Id, merged, DateTimeOffset.UtcNow, token).ConfigureAwait(false);
            }
            finally
            {
                _snapshotGate.Release();
            }
            _statuses.MarkSucceeded(store, name, DateTimeOffset.UtcNow);
            DataRefreshed?.Invoke(this, new WbApiRefreshEventArgs { DataSource = source, Snapshot = merged });
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only cancellation of this run's token is rethrown. Any other
            // OperationCanceledException falls through to the next catch and is recorded as a
            // failure.
            throw;
        }
        catch (Exception error)
        {
            // The schedule attempt was already recorded at run start, so a failed source waits for
            // its next due time like a successful one.
            _statuses.MarkFailed(store, name, DateTimeOffset.UtcNow, error.Message);
            RefreshFailed?.Invoke(this, new WbApiRefreshFailedEventArgs { StoreId = store.Id, DataSource = source, Message = error.Message });
        }
    }

    /// <summary>Loads one source into a snapshot that carries only that source's fields.</summary>
    private async Task<WbApiRefreshSnapshot> LoadAsync(StoreProfile store, string key, WbApiDataSource source, DateTimeOffset now, CancellationToken token)
    {
        // The day is taken at a fixed UTC+3 offset. For example, 22:30 UTC becomes 01:30 the next
        // day, so today is that next day.
        var today = DateOnly.FromDateTime(now.ToOffset(TimeSpan.FromHours(3)).DateTime);
        // Starts with only StoreId set; each case adds just its own source's fields for the
        // merger.
        var loaded = new WbApiRefreshSnapshot { StoreId = store.Id };
        switch (source)
        {
            case WbApiDataSource.Products:
                return loaded with { Products = await _api.GetSupplyProductsAsync(key, cancellationToken: token).ConfigureAwait(false) };
            case WbApiDataSource.Prices:
                return loaded with { Prices = await _api.GetProductPricesAsync(key, cancellationToken: token).ConfigureAwait(false) };
            case WbApiDataSource.Stocks:
            {
                loaded = loaded with { Stocks = await _api.GetSupplyStocksAsync(key, null, token).ConfigureAwait(false) };
                // Seller (FBS) stock is secondary: when it fails, WB stock is still saved and the
                // seller stock is marked incomplete.
                try
                {
                    // Products come from the last stored Products refresh. With none stored, the
                    // product list is empty and no size ids are requested.
                    var products = (await _snapshots.LoadWildberriesSourceAsync<WbApiRefreshSnapshot>(store.Id, token).ConfigureAwait(false))?.Products ?? [];
                    var warehouses = await _api.GetSellerWarehousesAsync(key, null, token).ConfigureAwait(false);
                    // Only positive size ids are kept, with each one listed once, for the seller
                    // stock request.
                    var chrtIds = products.SelectMany(product => product.Sizes).Select(size => size.ChrtId).Where(id => id > 0).Distinct().ToArray();
                    var sellerStocks = await _api.GetSellerWarehouseStocksAsync(key, warehouses, chrtIds, null, token).ConfigureAwait(false);
                    return loaded with { SellerStocks = WbSellerStockRecords.Build(sellerStocks, products), SellerStocksComplete = true };
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    // On failure, WB stock still returns and the seller list is empty, flagged
                    // incomplete. The filter excludes cancellation, so a cancelled run still
                    // propagates.
                    return loaded with { SellerStocks = [], SellerStocksComplete = false };
                }
            }
            case WbApiDataSource.Sales:
                // The orders and sales calls run one after the other, in initializer order, over
                // the same day window.
                return loaded with
                {
                    Orders = await _api.GetSupplyOrdersAsync(key, OrderDays, null, token).ConfigureAwait(false),
                    Sales = await _api.GetSupplySalesAsync(key, OrderDays, null, token).ConfigureAwait(false)
                };
            case WbApiDataSource.SalesAnalytics:
            {
                // Finance uses the same policy, so both sources cover the same period for a given
                // day.
                var period = DashboardStartupPeriodPolicy.Create(today);
                var funnel = await _api.GetSalesFunnelHistoryRangeAsync(key, period.From, period.To, null, token).ConfigureAwait(false);
                // The funnel is also upserted into history first; if that upsert throws, the whole
                // source fails.
                await _funnelHistory.UpsertAsync(store.Id, funnel, now, token).ConfigureAwait(false);
                return loaded with { SalesAnalytics = funnel, SalesAnalyticsFrom = period.From, SalesAnalyticsTo = period.To };
            }
            case WbApiDataSource.Finance:
            {
                var period = DashboardStartupPeriodPolicy.Create(today);
                return loaded with
                {
                    Finance = await _api.GetFinanceReportAsync(key, period.From, period.To, null, token).ConfigureAwait(false),
                    FinanceFrom = period.From,
                    FinanceTo = period.To
                };
            }
            case WbApiDataSource.PaidStorage:
            {
                // For a current day D, the range runs from D minus 7 to D minus 1.
                var from = today.AddDays(-PaidStorageDays);
                var to = today.AddDays(-1);
                return loaded with
                {
                    PaidStorage = await _paidStorage.RefreshAsync(store, key, from, to, token).ConfigureAwait(false),
                    PaidStorageFrom = from,
                    PaidStorageTo = to
                };
            }
            case WbApiDataSource.Advertising:
                return await LoadAdvertisingAsync(store, key, today, now, token).ConfigureAwait(false);
            case WbApiDataSource.Supplies:
                // Supplies and stock history write through their own services and return the bare
                // snapshot, so the merge carries no data fields for them.
                await _supplies.SyncAsync(store, null, token).ConfigureAwait(false);
                return loaded;
            case WbApiDataSource.StockHistory:
                await _dailyStock.RefreshAsync(store, key, today, token).ConfigureAwait(false);
                return loaded;
            default:
                // An unhandled source throws, and RefreshSourceAsync records this as that source's
                // failure.
                throw new ArgumentOutOfRangeException(nameof(source));
        }
    }

    /// <summary>
    /// Campaigns, expenses and statistics of the last 30 days. Keyword statistics and budgets are
    /// secondary: their failure is kept as the keyword error and does not fail the source.
    /// </summary>
    private async Task<WbApiRefreshSnapshot> LoadAdvertisingAsync(StoreProfile store, string key, DateOnly today, DateTimeOffset now, CancellationToken token)
    {
        // AdvertisingDays minus one, because the window includes today: today minus 29 through
        // today.
        var from = today.AddDays(-(AdvertisingDays - 1));
        var campaigns = await _api.GetPromotionCampaignsAsync(key, token).ConfigureAwait(false);
        var expenses = await _promotionStatistics.GetExpensesRangeAsync(_api, store.Id, key, from, today, token).ConfigureAwait(false);
        // Statistics are requested for every campaign id just fetched, over the same window as the
        // expenses.
        var statistics = await _promotionStatistics.GetRangeAsync(
            _api, store.Id, key, campaigns.Select(campaign => campaign.Id).ToArray(), from, today, now, token).ConfigureAwait(false);
        var snapshot = new WbApiRefreshSnapshot
        {
            StoreId = store.Id,
            AdvertisingCampaigns = campaigns,
            AdvertisingExpenses = expenses,
            AdvertisingStatistics = statistics,
            AdvertisingFrom = from,
            AdvertisingTo = today
        };
        // Keywords and budgets share one try. A keyword failure skips the budget refresh. A budget
        // failure keeps the keyword fields already set and adds the error message.
        try
        {
            var keywords = await _keywords.LoadCampaignsAsync(key, campaigns, from, today, null, token).ConfigureAwait(false);
            snapshot = snapshot with
            {
                AdvertisingKeywordDailyStatistics = keywords.DailyStatistics,
                AdvertisingKeywordFrom = keywords.From,
                AdvertisingKeywordTo = keywords.To,
                AdvertisingKeywordPeriodWasLimited = keywords.PeriodWasLimited
            };
            await _budgets.RefreshAsync(store.Id, token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            snapshot = snapshot with { AdvertisingKeywordError = error.Message };
        }
        return snapshot;
    }

    /// <summary>
    /// The display name doubles as the status key for every _statuses call.
    /// </summary>
    private static string DisplayName(WbApiDataSource source) => WbApiRefreshCatalog.GetDefinition(source).DisplayName;

    /// <summary>
    /// Only the API client is disposed; no other dependency is released here.
    /// </summary>
    public void Dispose() => _api.Dispose();
}
