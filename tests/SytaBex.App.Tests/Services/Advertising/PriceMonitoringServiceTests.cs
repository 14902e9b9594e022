/*
 * Checks price monitoring end to end against a stubbed HTTP handler and a store in the test's temp
 * folder. Each test adds targets through the service, runs a collection, and then checks both the
 * returned observation and what a fresh LoadAsync reads back. Wildberries keyword and competitor
 * targets go through the search and card clients, which share one stub, so the stub's recorded
 * requests show exactly what was queried. The Ozon search client is built without the stub, and
 * the failure test expects its target to end with an error. The last test calls
 * OzonSearchPayloadParser directly on a hand-built payload, with no service involved.
 */
using System.Net;
using System.Text.Json;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Pricing;
using SelmeBex.Services.Persistence;
using SelmeBex.Services.Pricing;
using SelmeBex.Services.SearchMonitoring;
using SytaBex.App.Tests.TestSupport;
using static SytaBex.App.Tests.TestSupport.StubHttpHandler;

namespace SytaBex.App.Tests.Services.Advertising;

public sealed class PriceMonitoringServiceTests : TempFolderTest
{
    /// <summary>
    /// Base target for product 42 in keyword mode. The other tests derive their competitor and Ozon
    /// targets from it with `with`, so this static record itself is never changed.
    /// </summary>
    private static readonly PriceMonitorTarget Keyword = new()
    {
        StoreId = "wb-1", Marketplace = MarketplaceKind.Wildberries, Mode = PriceMonitoringMode.Keyword, ProductId = 42, Keyword = "чехол айфон",
    };

    /// <summary>
    /// The same stub feeds both Wildberries clients, so their requests land in one `wb.Requests`
    /// list. The store is rooted at the test's temp Folder, so LoadAsync reads back what
    /// CollectAsync persisted.
    /// </summary>
    private PriceMonitoringService Service(StubHttpHandler wb) =>
        new(new PriceMonitoringStore(new DurableAppDataStore(Folder)), new WbPriceSearchClient(wb), new OzonSearchClient(), new WbCardPriceClient(wb));

    /// <summary>
    /// Prices come in kopecks (size price, else salePriceU); items without an id are skipped.
    /// </summary>
    [Fact]
    public async Task Keyword_SearchResultsBecomeStoredObservation()
    {
        // Traced prices: product 11 is 100000 kopecks, or 1000. Product 42's first size has only
        // `basic`, so its second size's `product` of 150000 (1500) is used, not `total`. Product
        // 13 falls back to salePriceU 200000 (2000). The last item has no id and is dropped.
        var wb = new StubHttpHandler(_ => Json("""
            {"products":[
              {"id":11,"name":"Чужой","sizes":[{"price":{"product":100000}}]},
              {"id":42,"name":"Свой","sizes":[{"price":{"basic":300000}},{"price":{"product":150000,"total":160000}}]},
              {"id":13,"salePriceU":200000},
              {"name":"без артикула","salePriceU":1}]}
            """));
        using var service = Service(wb);
        var target = await service.AddTargetAsync(Keyword);

        var observation = await service.CollectAsync(target.Id);

        // Average (1000 + 1500 + 2000) / 3 = 1500, the median of the three is also 1500, and
        // ProductPrice is the target's own product 42. The count is 3 because the id-less item is
        // skipped.
        Assert.Equal((1500m, 1500m, 1500m, 3), (observation.ProductPrice, observation.AveragePrice, observation.MedianPrice, observation.ProductCount));
        // The request carries a fixed `dest` value and the keyword in escaped form; only one
        // search request is made for the collection.
        Assert.Contains("dest=-1257786", wb.Requests.Single().Uri.PathAndQuery);
        Assert.Contains("query=" + Uri.EscapeDataString("чехол айфон"), wb.Requests.Single().Uri.PathAndQuery);
        // Reloading from the store proves the observation was persisted. A successful run leaves
        // LastError empty but still stamps LastAttemptAt.
        var state = await service.LoadAsync();
        Assert.Equal(observation.Id, Assert.Single(state.Observations).Id);
        Assert.Equal("", state.Targets.Single().LastError);
        Assert.NotNull(state.Targets.Single().LastAttemptAt);
    }

    /// <summary>
    /// A refused WB search and an Ozon search before the window is attached both end as the target's
    /// error, with no observation kept.
    /// </summary>
    [Fact]
    public async Task FailedCollections_RecordErrorAndKeepNoObservation()
    {
        // Every request gets a 429 with an empty body, and the Wildberries error text quotes that
        // status code.
        using var service = Service(new StubHttpHandler(_ => Json("", HttpStatusCode.TooManyRequests)));
        await service.AddTargetAsync(Keyword);
        // This second copy goes to Ozon; the assertions below find one target per marketplace, so
        // two targets are stored.
        await service.AddTargetAsync(Keyword with { Id = "", Marketplace = MarketplaceKind.Ozon });

        // Failures are counted in the batch result rather than thrown, so both targets are
        // attempted.
        var batch = await service.CollectAllAsync(CancellationToken.None);

        Assert.Equal(2, batch.FailedCount);
        var state = await service.LoadAsync();
        Assert.Empty(state.Observations);
        Assert.Equal("Wildberries ответил кодом 429.", state.Targets.Single(t => t.Marketplace == MarketplaceKind.Wildberries).LastError);
        Assert.StartsWith("Не удалось получить выдачу Ozon:", state.Targets.Single(t => t.Marketplace == MarketplaceKind.Ozon).LastError);
    }

