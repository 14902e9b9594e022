/*
 * Tests the low-level marketplace clients: Wildberries sales, campaigns, budget deposit, retry and
 * deferral; Ozon supply acceptances and performance campaigns; and the Ozon seller retry handler
 * and rate limiter. The stub handler records every request with its body and headers, so the tests
 * assert URLs, query strings, authorization and JSON bodies. The retry handler tests inject a
 * delay callback and a fixed clock. Delays are collected instead of awaited, which lets the
 * backoff and pacing values be checked exactly.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Api;
using SytaBex.App.Tests.TestSupport;
using static SytaBex.App.Tests.TestSupport.StubHttpHandler;

namespace SytaBex.App.Tests.Services.Api;

public sealed class MarketplaceApiClientTests
{
    private const string WbToken = "wb-test-token";

    /// <summary>
    /// Builds an empty-bodied response, adding a Retry-After header in seconds when one is given.
    /// </summary>
    private static HttpResponseMessage Status(HttpStatusCode status, int? retryAfterSeconds = null)
    {
        var response = new HttpResponseMessage(status) { Content = new StringContent("") };
        if (retryAfterSeconds is { } seconds)
            response.Headers.RetryAfter = new(TimeSpan.FromSeconds(seconds));
        return response;
    }

    /// <summary>
    /// The current date at UTC+3. The sales test builds its period from this day and expects sale
    /// times read at a +3 offset.
    /// </summary>
    private static DateOnly MoscowToday() => DateOnly.FromDateTime(DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(3)).Date);

    [Fact]
    public async Task WbSales_RequestsStatisticsWithRawToken_AndKeepsEachSaleOnceInPeriod()
    {
        var yesterday = MoscowToday().AddDays(-1);
        var day = yesterday.ToString("yyyy-MM-dd");
        // Row one is the valid sale. Row two repeats saleId S1 with another price. Row three is
        // dated 2020, outside the period, even though its lastChangeDate falls inside it.
        var handler = new StubHttpHandler(_ => Json($$"""
            [{"date":"{{day}}T12:00:00","lastChangeDate":"{{day}}T12:00:00","saleId":"S1","srid":"r1","nmId":77,
              "supplierArticle":"A-1","barcode":"200","warehouseName":"Коледино","priceWithDisc":"1234.5"},
             {"date":"{{day}}T12:00:00","lastChangeDate":"{{day}}T12:00:00","saleId":"S1","nmId":77,"priceWithDisc":1},
             {"date":"2020-01-01T12:00:00","lastChangeDate":"{{day}}T12:00:00","saleId":"S2","nmId":78,"priceWithDisc":5}]
            """));
        using var client = new WbApiClient(new HttpClient(handler));

        // The token is padded with spaces. The Authorization header must carry it trimmed and
        // without a scheme.
        var sales = await client.GetSupplySalesRangeAsync(" " + WbToken + " ", yesterday, yesterday);

        var sent = Assert.Single(handler.Requests);
        Assert.Equal("statistics-api.wildberries.ru", sent.Uri.Host);
        Assert.Equal("/api/v1/supplier/sales", sent.Uri.AbsolutePath);
        // dateFrom is the start of the requested day, and flag=0 is sent with it.
        Assert.Contains("dateFrom=" + Uri.EscapeDataString(day + "T00:00:00"), sent.Uri.Query);
        Assert.Contains("flag=0", sent.Uri.Query);
        Assert.Equal(WbToken, sent.Authorization);
        // Only S1 is kept, with the first row's price: the string "1234.5" is parsed as a decimal.
        var sale = Assert.Single(sales);
        Assert.Equal(("S1", 77, "A-1", "Коледино", 1234.5m), (sale.SaleId, sale.NmId, sale.VendorCode, sale.WarehouseName, sale.PriceWithDiscount));
        // "T12:00:00" has no offset and is read as noon at +3.
        Assert.Equal(new DateTimeOffset(yesterday.ToDateTime(new TimeOnly(12, 0)), TimeSpan.FromHours(3)), sale.OccurredAt);
    }

    [Fact]
    public async Task WbPromotionCampaigns_ParsesSettingsBidsAndDistinctProducts()
    {
        // Values to trace: "Manual" and "CPM" come back lowercase and " Лето " is trimmed. Product
        // 11 appears twice, and its first bids (250/100) win over 999. An nm_id of 0 is dropped,
        // and so is the campaign with id 0.
        var handler = new StubHttpHandler(_ => Json("""
            {"adverts":[
              {"id":501,"bid_type":"Manual","status":9,
               "settings":{"name":" Лето ","payment_type":"CPM","placements":{"search":true,"recommendations":false}},
               "timestamps":{"created":"2024-05-01T10:00:00+03:00"},
               "nm_settings":[{"nm_id":11,"bids_kopecks":{"search":250,"recommendations":100}},
                              {"nm_id":11,"bids_kopecks":{"search":999}},{"nm_id":0}]},
              {"id":0,"status":9}]}
            """));
        using var client = new WbApiClient(new HttpClient(handler));

        var campaigns = await client.GetPromotionCampaignsAsync(WbToken, CancellationToken.None);

        var sent = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Get, sent.Request.Method);
        Assert.Equal("/api/advert/v2/adverts", sent.Uri.AbsolutePath);
        // The campaign list is always requested with this fixed status filter.
        Assert.Equal("?statuses=4,7,9,11", sent.Uri.Query);
        var campaign = Assert.Single(campaigns);
        Assert.Equal((501L, "Лето", "manual", "cpm", 9), (campaign.Id, campaign.Name, campaign.BidType, campaign.PaymentType, campaign.Status));
        Assert.Equal((true, false), (campaign.SearchPlacementEnabled, campaign.RecommendationsPlacementEnabled));
        // The +03:00 creation time of 10:00 equals 07:00 UTC.
        Assert.Equal(new DateTimeOffset(2024, 5, 1, 7, 0, 0, TimeSpan.Zero), campaign.CreatedAt);
        Assert.Equal([11L], campaign.NmIds);
        var bid = Assert.Single(campaign.ProductBids);
        Assert.Equal((250, 100), (bid.SearchBidKopecks, bid.RecommendationsBidKopecks));
    }

    [Fact]
    public async Task WbBudgetDeposit_PostsSumOnce_AndServerErrorIsUncertainWithoutRetry()
    {
        // Changed between the two calls, so the second deposit meets a 502.
        var status = HttpStatusCode.OK;
        var handler = new StubHttpHandler(_ => Json("""{"total":1500}""", status));
        using var client = new WbApiClient(new HttpClient(handler));
        var request = new PromotionBudgetDepositRequest { AmountRubles = 500, Source = PromotionBudgetSource.Bonus };

        var result = await client.DepositPromotionCampaignBudgetAsync(WbToken, 42, request, CancellationToken.None);

        var sent = Assert.Single(handler.Requests);
        Assert.Equal("/adv/v1/budget/deposit", sent.Uri.AbsolutePath);
        Assert.Equal("?id=42", sent.Uri.Query);
        using (var body = JsonDocument.Parse(sent.Body))
        {
            Assert.Equal(500, body.RootElement.GetProperty("sum").GetInt32());
            // The Bonus source is sent as type 3 with `return` true, and `cashback_sum` is left
            // out entirely.
            Assert.Equal(3, body.RootElement.GetProperty("type").GetInt32());
            Assert.True(body.RootElement.GetProperty("return").GetBoolean());
            Assert.False(body.RootElement.TryGetProperty("cashback_sum", out _));
        }
        Assert.Equal(1500m, result.TotalRubles);

        status = HttpStatusCode.BadGateway;
        await Assert.ThrowsAsync<WbBudgetDepositUncertainException>(
            () => client.DepositPromotionCampaignBudgetAsync(WbToken, 42, request, CancellationToken.None));
        // The second count is 2, so the 502 deposit was tried once and then reported as uncertain.
        Assert.Equal(2, handler.Requests.Count);
    }

    [Fact]
    public async Task WbRetry_429And5xxAreRetried_401IsWbApiException_AdvertStats429IsDeferred()
    {
        // The answers are consumed in order. A 429 and a 503 are retried before the success (3
        // requests), and the 401 is not retried (request 4). The final 429 on fullstats, with
        // Retry-After 90, is not retried either (request 5).
        var answers = new Queue<HttpResponseMessage>([
            Status(HttpStatusCode.TooManyRequests, 1), Status(HttpStatusCode.ServiceUnavailable, 1), Json("""{"adverts":[]}"""),
            Json("""{"message":"bad token"}""", HttpStatusCode.Unauthorized),
            Status(HttpStatusCode.TooManyRequests, 90)]);
        var handler = new StubHttpHandler(_ => answers.Dequeue());
        using var client = new WbApiClient(new HttpClient(handler));

        Assert.Empty(await client.GetPromotionCampaignsAsync(WbToken, CancellationToken.None));
        Assert.Equal(3, handler.Requests.Count);

        var rejected = await Assert.ThrowsAsync<WbApiException>(() => client.GetPromotionCampaignsAsync(WbToken, CancellationToken.None));
        Assert.Contains("отклонил токен", rejected.Message);
        Assert.Contains("bad token", rejected.Message);
        Assert.Equal(4, handler.Requests.Count);

        var day = MoscowToday().AddDays(-1);
        var before = DateTimeOffset.UtcNow;
        var deferred = await Assert.ThrowsAsync<AdvertisingRequestDeferredException>(
            () => client.GetPromotionStatisticsAsync(WbToken, [7], day, day, null, CancellationToken.None));
        Assert.Equal("/adv/v3/fullstats", handler.Requests[^1].Uri.AbsolutePath);
        Assert.Equal(5, handler.Requests.Count);
        // RetryAt must land about 90 seconds after the call; the one-second slack on each side
        // absorbs the time the call itself takes.
        Assert.InRange(deferred.RetryAt, before.AddSeconds(89), DateTimeOffset.UtcNow.AddSeconds(91));
    }

    [Fact]
    public async Task OzonSupplyAcceptances_SendsSellerHeaders_PagesOrders_AndReadsBundleItems()
    {
        // Answers are chosen by path and body. The first list call, with a null last_id, returns
        // order 9001 and cursor "p2". The next list call returns no orders, which ends paging.
        var handler = new StubHttpHandler((request, body) => request.RequestUri!.AbsolutePath switch
            {
                "/v2/supply-order/list" when body.Contains("\"last_id\":null") => Json("""{"order_ids":[9001],"last_id":"p2"}"""),
                "/v2/supply-order/list" => Json("""{"order_ids":[],"last_id":""}"""),
                "/v2/supply-order/get" => Json("""
                    {"orders":[{"order_id":9001,"order_number":"N-1","state":"COMPLETED","created_date":"2024-06-01T08:00:00Z",
                      "state_updated_date":"2024-06-03T08:00:00Z","drop_off_warehouse":{"warehouse_id":1,"name":"Drop"},
                      "supplies":[{"supply_id":77,"bundle_id":"b-1","storage_warehouse":{"warehouse_id":2,"name":"Хоругвино"}}]}]}
                    """),
                "/v1/supply-order/bundle" => Json("""
                    {"items":[{"sku":123,"offer_id":"OF-1","barcode":"OZN1","name":"Кружка","quantity":5,"volume_in_litres":"1.5"}],"has_next":false}
                    """),
                _ => Status(HttpStatusCode.NotFound)
            });
        // Passing a no-op delay lets requests go through the retry handler without real pacing
        // waits.
        var pipeline = new OzonSellerApiRetryHandler(handler, (_, _) => Task.CompletedTask);
        using var service = new OzonSupplyApiService(new HttpClient(pipeline));

        var acceptances = await service.GetSupplyAcceptancesAsync("client-1", "key-1", null, CancellationToken.None);

        // The order shows paging finishes before order details are fetched, followed by one bundle
        // request for the single supply.
        Assert.Equal(["/v2/supply-order/list", "/v2/supply-order/list", "/v2/supply-order/get", "/v1/supply-order/bundle"],
            handler.Requests.Select(x => x.Uri.AbsolutePath));
        Assert.All(handler.Requests, x =>
        {
            Assert.Equal("client-1", x.Request.Headers.GetValues("Client-Id").Single());
            Assert.Equal("key-1", x.Request.Headers.GetValues("Api-Key").Single());
        });
        Assert.Contains("\"last_id\":\"p2\"", handler.Requests[1].Body);
        // Order ids are sent as strings in the get request even though the list returns numbers.
        Assert.Contains("\"order_ids\":[\"9001\"]", handler.Requests[2].Body);
        var acceptance = Assert.Single(acceptances);
        // The warehouse comes from the supply's storage warehouse (2), not the drop-off warehouse
        // (1).
        Assert.Equal((9001L, 77L, "N-1", "COMPLETED", 2L, "Хоругвино"),
            (acceptance.SupplyOrderId, acceptance.SupplyId, acceptance.OrderNumber, acceptance.State, acceptance.WarehouseId, acceptance.WarehouseName));
        // CreatedAt comes from created_date and AcceptedAt from state_updated_date, both cut to
        // dates.
        Assert.Equal((new DateOnly(2024, 6, 1), new DateOnly(2024, 6, 3)), (acceptance.CreatedAt, acceptance.AcceptedAt));
        var item = Assert.Single(acceptance.Items);
        // The numeric sku becomes the string "123", and the volume string "1.5" is parsed as a
        // double.
        Assert.Equal(("123", "OF-1", 5, 1.5), (item.Sku, item.OfferId, item.Quantity, item.VolumeInLiters));
    }

    [Fact]
    public async Task OzonPerformanceCampaigns_GetsTokenOnce_AndReadsCampaignsWithBearer()
    {
        // Token requests get an access token, and every other path gets the campaign list. The
        // budgets are strings: "1500000000" is expected as 1500 and "700000000" as 700.
        var handler = new StubHttpHandler(request => request.RequestUri!.AbsolutePath == "/api/client/token"
            ? Json("""{"access_token":"perf-token","expires_in":1800}""")
            : Json("""
                {"list":[{"id":"2","title":"Б","state":"CAMPAIGN_STATE_INACTIVE","weeklyBudget":"700000000"},
                         {"id":"1","title":"Я","state":"CAMPAIGN_STATE_RUNNING","budget":"1500000000","paymentType":"CPC"}]}
                """));
        using var service = new OzonPerformanceApiService(new HttpClient(handler));

        // The first call passes padded credentials and the second passes trimmed ones. Only one
        // token request is made across both calls, so the token is reused.
        var campaigns = await service.GetCampaignsAsync(" 42-client ", " secret ", CancellationToken.None);
        await service.GetCampaignsAsync("42-client", "secret", CancellationToken.None);

        Assert.Equal(3, handler.Requests.Count);
        var token = handler.Requests[0];
        Assert.Equal(HttpMethod.Post, token.Request.Method);
        Assert.Equal("api-performance.ozon.ru", token.Uri.Host);
        using (var body = JsonDocument.Parse(token.Body))
        {
            Assert.Equal("42-client", body.RootElement.GetProperty("client_id").GetString());
            Assert.Equal("secret", body.RootElement.GetProperty("client_secret").GetString());
            Assert.Equal("client_credentials", body.RootElement.GetProperty("grant_type").GetString());
        }
        Assert.All(handler.Requests.Skip(1), x =>
        {
            Assert.Equal("/api/client/campaign", x.Uri.AbsolutePath);
            Assert.Equal("Bearer perf-token", x.Authorization);
        });
        // The campaigns are returned as 1 then 2, the reverse of the payload order.
        Assert.Equal(["1", "2"], campaigns.Select(x => x.Id));
        Assert.Equal((1500m, "CPC"), (campaigns[0].Budget, campaigns[0].PaymentType));
        Assert.Equal(700m, campaigns[1].WeeklyBudget);
    }

    [Fact]
    public async Task OzonSellerRetryHandler_BacksOffPacesAndReplaysBody_ThenGivesUpAfterMaximumAttempts()
    {
        // The fixed clock makes the pacing computations deterministic, and the delay callback
        // records each wait instead of sleeping.
        var now = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var delays = new List<TimeSpan>();
        var answers = new Queue<HttpResponseMessage>([
            Status(HttpStatusCode.ServiceUnavailable), Status(HttpStatusCode.TooManyRequests, 30), Json("{}")]);
        // Only the seller API host draws from the answer queue; anything else, or an exhausted
        // queue, gets a 502.
        var handler = new StubHttpHandler(request => request.RequestUri!.Host == "api-seller.ozon.ru" && answers.Count > 0
            ? answers.Dequeue()
            : Status(HttpStatusCode.BadGateway));
        var retryHandler = new OzonSellerApiRetryHandler(handler, (delay, _) =>
        {
            delays.Add(delay);
            return Task.CompletedTask;
        }, () => now);
        using var client = new HttpClient(retryHandler);

        HttpRequestMessage Post(string clientId, string host = "api-seller.ozon.ru")
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"https://{host}/v3/product/list")
            { Content = new StringContent("""{"limit":1}""", Encoding.UTF8, "application/json") };
            request.Headers.Add("Client-Id", clientId);
            return request;
        }

        // The body is replayed unchanged on each of the three attempts.
        using var response = await client.SendAsync(Post("A"));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(3, handler.Requests.Count);
        Assert.All(handler.Requests, x => Assert.Equal("""{"limit":1}""", x.Body));
        // Backoff 2 s; pacing 0.6 s; Retry-After 30 s capped at 20 s; the 429 doubled pacing to 1.2 s.
        Assert.Equal([TimeSpan.FromSeconds(2), TimeSpan.FromMilliseconds(600), TimeSpan.FromSeconds(20), TimeSpan.FromMilliseconds(1200)], delays);
        // The widened 1.2 s interval is kept per Client-Id, here "A".
        Assert.Equal(TimeSpan.FromMilliseconds(1200), retryHandler.GetInterval("A"));

        // Client "B" gets only 502s. After MaximumAttempts tries, the last response is returned
        // rather than an exception thrown.
        using var failed = await client.SendAsync(Post("B"));
        Assert.Equal(HttpStatusCode.BadGateway, failed.StatusCode);
        Assert.Equal(3 + OzonSellerApiRetryHandler.MaximumAttempts, handler.Requests.Count);

        // A request to another host is passed through once, with no retries even though it also
        // gets a 502.
        using var other = await client.SendAsync(Post("C", "example.org"));
        Assert.Equal(4 + OzonSellerApiRetryHandler.MaximumAttempts, handler.Requests.Count);
    }

    [Fact]
    public void OzonSellerRateLimiter_SpacesSlots_WidensOn429_AndReleasesAfterSuccesses()
    {
        // Traced with the base interval of 600 ms: three reservations at the same instant get
        // waits of 0, 600 and 1200 ms. Ten seconds later the queue has drained, so the next wait
        // is 0.
        var limiter = new OzonSellerApiRateLimiter();
        var now = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);

        Assert.Equal([TimeSpan.Zero, TimeSpan.FromMilliseconds(600), TimeSpan.FromMilliseconds(1200)],
            new[] { limiter.Reserve(now), limiter.Reserve(now), limiter.Reserve(now) });
        Assert.Equal(TimeSpan.Zero, limiter.Reserve(now.AddSeconds(10)));

        // Each throttle doubles the interval, 600 to 1200 to 2400 ms. The next reservation at the
        // same instant must wait a full 2400 ms.
        limiter.RegisterThrottled(now.AddSeconds(10));
        limiter.RegisterThrottled(now.AddSeconds(10));
        Assert.Equal(TimeSpan.FromMilliseconds(2400), limiter.Interval);
        Assert.Equal(TimeSpan.FromMilliseconds(2400), limiter.Reserve(now.AddSeconds(10)));

        // One success short of SuccessesBeforeRelease leaves the interval unchanged; the last
        // success halves it to 1200 ms.
        for (var i = 1; i < OzonSellerApiRateLimiter.SuccessesBeforeRelease; i++)
            limiter.RegisterSuccess();
        Assert.Equal(TimeSpan.FromMilliseconds(2400), limiter.Interval);
        limiter.RegisterSuccess();
        Assert.Equal(TimeSpan.FromMilliseconds(1200), limiter.Interval);

        // Twenty doublings would far exceed the cap, so the interval stops at MaximumInterval.
        for (var i = 0; i < 20; i++)
            limiter.RegisterThrottled(now);
        Assert.Equal(OzonSellerApiRateLimiter.MaximumInterval, limiter.Interval);
    }
}
