/*
 * Covers Wildberries advertising automation at two levels. Search-cluster management is tested
 * against a stub that serves normquery statistics, current minus phrases and cluster lists for
 * campaign 5, product 100. What the service decides is read back from the body of its single
 * set-minus request. The scheduler test stores three settings for a store id that has no profile.
 * It then checks which settings RunDueAsync touches, and that neither the scheduled nor the manual
 * run reaches the API.
 */
using System.Text.Json;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services;
using SelmeBex.Services.Advertising;
using SelmeBex.Services.Api;
using SelmeBex.Services.Persistence;
using SelmeBex.Services.Security;
using SytaBex.App.Tests.TestSupport;
using static SytaBex.App.Tests.TestSupport.StubHttpHandler;

namespace SytaBex.App.Tests.Services.Advertising;

public sealed class WbAdvertisingAutomationTests : TempFolderTest
{
    /// <summary>
    /// A manual-bid CPM campaign with one product. Tests change BidType with `with` to check that
    /// other campaign kinds are refused.
    /// </summary>
    private static readonly PromotionCampaign Campaign = new() { Id = 5, Status = 9, BidType = "manual", PaymentType = "cpm", NmIds = [100] };

    /// <summary>
    /// WB's cluster data for product 100: statistics, the current minus phrases and the cluster lists.
    /// </summary>
    private static StubHttpHandler ClusterApi(string active) => new(request => Json(request.RequestUri!.PathAndQuery switch
    {
        "/adv/v0/normquery/stats" => """
            {"stats":[{"advert_id":5,"nm_id":100,"stats":[
              {"norm_query":"чехол дешево","views":500,"clicks":2,"orders":0},
              {"norm_query":"чехол кожа","views":500,"clicks":50,"orders":0},
              {"norm_query":"чехол редкий","views":50,"clicks":0,"orders":0},
              {"norm_query":"чехол с заказом","views":500,"clicks":1,"orders":1}]}]}
            """,
        "/adv/v0/normquery/get-minus" => """{"items":[{"advert_id":5,"nm_id":100,"norm_queries":["бренд синий"]}]}""",
        "/adv/v0/normquery/list" =>
            $$$"""{"items":[{"advertId":5,"nmId":100,"normQueries":{"active":[{{{active}}}],"excluded":["бренд синий"]}}]}""",
        _ => "{}",
    }));

    /// <summary>
    /// Expects exactly one set-minus request (Single throws otherwise) and returns its full phrase
    /// list. Comparing the two cluster tests shows this list is the complete minus set, not a
    /// delta: "бренд синий" is absent once a plus pattern restores it, and present otherwise.
    /// </summary>
    private static string[] SentMinus(StubHttpHandler wb) => wb.Requests.Where(r => r.Uri.PathAndQuery == "/adv/v0/normquery/set-minus")
        .Select(r => JsonDocument.Parse(r.Body).RootElement.GetProperty("norm_queries").EnumerateArray().Select(q => q.GetString()!))
        .Single().ToArray();

    /// <summary>
    /// A weak CTR (2 clicks of 500 views = 0.4 % under 2 %) gets minused; a plus pattern restores an
    /// excluded phrase; good CTR, too few views and queries with orders are left alone.
    /// </summary>
    [Fact]
    public async Task Clusters_MinusWeakQueriesAndRestorePlusPhrases()
    {
        // Only "чехол дешево" and "чехол кожа" are active. Traced CTRs: дешево is 2 of 500 = 0.4
        // %, below the 2 % minimum, so it is minused. кожа is 50 of 500 = 10 %, so it is kept.
        var wb = ClusterApi("\"чехол дешево\",\"чехол кожа\"");
        using var clusters = new WbSearchClusterAutomationService(new WbApiClient(new HttpClient(wb)));
        var setting = new PromotionAutomationSetting
        {
            Enabled = true, AutoClusterManagementEnabled = true, MinimumClusterCtrPercent = 2m, PlusPhrasePatterns = ["бренд*"],
        };

        // The "бренд*" pattern matches the excluded "бренд синий", so the status reports one
        // phrase added and one restored.
        var result = await clusters.ApplyAsync("wb-token", Campaign, setting, DateTimeOffset.Now, CancellationToken.None);

        Assert.True(result.Changed);
        Assert.Equal(["чехол дешево"], SentMinus(wb));
        Assert.Equal("Кластеры обновлены: добавлено минус-фраз 1, восстановлено плюс-фраз 1.", result.Status);
    }

