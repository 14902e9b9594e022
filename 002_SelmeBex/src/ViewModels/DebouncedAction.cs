using System.Threading;

namespace SelmeBex.ViewModels;

/// <summary>
/// Coalesces repeated Queue calls into one run of the action after the delay. With runOnUiThread the
/// await resumes on the captured context, so a run queued from the UI thread also runs the action
/// there; otherwise it runs on the thread pool. With runFirstImmediately the first Queue after a
/// quiet delay runs the action at once and only the calls after it are coalesced.
/// </summary>
internal sealed class DebouncedAction : IDisposable
{
    private readonly TimeSpan _delay;
    private readonly Action _action;
    private readonly bool _restartDelayOnQueue;
    private readonly TimeProvider _clock;
    private readonly bool _runOnUiThread;
    private readonly bool _runFirstImmediately;
    private long? _lastRun;
    private CancellationTokenSource? _pending;
    private bool _disposed;

    public DebouncedAction(
        TimeSpan delay,
        Action action,
        bool restartDelayOnQueue = true,
        TimeProvider? clock = null,
        bool runOnUiThread = true,
        bool runFirstImmediately = false)
    {
        _delay = delay;
        _action = action;
        _restartDelayOnQueue = restartDelayOnQueue;
        _clock = clock ?? TimeProvider.System;
        _runOnUiThread = runOnUiThread;
        _runFirstImmediately = runFirstImmediately;
    }

    public void Queue()
    {
        // When restartDelayOnQueue is false, a run that is already pending keeps its first
        // deadline, and later Queue calls are ignored until it fires or is cancelled.
        if (_disposed || (!_restartDelayOnQueue && _pending is not null)) return;
        if (_runFirstImmediately && _pending is null
            && (_lastRun is not { } lastRun || _clock.GetElapsedTime(lastRun) >= _delay))
        {
            Run();
            return;
        }

        Cancel();
        var debounce = new CancellationTokenSource();
        _pending = debounce;
        _ = RunAsync(debounce);
    }

    public void Flush()
    {
        // Flush does nothing when no run is pending. Otherwise it cancels the timer and runs the
        // action at once.
        if (_pending is null) return;
        Cancel();
        Run();
    }

    private void Run()
    {
        _lastRun = _clock.GetTimestamp();
        _action();
    }

    private async Task RunAsync(CancellationTokenSource debounce)
    {
        try
        {
            await Task.Delay(_delay, _clock, debounce.Token).ConfigureAwait(_runOnUiThread);
            debounce.Token.ThrowIfCancellationRequested();
            // A later Queue, Flush or Dispose may have replaced or cleared _pending during the
            // delay. Only the latest source may run the action.
            if (_disposed || !ReferenceEquals(_pending, debounce)) return;
            _pending = null;
            Run();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // _pending is cleared only while it still points at this source, so a newer queued run
            // is not lost.
            if (ReferenceEquals(_pending, debounce)) _pending = null;
            debounce.Dispose();
        }
    }

    private void Cancel()
    {
        var pending = _pending;
        _pending = null;
        pending?.Cancel();
    }

    public void Dispose()
    {
        _disposed = true;
        Cancel();
    }
}
