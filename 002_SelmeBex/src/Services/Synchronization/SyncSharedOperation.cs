using System.Collections.Concurrent;

namespace SelmeBex.Services.Synchronization;

/// <summary>
/// Runs at most one operation per key: callers asking for a key that is already running share its
/// task. The work itself gets the owner's lifetime token, so one caller giving up does not cancel
/// it for the others; each caller's own token only ends its wait.
/// </summary>
public sealed class SyncSharedOperation<T>(CancellationToken lifetime)
{
    private readonly ConcurrentDictionary<string, Lazy<Task<T>>> _running = new(StringComparer.Ordinal);

    public Task<T> RunAsync(string key, Func<CancellationToken, Task<T>> work, CancellationToken cancellationToken)
    {
        lifetime.ThrowIfCancellationRequested();
        Lazy<Task<T>> operation = null!;
        operation = new Lazy<Task<T>>(() => RunAndRemoveAsync(key, work, operation));
        // The closure reads the variable after GetOrAdd, so only the stored instance removes itself.
        operation = _running.GetOrAdd(key, operation);
        return operation.Value.WaitAsync(cancellationToken);
    }

    /// <summary>Waits for every running operation; their failures stay with their callers.</summary>
    public Task DrainAsync() => Task.WhenAll(_running.Values.Select(operation =>
        operation.Value.ContinueWith(static _ => { }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default)));

    private async Task<T> RunAndRemoveAsync(string key, Func<CancellationToken, Task<T>> work, Lazy<Task<T>> self)
    {
        try
        {
            await Task.Yield();
            return await work(lifetime).ConfigureAwait(false);
        }
        finally
        {
            _running.TryRemove(new KeyValuePair<string, Lazy<Task<T>>>(key, self));
        }
    }
}
