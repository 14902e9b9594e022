/*
 * Runs the client's license checks and turns the account state into one immutable snapshot for the
 * interface. Start launches a loop that checks once and then every minute, while network and
 * account events either check again or republish. A semaphore taken without waiting lets only one
 * check run; a check that arrives during another is skipped. Each Publish rebuilds the snapshot,
 * re-arms a one-shot expiry timer and raises Changed. DisposeAsync stops the timer, cancels the
 * loop and any running restore, waits for both, then disposes the network monitor.
 */
namespace SelmeBex.Services.Licensing;

/// <summary>
/// RequiresPayment carries the renewal case computed in Publish, so the UI can offer payment only
/// when the server answered and found nothing but an unpaid license.
/// </summary>
public sealed record LicenseAccessSnapshot(bool CanUseApplication, bool IsChecking, string Heading, string Message, bool RequiresPayment = false);

/// <summary>Единственный владелец lifecycle-проверок лицензии клиента.</summary>
public sealed class LicenseAccessCoordinator : IAsyncDisposable
{
    private readonly LicenseAccountService _account;
    private readonly ILicenseNetworkMonitor _network;
    private readonly TimeProvider _clock;
    /// <summary>
    /// One-shot timer that only calls Publish; it is created disarmed and re-armed by
    /// ScheduleExpiry after every publish.
    /// </summary>
    private readonly ITimer _expiryTimer;
    private Task? _loop;
    /// <summary>
    /// Guards the expiry timer so ScheduleExpiry never calls Change on a timer that DisposeAsync
    /// has already disposed.
    /// </summary>
    private readonly object _expiryGate = new();
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Capacity one, acquired with a zero timeout in CheckAsync.
    /// </summary>
    private readonly SemaphoreSlim _checks = new(1, 1);
    /// <summary>
    /// Read by Publish to show the checking heading and message while a restore is in flight.
    /// </summary>
    private bool _checking;
    private bool _disposed;

    public event EventHandler? Changed;
    /// <summary>
    /// Until the first check publishes, access is closed and IsChecking is true.
    /// </summary>
    public LicenseAccessSnapshot Snapshot { get; private set; } = new(false, true,
        "Проверка лицензии", "Для работы SytaBex требуется действующая лицензия и подключение к интернету.");

    public LicenseAccessCoordinator(LicenseAccountService account, ILicenseNetworkMonitor network, TimeProvider? clock = null)
    {
        _account = account; _network = network; _clock = clock ?? TimeProvider.System;
        // Infinite due time and period keep the timer idle until ScheduleExpiry gives it a delay.
        _expiryTimer = _clock.CreateTimer(_ => Publish(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _account.StateChanged += AccountChanged;
        _network.Changed += NetworkChanged;
    }

    /// <summary>
    /// The null-coalescing assignment makes repeated Start calls reuse the one loop.
    /// </summary>
    public void Start() => _loop ??= RunAsync(_lifetime.Token);

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            await CheckAsync(ct);
            // Built on the injected clock so a test TimeProvider can drive the one-minute ticks.
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1), _clock);
            while (await timer.WaitForNextTickAsync(ct)) await CheckAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    public async Task CheckAsync(CancellationToken ct = default)
    {
        // After disposal, checks are ignored instead of touching disposed state.
        if (_disposed) return;
        // Without internet the server is never called: the account is marked offline and the
        // closed state is published at once.
        if (!_network.IsInternetAvailable)
        {
            _account.ConnectionLost(offline: true); Publish(); return;
        }
        // Returns without waiting when another check holds the semaphore, e.g. a loop tick that
        // lands during a network-triggered check.
        if (!await _checks.WaitAsync(0, ct)) return;
        // Either the caller's token or disposal through _lifetime can cancel the restore.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, _lifetime.Token);
        try
        {
            // Publishing before the restore shows the checking state while the request runs.
            _checking = true; Publish();
            // Only cancellation that was asked for is swallowed; any other failure becomes the
            // account's access error, which Publish then shows as the message.
            try { await _account.RestoreAsync(cancellation.Token); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception exception) { _account.VerificationFailed(exception.Message); }
            finally { _checking = false; Publish(); }
        }
        finally { _checks.Release(); }
    }

