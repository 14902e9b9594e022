/*
 * Keeps a de-duplicated queue of jobs keyed by store and key and dispatches them from a single
 * loop in RunAsync. Enqueue and every finished job signal the loop through a one-slot channel.
 * TakeNext then picks, under a lock, the earliest job among those with the lowest priority number
 * whose lane in its store is free and whose store fits under the cap on busy stores. A taken job
 * moves from pending to busy and leaves busy when its executor returns. An optional predicate
 * pauses dispatch.
 */
using System.Linq;
using System.Threading.Channels;

namespace SelmeBex.Services.Synchronization;

/// <summary>
/// Одна долгая задача приложения: магазин, технический ключ и порядок выполнения.
/// </summary>
/// <param name="StoreId">Идентификатор магазина.</param>
/// <param name="Key">Технический ключ задачи.</param>
/// <param name="Priority">Приоритет выполнения; меньше значит раньше.</param>
/// <param name="QueuedAt">Время постановки в очередь для стабильного порядка.</param>
public sealed record SyncJob(string StoreId, string Key, int Priority, DateTimeOffset QueuedAt)
{
    /// <summary>Группа задач, из которой в одном кабинете одновременно выполняется только одна.</summary>
    public string Lane => Key is "references" or "secondary" or "availability" or "advertising-history" ? Key : "analytics";
}

/// <summary>
/// Долгоживущая очередь синхронизации без привязки к видимому экрану.
/// </summary>
public sealed class SyncWorkScheduler(ISyncJobExecutor executor, TimeProvider clock, int maximumConcurrentWork = 2,
    Func<bool>? canExecute = null)
{
    private readonly ISyncJobExecutor _executor = executor;
    private readonly TimeProvider _clock = clock;
    /// <summary>
    /// Limits distinct stores with running work, not job count, so one store can run several jobs
    /// in different lanes at once.
    /// </summary>
    private readonly int _maximumStores = maximumConcurrentWork;
    private readonly Func<bool>? _canExecute = canExecute;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by store and key, so repeated Enqueue calls for the same job keep a single entry.
    /// </summary>
    private readonly Dictionary<(string StoreId, string Key), SyncJob> _pending = [];
    /// <summary>
    /// Keyed by store and lane, so at most one job per lane runs in each store.
    /// </summary>
    private readonly Dictionary<(string StoreId, string Lane), SyncJob> _busy = [];
    /// <summary>
    /// Dropping writes when full turns the channel into a coalescing flag: many signals while the
    /// loop is busy cause just one extra pass.
    /// </summary>
    private readonly Channel<bool> _wake = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
    {
        FullMode = BoundedChannelFullMode.DropWrite
    });

    /// <summary>
    /// Сообщает об ошибке выполнения задачи.
    /// </summary>
    public event Action<SyncJob, Exception>? Failed;

    /// <summary>
    /// Ставит задачу в очередь или повышает её приоритет, если она уже ожидает.
    /// </summary>
    public void Enqueue(string storeId, string key, int priority)
    {
        lock (_gate)
        {
            var slot = (storeId, key);
            // A job with the same store and key that is already running is not queued again.
            if (_busy.Values.Any(active => active.StoreId == storeId && active.Key == key))
                return;

            // A new job, or a lower priority number, replaces the entry but keeps the original
            // QueuedAt, so its position among equals is preserved. A higher number for a waiting
            // job is ignored.
            if (!_pending.TryGetValue(slot, out var existing) || priority < existing.Priority)
                _pending[slot] = new SyncJob(storeId, key, priority, existing?.QueuedAt ?? _clock.GetUtcNow());
        }
        _wake.Writer.TryWrite(true);
    }

    /// <summary>
    /// Обрабатывает очередь независимо от открытого окна приложения.
    /// </summary>
    public async Task RunAsync(CancellationToken token)
    {
        var running = new List<Task>();
        try
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                running.RemoveAll(task => task.IsCompleted);
                // While dispatch is paused, the loop polls every second instead of waiting on the
                // channel, and jobs already started keep running.
                if (_canExecute?.Invoke() == false)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), _clock, token);
                    continue;
                }
                // Starts every job that can run now before sleeping until the next signal.
                while (TakeNext() is { } job)
                    running.Add(ExecuteAsync(job, token));

                await _wake.Reader.ReadAsync(token);
            }
        }
        finally
        {
            // On cancellation, waits for jobs already started before the exception leaves
            // RunAsync.
            await Task.WhenAll(running);
        }
    }

    private SyncJob? TakeNext()
    {
        if (_canExecute?.Invoke() == false)
            return null;

        lock (_gate)
        {
            var cabinets = _busy.Keys.Select(key => key.StoreId).ToHashSet(StringComparer.Ordinal);
            // DefaultIfEmpty keeps Min from throwing on an empty queue. Only jobs at the lowest
            // pending number qualify: with priorities 0 and 5 pending and the 0 job's lane busy,
            // nothing starts.
            var highestPriority = _pending.Values.Select(item => item.Priority).DefaultIfEmpty(0).Min();
            var next = _pending.Values
                .Where(item =>
                    !_busy.ContainsKey((item.StoreId, item.Lane))
                    && (cabinets.Count < _maximumStores || cabinets.Contains(item.StoreId))
                    && item.Priority == highestPriority)
                .OrderBy(item => item.Priority)
                .ThenBy(item => item.QueuedAt)
                .FirstOrDefault();
            if (next == null)
                return null;

            _pending.Remove((next.StoreId, next.Key));
            _busy[(next.StoreId, next.Lane)] = next;
            return next;
        }
    }

    private async Task ExecuteAsync(SyncJob job, CancellationToken token)
    {
        try
        {
            await _executor.ExecuteAsync(job, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Failed?.Invoke(job, exception);
        }
        finally
        {
            // Frees the lane and wakes the loop so jobs blocked by this lane or by the store cap
            // can start.
            lock (_gate)
                _busy.Remove((job.StoreId, job.Lane));
            _wake.Writer.TryWrite(true);
        }
    }
}
