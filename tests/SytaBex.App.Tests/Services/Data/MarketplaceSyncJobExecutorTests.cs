/*
 * Runs the marketplace sync job executor, wired much as the application wires it, for one
 * Wildberries store that has no saved API key, with every HTTP call answered 404. The first test
 * traces a primary job and then a prepare job through the analytics store's period states and the
 * status service. The second shows that a failed earlier period is queued again on the next
 * primary pass. The third runs a job through a live scheduler against a store that cannot open its
 * database and checks that every required source is marked failed with the real error.
 */
using System.Net;
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Integrations;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services;
using SelmeBex.Services.Advertising;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Api;
using SelmeBex.Services.Persistence;
using SelmeBex.Services.Security;
using SelmeBex.Services.Supplies;
using SelmeBex.Services.Synchronization;
using SelmeBex.Services.Warehouse;
using SytaBex.App.Tests.TestSupport;

namespace SytaBex.App.Tests.Services.Data;

public sealed class MarketplaceSyncJobExecutorTests : TempFolderTest
{
    /// <summary>
    /// This is the message every source should carry when no key has been saved.
    /// </summary>
    private const string MissingKey = "В настройках магазина заполните API-ключ.";
    private readonly StoreProfile _store = new() { Id = "wb-1", Name = "Магазин WB", Marketplace = MarketplaceKind.Wildberries };
    private readonly ApiSynchronizationStatusService _statuses = new();

    /// <summary>
    /// Wired as App.OnLaunched wires it. The token vault is DPAPI, which holds no key off Windows,
    /// so the run is the "no key yet" one. Services the WB primary and prepare jobs never reach stay null.
    /// </summary>
    private MarketplaceSyncJobExecutor CreateExecutor(MarketplaceAnalyticsStore analyticsStore)
    {
        // All stores and the vault share one temporary data folder, and the analytics store passed
        // in decides where analytics live.
        var data = new DurableAppDataStore(Folder);
        // Every request answers 404, so no job in these tests gets data from the network.
        var http = new HttpClient(new StubHttpHandler(_ => new HttpResponseMessage(HttpStatusCode.NotFound)));
        var tokens = new TokenVaultService(data.RootDirectory);
        var preferences = new UserPreferencesService(data);
        var wbApi = new WbApiClient(http);
        var promotion = new WbPromotionStatisticsGateway();
        var snapshots = OperationalSnapshotService.CreateDefault(data);
        // The single-store delegate feeds the executor, the advertising budget service and the
        // startup plan.
        Func<IReadOnlyList<StoreProfile>> stores = () => [_store];
        var wb = new WbApiRefreshService(preferences, tokens, wbApi,
            new WbPaidStorageHistoryService(wbApi, WbPaidStorageHistoryStore.CreateDefault(data)),
            WbSalesFunnelHistoryStore.CreateDefault(data), promotion, new WbKeywordDailyAnalyticsService(wbApi),
            new WbApiRefreshSchedule(), _statuses, snapshots,
            new SupplyAcceptanceService(SupplyAcceptanceSqliteStore.CreateDefault(data), tokens, wbApi),
            new WbAdvertisingBudgetService(wbApi, new WbAdvertisingBudgetStore(new SqliteApplicationSettingsStore(snapshots.DatabasePath)),
                snapshots, stores, tokens.Load),
            new WbDailyStockHistoryService(wbApi, WbDailyStockHistoryStore.CreateDefault(data)));
        var analytics = new MarketplaceAnalyticsSynchronizationService(analyticsStore,
            new MarketplaceApiService(http, promotion, OzonAccrualCache.CreateDefault(data)), tokens, preferences, _statuses);
        var keyExpiration = new OzonApiKeyExpirationService(http, new SqliteApplicationSettingsStore(analyticsStore.DatabasePath),
            tokens.Load, TimeProvider.System);
        // The null! arguments stand for services these jobs do not use; a job that reached one
        // would fail.
        return new MarketplaceSyncJobExecutor(analyticsStore, analytics, null!, wb, null!, null!, null!, _statuses, stores,
            TimeProvider.System, StartupSyncPlan.Create(stores(), DateOnly.FromDateTime(DateTime.Today)), null!, keyExpiration);
    }

