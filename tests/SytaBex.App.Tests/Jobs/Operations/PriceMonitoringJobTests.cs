/*
 * Checks price monitoring end to end against one stub. Catalog product 101 is added with a
 * keyword, its first measurement is awaited, and a manual base price is uploaded to WB. The stub
 * answers the WB goods filter with price 2000 and discount 25, and the upload with task id 777.
 * Any other path gets a search result with products 101 and 5.
 */
using System.Text.Json.Nodes;
using SelmeBex.Services.Pricing;
using SelmeBex.Services.SearchMonitoring;
using SelmeBex.ViewModels;
using SytaBex.App.Tests.TestSupport;

namespace SytaBex.App.Tests.Jobs.Operations;

[Collection(OperationsCollection.Name)]
public sealed class PriceMonitoringJobTests
{
    /// <summary>
    /// PricePromotionPage: a product picked from the catalog is tracked by a keyword and measured;
    /// a new price before discount is sent to WB for that card, keeping its discount.
    /// </summary>
    [Fact]
    public async Task TrackedProductMeasured_ManualPriceSentToWb()
    {
        using var app = new OperationsApp(request => request.RequestUri!.AbsolutePath switch
        {
            var path when path.EndsWith("/list/goods/filter") => StubHttpHandler.Json(
                """{"data":{"listGoods":[{"nmID":101,"discount":25,"sizes":[{"sizeID":1010,"price":2000,"discountedPrice":1500}]}]}}"""),
            var path when path.EndsWith("/upload/task") => StubHttpHandler.Json("""{"data":{"id":777}}"""),
            _ => StubHttpHandler.Json("""{"products":[{"id":101,"name":"Товар 101","sizes":[{"price":{"product":150000}}]},{"id":5,"sizes":[{"price":{"product":110000}}]}]}"""),
        });
        await app.AddWbStoreAsync(OperationsApp.Card(101, "2000000000011"));
        // The browser search client is asynchronously disposable and is released when the test
        // ends.
        await using var browser = new WbBrowserSearchClient();
        using var monitoring = new PriceMonitoringViewModel(
            new PriceMonitoringService(new PriceMonitoringStore(app.Data), new WbPriceSearchClient(app.Http), new OzonSearchClient(),
                new WbCardPriceClient(app.Http), app.Catalog, browser),
            new ManualMarketplacePriceService(app.Tokens, app.Wb(), new OzonPricePromotionApiService(app.Client())),
            app.Catalog, app.Tables);
        await monitoring.InitializeAsync();

        // The catalog holds only card 101.
        monitoring.Editor.SelectedProduct = Assert.Single(monitoring.Editor.ProductOptions);
        monitoring.Editor.Keyword = "платье";
        await monitoring.AddAsync();
        // Measuring finishes after AddAsync returns, so the test polls up to 200 times at 25 ms
        // each, about five seconds.
        for (var wait = 0; wait < 200 && monitoring.Targets.FirstOrDefault()?.Latest is null; wait++) await Task.Delay(25);
        var row = Assert.Single(monitoring.Targets);
        // 1500 is card 101's price; the average includes both search results.
        Assert.Equal((1500m, 1300m), (row.Latest!.ProductPrice, row.Latest.AveragePrice));

        await monitoring.SetProductBasePriceAsync(row, 2400);

        var upload = app.Http.Requests.Single(sent => sent.Request.RequestUri!.AbsolutePath.EndsWith("/upload/task"));
        // The store's saved token is sent as the raw Authorization value.
        Assert.Equal("wb-token", upload.Request.Headers.Authorization?.ToString());
        // The body is compared as JSON, so its formatting does not matter; discount 25 is kept
        // from the goods answer.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""{"data":[{"nmID":101,"price":2400,"discount":25}]}"""), JsonNode.Parse(upload.Body)));
        // The task id from the upload answer appears in the status.
        Assert.Contains("Номер операции WB: 777.", monitoring.Status);
    }
}
