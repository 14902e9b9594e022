/*
 * Decides for each store and source whether a load must run and publishes the outcome to the
 * status service. It first reads the last success checkpoint, and if there is none it can take a
 * timestamp from the caller's stored data instead. The load is skipped while that success is
 * younger than the interval. A failed load records an in-memory retry time for that store and
 * source, and later calls return false without loading until that time passes.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services.Api;

namespace SelmeBex.Services.Synchronization;

/// <summary>
/// Единообразно проверяет TTL, выполняет загрузку ресурса и публикует его состояние.
/// </summary>
public sealed class SyncSourceRunner(
    SyncCheckpointStore checkpoints,
    ApiSynchronizationStatusService statuses,
    TimeProvider clock)
{
    private readonly SyncCheckpointStore _checkpoints = checkpoints;
    private readonly ApiSynchronizationStatusService _statuses = statuses;
    private readonly TimeProvider _clock = clock;
    /// <summary>
    /// Retry deadlines keyed by store and source are kept only in memory. They are set on failure,
    /// removed on success and checked before any load starts.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(string StoreId, string Source), DateTimeOffset> _retryAt = new();

    /// <summary>
    /// Выполняет запуск ресурса, если его данные устарели, и записывает успех, неполный кэш или ошибку.
    /// </summary>
    public async Task<bool> RunAsync(
        StoreProfile store,
        string source,
        TimeSpan interval,
        Func<CancellationToken, Task> loadAndSave,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task<DateTimeOffset?>>? restoreTimestamp = null,
        Func<CancellationToken, Task<bool>>? hasLocalData = null)
    {
        var now = _clock.GetUtcNow();
        var lastSuccess = await _checkpoints.ReadSuccessAsync(store.Id, source, cancellationToken);
        // With no checkpoint, the timestamp recovered from already stored data is saved as the
        // checkpoint, so later calls skip this restore.
        if (lastSuccess == null && restoreTimestamp != null)
        {
            var restored = await restoreTimestamp(cancellationToken);
            if (restored != null)
            {
                await _checkpoints.SaveSuccessAsync(store.Id, source, restored.Value, cancellationToken);
                lastSuccess = restored.Value;
            }
        }

        // Short-circuiting means the caller's probe runs only when no success is known and the
        // previous status reported no local data.
        var hadLocalData = lastSuccess != null || _statuses.Get(store.Id, source)?.HasLocalData == true
            || (hasLocalData != null && await hasLocalData(cancellationToken));

        using var operation = _statuses.Diagnostics?.Begin(store.Id, source);

        // Fresh data returns true without loading. For example, with a 30-minute interval and a
        // success 10 minutes ago, the source is marked cached.
        if (lastSuccess != null && now - lastSuccess.Value < interval)
        {
            _statuses.MarkCached(store, source, lastSuccess.Value);
            operation?.Complete(true);
            return true;
        }

        // Inside a pending retry window nothing is loaded. The previous status message is reused
        // as the error so it stays visible until the retry.
        if (_retryAt.TryGetValue((store.Id, source), out var retryAt) && now < retryAt)
        {
            var retryStatus = _statuses.Get(store.Id, source);
            _statuses.Report(store, source, now, new SyncSourceResult
            {
                State = ApiSynchronizationState.RetryScheduled,
                LastSuccessAt = lastSuccess,
                HasLocalData = hadLocalData,
                Error = retryStatus?.Message ?? "",
                NextRetryAt = retryAt
            });
            return false;
        }

        _statuses.Report(store, source, now, new SyncSourceResult
        {
            State = ApiSynchronizationState.Running,
            LastSuccessAt = lastSuccess,
            HasLocalData = hadLocalData
        });

        try
        {
            await loadAndSave(cancellationToken);
            // When restoreTimestamp is given, the completion time is the timestamp found in the
            // newly saved data, falling back to the current time if it yields null.
            var completedAt = restoreTimestamp == null ? _clock.GetUtcNow() : await restoreTimestamp(cancellationToken) ?? _clock.GetUtcNow();
            await _checkpoints.SaveSuccessAsync(store.Id, source, completedAt, cancellationToken);
            _retryAt.TryRemove((store.Id, source), out _);
            _statuses.MarkSucceeded(store, source, completedAt);
            operation?.Complete(false);
            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            operation?.Cancel();
            throw;
        }
        catch (Exception exception)
        {
            // A deferred advertising request supplies its own retry time. Other errors wait one
            // interval from now: a failure at 12:00 with a 15-minute interval blocks loads until
            // 12:15.
            retryAt = exception is AdvertisingRequestDeferredException deferred
                ? deferred.RetryAt
                : _clock.GetUtcNow() + interval;
            _retryAt[(store.Id, source)] = retryAt;
            _statuses.Report(store, source, now, new SyncSourceResult
            {
                State = exception is AdvertisingRequestDeferredException
                    ? ApiSynchronizationState.AdvertisingDataUnavailable : ApiSynchronizationState.RetryScheduled,
                LastSuccessAt = lastSuccess,
                HasLocalData = hadLocalData,
                Error = exception.Message,
                NextRetryAt = retryAt
            });
            return false;
        }
    }
}
