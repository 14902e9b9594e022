using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services.Api;
using SelmeBex.Services.Security;
using SelmeBex.Services.Synchronization;

namespace SelmeBex.Services.Analytics;

/// <summary>
/// Runs the analytics queue of the store: loads the raw analytics of claimed periods into the
/// analytics store, plans the history periods and re-queues periods stored in an older format.
/// </summary>
public sealed class MarketplaceAnalyticsSynchronizationService : IDisposable
{
    private static readonly TimeSpan PrimaryRefreshInterval = TimeSpan.FromHours(1);
    private readonly MarketplaceAnalyticsStore _store;
    private readonly MarketplaceApiService _api;
    private readonly TokenVaultService _tokens;
    private readonly ApiSynchronizationStatusService _statuses;

    public MarketplaceAnalyticsSynchronizationService(
        MarketplaceAnalyticsStore store,
        MarketplaceApiService api,
        TokenVaultService tokens,
        UserPreferencesService preferences,
        ApiSynchronizationStatusService statuses)
    {
        _store = store;
        _api = api;
        _tokens = tokens;
        _statuses = statuses;
    }

    /// <summary>
    /// Queues the current and previous dashboard periods and loads the current one at once. When
    /// it is still fresh, the summary source is reported as cached.
    /// </summary>
    public async Task RunPrimaryAsync(StoreProfile store, DateTimeOffset started, CancellationToken token, DashboardDatePeriod currentPeriod)
    {
        const string source = ApiSynchronizationSources.MarketplaceAnalytics;
        var previous = DashboardStartupPeriodPolicy.Previous(currentPeriod);
        await _store.RequestAsync(store, currentPeriod.From, currentPeriod.To, started, refreshInterval: PrimaryRefreshInterval, cancellationToken: token).ConfigureAwait(false);
        await _store.RequestAsync(store, previous.From, previous.To, started, cancellationToken: token, retryFailed: true).ConfigureAwait(false);
        if (await _store.ClaimNextAsync(started, store.Id, currentPeriod.From, currentPeriod.To, token).ConfigureAwait(false) is { } claimed)
        {
            await ExecutePeriodAsync(store, claimed, source, token, true).ConfigureAwait(false);
            return;
        }
        var stored = await _store.ReadAsync(store, currentPeriod.From, currentPeriod.To, token).ConfigureAwait(false);
        if (stored.State == MarketplaceAnalyticsSyncState.Succeeded)
            _statuses.MarkCached(store, source, stored.CompletedAt ?? started);
        else if (stored.State == MarketplaceAnalyticsSyncState.Failed)
            _statuses.MarkFailed(store, source, started, stored.Error);
    }

    /// <summary>
    /// Loads the claimed period from the marketplace and completes it, or records the failure on
    /// the period (and on the source when reportStatus is set).
    /// </summary>
    public async Task ExecutePeriodAsync(StoreProfile store, MarketplaceAnalyticsPeriod period, string source, CancellationToken token, bool reportStatus)
    {
        var key = _tokens.Load(store.Id);
        if (reportStatus) _statuses.MarkRunning(store, source, DateTimeOffset.UtcNow, $"{period.From:dd.MM.yyyy}–{period.To:dd.MM.yyyy}");
        try
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new InvalidOperationException("В настройках магазина заполните API-ключ.");
            var raw = await _api.LoadRawAsync(store, key, period.From, period.To, token).ConfigureAwait(false);
            await _store.CompleteAsync(period, raw, DateTimeOffset.UtcNow, token).ConfigureAwait(false);
            if (reportStatus) _statuses.MarkSucceeded(store, source, DateTimeOffset.UtcNow);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception error)
        {
            await _store.FailAsync(period, error.Message, DateTimeOffset.UtcNow, CancellationToken.None).ConfigureAwait(false);
            if (reportStatus) _statuses.MarkFailed(store, source, DateTimeOffset.UtcNow, error.Message);
        }
    }

    /// <summary>Queues every history period that no stored period covers yet; a failed one covers nothing.</summary>
    public async Task PrepareBackgroundAsync(StoreProfile store, DateTimeOffset started, CancellationToken token)
    {
        var covered = (await _store.ReadPeriodStatesAsync(store.Id, token).ConfigureAwait(false))
            .Where(period => period.State != MarketplaceAnalyticsSyncState.Failed)
            .Select(period => new MarketplaceHistoryPeriod(period.From, period.To))
            .ToArray();
        var today = DateOnly.FromDateTime(started.ToOffset(TimeSpan.FromHours(3)).DateTime);
        foreach (var period in MarketplaceHistoryBackfillPlanner.Build(store, today, covered))
            await _store.RequestAsync(store, period.From, period.To, started, cancellationToken: token, retryFailed: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Brings stored periods up to the current payload format: WB warehouse orders and sales are
    /// added in place; periods without advertising (WB) or finance payloads (Ozon) are loaded again.
    /// </summary>
    public async Task RunBackfillsAsync(StoreProfile store, DateTimeOffset started, CancellationToken token)
    {
        var reload = store.Marketplace == MarketplaceKind.Wildberries
            ? await _store.GetPeriodsWithoutAdvertisingDataAsync(store.Id, token).ConfigureAwait(false)
            : await _store.OzonPeriodsMissingFinanceAsync(store.Id, token).ConfigureAwait(false);
        foreach (var period in reload)
            await _store.RequestAsync(store, period.From, period.To, started, forceRefresh: true, cancellationToken: token).ConfigureAwait(false);
        if (store.Marketplace != MarketplaceKind.Wildberries) return;
        var key = _tokens.Load(store.Id);
        if (string.IsNullOrWhiteSpace(key)) return;
        foreach (var period in await _store.GetPeriodsMissingWarehouseDataAsync(store.Id, token).ConfigureAwait(false))
        {
            var orders = await _api.LoadWildberriesWarehouseOrdersAsync(store, key, period.From, period.To, token).ConfigureAwait(false);
            await _store.CompleteWarehouseOrderBackfillAsync(period, orders, DateTimeOffset.UtcNow, token).ConfigureAwait(false);
        }
        foreach (var period in await _store.ListPeriodsAsync(store.Id, token).ConfigureAwait(false))
        {
            var sales = await _api.LoadWildberriesWarehouseSalesAsync(store, key, period.From, period.To, token).ConfigureAwait(false);
            await _store.CompleteWarehouseSaleBackfillAsync(period, sales, DateTimeOffset.UtcNow, token).ConfigureAwait(false);
        }
    }

    public void Dispose() => _api.Dispose();
}
