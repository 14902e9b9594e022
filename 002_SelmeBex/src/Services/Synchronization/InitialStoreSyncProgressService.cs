/*
 * Tracks the first synchronization of a chosen set of stores and publishes a progress snapshot
 * each time it changes. The tracker subscribes to the status service on construction, then records
 * each status for a listed store and rebuilds the snapshot through
 * InitialStoreSyncSnapshotBuilder. Begin or Include must supply the stores first, because events
 * for stores not in the list are ignored. All state is guarded by _gate, and Changed and the
 * desktop notification are raised after the lock is released, so handlers never run while holding
 * it.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Synchronization;

public sealed class InitialStoreSyncProgressChangedEventArgs : EventArgs
{
    public InitialStoreSyncProgressSnapshot? Progress { get; init; }
}

public sealed class InitialStoreSyncProgressService : IDisposable
{
private readonly ApiSynchronizationStatusService _statusService;
/// <summary>
/// Receives a title and a body, and is called at most once per Begin or Include cycle, when startup
/// first completes.
/// </summary>
private readonly Action<string, string>? _showDesktopNotification;
/// <summary>
/// Injectable clock for start times and elapsed values, defaulting to the system UTC time.
/// </summary>
private readonly Func<DateTimeOffset> _utcNow;
private readonly object _gate = new();
/// <summary>
/// Latest status per store and source pair, for every source of a listed store.
/// </summary>
private readonly Dictionary<(string StoreId, string Source), ApiSynchronizationStatus> _statuses = new();
/// <summary>
/// Only statuses of a store's required sources that reached Succeeded, Cached, Failed,
/// RetryScheduled or NotConfigured. Within a cycle an entry is overwritten but never removed, so a
/// source that later reports another state still counts as finished.
/// </summary>
private readonly Dictionary<(string StoreId, string Source), ApiSynchronizationStatus> _finished = new();
private readonly List<StoreProfile> _stores = [];
private InitialStoreSyncProgressSnapshot? _current;
private DateTimeOffset _startedAt;
private bool _completionNotificationShown;
private bool _disposed;
private bool _dismissed;

public InitialStoreSyncProgressService(
    ApiSynchronizationStatusService statusService,
    Action<string, string>? showDesktopNotification = null,
    Func<DateTimeOffset>? utcNow = null)
{
    _statusService = statusService;
    _showDesktopNotification = showDesktopNotification;
    _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    _statusService.Changed += StatusService_Changed;
}

public event EventHandler<InitialStoreSyncProgressChangedEventArgs>? Changed;

public InitialStoreSyncProgressSnapshot? Current
{
    get
    {
        lock (_gate)
        {
            return _current;
        }
    }
}

public void Begin(StoreProfile store) => Begin(new[] { store });

public void Begin(StartupSyncPlan plan) => Begin(plan.Stores);

/// <summary>
/// Replaces the whole store list and resets timing, flags and both maps. It then replays GetAll, so
/// statuses reported before Begin still count.
/// </summary>
public void Begin(IReadOnlyCollection<StoreProfile> stores)
{
    lock (_gate)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _stores.Clear();
        _stores.AddRange(stores);
        _statuses.Clear();
        _finished.Clear();
        _startedAt = _utcNow();
        _completionNotificationShown = false;
        _dismissed = false;
        foreach (var status in _statusService.GetAll())
        {
            Remember(status);
        }

        _current = BuildSnapshot();
    }

    Publish();
}

/// <summary>
/// A store whose Id is already listed is a no-op and publishes nothing. The start time is reset
/// only when the list was empty, so adding a store keeps the running elapsed time.
/// </summary>
public void Include(StoreProfile store)
{
    lock (_gate)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_stores.Any(item => item.Id == store.Id))
        {
            return;
        }

        if (_stores.Count == 0)
        {
            _startedAt = _utcNow();
        }

        _stores.Add(store);
        _dismissed = false;
        _completionNotificationShown = false;
        foreach (var status in _statusService.GetAll().Where(item => item.StoreId == store.Id))
        {
            Remember(status);
        }

        _current = BuildSnapshot();
    }

    Publish();
}

/// <summary>
/// Hides the snapshot but keeps tracking. Later events still update the maps and can still raise
/// the notification, while Current stays null until Begin or Include runs again.
/// </summary>
public void Dismiss()
{
    lock (_gate)
    {
        _dismissed = true;
        _current = null;
    }

    Publish();
}

private void StatusService_Changed(object? sender, ApiSynchronizationStatusChangedEventArgs args)
{
    string? notificationBody = null;
    lock (_gate)
    {
        // An event that arrives during or after Dispose sees _disposed here and is dropped.
        if (_disposed || !_stores.Any(store => store.Id == args.Status.StoreId))
        {
            return;
        }

        Remember(args.Status);
        var snapshot = InitialStoreSyncSnapshotBuilder.Build(
            _stores,
            _statuses,
            _finished,
            _startedAt,
            _utcNow());
        if (snapshot.IsStartupComplete && !_completionNotificationShown)
        {
            _completionNotificationShown = true;
            // The flag is set before the notification is shown, so a later event that finds
            // startup still complete does not notify again.
            notificationBody = snapshot.FailedSourceCount == 0
                ? "Основные данные всех магазинов готовы."
                : "Не удалось обновить источники: " + string.Join(", ", snapshot.FailedSources) +
                    ". Сохранённые данные доступны.";
        }

        _current = VisibleSnapshot(snapshot);
    }

    Publish();
    if (notificationBody is not null)
    {
        try
        {
            _showDesktopNotification?.Invoke(
                notificationBody.StartsWith("Основные") ? "SytaBex · Данные готовы" : "SytaBex · Обновление не завершено",
                notificationBody);
        }
        catch
        {
            // A notification failure must not affect the durable synchronization state.
        }
    }
}

private void Remember(ApiSynchronizationStatus status)
{
    var store = _stores.FirstOrDefault(item => item.Id == status.StoreId);
    if (store is null)
    {
        return;
    }

    var key = (status.StoreId, status.Source);
    _statuses[key] = status;
    if (StartupSyncPlan.RequiredSources(store).Contains(status.Source, StringComparer.Ordinal) &&
        status.State is ApiSynchronizationState.Succeeded or ApiSynchronizationState.Cached
            or ApiSynchronizationState.Failed or ApiSynchronizationState.RetryScheduled
            or ApiSynchronizationState.NotConfigured)
    {
        _finished[key] = status;
    }
}

private InitialStoreSyncProgressSnapshot? BuildSnapshot()
{
    // An empty store list yields null instead of a snapshot with zero expected sources.
    return _stores.Count == 0
        ? null
        : VisibleSnapshot(InitialStoreSyncSnapshotBuilder.Build(_stores, _statuses, _finished, _startedAt, _utcNow()));
}

private InitialStoreSyncProgressSnapshot? VisibleSnapshot(InitialStoreSyncProgressSnapshot snapshot)
{
    return _dismissed ? null : snapshot;
}

private void Publish()
{
    // Current is read again under the lock, so a handler receives the newest value, even if
    // another thread replaced it since.
    Changed?.Invoke(this, new InitialStoreSyncProgressChangedEventArgs { Progress = Current });
}

public void Dispose()
{
    lock (_gate)
    {
        _disposed = true;
        _stores.Clear();
        _statuses.Clear();
        _finished.Clear();
        _current = null;
    }

    // Unsubscribes after the lock is released.
    _statusService.Changed -= StatusService_Changed;
}
}
