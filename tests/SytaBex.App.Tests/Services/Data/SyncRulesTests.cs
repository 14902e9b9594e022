/*
 * Tests the rules that decide when data is fetched again: the persisted checkpoints and retry
 * schedule of SyncSourceRunner, and the history backfill plans of
 * MarketplaceHistoryBackfillPlanner, including the plan for the Wildberries paid storage report. A
 * hand-set clock drives time. Runners and stores are rebuilt over the same database file to show
 * that state survives on disk. The expected dates are traced from the inputs, so changing a chunk
 * size, a start day or a retry delay shows up here.
 */
using System.Net;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Api;
using SelmeBex.Services.Synchronization;
using SytaBex.App.Tests.TestSupport;
using static SytaBex.App.Tests.TestSupport.StubHttpHandler;

namespace SytaBex.App.Tests.Services.Data;

public sealed class SyncRulesTests : TempFolderTest
{
    /// <summary>
    /// A TimeProvider whose time moves only when the test sets Now, so checkpoint ages and retry
    /// times come out exact.
    /// </summary>
    private sealed class ManualClock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private static readonly StoreProfile Wb = new() { Id = "wb", Name = "WB", Marketplace = MarketplaceKind.Wildberries };

    [Fact]
    public async Task Checkpoints_SurviveRestart_RestoreFromLocalData_AndFailuresWaitForTheRetryTime()
    {
        var path = Path.Combine(Folder, "sytabex-analytics.db");
        var started = new DateTimeOffset(2025, 3, 1, 9, 0, 0, TimeSpan.Zero);
        var clock = new ManualClock(started);
        var interval = TimeSpan.FromMinutes(30);
        var loads = 0;
        // Counts real loads; the count stays unchanged whenever the runner serves the checkpoint
        // instead of calling Load.
        Task Load(CancellationToken _) { loads++; return Task.CompletedTask; }
        var statuses = new ApiSynchronizationStatusService();
        // The first run at 09:00 has no checkpoint, so it loads and writes one into the database
        // file.
        Assert.True(await new SyncSourceRunner(new SyncCheckpointStore(path), statuses, clock).RunAsync(Wb, "Цены", interval, Load, default));
        Assert.Equal((ApiSynchronizationState.Succeeded, 1), (statuses.Get(Wb.Id, "Цены")!.State, loads));

        // After a restart the stored checkpoint keeps fresh data from loading again.
        clock.Now = started.AddMinutes(10);
        // A new status service and a new runner over the same path act as a restart; only the
        // checkpoint file carries over.
        statuses = new ApiSynchronizationStatusService();
        var runner = new SyncSourceRunner(new SyncCheckpointStore(path), statuses, clock);
        // Ten minutes is inside the 30-minute interval, so the runner reports Cached, with
        // LastSuccessAt read from the stored checkpoint.
        Assert.True(await runner.RunAsync(Wb, "Цены", interval, Load, default));
        Assert.Equal((ApiSynchronizationState.Cached, started, 1), (statuses.Get(Wb.Id, "Цены")!.State, statuses.Get(Wb.Id, "Цены")!.LastSuccessAt, loads));
        // Without a checkpoint, the time of data already on disk becomes one.
        Assert.True(await runner.RunAsync(Wb, "Остатки", interval, Load, default, _ => Task.FromResult<DateTimeOffset?>(started)));
        Assert.Equal((ApiSynchronizationState.Cached, 1), (statuses.Get(Wb.Id, "Остатки")!.State, loads));

        // At 09:40 the checkpoint is 40 minutes old, past the interval, so the load runs and
        // fails.
        clock.Now = started.AddMinutes(40);
        Assert.False(await runner.RunAsync(Wb, "Цены", interval, _ => throw new HttpRequestException("WB 503"), default));
        var failed = statuses.Get(Wb.Id, "Цены")!;
        // The retry time is the failure time plus the interval: 09:40 plus 30 minutes gives 10:10,
        // which is started plus 70 minutes, while the last success stays at 09:00.
        Assert.Equal((ApiSynchronizationState.RetryScheduled, "WB 503", started.AddMinutes(70), started, true),
            (failed.State, failed.Message, failed.NextRetryAt, failed.LastSuccessAt, failed.HasLocalData));
        // At 10:00 the retry time has not yet come, so RunAsync returns false without calling
        // Load.
        clock.Now = started.AddMinutes(60);
        Assert.False(await runner.RunAsync(Wb, "Цены", interval, Load, default));
        Assert.Equal(1, loads);
        clock.Now = started.AddMinutes(70);
        // At 10:10 the load runs again, and the new checkpoint holds that moment.
        Assert.True(await runner.RunAsync(Wb, "Цены", interval, Load, default));
        Assert.Equal(2, loads);
        Assert.Equal(clock.Now, await new SyncCheckpointStore(path).ReadSuccessAsync(Wb.Id, "Цены"));
    }

