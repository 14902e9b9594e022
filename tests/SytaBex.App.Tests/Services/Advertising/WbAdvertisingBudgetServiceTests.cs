/*
 * Covers the Wildberries advertising budget: deposits, balance refresh, and pausing or starting
 * campaigns. Each service is built over a SQLite database in the temp folder, seeded with three
 * campaigns. The services check campaign ids and statuses against that snapshot before calling the
 * API. Confirmed balances are kept in a budget store on the same database file. Lambdas supply the
 * store list and the token, so a test can withhold the token.
 */
using System.Net;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services;
using SelmeBex.Services.Advertising;
using SelmeBex.Services.Api;
using SelmeBex.Services.Persistence;
using SytaBex.App.Tests.TestSupport;
using static SytaBex.App.Tests.TestSupport.StubHttpHandler;

namespace SytaBex.App.Tests.Services.Advertising;

public sealed class WbAdvertisingBudgetServiceTests : TempFolderTest
{
    private static readonly StoreProfile Store = new() { Id = "wb-1", Name = "Магазин", Marketplace = MarketplaceKind.Wildberries };
    /// <summary>
    /// Balance store read through the service's ReadAsync to check what a call persisted.
    /// </summary>
    private readonly WbAdvertisingBudgetStore _balances;
    private readonly OperationalSnapshotService _snapshots;

    public WbAdvertisingBudgetServiceTests()
    {
        // The snapshot service and the balance store share this one database file.
        _snapshots = new OperationalSnapshotService(Path.Combine(Folder, "sytabex-operational.db"));
        _balances = new WbAdvertisingBudgetStore(new SqliteApplicationSettingsStore(_snapshots.DatabasePath));
    }

    /// <summary>
    /// Must be awaited before any call, because it seeds the campaign snapshot. Passing a null
    /// token simulates a store with no saved API token.
    /// </summary>
    private async Task<WbAdvertisingBudgetService> ServiceAsync(StubHttpHandler wb, string? token = "wb-token")
    {
        // Campaign 77 is running, 78 finished (7), 79 paused (11); the local snapshot is what the services trust.
        await _snapshots.SaveWildberriesSourceAsync(Store.Id, new WbApiRefreshSnapshot
        {
            StoreId = Store.Id,
            AdvertisingCampaigns = [new() { Id = 77, Status = 9 }, new() { Id = 78, Status = 7 }, new() { Id = 79, Status = 11 }],
        }, DateTimeOffset.UtcNow);
        return new WbAdvertisingBudgetService(new WbApiClient(new HttpClient(wb)), _balances, _snapshots, () => [Store], _ => token);
    }

    [Fact]
    public async Task Deposit_ConfirmedByWb_SendsAmountAndStoresNewBalance()
    {
        // Wildberries confirms the deposit by returning the new total, 1500, which becomes the
        // stored balance.
        var wb = new StubHttpHandler(_ => Json("""{"total":1500}"""));
        var service = await ServiceAsync(wb);

        // A deposit of 500 from the Bonus source to campaign 77. The request carries the id in the
        // query and the source as type 3.
        var outcome = await service.DepositAsync(Store.Id, 77, 500, PromotionBudgetSource.Bonus);

        Assert.Equal(1500m, outcome.Balance.Amount);
        Assert.Equal("", outcome.Warning);
        var (request, body) = Assert.Single(wb.Requests);
        Assert.Equal("/adv/v1/budget/deposit?id=77", request.RequestUri!.PathAndQuery);
        Assert.Contains("\"sum\":500", body);
        Assert.Contains("\"type\":3", body);
        Assert.Equal(1500m, (await service.ReadAsync(Store.Id))[77].Amount);
    }

    [Fact]
    public async Task Deposit_RefusedByWb_ThrowsReasonAndStoresNothing()
    {
        // A 400 with the marketplace's own error text becomes a WbApiException in the service's
        // own wording, and no balance is stored.
        var wb = new StubHttpHandler(_ => Json("""{"error":"Недостаточно средств на счёте"}""", HttpStatusCode.BadRequest));
        var service = await ServiceAsync(wb);

        var error = await Assert.ThrowsAsync<WbApiException>(() =>
            service.DepositAsync(Store.Id, 77, 500, PromotionBudgetSource.Account));

        Assert.StartsWith("Не хватает средств в выбранном источнике", error.Message);
        Assert.Empty(await service.ReadAsync(Store.Id));
    }