    private void AccountChanged(object? sender, EventArgs args) => Publish();
    /// <summary>
    /// Losing the network closes access at once; regaining it starts a fresh check.
    /// </summary>
    private async void NetworkChanged(object? sender, EventArgs args)
    {
        if (_disposed) return;
        if (!_network.IsInternetAvailable)
        {
            _account.ConnectionLost(offline: true); Publish();
        }
        else await CheckAsync();
    }

    private void Publish()
    {
        if (_disposed) return;
        // Access needs both a live network and the account's own recent confirmation.
        bool access = _network.IsInternetAvailable && _account.CanUseApplication;
        // Renewal is offered only when online, with no access error, and the account reports that
        // payment is required.
        bool renewal = _network.IsInternetAvailable && !_account.IsOffline && _account.AccessError.Length == 0 && _account.RequiresPayment;
        // A license counts as a trial when either its source or its status marks it as one.
        bool trial = _account.License?.Source == "trial" || _account.License?.Status == "trial";
        // Conditions are tried in order and the first match wins; e.g. when offline, access is
        // false and the offline heading wins before the renewal and checking branches are reached.
        string heading = access ? "Лицензия подтверждена"
            : _account.IsOffline ? "Нет интернета"
            : renewal ? (trial ? "Бесплатные 7 дней закончились" : "Срок лицензии закончился")
            : (_checking && _account.AccessError.Length == 0) ? "Проверка лицензии"
            : (!_account.HasSession && _account.AccessError.Length == 0) ? "Войдите в SytaBex"
            : "Лицензия не подтверждена";
        // Any access error replaces every other message, so failures reported by the account stay
        // visible.
        string message = _account.AccessError.Length > 0 ? _account.AccessError
            : access ? "Доступ открыт."
            : renewal ? "Оплатите лицензию, чтобы продолжить."
            : _checking ? "Проверяем лицензию…"
            : !_account.HasSession ? "Войдите по email."
            : _account.License?.DeviceConflict == true ? "Лицензия занята другим компьютером."
            : "Выберите или оплатите лицензию.";
        Snapshot = new(access, _checking, heading, message, renewal);
        ScheduleExpiry();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void ScheduleExpiry()
    {
        // Null when there is no license or no expiry time; otherwise the time left until the
        // license expires.
        TimeSpan? remaining = _account.License?.ExpiresAt - _clock.GetUtcNow();
        // Positive time left is capped at one day: 30 hours gives 1 day, 2 hours gives 2 hours;
        // each firing republishes and reschedules. With no positive time left, an open snapshot
        // gets a zero due time so the state is recomputed straight away, and a closed one disarms
        // the timer.
        TimeSpan delay = remaining is { } time && time > TimeSpan.Zero
            ? (time < TimeSpan.FromDays(1) ? time : TimeSpan.FromDays(1))
            : Snapshot.CanUseApplication ? TimeSpan.Zero : Timeout.InfiniteTimeSpan;
        lock (_expiryGate)
        {
            // Checked inside the lock so this cannot interleave with disposal.
            if (_disposed) return;
            _expiryTimer.Change(delay, Timeout.InfiniteTimeSpan);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // Setting the flag and disposing the timer under the same lock as ScheduleExpiry.
        lock (_expiryGate)
        {
            _disposed = true;
            _expiryTimer.Dispose();
        }
        // Cancelling ends the periodic loop and any restore running under the linked token.
        _lifetime.Cancel();
        _account.StateChanged -= AccountChanged;
        _network.Changed -= NetworkChanged;
        // RunAsync swallows its own cancellation, so this await completes normally.
        if (_loop is not null) await _loop;
        // Taking and releasing the semaphore waits for a check that is still running before its
        // resources are disposed.
        await _checks.WaitAsync();
        _checks.Release();
        // The coordinator owns the network monitor and disposes it here.
        _network.Dispose();
        _lifetime.Dispose();
    }
}