    /// <summary>
    /// Competitor mode reads card prices, not search results. The first target's catalog URL yields
    /// competitor 77, which the card payload answers. The second target's bare "78" is absent from
    /// the payload, so it produces an observation carrying an error instead of a price.
    /// </summary>
    [Fact]
    public async Task Competitor_CardPricesCompared_MissingCompetitorIsAnError()
    {
        var wb = new StubHttpHandler(_ => Json("""
            {"data":{"products":[
              {"id":42,"name":"Свой","sizes":[{"price":{"product":150000}}]},
              {"id":77,"name":"Конкурент","sizes":[{"price":{"product":140000}}]}]}}
            """));
        using var service = Service(wb);
        var competitor = Keyword with { Mode = PriceMonitoringMode.Competitor, Keyword = "" };
        await service.AddTargetAsync(competitor with { CompetitorUrl = "https://www.wildberries.ru/catalog/77/detail.aspx" });
        await service.AddTargetAsync(competitor with { Id = "", CompetitorUrl = "78" });

        var batch = await service.CollectAllAsync(CancellationToken.None);

        // Observations come back in the order the targets were added. Product 42's 150000 kopecks
        // becomes 1500, and competitor 77's 140000 becomes 1400.
        var found = batch.Observations[0];
        Assert.Equal((1500m, 1400m, "Конкурент"), (found.ProductPrice, found.CompetitorPrice, found.CompetitorProductName));
        Assert.Equal("Не найдена цена конкурента.", batch.Observations[1].Error);
        Assert.Equal(1, batch.SuccessfulCount);
        // The first card request asks for the own product and the competitor in one `nm` list,
        // separated by a semicolon.
        Assert.Contains("nm=42;77", wb.Requests[0].Uri.PathAndQuery);
    }

    /// <summary>
    /// Widget states are JSON inside strings: SKUs from "sku" or the product link, the PRICE text as
    /// digits, priceless tiles counted but not listed, a repeated SKU kept once, the paginator's next page.
    /// </summary>
    [Fact]
    public void OzonPayload_TilesBecomeProducts()
    {
        // Each grid is serialized to a string first, so in the final payload the widget state is
        // JSON nested inside a JSON string value.
        var grid = JsonSerializer.Serialize(new
        {
            items = new object[]
            {
                new { sku = 501, mainState = new object[] { Name("Чехол"), Price("1 299 ₽") } },
                new { action = new { link = "/product/chehol-502/?at=1" }, mainState = new object[] { Price("899 ₽") } },
                new { sku = "503", mainState = new object[] { Name("Нет цены") } },
            },
        });
        // This second grid repeats SKU 501 with another price; the expected output keeps 501 at
        // 1299, so the first occurrence wins.
        var repeat = JsonSerializer.Serialize(new { items = new object[] { new { sku = 501, mainState = new object[] { Price("1 ₽") } } } });
        var json = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["widgetStates"] = new Dictionary<string, string>
            {
                ["tileGridDesktop-1-default-1"] = grid,
                ["tileGridDesktop-2-default-1"] = repeat,
                ["paginator-3-default-1"] = """{"nextPage":"/search/?text=x&page=2"}""",
            },
        });

        var page = OzonSearchPayloadParser.Parse(json);

        // Traced: "1 299 ₽" becomes 1299 once the non-digits are stripped. SKU 502 comes from its
        // link path and has no name, which leaves the double space. SKU 503 has no price, so it is
        // not listed.
        Assert.Equal(["501 Чехол 1299", "502  899"], page.Products.Select(p => $"{p.NmId} {p.Name} {p.Price}"));
        // ItemCount is 4: three tiles in the first grid plus the repeated tile, with the priceless
        // and duplicate tiles both counted.
        Assert.Equal(4, page.ItemCount);
        Assert.Equal("/search/?text=x&page=2", page.NextPage);
        // A payload without `widgetStates` is rejected with a JsonException rather than read as an
        // empty page.
        Assert.Throws<JsonException>(() => OzonSearchPayloadParser.Parse("""{"layout":[]}"""));
    }

    /// <summary>
    /// Builds a name atom in the shape the parser reads: id "name" with the text under textDS.
    /// </summary>
    private static object Name(string text) => new { id = "name", textDS = new { text } };

    /// <summary>
    /// Builds a price atom of type "priceV2" whose single price entry carries the "PRICE" text
    /// style the parser looks for.
    /// </summary>
    private static object Price(string text) => new { type = "priceV2", priceV2 = new { price = new[] { new { text, textStyle = "PRICE" } } } };
}
