/*
 * Runs per-store marketplace synchronization jobs that a SyncWorkScheduler queues and dispatches
 * by string key. Discovery queues a "primary" and an "advertising-history" job for each store,
 * plus every pending analytics period. Completing "primary" queues "references", "secondary" and
 * "prepare", and "prepare" in turn queues periods and "backfills". Status-change events queue
 * "references" or "availability" once their upstream sources succeed, and scheduler failures are
 * written back as failed status sources. Attach must run before any discovery or execution,
 * because every Enqueue call dereferences the attached scheduler.
 */
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Integrations;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services.Advertising;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.MarketplaceReferences;
using SelmeBex.Services.Security;
using SelmeBex.Services.SupplyExcel;
using System.Collections.Concurrent;

namespace SelmeBex.Services.Synchronization;
public sealed class MarketplaceSyncJobExecutor(
    MarketplaceAnalyticsStore queue,
    MarketplaceAnalyticsSynchronizationService analytics,
    MarketplaceReferenceSynchronizationService references,
    WbApiRefreshService wb,
    OzonApiRefreshService ozon,
    SupplyAvailabilityJournalService availability,
    StorageReportBackfillService storage,
    ApiSynchronizationStatusService statuses,
    Func<IReadOnlyList<StoreProfile>> getStores,
    TimeProvider clock,
    StartupSyncPlan startupPlan,
    AdvertisingHistoryBackfillService advertisingHistory,
    OzonApiKeyExpirationService ozonKeyExpiration) : ISyncJobExecutor, IDisposable
{
    /// <summary>
    /// Stays null until Attach runs, and every use is dereferenced with "!".
    /// </summary>
    private SyncWorkScheduler? _scheduler;
    /// <summary>
    /// Used as a concurrent set of store ids. TryAdd succeeds once per store for the lifetime of
    /// this executor, which marks that store's first "primary" run.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _started = new();
    /// <summary>
    /// Subscribes to status changes and scheduler failures; Dispose removes both handlers.
    /// </summary>
    public void Attach(SyncWorkScheduler scheduler)
    {
        _scheduler = scheduler;
        statuses.Changed += SourceChanged;
        scheduler.Failed += JobFailed;
    }

    /// <summary>
    /// Only Succeeded or Cached transitions are acted on. For Wildberries, references are queued
    /// only when both products and prices are good, so whichever finishes second triggers it. For
    /// example, if products succeed while prices are still pending, nothing is queued; when prices
    /// succeed later, both checks pass.
    /// </summary>
    private void SourceChanged(object? sender, ApiSynchronizationStatusChangedEventArgs args)
    {
        if (args.Status.State is not (ApiSynchronizationState.Succeeded or ApiSynchronizationState.Cached)) return;
        var store = getStores().FirstOrDefault(s => s.Id == args.Status.StoreId);
        if (store is null) return;
        // Display names are looked up on each event, and First throws if the catalog lacks that
        // data source.
        var products = WbApiRefreshCatalog.Definitions.First(d => d.DataSource == WbApiDataSource.Products).DisplayName;
        var prices = WbApiRefreshCatalog.Definitions.First(d => d.DataSource == WbApiDataSource.Prices).DisplayName;
        if (args.Status.Source == "Каталог Ozon"
            || ((args.Status.Source == products || args.Status.Source == prices) && SourceSucceeded(products) && SourceSucceeded(prices)))
            _scheduler!.Enqueue(store.Id, "references", 1);
        var stocks = WbApiRefreshCatalog.Definitions.First(d => d.DataSource == WbApiDataSource.Stocks).DisplayName;
        if (args.Status.Source == stocks || args.Status.Source == "Поставки Ozon")
            _scheduler!.Enqueue(store.Id, "availability", 1);
        // Reads the store's stored status for a source; a missing entry counts as not succeeded.
        bool SourceSucceeded(string source)
        {
            var status = statuses.Get(store.Id, source)?.State;
            return status is ApiSynchronizationState.Succeeded or ApiSynchronizationState.Cached;
        }
    }
    /// <summary>
    /// Maps a failed job to the status source it reports under. Period keys, "advertising-history"
    /// and any unlisted key fall through to the default title.
    /// </summary>
    private void JobFailed(SyncJob job, Exception error)
    {
        var store = getStores().FirstOrDefault(s => s.Id == job.StoreId);
        if (store is null) return;
        var title = job.Key switch
        {
            "references" => "Справочные данные",
            "secondary" => "Фоновое обновление",
            "backfills" => "История",
            "prepare" => "Подготовка фоновых периодов",
            "availability" => "Журнал наличия",
            _ => "Период аналитики"
        };
        // A failed "primary" marks every source the startup plan requires for that store, not a
        // single title.
        var sources = job.Key == "primary" ? StartupSyncPlan.RequiredSources(store) : new[] { title };
        foreach (var source in sources) statuses.MarkFailed(store, source, clock.GetUtcNow(), error.Message);
    }

    public void Dispose()
    {
        statuses.Changed -= SourceChanged;
        if (_scheduler is not null) _scheduler.Failed -= JobFailed;
    }

    /// <summary>
    /// Each store gets its "primary" job at priority 0 and its advertising history at priority 2,
    /// then the pending periods are queued.
    /// </summary>
    public async Task DiscoverAsync(CancellationToken token)
    {
        foreach (var store in getStores())
        {
            _scheduler!.Enqueue(store.Id, "primary", 0);
            _scheduler!.Enqueue(store.Id, "advertising-history", 2);
        }
        await DiscoverQueueAsync(token);
    }

    /// <summary>
    /// Stores are handled one by one, so an error in one store is recorded against it and the loop
    /// moves on to the next.
    /// </summary>
    public async Task DiscoverQueueAsync(CancellationToken token)
    {
        foreach (var store in getStores())
        {
            try
            {
                await EnqueuePeriodsAsync(store, token);
                // Clears an earlier queue failure once queuing works again.
                if (statuses.Get(store.Id, "Очередь аналитики")?.State == ApiSynchronizationState.Failed)
                    statuses.MarkSucceeded(store, "Очередь аналитики", clock.GetUtcNow());
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only cancellation of this token propagates; an OperationCanceledException from
                // elsewhere is recorded as an ordinary failure.
                throw;
            }
            catch (Exception error)
            {
                statuses.MarkFailed(store, "Очередь аналитики", clock.GetUtcNow(), error.Message);
            }
        }
    }

    private async Task EnqueuePeriodsAsync(StoreProfile store, CancellationToken token)
    {
        // The current period comes from the local date, while "today" for prioritising uses a
        // fixed UTC+3 offset, so the two can differ by a day near midnight.
        var current = DashboardStartupPeriodPolicy.Create(DateOnly.FromDateTime(clock.GetLocalNow().DateTime));
        var previous = DashboardStartupPeriodPolicy.Previous(current);
        var moscowToday = DateOnly.FromDateTime(clock.GetUtcNow().ToOffset(TimeSpan.FromHours(3)).Date);
        foreach (var period in await queue.ReadPeriodStatesAsync(store.Id, token))
        {
            // Only Pending periods are queued; claimed or finished periods are skipped.
            if (period.State != MarketplaceAnalyticsSyncState.Pending) continue;
            var priority = MarketplaceHistoryQueuePriority.Resolve(store.Marketplace,
                new MarketplaceHistoryPeriod(period.From, period.To), current, previous, moscowToday);
            // The key encodes both bounds as yyyy-MM-dd so the default branch of ExecuteAsync can
            // parse them back.
            _scheduler!.Enqueue(store.Id, $"period:{period.From:yyyy-MM-dd}:{period.To:yyyy-MM-dd}", priority);
        }
    }

    public async Task ExecuteAsync(SyncJob job, CancellationToken token)
    {
        var store = getStores().FirstOrDefault(s => s.Id == job.StoreId);
        // An unknown store ends the job silently, with no diagnostics and no status.
        if (store is null) return;
        using var operation = statuses.Diagnostics?.Begin(store.Id, job.Key, queuedAt: job.QueuedAt);
        var started = clock.GetUtcNow();
        switch (job.Key)
        {
            case "prepare":
                await analytics.PrepareBackgroundAsync(store, started, token);
                await EnqueuePeriodsAsync(store, token);
                _scheduler!.Enqueue(store.Id, "backfills", 2);
                break;
            case "references":
                await references.RunStoreAsync(store, started, token);
                break;
            case "availability":
                await availability.RunStoreAsync(store, started, token);
                break;
            case "secondary":
                if (store.Marketplace == MarketplaceKind.Wildberries)
                    await wb.RunStoreAsync(store, started, refreshReports: false, token);
                else
                    await ozon.RunAdvertisingAsync(store, started, token);
                break;
            case "backfills":
                await analytics.RunBackfillsAsync(store, started, token);
                await storage.RunStoreAsync(store, started, token);
                break;
            case "advertising-history":
                await advertisingHistory.RunStoreAsync(store, started, token);
                break;
            case "primary":
                // The first "primary" for a store uses the startup plan's period; later runs
                // recompute it from the current local date.
                var currentPeriod = _started.TryAdd(store.Id, 0)
                    ? startupPlan.Period
                    : DashboardStartupPeriodPolicy.Create(DateOnly.FromDateTime(clock.GetLocalNow().DateTime));
                // Analytics, the marketplace refresh and the Ozon key check run concurrently. Ozon
                // operational data starts only after all three finish.
                await Task.WhenAll(
                    analytics.RunPrimaryAsync(store, started, token, currentPeriod),
                    store.Marketplace == MarketplaceKind.Wildberries
                        ? wb.RunStoreAsync(store, started, refreshReports: true, token)
                        : ozon.RunCatalogAsync(store, started, token),
                    ozonKeyExpiration.RefreshIfDueAsync(store, token));
                if (store.Marketplace == MarketplaceKind.Ozon)
                    await ozon.RunOperationalAsync(store, started, token, currentPeriod);
                // These follow-up jobs are queued only when the primary work completes without
                // throwing.
                _scheduler!.Enqueue(store.Id, "references", 1);
                _scheduler!.Enqueue(store.Id, "secondary", 1);
                _scheduler!.Enqueue(store.Id, "prepare", 1);
                break;
            default:
                // Expects "period:from:to". A key with any other number of colon-separated parts
                // is ignored, and a malformed date makes ParseExact throw.
                var parts = job.Key.Split(':');
                if (parts.Length != 3) break;
                var from = DateOnly.ParseExact(parts[1], "yyyy-MM-dd");
                var to = DateOnly.ParseExact(parts[2], "yyyy-MM-dd");
                // A null result means nothing could be claimed for this range, so no analytics run
                // follows.
                var period = await queue.ClaimNextAsync(started, store.Id, from, to, token);
                if (period is not null)
                    await analytics.ExecutePeriodAsync(store, period, job.Priority == 2 ? "История аналитики" : "Период сравнения и аналитика", token, true);
                break;
        }
        // Reached only on normal completion; if a step throws, the operation is disposed without
        // Complete.
        operation?.Complete(false);
    }
}