    [Fact]
    public async Task PrimaryJob_QueuesDashboardPeriodsAndRecordsStatus_ThenPrepareQueuesTheHistory()
    {
        var analyticsStore = MarketplaceAnalyticsStore.CreateDefault(new DurableAppDataStore(Folder));
        using var executor = CreateExecutor(analyticsStore);
        // The scheduler is attached but never started, so the periods these jobs queue are
        // recorded in the analytics store without running.
        executor.Attach(new SyncWorkScheduler(executor, TimeProvider.System));

        await executor.ExecuteAsync(new SyncJob(_store.Id, "primary", 0, DateTimeOffset.UtcNow), CancellationToken.None);

        var current = DashboardStartupPeriodPolicy.Create(DateOnly.FromDateTime(DateTime.Today));
        var periods = await analyticsStore.ReadPeriodStatesAsync(_store.Id);
        // The primary job records two periods: the current dashboard period, which fails for the
        // missing key, and one other, left pending.
        Assert.Equal(2, periods.Count);
        Assert.Equal(MarketplaceAnalyticsSyncState.Failed, periods.Single(p => p.From == current.From && p.To == current.To).State);
        Assert.Equal(MarketplaceAnalyticsSyncState.Pending, periods.Single(p => p.From != current.From).State);
        Assert.Equal(MissingKey, (await analyticsStore.ReadAsync(_store, current.From, current.To)).Error);
        foreach (var source in StartupSyncPlan.RequiredSources(_store))
            Assert.Equal((ApiSynchronizationState.Failed, MissingKey), (_statuses.Get(_store.Id, source)?.State, _statuses.Get(_store.Id, source)?.Message));

        await executor.ExecuteAsync(new SyncJob(_store.Id, "prepare", 1, DateTimeOffset.UtcNow), CancellationToken.None);

        // History dates are compared in Moscow time, UTC+3.
        var moscowToday = DateOnly.FromDateTime(DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(3)).DateTime);
        // Except removes the two periods from the primary job, leaving only those the prepare job
        // added.
        var history = (await analyticsStore.ReadPeriodStatesAsync(_store.Id)).Except(periods).ToArray();
        Assert.NotEmpty(history);
        Assert.All(history, period => Assert.Equal(MarketplaceAnalyticsSyncState.Pending, period.State));
        Assert.Equal(MarketplaceHistoryPolicy.GetStoreEarliestDate(_store, moscowToday), history.Min(period => period.From));
        // History reaches from the store's earliest allowed date up to, but not including, today.
        Assert.True(history.Max(period => period.To) < moscowToday);
    }

    [Fact]
    public async Task FailedPreviousPeriod_IsQueuedAgainOnTheNextPass()
    {
        var analyticsStore = MarketplaceAnalyticsStore.CreateDefault(new DurableAppDataStore(Folder));
        using var executor = CreateExecutor(analyticsStore);
        executor.Attach(new SyncWorkScheduler(executor, TimeProvider.System));
        var previous = DashboardStartupPeriodPolicy.Previous(DashboardStartupPeriodPolicy.Create(DateOnly.FromDateTime(DateTime.Today)));
        SyncJob Job(string key) => new(_store.Id, key, 1, DateTimeOffset.UtcNow);
        async Task<MarketplaceAnalyticsSyncState> State() => (await analyticsStore.ReadAsync(_store, previous.From, previous.To)).State;

        await executor.ExecuteAsync(Job("primary"), CancellationToken.None);
        // The period job key is "period:" followed by the start and end dates in yyyy-MM-dd form.
        await executor.ExecuteAsync(Job($"period:{previous.From:yyyy-MM-dd}:{previous.To:yyyy-MM-dd}"), CancellationToken.None);
        Assert.Equal(MarketplaceAnalyticsSyncState.Failed, await State());
        // The next primary pass puts the failed previous period back to pending.
        await executor.ExecuteAsync(Job("primary"), CancellationToken.None);

        Assert.Equal(MarketplaceAnalyticsSyncState.Pending, await State());
    }

    [Fact]
    public async Task FailedJobInScheduler_MarksEveryRequiredSourceOfTheStoreFailed()
    {
        // A folder where the database file should be: the analytics store cannot open it.
        var blocked = Directory.CreateDirectory(Path.Combine(Folder, "blocked.db"));
        // The store is given a directory path where its database file should be, so opening it
        // fails.
        using var executor = CreateExecutor(new MarketplaceAnalyticsStore(blocked.FullName));
        var scheduler = new SyncWorkScheduler(executor, TimeProvider.System);
        executor.Attach(scheduler);
        using var stop = new CancellationTokenSource();
        var loop = scheduler.RunAsync(stop.Token);

        scheduler.Enqueue(_store.Id, "primary", 0);
        // The analytics source is the last one the failure handler marks.
        await WaitUntilAsync(() => _statuses.Get(_store.Id, ApiSynchronizationSources.MarketplaceAnalytics) is not null);
        stop.Cancel();
        // Cancellation stops the scheduler loop, and awaiting it surfaces an
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => loop);

        foreach (var source in StartupSyncPlan.RequiredSources(_store))
        {
            var status = _statuses.Get(_store.Id, source);
            Assert.Equal(ApiSynchronizationState.Failed, status?.State);
            // The message comes from the store failure, not the missing-key text.
            Assert.NotEqual(MissingKey, status?.Message);
            Assert.NotEmpty(status!.Message);
        }
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Up to 500 waits of 20 ms each, about the 10 seconds named in the failure message.
        for (var attempt = 0; attempt < 500 && !condition(); attempt++)
            await Task.Delay(20);
        Assert.True(condition(), "Условие не выполнено за 10 секунд.");
    }
}
