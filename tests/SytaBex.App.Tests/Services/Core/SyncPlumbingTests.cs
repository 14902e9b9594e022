/*
 * Checks the sync job scheduler and the per-store, per-source status service. The scheduler test
 * uses a fake executor whose jobs stay running until the test finishes them, a clock that moves
 * one second per read, a concurrency cap of one store, and a gate delegate that reads a captured
 * local. The channel of started job names shows what ran and in what order. The status test feeds
 * marks and reports for two stores, then checks which fields carry over between states and how
 * many change events fire.
 */
using System.Threading.Channels;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services.Synchronization;

namespace SytaBex.App.Tests.Services.Core;

public sealed class SyncPlumbingTests
{
    [Fact]
    public async Task Scheduler_KeepsOneJobPerStoreLaneCapsStoresAndWaitsForTheGate()
    {
        var executor = new Executor();
        var open = false;
        // The gate lambda reads the local each time it is called, so setting open to true later
        // opens the gate without touching the scheduler.
        var scheduler = new SyncWorkScheduler(executor, new TickingClock(), maximumConcurrentWork: 1, () => open);
        var failures = new List<string>();
        scheduler.Failed += (job, _) => failures.Add(job.Key);
        scheduler.Enqueue("a", "orders", 5);
        scheduler.Enqueue("a", "references", 1);
        scheduler.Enqueue("b", "orders", 1);
        // A second enqueue of a/orders, now at priority 1, does not add a job: only one a/orders
        // starts, ahead of a/references.
        scheduler.Enqueue("a", "orders", 1);

        using var stop = new CancellationTokenSource();
        var loop = scheduler.RunAsync(stop.Token);
        // The gate is still closed, so nothing has started yet.
        Assert.Equal(0, executor.Started.Reader.Count);
        open = true;

        // The raised priority keeps a/orders' first place; store b waits for the one-store cap.
        Assert.Equal("a/orders", await executor.NextAsync());
        // a/references starts while a/orders is still running, so two lanes of one store run
        // together, while store b is held by the one-store cap.
        Assert.Equal("a/references", await executor.NextAsync());
        scheduler.Enqueue("a", "orders", 0);
        scheduler.Enqueue("a", "sales", 1);
        // The executor's exception ends a/orders and reaches the Failed handler, which records the
        // job key.
        executor.Finish("a/orders", new HttpRequestException("HTTP 500"));
        // A key enqueued while it ran is dropped; sales shares the analytics lane, freed now.
        Assert.Equal("a/sales", await executor.NextAsync());
        Assert.Equal(["orders"], failures);
        executor.Finish("a/references");
        executor.Finish("a/sales");
        // b/orders starts only after every job of store a has finished.
        Assert.Equal("b/orders", await executor.NextAsync());
        executor.Finish("b/orders");

        stop.Cancel();
        // Cancelling the token ends RunAsync with an OperationCanceledException, and no further
        // job was started.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => loop);
        Assert.Equal(0, executor.Started.Reader.Count);
    }

    [Fact]
    public void Status_KeepsTheLastSuccessAndLocalDataThroughFailures()
    {
        var service = new ApiSynchronizationStatusService();
        var changes = new List<ApiSynchronizationState>();
        service.Changed += (_, args) => changes.Add(args.Status.State);
        var wb = new StoreProfile { Id = "wb-1", Name = "Бета", Marketplace = MarketplaceKind.Wildberries };
        var ozon = new StoreProfile { Id = "ozon-1", Name = "Альфа", Marketplace = MarketplaceKind.Ozon };
        var ten = new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.Zero);

        service.MarkCached(wb, "Продажи", ten);
        // The failure keeps the earlier success time and local-data flag, and the stored message
        // has its spaces trimmed to "HTTP 401".
        service.MarkFailed(wb, "Продажи", ten.AddMinutes(5), "  HTTP 401  ");
        var failed = service.Get("wb-1", "Продажи")!;
        Assert.Equal((ApiSynchronizationState.Failed, ten, true, "HTTP 401"),
            (failed.State, failed.LastSuccessAt, failed.HasLocalData, failed.Message));

        // Report copies the result's fields, including a last success at 10:01 and a retry time at
        // 10:30.
        service.Report(wb, "Продажи", ten.AddMinutes(6), new SyncSourceResult
        {
            State = ApiSynchronizationState.RetryScheduled, LastSuccessAt = ten.AddMinutes(1), HasLocalData = true,
            NextRetryAt = ten.AddMinutes(30)
        });
        Assert.Equal(ten.AddMinutes(30), service.Get("wb-1", "Продажи")!.NextRetryAt);
        // Marking the job as queued clears NextRetryAt but keeps the last success at 10:01 from
        // the report.
        service.MarkQueued(wb, "Продажи", ten.AddMinutes(7));
        var queued = service.Get("wb-1", "Продажи")!;
        Assert.Equal((ten.AddMinutes(1), (DateTimeOffset?)null), (queued.LastSuccessAt, queued.NextRetryAt));

        // A source with no earlier record fails with no success time and no local data.
        service.MarkFailed(ozon, "Каталог Ozon", ten, "Ошибка");
        var fresh = service.Get("ozon-1", "Каталог Ozon")!;
        Assert.Equal(((DateTimeOffset?)null, false), (fresh.LastSuccessAt, fresh.HasLocalData));
        Assert.Equal(["ozon-1", "wb-1"], service.GetAll().Select(status => status.StoreId));
        // Five marks and reports in total, and each one raised exactly one Changed event.
        Assert.Equal(5, changes.Count);
    }

    private sealed class Executor : ISyncJobExecutor
    {
        /// <summary>
        /// Running jobs are keyed by "store/key" so that Finish can complete the right one.
        /// </summary>
        private readonly Dictionary<string, TaskCompletionSource> _running = [];
        public Channel<string> Started { get; } = Channel.CreateUnbounded<string>();

        public Task ExecuteAsync(SyncJob job, CancellationToken cancellationToken)
        {
            var name = job.StoreId + "/" + job.Key;
            // Continuations run asynchronously, so the scheduler's follow-up work does not run
            // inline on the test thread inside Finish.
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_running) _running[name] = done;
            Started.Writer.TryWrite(name);
            return done.Task;
        }

        public async Task<string> NextAsync()
        {
            // A ten-second timeout makes a job that never starts fail the test instead of hanging
            // it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            return await Started.Reader.ReadAsync(timeout.Token);
        }

        public void Finish(string name, Exception? error = null)
        {
            TaskCompletionSource done;
            // Finishing a name that never started throws from the dictionary lookup.
            lock (_running) done = _running[name];
            if (error is null) done.SetResult(); else done.SetException(error);
        }
    }

    /// <summary>Each read is one second later, so queue order does not hang on the clock's resolution.</summary>
    private sealed class TickingClock : TimeProvider
    {
        private DateTimeOffset _now = DateTimeOffset.UnixEpoch;
        public override DateTimeOffset GetUtcNow() => _now = _now.AddSeconds(1);
    }
}
