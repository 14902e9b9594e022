/*
 * Polls in the background once a minute and asks the control service to refresh the selected
 * campaign states with the user's normalized check interval, until the coordinator is disposed.
 */
using SelmeBex.Domain.Promotion;

namespace SelmeBex.Services.Advertising;

/// <summary>
/// Runs the promotion-bidder cycle only while this device selected the
/// promotion service and the application stays open.
/// </summary>
public sealed class OzonAdvertisingControlCoordinator(
    OzonAdvertisingControlService service, UserPreferencesService preferences,
    Func<bool>? canRun = null) : IAsyncDisposable
{
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Stays null until Start runs; later Start calls keep the same loop.
    /// </summary>
    private Task? _loop;

    public void Start()
    {
        if (_loop is null)
            _loop = Task.Run(() => RunAsync(_cancellation.Token));
    }

    private async Task RunAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        do
        {
            try
            {
                // In a do-while, continue jumps to the timer wait, so a blocked run just waits for
                // the next tick.
                if (canRun?.Invoke() == false) continue;
                var user = await preferences.LoadAsync();
                var interval = PromotionAutomationPolicy.NormalizeCheckIntervalMinutes(
                    user.WbAdvertisingBidderIntervalMinutes);
                // The tick stays fixed at one minute; the user's interval is only passed through
                // to the service.
                await service.RefreshSelectedStatesAsync(DateTimeOffset.UtcNow,
                    TimeSpan.FromMinutes(interval), token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only cancellation of this loop's own token ends the loop; other cancellations
                // fall into the general catch.
                break;
            }
            catch (Exception)
            {
                // One store or network problem must not stop supervision.
            }
        }
        while (await timer.WaitForNextTickAsync(token));
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels first, awaits the loop, whose tick wait then throws OperationCanceledException,
        // and disposes the source only after that.
        _cancellation.Cancel();
        if (_loop is not null)
        {
            try { await _loop; }
            catch (OperationCanceledException) { }
        }
        _cancellation.Dispose();
    }
}
