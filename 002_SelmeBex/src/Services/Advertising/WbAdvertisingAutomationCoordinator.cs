/*
 * Runs the advertising automation service once right away and then once a minute in a background
 * loop, skipping any run for which the supplied predicate returns false. Start launches the loop;
 * DisposeAsync cancels the shared token source, waits for the loop to end, then disposes the
 * source. Errors inside a run are caught, so one failed run does not stop later ticks.
 */
namespace SelmeBex.Services.Advertising;

public sealed class WbAdvertisingAutomationCoordinator : IAsyncDisposable
{
    private readonly WbAdvertisingAutomationService _service;
    private Task? _loop;
    private readonly Func<bool> _canRun;
    private readonly CancellationTokenSource _cancellation = new();

    public WbAdvertisingAutomationCoordinator(WbAdvertisingAutomationService service, Func<bool>? canRun = null)
    {
        _service = service;
        // With no predicate given, every tick runs.
        _canRun = canRun ?? (() => true);
    }

    public void Start()
    {
        // A second call after the loop has started does nothing.
        if (_loop is not null)
            return;

        _loop = RunLoopAsync(_cancellation.Token);
    }

    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        // The first run happens immediately instead of waiting a full minute.
        await RunOnceAsync(cancellationToken);
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        // Cancelling the token makes this wait throw OperationCanceledException, which ends the
        // loop and is caught in DisposeAsync.
        while (await timer.WaitForNextTickAsync(cancellationToken))
        {
            await RunOnceAsync(cancellationToken);
        }
    }

    private async Task RunOnceAsync(CancellationToken cancellationToken)
    {
        // The predicate is checked on each tick, so runs can pause and resume without stopping the
        // timer.
        if (!_canRun())
            return;

        try
        {
            await _service.RunDueAsync(DateTimeOffset.Now, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cancellation.Cancel();
        if (_loop is not null)
        {
            try
            {
                // The loop is awaited before the token source is disposed.
                await _loop;
            }
            catch (OperationCanceledException)
            {
            }
        }

        _cancellation.Dispose();
    }
}
