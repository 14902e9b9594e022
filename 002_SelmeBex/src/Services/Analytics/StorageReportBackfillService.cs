/*
 * Advances the paid storage history of one store by at most one step per call. For WB, when paid
 * storage is enabled in preferences, it downloads the first missing chunk up to yesterday. For
 * Ozon it either reads back a pending placement report and saves its rows, or requests the next
 * report while the requests of the last day stay under the daily budget. Changed ranges are
 * announced to the analytics store, and the source is marked succeeded only after rows were saved.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services.Api;
using SelmeBex.Services.Security;
using SelmeBex.Services.Synchronization;

namespace SelmeBex.Services.Analytics;

/// <summary>
/// Fills the paid storage history step by step: for WB one missing report chunk per run, for Ozon
/// one placement report per run (requested, then read on a later run once Ozon has built it,
/// within Ozon's daily report budget).
/// </summary>
public sealed class StorageReportBackfillService(
    OzonPlacementReportApiService ozonReports,
    OzonPlacementHistoryStore ozonHistory,
    WbPaidStorageHistoryService wbHistory,
    WbPaidStorageHistoryStore wbStore,
    MarketplaceAnalyticsStore analytics,
    TokenVaultService tokens,
    UserPreferencesService preferences,
    ApiSynchronizationStatusService apiStatus,
    Func<IReadOnlyList<StoreProfile>> storesProvider) : IDisposable
{
    public const string Source = "История хранения";

    public async Task RunStoreAsync(StoreProfile store, DateTimeOffset started, CancellationToken cancellationToken)
    {
        var key = tokens.Load(store.Id);
        // Stores without an API key, or no longer in the provider's current list, are skipped
        // without touching the status.
        if (string.IsNullOrWhiteSpace(key) || !storesProvider().Any(candidate => candidate.Id == store.Id)) return;
        // Dates are taken in a fixed UTC+3 offset, so the day boundary does not follow the
        // machine's local zone.
        var today = DateOnly.FromDateTime(started.ToOffset(TimeSpan.FromHours(3)).DateTime);
        var earliest = MarketplaceHistoryPolicy.GetStoreEarliestDate(store, today);
        if (store.Marketplace == MarketplaceKind.Wildberries)
        {
            if (!(await preferences.LoadAsync().ConfigureAwait(false)).IncludePaidStorage) return;
            var yesterday = today.AddDays(-1);
            // When the earliest allowed date is after yesterday, there is no finished day to
            // download yet.
            if (earliest > yesterday) return;
            var stored = await wbStore.LoadAsync(store.Id, earliest, yesterday, cancellationToken).ConfigureAwait(false);
            var missing = MarketplaceHistoryBackfillPlanner.BuildMissing(earliest, yesterday, stored.Coverage, WbPaidStorageHistoryService.ChunkDays);
            if (missing.Count == 0) return;
            // Only the first missing chunk is fetched, so filling a long history takes several
            // runs.
            var chunk = missing[0];
            await wbHistory.RefreshAsync(store, key, chunk.From, chunk.To, cancellationToken).ConfigureAwait(false);
            analytics.NotifyChanged(store.Id, chunk.From, chunk.To);
        }
        else if (store.Marketplace == MarketplaceKind.Ozon && !string.IsNullOrWhiteSpace(store.ClientId))
        {
            // Both the pending lookup and the request count are bounded by since, the 24 hours
            // before started.
            var since = started.AddDays(-1);
            if (await ozonHistory.LoadPendingRequestAsync(store.Id, since, cancellationToken).ConfigureAwait(false) is { } pending)
            {
                var rows = await ozonReports.ReadAsync(store.ClientId, key, pending.Code, cancellationToken).ConfigureAwait(false);
                // A null result ends the run with nothing saved and the request left pending, so
                // the same code is read again on a later run.
                if (rows is null) return;
                await ozonHistory.SaveAsync(store.Id, pending.From, pending.To, rows, started, cancellationToken).ConfigureAwait(false);
                await ozonHistory.CompleteRequestAsync(store.Id, pending.Code, true, cancellationToken).ConfigureAwait(false);
                analytics.NotifyChanged(store.Id, pending.From, pending.To);
            }
            else
            {
                if (await ozonHistory.CountRequestsAsync(store.Id, since, cancellationToken).ConfigureAwait(false) >= OzonPlacementReportPolicy.DailyReportBudget)
                    return;
                var coverage = await ozonHistory.LoadCoverageAsync(store.Id, cancellationToken).ConfigureAwait(false);
                if (OzonPlacementReportPolicy.Next(today, earliest, coverage, started) is not { } next) return;
                var code = await ozonReports.CreateAsync(store.ClientId, key, next.From, next.To, cancellationToken).ConfigureAwait(false);
                await ozonHistory.RecordRequestAsync(store.Id, new OzonPlacementPendingReport(code, next.From, next.To, started), cancellationToken).ConfigureAwait(false);
                // Requesting a report saves no rows, so the run returns before the success mark.
                return;
            }
        }
        else
        {
            return;
        }
        apiStatus.MarkSucceeded(store, Source, started);
    }

    /// <summary>The clients are owned by the shared HTTP scope; nothing else is held.</summary>
    public void Dispose()
    {
    }
}