    /// <summary>
    /// A server error, an answer without a total and an unreadable answer all leave the charge unknown.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.BadGateway, "")]
    [InlineData(HttpStatusCode.OK, "{}")]
    [InlineData(HttpStatusCode.OK, "<html>")]
    public async Task Deposit_UnconfirmedOutcome_IsUncertainAndNotRetried(HttpStatusCode status, string json)
    {
        // The cases are a 502, a 200 with no total, and a 200 with HTML. The single recorded
        // request shows the deposit is not retried, since repeating a charge of unknown outcome
        // could deposit twice.
        var wb = new StubHttpHandler(_ => Json(json, status));
        var service = await ServiceAsync(wb);

        await Assert.ThrowsAsync<WbBudgetDepositUncertainException>(() =>
            service.DepositAsync(Store.Id, 77, 500, PromotionBudgetSource.Account));

        Assert.Single(wb.Requests);
        Assert.Empty(await service.ReadAsync(Store.Id));
    }

    [Fact]
    public async Task Deposit_UnknownCampaignOrMissingToken_SendsNothing()
    {
        // Campaign 999 is not in the snapshot, and the second service has a null token. Both throw
        // InvalidOperationException before any request is made.
        var wb = new StubHttpHandler(_ => Json("""{"total":1}"""));

        await Assert.ThrowsAsync<InvalidOperationException>(async () =>
            await (await ServiceAsync(wb)).DepositAsync(Store.Id, 999, 500, PromotionBudgetSource.Account));
        var noToken = await Assert.ThrowsAsync<InvalidOperationException>(async () =>
            await (await ServiceAsync(wb, token: null)).DepositAsync(Store.Id, 77, 500, PromotionBudgetSource.Account));

        Assert.Contains("не сохранён API-токен", noToken.Message);
        Assert.Empty(wb.Requests);
    }

    [Fact]
    public async Task Refresh_AsksOnlyLiveCampaigns_AndKeepsLastAmountWhenWbRefuses()
    {
        // This flag switches the stub to 401 for the second refresh.
        var refuse = false;
        var wb = new StubHttpHandler(_ => refuse
            ? Json("{}", HttpStatusCode.Unauthorized)
            : Json("""{"adverts":[{"advertId":77,"total":1200},{"advertId":79,"total":0}]}"""));
        var service = await ServiceAsync(wb);

        await service.RefreshAsync(Store.Id);
        refuse = true;
        await service.RefreshAsync(Store.Id);

        // Both refreshes ask only for 77 and 79; 78 has status 7 in the snapshot and is left out.
        Assert.All(wb.Requests, request => Assert.Equal("""{"advertIds":[77,79]}""", request.Body));
        // After the refused refresh, the stored 1200 is kept and only the balance's Error text
        // explains the failure.
        var balance = (await service.ReadAsync(Store.Id))[77];
        Assert.Equal(1200m, balance.Amount);
        Assert.StartsWith("Баланс не обновлён: WB отклонил API-токен", balance.Error);
    }

    /// <summary>
    /// Only a running campaign can be paused; a paused one starts only with money on its budget, and
    /// the confirmed status is written back to the local snapshot.
    /// </summary>
    [Fact]
    public async Task PauseAndStart_FollowStatusAndBudget()
    {
        // The closure reads `total` on each request, so raising it later changes the budget the
        // start check sees.
        var total = 0;
        var wb = new StubHttpHandler(request => Json(request.RequestUri!.PathAndQuery == "/api/advert/v2/budget"
            ? $$"""{"adverts":[{"advertId":79,"total":{{total}}}]}"""
            : ""));
        await ServiceAsync(wb);
        // Built on the same snapshot service, so it sees the statuses seeded by ServiceAsync.
        using var campaigns = new WbCampaignBulkOperationsService(new WbApiClient(new HttpClient(wb)), _snapshots, () => [Store], _ => "wb-token");

        // Pausing 78, which has status 7, throws before any request; the request list below starts
        // with a budget call.
        await Assert.ThrowsAsync<InvalidOperationException>(() => campaigns.SetCampaignPausedAsync(Store.Id, 78, true, CancellationToken.None));
        // Starting 79 with a budget of 0 fails after a single budget request.
        var broke = await Assert.ThrowsAsync<InvalidOperationException>(() => campaigns.SetCampaignPausedAsync(Store.Id, 79, false, CancellationToken.None));
        total = 900;
        // With 900 on the budget, the budget check passes and the start request follows.
        var started = await campaigns.SetCampaignPausedAsync(Store.Id, 79, false, CancellationToken.None);

        Assert.StartsWith("Не хватает средств для запуска", broke.Message);
        // The order shows the budget is read before every start attempt, and that only the
        // successful attempt sends `/adv/v0/start`.
        Assert.Equal(["/api/advert/v2/budget", "/api/advert/v2/budget", "/adv/v0/start?id=79"], wb.Requests.Select(r => r.Uri.PathAndQuery));
        // The started campaign reports status 9 with no warning, and the same status is written
        // back to the snapshot.
        Assert.Equal((9, ""), (started.Campaign.Status, started.Warning));
        var stored = await _snapshots.LoadWildberriesSourceAsync<WbApiRefreshSnapshot>(Store.Id);
        Assert.Equal(9, stored!.AdvertisingCampaigns.Single(c => c.Id == 79).Status);
    }
}
