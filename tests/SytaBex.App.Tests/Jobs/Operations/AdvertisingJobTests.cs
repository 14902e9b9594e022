/*
 * Checks one advertising flow across three view models that share one OperationsApp. Switching the
 * store filter to the WB store makes that store active. The bulk panel then loads the store's
 * campaigns and pauses only the selected one, and the budget dialog deposits into the same
 * campaign. The stub answers the campaign list and the deposit, and answers every other path with
 * an empty JSON object.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services;
using SelmeBex.Services.Advertising;
using SelmeBex.ViewModels;
using SytaBex.App.Tests.TestSupport;

namespace SytaBex.App.Tests.Jobs.Operations;

/// <summary>
/// AutoAdsViewModel takes DispatcherQueue.GetForCurrentThread() in its constructor, so the
/// workspace is driven through the view models App.xaml.cs hands AutoAdsPage beside it.
/// </summary>
[Collection(OperationsCollection.Name)]
public sealed class AdvertisingJobTests
{
    /// <summary>
    /// The WB store is picked in the store filter; the bulk panel loads its campaigns and pauses the
    /// selected running one; the budget dialog deposits into it.
    /// </summary>
    [Fact]
    public async Task PickedStoresCampaignPausedAndFunded()
    {
        // The list holds campaign 77 with product 101 and campaign 79 with no products.
        using var app = new OperationsApp(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/advert/v2/adverts" => StubHttpHandler.Json("""
                {"adverts":[{"id":77,"status":9,"settings":{"name":"Платья"},"nm_settings":[{"nm_id":101}]},
                            {"id":79,"status":11,"settings":{"name":"Пауза"}}]}
                """),
            "/adv/v1/budget/deposit" => StubHttpHandler.Json("""{"total":2000}"""),
            _ => StubHttpHandler.Json("{}"),
        });
        var wbStore = await app.AddWbStoreAsync(OperationsApp.Card(101, "2000000000011"));
        StoreCatalogService.SaveStore("oz-1", "Ozon", null, MarketplaceKind.Ozon, clientId: "7");
        var automationStore = new WbAdvertisingAutomationStore(app.Preferences);

        var storeFilter = new AdvertisingStoreSelectionViewModel(new AdvertisingStoreSelectionService());
        // The filter starts on the Ozon store, so choosing the WB store is a real change and
        // StoreChanged counts exactly one.
        Assert.Equal("oz-1", storeFilter.SelectedStore?.Id);
        var changed = 0;
        storeFilter.StoreChanged += (_, _) => changed++;
        storeFilter.SelectedStore = storeFilter.Stores.Single(option => option.Id == wbStore.Id);
        // Picking the store also makes it the active store, which LoadAsync then uses to resolve
        // the primary WB store.
        Assert.Equal((1, wbStore.Id), (changed, StoreCatalogService.GetActiveStore()?.Id));

        // Built the way the page gets it: the service receives the store list and the token loader
        // as delegates.
        using var bulk = new WbCampaignBulkOperationsViewModel(
            new WbCampaignBulkOperationsService(app.Wb(), app.Snapshots, StoreCatalogService.GetStores, app.Tokens.Load),
            app.Tokens, automationStore, app.Catalog);
        await bulk.LoadAsync();
        // Both campaigns from the stub get rows, and the single card added for nm 101 gives the
        // single product.
        Assert.Equal("Кампаний: 2, товаров: 1.", bulk.Status);
        bulk.Campaigns.Single(row => row.Campaign.Id == 77).IsSelected = true;
        await bulk.SetSelectedPausedAsync(true);
        // Exactly one pause request is sent, and it is for campaign 77.
        Assert.Single(app.Http.Requests, sent => sent.Request.RequestUri!.PathAndQuery == "/adv/v0/pause?id=77");
        Assert.DoesNotContain(app.Http.Requests, sent => sent.Request.RequestUri!.Query == "?id=79");

        // "1 500", with a space between the thousands, is accepted as 1500, as the request body
        // below shows.
        var deposit = new WbCampaignBudgetDepositViewModel(app.Budgets(), wbStore.Id, 77, "Платья", wbStore.Name, "нет данных") { AmountText = "1 500" };
        Assert.True(await deposit.SubmitAsync(), deposit.Error);
        // The balance comes from the stub's total, not from the deposited sum.
        Assert.Equal(2000m, deposit.Result!.Balance.Amount);
        Assert.Contains("\"sum\":1500", app.Http.Requests.Single(sent => sent.Request.RequestUri!.AbsolutePath == "/adv/v1/budget/deposit").Body);
        // After a confirmed deposit the dialog cannot submit again.
        Assert.False(deposit.CanSubmit);
    }
}