    [Fact]
    public void BackfillPlanner_CutsUncoveredHistoryNewestFirst_PerMarketplace()
    {
        // The expected periods are 2024-12-31 to 2025-02-28 (60 days), 2024-03-03 to 2024-05-31
        // (90 days) and the leftover 2024-01-29 to 2024-03-02 (34 days), listed newest first and
        // ending the day before asOf.
        var asOf = new DateOnly(2025, 3, 1);
        // WB history starts at the API's first day; the gap after covered data re-requests one day.
        Assert.Equal([
            new MarketplaceHistoryPeriod(new(2024, 12, 31), new(2025, 2, 28)),
            new MarketplaceHistoryPeriod(new(2024, 3, 3), new(2024, 5, 31)),
            new MarketplaceHistoryPeriod(new(2024, 1, 29), new(2024, 3, 2))],
            MarketplaceHistoryBackfillPlanner.Build(Wb with { HistoryYears = 2 }, asOf,
                [new(new(2024, 6, 1), new(2024, 9, 30)), new(new(2024, 10, 1), new(2024, 12, 31))]));

        // Ozon with one year of history gets 2024-03-01 to 2025-02-28 split into 12 periods,
        // newest first, and the first period is 31 days long.
        var ozon = MarketplaceHistoryBackfillPlanner.Build(
            new StoreProfile { Id = "oz", Name = "Ozon", Marketplace = MarketplaceKind.Ozon, HistoryYears = 1 }, asOf);
        Assert.Equal(new MarketplaceHistoryPeriod(new(2025, 1, 29), new(2025, 2, 28)), ozon[0]);
        Assert.Equal((12, new DateOnly(2024, 3, 1)), (ozon.Count, ozon[^1].From));
        // Yandex Market gets no backfill plan.
        Assert.Empty(MarketplaceHistoryBackfillPlanner.Build(
            new StoreProfile { Id = "ym", Name = "ЯМ", Marketplace = MarketplaceKind.YandexMarket }, asOf));
    }

    [Fact]
    public async Task PaidStorageHistory_StoresDownloadedReport_ReplacesRange_AndPlansTheNextChunk()
    {
        // Holds three report rows: two inside 2025-02-21 to 2025-02-28 and one on 2025-03-05, and
        // only the first row's price changes between downloads.
        static string Report(decimal amount) => $$"""
            [{"date":"2025-02-21","giId":7,"nmId":111,"vendorCode":"A-1","size":"42","warehouse":"Коледино","warehousePrice":{{amount}}},
             {"date":"2025-02-22","giId":7,"nmId":222,"vendorCode":"B-2","size":"0","warehouse":"Казань","warehousePrice":1.5},
             {"date":"2025-03-05","giId":7,"nmId":111,"vendorCode":"A-1","size":"42","warehouse":"Коледино","warehousePrice":9}]
            """;
        var store = new WbPaidStorageHistoryStore(Path.Combine(Folder, "sytabex-analytics.db"));
        var (from, to) = (new DateOnly(2025, 2, 21), new DateOnly(2025, 2, 28));
        // The same range is refreshed twice, with 3.25 and then 4 as the first row's price.
        foreach (var amount in new[] { 3.25m, 4m })
        {
            // The stub answers task creation with a task id, the status query with done and the
            // download with the report; the switch arms are tried in order, so a URL containing
            // /download gets the report before the other substring checks run.
            var handler = new StubHttpHandler(request => request.RequestUri!.ToString() switch
            {
                var url when url.Contains("/download") => Json(Report(amount)),
                var url when url.Contains("/status") => Json("""{"data":{"status":"done"}}"""),
                var url when url.Contains("paid_storage?") => Json("""{"data":{"taskId":"t-1"}}"""),
                _ => new HttpResponseMessage(HttpStatusCode.NotFound),
            });
            await new WbPaidStorageHistoryService(new WbApiClient(new HttpClient(handler)), store)
                .RefreshAsync(Wb, "wb-token", from, to, CancellationToken.None);
            Assert.Contains(handler.Requests, sent => sent.Uri.ToString().Contains("dateFrom=2025-02-21&dateTo=2025-02-28"));
        }

        var history = await store.LoadAsync(Wb.Id, new(2025, 1, 1), to);
        // The second download replaced the first; a row dated after the range is not kept.
        Assert.Equal([(111, 4m), (222, 1.5m)], history.Rows.Select(row => (row.NmId, row.WarehousePrice)));
        Assert.Equal([new MarketplaceHistoryPeriod(from, to)], history.Coverage);
        Assert.Empty((await store.LoadAsync("other", from, to)).Rows);
        // StorageReportBackfillService's next WB chunk: the newest uncovered eight days.
        Assert.Equal(new MarketplaceHistoryPeriod(new(2025, 2, 13), new(2025, 2, 20)),
            MarketplaceHistoryBackfillPlanner.BuildMissing(new(2025, 1, 1), to, history.Coverage, WbPaidStorageHistoryService.ChunkDays)[0]);
    }
}
