/*
 * Checks two things about the advertising coordinators. First, the WB and Ozon coordinators both
 * read a closed licence gate and send nothing. Second, one WB automation pass, called directly,
 * excludes the low-CTR search cluster. XDG_DATA_HOME points at the test folder for the test's
 * lifetime, so the static store catalog and the default data store write there, and Dispose
 * restores it. A stub handler answers WB advertising routes by path and records each request, and
 * the assertions read those records.
 */
using System.Text.Json;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services;
using SelmeBex.Services.Advertising;
using SelmeBex.Services.Api;
using SelmeBex.Services.Persistence;
using SelmeBex.Services.Security;
using SytaBex.App.Tests.TestSupport;

namespace SytaBex.App.Tests.Jobs.Program;

/// <summary>
/// The store catalog is static and reads DurableAppDataStore.CreateDefault(): XDG_DATA_HOME points it at a temporary
/// folder, so this runs in the collection that keeps such tests apart.
/// </summary>
[Collection("SytaBex data folder")]
public sealed class AdvertisingAutomationJobTests : TempFolderTest
{
    /// <summary>
    /// The previous value, possibly null, is kept so Dispose can put it back.
    /// </summary>
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    /// <summary>
    /// Set in the constructor so it holds before any store or data store is created in the test.
    /// </summary>
    public AdvertisingAutomationJobTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);

    public override void Dispose()
    {
        // Restored before the base class's Dispose runs.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        base.Dispose();
    }

    /// <summary>
    /// Job 13: with the licence refused neither coordinator touches a campaign; one pass of the WB automation the gate
    /// guards minuses the weak search cluster on WB.
    /// </summary>
    [Fact]
    public async Task Automation_WaitsBehindTheClosedGate_AndOnePassSendsTheClusterChange()
    {
        // Campaign 5 holds product 100 with two clusters of 500 views. At 2 clicks the CTR is
        // 0.4%, and at 50 clicks it is 10%. Against the 2% minimum set below, only «чехол дешево»
        // should be excluded. Any other path gets an empty JSON array.
        var marketplaces = new StubHttpHandler(request => StubHttpHandler.Json(request.RequestUri!.AbsolutePath switch
        {
            "/api/advert/v2/adverts" => """{"adverts":[{"id":5,"bid_type":"manual","status":9,"settings":{"payment_type":"cpm"},"nm_settings":[{"nm_id":100}]}]}""",
            "/adv/v0/normquery/stats" => """
                {"stats":[{"advert_id":5,"nm_id":100,"stats":[
                  {"norm_query":"чехол дешево","views":500,"clicks":2,"orders":0},
                  {"norm_query":"чехол кожа","views":500,"clicks":50,"orders":0}]}]}
                """,
            "/adv/v0/normquery/get-minus" => """{"items":[]}""",
            "/adv/v0/normquery/list" => """{"items":[{"advertId":5,"nmId":100,"normQueries":{"active":["чехол дешево","чехол кожа"],"excluded":[]}}]}""",
            _ => "[]",
        }));
        // Every client shares the one handler and leaves it undisposed, so requests from all
        // services land in one record.
        HttpClient Client() => new(marketplaces, disposeHandler: false);
        var data = DurableAppDataStore.CreateDefault();
        var preferences = new UserPreferencesService(data);
        var vault = new TokenVaultService();
        // Saved through the static catalog, which reads the data folder from XDG_DATA_HOME set in
        // the constructor.
        StoreCatalogService.SaveStore("wb-1", "Бета", null);
        StoreCatalogService.SaveStore("oz-1", "Альфа", null, MarketplaceKind.Ozon, clientId: "11", performanceClientId: "pc");
        vault.Save("wb-1", "wb-token");
        vault.SaveOzonPerformanceSecret("oz-1", "perf-secret");
        var wbSettings = new WbAdvertisingAutomationStore(preferences);
        // Campaign 5 gets automation and cluster management turned on, with a 2% CTR floor.
        await wbSettings.UpsertAsync("wb-1", new PromotionAutomationSetting
        {
            CampaignId = 5, Enabled = true, AutoClusterManagementEnabled = true, MinimumClusterCtrPercent = 2m,
        });
        var operational = OperationalSnapshotService.CreateDefault(data);
        var ozonSettings = new OzonAdvertisingControlStore(new SqliteApplicationSettingsStore(operational.DatabasePath));
        // Store oz-1 gets a control setting of kind SelectedOrderProducts, so the Ozon coordinator
        // has a setting it could act on.
        await ozonSettings.UpdateAsync("oz-1", "s1", setting => setting with { Kind = OzonAdvertisingControlKind.SelectedOrderProducts });

        // Joined as App.OnLaunched joins them.
        var wbClient = new WbApiClient(Client());
        using var wbAutomation = new WbAdvertisingAutomationService(wbSettings, vault, preferences, wbClient,
            new WbAdvertisingAutomationDataService(wbClient, new CbrExchangeRateService(Client()), new WbPromotionStatisticsGateway()),
            new WbSearchClusterAutomationService(wbClient));
        var ozonControl = new OzonAdvertisingControlService(ozonSettings,
            new OzonAdvertisingDatabaseService(operational, control: ozonSettings),
            new OzonAdvertisingControlGateway(new OzonPerformanceApiService(Client()), vault), StoreCatalogService.GetStores);
        await using var licence = new LicenceStandIn(data.RootDirectory);
        // Access is checked once up front; the gate then reads CanRunWork on each call.
        await licence.Access.CheckAsync();
        var gateReads = 0;
        // The coordinators may call the gate from other threads, so reads are counted with
        // Interlocked.
        bool Gate() { Interlocked.Increment(ref gateReads); return licence.CanRunWork; }

        await using (var wb = new WbAdvertisingAutomationCoordinator(wbAutomation, Gate))
        await using (var ozon = new OzonAdvertisingControlCoordinator(ozonControl, preferences, Gate))
        {
            wb.Start();
            ozon.Start();
            // Polls at most 500 times at 20 ms, about 10 seconds, until both coordinators have
            // read the gate.
            for (var wait = 0; wait < 500 && Volatile.Read(ref gateReads) < 2; wait++)
                await Task.Delay(20);
            // Time for a pass that got past the gate to reach the marketplaces.
            await Task.Delay(200);
        }
        // Exactly two reads, one per coordinator, made before both were disposed at the end of the
        // using block.
        Assert.Equal(2, gateReads);
        Assert.Empty(marketplaces.Requests);
        // LastCheckedAt still null on both stores shows that no pass got past the gate.
        Assert.Null(Assert.Single(await wbSettings.GetForStoreAsync("wb-1")).LastCheckedAt);
        Assert.Null(Assert.Single(await ozonSettings.ReadAsync()).LastCheckedAt);

        // The service the gate guards, driven directly: one scheduled pass. Dated on WB's first API day, it loads no
        // history, so WB's 21-second spacing of statistics requests is not waited out.
        var now = new DateTimeOffset(new DateTime(2024, 1, 29, 12, 0, 0, DateTimeKind.Local));
        // Called directly, without the gate or the coordinator.
        await wbAutomation.RunDueAsync(now, CancellationToken.None);

        // Exactly one set-minus request is expected; its Authorization header carries the store's
        // saved token and its body lists only the weak phrase.
        var (minus, body) = Assert.Single(marketplaces.Requests, request => request.Request.RequestUri!.AbsolutePath == "/adv/v0/normquery/set-minus");
        Assert.Equal("wb-token", minus.Headers.Authorization?.ToString());
        Assert.Equal(["чехол дешево"], JsonDocument.Parse(body).RootElement.GetProperty("norm_queries").EnumerateArray().Select(query => query.GetString()));
        var setting = Assert.Single(await wbSettings.GetForStoreAsync("wb-1"));
        // The pass stamps its own time, leaves LastError empty, and reports one phrase added and
        // none restored.
        Assert.Equal((now, "", "Кластеры обновлены: добавлено минус-фраз 1, восстановлено плюс-фраз 0."),
            (setting.LastCheckedAt, setting.LastError, setting.LastAction));
    }
}