    /// <summary>
    /// The first run only records the cluster map; once known, a new active cluster is minused.
    /// </summary>
    [Fact]
    public async Task Clusters_NewClustersMinusedOnlyAfterBaseline()
    {
        // "чехол новый" is active here but missing from the stats, so only the new-cluster rule
        // can minus it.
        var wb = ClusterApi("\"чехол кожа\",\"чехол новый\"");
        using var clusters = new WbSearchClusterAutomationService(new WbApiClient(new HttpClient(wb)));
        var setting = new PromotionAutomationSetting { Enabled = true, AutoClusterManagementEnabled = true, AutoMinusNewClusters = true };

        var first = await clusters.ApplyAsync("wb-token", Campaign, setting, DateTimeOffset.Now, CancellationToken.None);
        // Cluster keys are the product id and phrase joined by a tab. Dropping "чехол новый" makes
        // the second run see it as new.
        var known = first.ObservedClusterKeys.Where(key => key != "100\tчехол новый").ToArray();
        // The second run uses no plus patterns, so the existing "бренд синий" stays in the sent
        // list beside the newly minused cluster.
        var second = await clusters.ApplyAsync("wb-token", Campaign, setting with { KnownClusterKeys = known }, DateTimeOffset.Now, CancellationToken.None);

        // The first run sends no set-minus (SentMinus finds a single request overall), yet it
        // reports SnapshotChanged because it recorded the cluster map.
        Assert.False(first.Changed);
        Assert.True(first.SnapshotChanged);
        Assert.Contains("100\tчехол новый", first.ObservedClusterKeys);
        Assert.True(second.Changed);
        Assert.Equal(["бренд синий", "чехол новый"], SentMinus(wb).Order());
    }

    [Fact]
    public async Task Clusters_UnmanageableCampaignOrSwitchedOff_CallsNothing()
    {
        var wb = ClusterApi("");
        using var clusters = new WbSearchClusterAutomationService(new WbApiClient(new HttpClient(wb)));
        var on = new PromotionAutomationSetting { Enabled = true, AutoClusterManagementEnabled = true };

        // A "unified" campaign is refused with a status naming manual CPM, and the switched-off
        // setting reports no change. The empty request list shows that neither call reached the
        // API.
        var unified = await clusters.ApplyAsync("wb-token", Campaign with { BidType = "unified" }, on, DateTimeOffset.Now, CancellationToken.None);
        var off = await clusters.ApplyAsync("wb-token", Campaign, on with { AutoClusterManagementEnabled = false }, DateTimeOffset.Now, CancellationToken.None);

        Assert.Contains("ручной ставкой CPM", unified.Status);
        Assert.False(off.Changed);
        Assert.Empty(wb.Requests);
    }

    /// <summary>
    /// Only settings due by their interval are processed; a store that is gone is recorded as an error
    /// on them, while a recently checked or disabled setting stays untouched.
    /// </summary>
    [Fact]
    public async Task RunDue_RecordsErrorOnDueSettingsOnly_AndManualRunNeedsEnabledCampaign()
    {
        var preferences = new UserPreferencesService(new DurableAppDataStore(Folder));
        var store = new WbAdvertisingAutomationStore(preferences);
        // The random suffix gives a store id that no profile exists for, so any due setting fails
        // on the store lookup.
        var storeId = "gone-" + Guid.NewGuid().ToString("N");
        var now = DateTimeOffset.Now;
        var recent = now.AddMinutes(-5);
        // Campaign 1 was never checked and is due, campaign 2 was checked five minutes ago, and
        // campaign 3 is disabled.
        var on = new PromotionAutomationSetting { Enabled = true, AutoClusterManagementEnabled = true };
        await store.UpsertAsync(storeId, on with { CampaignId = 1 });
        await store.UpsertAsync(storeId, on with { CampaignId = 2, LastCheckedAt = recent });
        await store.UpsertAsync(storeId, on with { CampaignId = 3, Enabled = false });
        var wb = ClusterApi("");
        var api = new WbApiClient(new HttpClient(wb));
        using var service = new WbAdvertisingAutomationService(store, new TokenVaultService(Folder), preferences, api,
            new WbAdvertisingAutomationDataService(api, new CbrExchangeRateService(), new WbPromotionStatisticsGateway()),
            new WbSearchClusterAutomationService(api));

        await service.RunDueAsync(now, CancellationToken.None);
        // The manual run targets the disabled campaign. Its status asks to enable automation
        // rather than reporting the missing store, so enablement is checked first.
        var manual = await service.RunStoreNowAsync(storeId, 3);

        var settings = (await store.GetForStoreAsync(storeId)).ToDictionary(s => s.CampaignId);
        // Only the due setting gets the error, and its LastCheckedAt becomes exactly the `now`
        // passed to RunDueAsync.
        Assert.Equal(("Магазин Wildberries не найден.", now), (settings[1].LastError, settings[1].LastCheckedAt));
        // Under the default interval a check five minutes old is not due, so setting 2 keeps both
        // its fields.
        Assert.Equal(("", recent), (settings[2].LastError, settings[2].LastCheckedAt));
        Assert.Null(settings[3].LastCheckedAt);
        Assert.Equal("Сначала включите автоматизацию этой кампании.", manual.Status);
        Assert.Empty(wb.Requests);
    }
}
