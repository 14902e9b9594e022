/*
 * Runs one startup primary job for an Ozon store end to end against canned Ozon responses and
 * checks what lands in each store. The test wires the refresh, analytics and key-expiration
 * services into a MarketplaceSyncJobExecutor and attaches a scheduler. It then runs the job once
 * and reads back the analytics period, the daily metrics, the latest operational report, the
 * status of each source and the first-sync progress.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services;
using SelmeBex.Services.Advertising;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Api;
using SelmeBex.Services.Operational;
using SelmeBex.Services.Persistence;
using SelmeBex.Services.Synchronization;
using SytaBex.App.Tests.TestSupport;

namespace SytaBex.App.Tests.Jobs.Reports;

/// <summary>
/// Shares the ReportWorld collection, so it never runs beside other tests that redirect the data
/// folder.
/// </summary>
[Collection(ReportWorld.Name)]
public sealed class SyncJobTests
{
    /// <summary>
    /// The startup "primary" job of an Ozon store, run by the executor the scheduler guards (its
    /// licence gate stays closed): analytics, catalog, prices and sales with stocks land in SQLite,
    /// and the first-sync progress completes with its notification.
    /// </summary>
    [Fact]
    public async Task OzonPrimaryJob_FillsTheStoresAndCompletesTheFirstSync()
    {
        var yesterday = DateOnly.FromDateTime(DateTime.Today).AddDays(-1);
        // Answers by request path. The analytics row gives product 111 on yesterday's date with
        // metrics 1500 and 3, the stocks endpoint gives 7 available for SKU 111, and any other
        // path gets an empty object.
        using var world = new ReportWorld(request => StubHttpHandler.Json(request.RequestUri!.AbsolutePath switch
        {
            "/v1/analytics/data" => $$$"""{"result":{"data":[{"dimensions":[{"id":"111","name":"Чайник"},{"id":"{{{yesterday:yyyy-MM-dd}}}"}],"metrics":[1500,3]}]}}""",
            "/v1/finance/accrual/by-day" => """{"accruals":[]}""",
            "/v1/analytics/stocks" => """{"items":[{"sku":"111","available_stock_count":7}]}""",
            "/v2/product/info/stocks-by-warehouse/fbs" => """{"products":[]}""",
            _ => "{}"
        }));
        var store = StoreCatalogService.SaveStore("ozon-1", "Озон", null, MarketplaceKind.Ozon, clientId: "42");
        // Saves a key under the store's id in the token vault the refresh services read.
        world.Tokens.Save(store.Id, "ozon-key");
        var clock = TimeProvider.System;
        var notifications = new List<string>();
        // Only each notification's title is kept, so the last assertion can check exactly which
        // notifications fired.
        using var progress = new InitialStoreSyncProgressService(world.Statuses, (title, _) => notifications.Add(title));
        // Built from the stores saved so far, here only ozon-1; the assertions read back the
        // plan's period.
        var plan = StartupSyncPlan.Create(StoreCatalogService.GetStores(), DateOnly.FromDateTime(DateTime.Today));
        // Begun before the job runs, so the job's completion can mark the first sync as finished.
        progress.Begin(plan);
        var promotion = new WbPromotionStatisticsGateway();
        var accruals = OzonAccrualCache.CreateDefault(world.Data);
        var ozon = new OzonApiRefreshService(world.Preferences, world.Tokens, new MarketplaceApiService(world.Client(), promotion, accruals),
            new OzonPerformanceApiService(world.Client(), reportQueue: new OzonAdvertisingReportQueue(world.AdvertisingHistory, clock)),
            new OzonSellerStockApiService(world.Client()), world.Catalog, world.Statuses, world.Snapshots, world.DailyMetrics, world.Analytics,
            new SyncSourceRunner(new SyncCheckpointStore(world.Analytics.DatabasePath), world.Statuses, clock), world.OzonAdvertising,
            world.Operational, world.References, world.CatalogRefresh,
            new OzonDeliverySyncService(new OzonDeliveryReportApi(world.Client()), world.Deliveries, clock));
        var analytics = new MarketplaceAnalyticsSynchronizationService(world.Analytics,
            new MarketplaceApiService(world.Client(), promotion, accruals), world.Tokens, world.Preferences, world.Statuses);
        var keyExpiration = new OzonApiKeyExpirationService(world.Client(),
            new SqliteApplicationSettingsStore(world.Analytics.DatabasePath), world.Tokens.Load, clock);
        // The services a primary job of an Ozon store never reaches stay null.
        using var executor = new MarketplaceSyncJobExecutor(world.Analytics, analytics, null!, null!, ozon, null!, null!,
            world.Statuses, StoreCatalogService.GetStores, clock, plan, null!, keyExpiration);
        // Attached before the job runs; the delegate that returns false is the closed licence
        // gate.
        executor.Attach(new SyncWorkScheduler(executor, clock, 2, () => false));

        // Awaits the job directly on the executor rather than queuing it through the scheduler.
        await executor.ExecuteAsync(new SyncJob(store.Id, "primary", 0, clock.GetUtcNow()), CancellationToken.None);

        var period = await world.Analytics.ReadAsync(store, plan.Period.From, plan.Period.To);
        Assert.Equal(MarketplaceAnalyticsSyncState.Succeeded, period.State);
        var input = Assert.Single(period.RawSnapshot!.OzonInputs);
        // The stub's metrics come back as revenue 1500 and 3 orders for product 111.
        Assert.Equal(("111", 3, 1500m), (input.ProductId, input.Orders, input.OrderRevenue));
        var day = Assert.Single(await world.DailyMetrics.LoadAsync(store.Id, MarketplaceKind.Ozon, plan.Period.From, plan.Period.To));
        // The same figures are stored per day as well, dated yesterday, as in the stub's
        // dimension.
        Assert.Equal((yesterday, 3, 1500m), (day.Date, day.Orders, day.Revenue));
        var row = Assert.Single((await world.Snapshots.LoadLatestReportAsync(store.Id))!.Report.Rows);
        // The stock of 7 from the stocks endpoint reaches the single row of the latest report.
        Assert.Equal(("111", 7), (row.ProductId, row.StockQuantity));
        // Each required source must report Succeeded; a source with no status gives null and fails
        // the check.
        Assert.All(StartupSyncPlan.RequiredSources(store),
            source => Assert.Equal(ApiSynchronizationState.Succeeded, world.Statuses.Get(store.Id, source)?.State));
        Assert.True(progress.Current!.IsStartupComplete);
        // Exactly one notification, the data-ready title, and no other.
        Assert.Equal(["SytaBex · Данные готовы"], notifications);
    }
}
