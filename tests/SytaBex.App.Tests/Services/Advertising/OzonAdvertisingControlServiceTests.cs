/*
 * Tests OzonAdvertisingControlService against an in-memory gateway; the test sets the gateway's
 * answers and inspects the commands it receives. The service reads campaigns through
 * OzonAdvertisingDatabaseService and rules through OzonAdvertisingControlStore, both over one
 * SQLite file in the test's temporary folder. The store list the service sees holds a single Ozon
 * store. Each test seeds the catalog or the rules, calls the service, then reads the saved rule
 * back to check its SKUs, state, check time and error.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Advertising;
using SelmeBex.Services.Persistence;
using SytaBex.App.Tests.TestSupport;

namespace SytaBex.App.Tests.Services.Advertising;

public sealed class OzonAdvertisingControlServiceTests : TempFolderTest
{
    /// <summary>
    /// The only store the service's store list returns; rules under any other store id count as
    /// unlisted.
    /// </summary>
    private static readonly StoreProfile Store = new() { Id = "oz-1", Name = "Озон", Marketplace = MarketplaceKind.Ozon, PerformanceClientId = "pc" };
    private readonly Gateway _ozon = new();
    private readonly OzonAdvertisingControlStore _settings;
    private readonly OzonAdvertisingControlService _service;
    private readonly OzonAdvertisingDatabaseService _database;

    /// <summary>
    /// The control store goes both to the database service, as its control argument, and to the
    /// control service, so both work on the same rule rows.
    /// </summary>
    public OzonAdvertisingControlServiceTests()
    {
        var operational = new OperationalSnapshotService(Path.Combine(Folder, "sytabex-operational.db"));
        _settings = new OzonAdvertisingControlStore(new SqliteApplicationSettingsStore(operational.DatabasePath));
        _database = new OzonAdvertisingDatabaseService(operational, control: _settings);
        // The lambda is the store list, and its result decides which store ids the service can
        // resolve.
        _service = new OzonAdvertisingControlService(_settings, _database, _ozon, () => [Store]);
    }

    /// <summary>
    /// Ozon's side as the service sees it: the state it reports and the commands it received.
    /// </summary>
    private sealed class Gateway : IOzonAdvertisingControlGateway
    {
        public List<string> Commands { get; } = [];
        /// <summary>
        /// What GetCampaignSkusAsync returns as the SKUs enabled on Ozon.
        /// </summary>
        public string[] EnabledSkus { get; set; } = [];
        /// <summary>
        /// When set, the state query fails with it; the other two methods ignore it.
        /// </summary>
        public Exception? Failure { get; set; }

        public Task<string> GetSelectedProductsStateAsync(StoreProfile store, CancellationToken token) =>
            Failure is null ? Task.FromResult("CAMPAIGN_STATE_RUNNING") : Task.FromException<string>(Failure);

        public Task<IReadOnlyList<string>> GetCampaignSkusAsync(StoreProfile store, OzonAdvertisingControlSetting setting, CancellationToken token) =>
            Task.FromResult<IReadOnlyList<string>>(EnabledSkus);

        public Task<string> SetActiveAsync(StoreProfile store, OzonAdvertisingControlSetting setting, bool active, CancellationToken token)
        {
            // Logs the PausedSkus of the setting it is handed, so each command shows what the
            // service had saved before the call.
            Commands.Add((active ? "start " : "stop ") + string.Join(",", setting.PausedSkus));
            return Task.FromResult(active ? "CAMPAIGN_STATE_RUNNING" : "CAMPAIGN_STATE_INACTIVE");
        }
    }

    private Task CatalogAsync(params OzonAdCampaign[] campaigns)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Saves the campaigns for the test store, with today as both ends of the period.
        return _database.SaveCatalogAsync(Store.Id, campaigns, today, today, DateTimeOffset.UtcNow, CancellationToken.None);
    }

    /// <summary>
    /// Single throws unless exactly one rule has this campaign id.
    /// </summary>
    private async Task<OzonAdvertisingControlSetting> SettingAsync(string campaignId) =>
        (await _settings.ReadAsync()).Single(setting => setting.CampaignId == campaignId);

    [Fact]
    public async Task SaveRule_AcceptsOnlyTheCampaignsKindAndDigitSkus()
    {
        await CatalogAsync(new OzonAdCampaign { Id = "s1", State = "CAMPAIGN_STATE_RUNNING", PaymentType = "CPO", AdvObjectType = "SEARCH_PROMO" });
        var rule = new OzonAdvertisingControlSetting { StoreId = Store.Id, CampaignId = "s1", Kind = OzonAdvertisingControlKind.SelectedOrderProducts };

        // This campaign accepts selected-order products but not all-order products, and a SKU with
        // a minus sign is not all digits.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.SaveRuleAsync(rule with { Kind = OzonAdvertisingControlKind.AllOrderProducts }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.SaveRuleAsync(rule with { ControlledSkus = ["12", "-3"] }));
        // Entries are trimmed, and duplicates and empties are dropped: " 12 ", "12", "" and "40"
        // are saved as 12 and 40.
        await _service.SaveRuleAsync(rule with { ControlledSkus = [" 12 ", "12", "", "40"] });

        var saved = await SettingAsync("s1");
        Assert.Equal(["12", "40"], saved.ControlledSkus);
        // The rule takes its state from the saved campaign.
        Assert.Equal("CAMPAIGN_STATE_RUNNING", saved.State);
    }

    /// <summary>
    /// A stop pauses the SKUs Ozon has enabled and remembers them; the next start resumes exactly
    /// those and, once running, forgets them.
    /// </summary>
    [Fact]
    public async Task StopThenStart_SelectedProducts_ResumesThePausedSkus()
    {
        await CatalogAsync(new OzonAdCampaign { Id = "s1", State = "CAMPAIGN_STATE_RUNNING", PaymentType = "CPO", AdvObjectType = "SEARCH_PROMO" });
        // The rule controls SKU 12 only, while Ozon has 12 and 40 enabled.
        await _service.SaveRuleAsync(new() { StoreId = Store.Id, CampaignId = "s1", Kind = OzonAdvertisingControlKind.SelectedOrderProducts, ControlledSkus = ["12"] });
        _ozon.EnabledSkus = ["12", "40"];

        Assert.Equal("CAMPAIGN_STATE_INACTIVE", await _service.SetActiveAsync(Store.Id, "s1", false));
        // The stop saved every enabled SKU, 40 included, not just the controlled 12.
        Assert.Equal(["12", "40"], (await SettingAsync("s1")).PausedSkus);
        // Emptied so the start can take its SKUs only from the remembered list.
        _ozon.EnabledSkus = [];
        Assert.Equal("CAMPAIGN_STATE_RUNNING", await _service.SetActiveAsync(Store.Id, "s1", true));

        // The stop command already carried 12,40, so the list was saved before the gateway call;
        // the start sends the same list.
        Assert.Equal(["stop 12,40", "start 12,40"], _ozon.Commands);
        var after = await SettingAsync("s1");
        // Once the campaign is running again, the remembered SKUs are cleared.
        Assert.Empty(after.PausedSkus);
        Assert.Equal("CAMPAIGN_STATE_RUNNING", after.State);
    }

    [Fact]
    public async Task SetActive_RefusesStatesThatCannotChange()
    {
        // An archived CPC campaign, which the service refuses to start.
        await CatalogAsync(new OzonAdCampaign { Id = "c1", State = "CAMPAIGN_STATE_ARCHIVED", PaymentType = "CPC", AdvObjectType = "SKU" });

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.SetActiveAsync(Store.Id, "c1", true));

        // The message states that starting is not supported, and no command reached the gateway.
        Assert.Contains("не поддерживает запуск", error.Message);
        Assert.Empty(_ozon.Commands);
    }

    /// <summary>
    /// Only selected-product rows past their interval are checked; a failure, also a store that is
    /// no longer listed, is recorded on its rows and still counts as a check.
    /// </summary>
    [Fact]
    public async Task RefreshSelectedStates_ChecksDueRowsAndRecordsFailures()
    {
        var now = DateTimeOffset.UtcNow;
        // Rules are written straight into the store; this one sits under a store id the list does
        // not contain.
        await _settings.UpdateAsync("removed", "gone", s => s with { Kind = OzonAdvertisingControlKind.SelectedOrderProducts });
        await _settings.UpdateAsync(Store.Id, "due", s => s with { Kind = OzonAdvertisingControlKind.SelectedOrderProducts, State = "CAMPAIGN_STATE_INACTIVE" });
        // Checked a minute ago, inside the 30-minute interval, so it is not due.
        await _settings.UpdateAsync(Store.Id, "recent", s => s with { Kind = OzonAdvertisingControlKind.SelectedOrderProducts, LastCheckedAt = now.AddMinutes(-1) });
        // A rule of the Clicks kind is not a selected-product rule, so it is skipped.
        await _settings.UpdateAsync(Store.Id, "clicks", s => s with { Kind = OzonAdvertisingControlKind.Clicks });

        await _service.RefreshSelectedStatesAsync(now, TimeSpan.FromMinutes(30), CancellationToken.None);
        Assert.Equal(("CAMPAIGN_STATE_RUNNING", now), ((await SettingAsync("due")).State, (await SettingAsync("due")).LastCheckedAt));
        // Still the empty default, which shows it was not checked.
        Assert.Equal("", (await SettingAsync("recent")).State);
        Assert.Null((await SettingAsync("clicks")).LastCheckedAt);
        // The unlisted store gets a not-found error and is still stamped as checked.
        Assert.Equal(("Магазин Ozon не найден.", now), ((await SettingAsync("gone")).LastError, (await SettingAsync("gone")).LastCheckedAt));

        // From here on the state query throws.
        _ozon.Failure = new HttpRequestException("Ozon недоступен");
        // An hour later the due row is past its interval again, and the query fails.
        await _service.RefreshSelectedStatesAsync(now.AddHours(1), TimeSpan.FromMinutes(30), CancellationToken.None);
        var failed = await SettingAsync("due");
        // The last known state survives, the exception's message becomes LastError, and the check
        // time still advances.
        Assert.Equal(("CAMPAIGN_STATE_RUNNING", "Ozon недоступен", now.AddHours(1)), (failed.State, failed.LastError, failed.LastCheckedAt));
    }
}
