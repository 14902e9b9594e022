/*
 * Keeps the latest synchronization status for each store and data source in memory, guarded by a
 * single lock, and raises Changed after each update. Every Mark method and Report go through
 * Update, which builds a new status record from the requested state, the previous record for that
 * key and an optional source result, then replaces the stored entry.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Synchronization;

public sealed class ApiSynchronizationStatusService(SyncDiagnostics? diagnostics = null)
{
    private readonly object _gate = new();
    /// <summary>
    /// Each store id and source pair holds only its most recent status, so an update overwrites the
    /// old one.
    /// </summary>
    private readonly Dictionary<(string StoreId, string Source), ApiSynchronizationStatus> _statuses = [];

    public SyncDiagnostics? Diagnostics { get; } = diagnostics;

    public event EventHandler<ApiSynchronizationStatusChangedEventArgs>? Changed;

    public IReadOnlyList<ApiSynchronizationStatus> GetAll()
    {
        // Copies into an array under the lock so callers can enumerate the sorted snapshot while
        // other threads keep updating.
        lock (_gate) return _statuses.Values.OrderBy(status => status.StoreName).ThenBy(status => status.Source).ToArray();
    }

    public void MarkRunning(StoreProfile store, string source, DateTimeOffset attemptedAt, string message = "")
        => Update(store, source, ApiSynchronizationState.Running, attemptedAt, message.Trim());

    public void MarkSucceeded(StoreProfile store, string source, DateTimeOffset attemptedAt)
        => Update(store, source, ApiSynchronizationState.Succeeded, attemptedAt, "");

    public void MarkFailed(StoreProfile store, string source, DateTimeOffset attemptedAt, string message)
        => Update(store, source, ApiSynchronizationState.Failed, attemptedAt, message.Trim());

    public void MarkCached(StoreProfile store, string source, DateTimeOffset updatedAt)
        => Update(store, source, ApiSynchronizationState.Cached, updatedAt, "Данные из SQLite");

    public void MarkQueued(StoreProfile store, string source, DateTimeOffset now)
        => Update(store, source, ApiSynchronizationState.Queued, now, "Ожидание очереди");

    public void MarkNotConfigured(StoreProfile store, string source, DateTimeOffset now)
        => Update(store, source, ApiSynchronizationState.NotConfigured, now, "Не подключено");

    /// <summary>
    /// Passes the result on, so its success time, local-data flag and retry time override the
    /// derived values; a null Error becomes an empty message.
    /// </summary>
    public void Report(StoreProfile store, string source, DateTimeOffset at, SyncSourceResult result)
        => Update(store, source, result.State, at, result.Error, result);

    public ApiSynchronizationStatus? Get(string storeId, string source)
    {
        lock (_gate) return _statuses.GetValueOrDefault((storeId, source));
    }

    private void Update(
        StoreProfile store,
        string source,
        ApiSynchronizationState state,
        DateTimeOffset attemptedAt,
        string? message,
        SyncSourceResult? result = null)
    {
        ApiSynchronizationStatus status;
        lock (_gate)
        {
            var key = (store.Id, source);
            _statuses.TryGetValue(key, out var previous);
            status = new ApiSynchronizationStatus
            {
                StoreId = store.Id,
                StoreName = store.Name,
                Marketplace = store.Marketplace,
                Source = source,
                State = state,
                LastAttemptAt = attemptedAt,
                LastSuccessAt = result?.LastSuccessAt
                    ?? (state is ApiSynchronizationState.Succeeded or ApiSynchronizationState.Cached ? attemptedAt : previous?.LastSuccessAt),
                HasLocalData = result?.HasLocalData
                    ?? (state is ApiSynchronizationState.Succeeded or ApiSynchronizationState.Cached || previous?.HasLocalData == true),
                NextRetryAt = result?.NextRetryAt,
                Message = message ?? ""
            };
            _statuses[key] = status;
        }

        // Raised after the lock is released, so handlers can call GetAll or Get without waiting on
        // the gate.
        Changed?.Invoke(this, new ApiSynchronizationStatusChangedEventArgs { Status = status });
    }
}
