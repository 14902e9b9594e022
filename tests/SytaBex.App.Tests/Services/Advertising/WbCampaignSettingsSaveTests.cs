/*
 * Checks that saving Wildberries campaign settings from the editor sends only what changed, as
 * three requests in order: rename, placements and the product set. After Commit records the saved
 * state, a second save sends nothing.
 */
using System.Text.Json;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Api;
using SelmeBex.ViewModels;
using SytaBex.App.Tests.TestSupport;
using static SytaBex.App.Tests.TestSupport.StubHttpHandler;

namespace SytaBex.App.Tests.Services.Advertising;

public sealed class WbCampaignSettingsSaveTests
{
    [Fact]
    public async Task Save_SendsTheChangedName_PlacementsAndProducts_AndNothingOnceSaved()
    {
        // Every request is answered with an empty JSON object.
        var wb = new StubHttpHandler(_ => Json("{}"));
        var api = new WbApiClient(new HttpClient(wb));
        // A manual CPM campaign on search with products 101 and 102 (102 only through its bid).
        var campaign = new PromotionCampaign
        {
            Id = 77, Name = "Платья", BidType = "manual", PaymentType = "cpm", Status = 9, NmIds = [101],
            ProductBids = [new() { NmId = 102, SearchBidKopecks = 15000 }],
        };
        // Product 103 is the only product offered for adding.
        var editor = new WbCampaignSettingsEditor(campaign, new PromotionCampaignProfitRow { CampaignId = 77 }, [new(103, "Юбка")]);

        // The leading and trailing spaces are trimmed before the rename is sent.
        editor.CampaignName = " Платья лето ";
        editor.RecommendationsPlacement = true;
        // Product 102 appears only in ProductBids, yet it is still removed and listed under
        // "delete".
        editor.RemoveProduct(102);
        editor.SelectedProductToAdd = Assert.Single(editor.AvailableProducts);
        editor.AddSelectedProduct();
        var saved = await AutoAdsViewModel.SendCampaignSettingsAsync(api, "wb-token", editor, CancellationToken.None);

        Assert.Collection(wb.Requests,
            rename => Assert.Equal(("/adv/v0/rename", "Платья лето"),
                (rename.Uri.AbsolutePath, JsonDocument.Parse(rename.Body).RootElement.GetProperty("name").GetString())),
            placements => Assert.Equal(("/adv/v0/auction/placements", """{"search":true,"recommendations":true}"""),
                (placements.Uri.AbsolutePath, JsonDocument.Parse(placements.Body).RootElement.GetProperty("placements")[0].GetProperty("placements").GetRawText())),
            products => Assert.Equal(("/adv/v0/auction/nms?id=77", """{"add":[103],"delete":[102]}"""), (products.Uri.PathAndQuery, products.Body)));

        // Commit makes the saved result the new baseline, so the next save finds no changes and
        // the request count stays at 3.
        editor.Commit(saved);
        Assert.Equal([101L, 103L], editor.CampaignProducts.Select(row => row.NmId));
        await AutoAdsViewModel.SendCampaignSettingsAsync(api, "wb-token", editor, CancellationToken.None);
        Assert.Equal(3, wb.Requests.Count);
    }
}
