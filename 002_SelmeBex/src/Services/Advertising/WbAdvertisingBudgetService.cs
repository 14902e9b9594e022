using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Api;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Advertising;

/// <summary>
/// Budgets of WB advertising campaigns: the stored balances, their background refresh and
/// deposits. Campaigns are taken from the store's local WB snapshot.
/// </summary>
public sealed class WbAdvertisingBudgetService(
    WbApiClient api,
    WbAdvertisingBudgetStore store,
    OperationalSnapshotService snapshots,
    Func<IReadOnlyList<StoreProfile>> stores,
    Func<string, string?> loadToken)
{
    public Task<IReadOnlyDictionary<long, WbCampaignBalance>> ReadAsync(string storeId, CancellationToken cancellationToken = default)
        => store.ReadAsync(storeId, cancellationToken);

    /// <summary>
    /// Reads the budgets of the snapshot's ready, running and paused campaigns. When WB refuses,
    /// each of them keeps its last amount and gets the error instead.
    /// </summary>
    public async Task RefreshAsync(string storeId, CancellationToken cancellationToken = default)
    {
        var (profile, token) = Resolve(storeId);
        var snapshot = await snapshots.LoadWildberriesSourceAsync<WbApiRefreshSnapshot>(profile.Id, cancellationToken);
        var ids = (snapshot?.AdvertisingCampaigns ?? []).Where(campaign => campaign.Status is 4 or 9 or 11)
            .Select(campaign => campaign.Id).Distinct().ToArray();
        if (ids.Length == 0) return;
        var now = DateTimeOffset.UtcNow;
        Dictionary<long, WbCampaignBalance> balances;
        try
        {
            balances = (await api.GetPromotionCampaignBudgetsAsync(token, ids, cancellationToken))
                .ToDictionary(pair => pair.Key, pair => new WbCampaignBalance(pair.Value.TotalRubles, now));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            var stored = await store.ReadAsync(profile.Id, cancellationToken);
            balances = ids.ToDictionary(id => id, id => new WbCampaignBalance(
                stored.GetValueOrDefault(id)?.Amount, now, "Баланс не обновлён: " + exception.Message));
        }
        await store.SaveAsync(profile.Id, balances, cancellationToken);
    }

    /// <summary>
    /// WbBudgetDepositUncertainException passes through: the money may be charged, so the caller
    /// must not simply repeat the deposit.
    /// </summary>
    public async Task<WbBudgetDepositOutcome> DepositAsync(
        string storeId, long campaignId, int amountRubles, PromotionBudgetSource source,
        CancellationToken cancellationToken = default)
    {
        var (profile, token) = Resolve(storeId);
        var snapshot = await snapshots.LoadWildberriesSourceAsync<WbApiRefreshSnapshot>(profile.Id, cancellationToken);
        if (snapshot?.AdvertisingCampaigns?.Any(campaign => campaign.Id == campaignId) != true)
            throw new InvalidOperationException(
                "Кампания не найдена в локальных данных этого магазина. Обновите список после фоновой синхронизации.");
        var result = await api.DepositPromotionCampaignBudgetAsync(token, campaignId,
            new PromotionBudgetDepositRequest { AmountRubles = amountRubles, Source = source }, cancellationToken);
        var balance = new WbCampaignBalance(result.TotalRubles, DateTimeOffset.UtcNow);
        try
        {
            // WB has already taken the deposit, so the local save ignores the caller's cancellation.
            await store.SaveAsync(profile.Id, new Dictionary<long, WbCampaignBalance> { [campaignId] = balance }, CancellationToken.None);
            return new WbBudgetDepositOutcome(balance);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new WbBudgetDepositOutcome(balance,
                "WB подтвердил пополнение, но сохранить баланс на устройстве не удалось. Он обновится после фоновой синхронизации.");
        }
    }

    private (StoreProfile Store, string Token) Resolve(string storeId)
    {
        var profile = stores().FirstOrDefault(candidate =>
            candidate.Id == storeId && candidate.Marketplace == MarketplaceKind.Wildberries) ?? throw new InvalidOperationException(
                "Магазин этой кампании не найден. Проверьте подключение магазина Wildberries и обновите список.");
        var token = loadToken(profile.Id);
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException(
                $"Для магазина «{profile.DisplayName}» не сохранён API-токен Wildberries. Добавьте его в настройках магазина.");
        return (profile, token);
    }
}
