/*
 * Changes Ozon campaign weekly budgets and order-percent bids through the Performance API, then
 * copies the applied values into the local advertising database. Each public call first finds the
 * Ozon store in the injected store list and loads its Performance secret, and fails with a
 * user-facing message if either is missing. Percent bids take one of two paths: ALL_SKU_PROMO
 * campaigns use a store-wide bid, and other campaign types set the bid per SKU after a check
 * against Ozon's shared minimum. Local saves are best effort, so a database failure never undoes
 * or hides a change that Ozon already accepted.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Api;
using SelmeBex.Services.Security;

namespace SelmeBex.Services.Advertising;

/// <summary>
/// Warning stays empty unless the budget reached Ozon but could not be stored locally.
/// </summary>
public sealed record OzonWeeklyBudgetUpdate(decimal WeeklyBudget, string Warning = "");
public sealed class OzonAdvertisingBudgetService(
    OzonPerformanceApiService api,
    OzonAdvertisingDatabaseService database,
    TokenVaultService tokens,
    Func<IReadOnlyList<StoreProfile>> stores)
{
    /// <summary>
    /// The budget that the API returns, not the requested rubles, is the value that gets stored and
    /// returned.
    /// </summary>
    public async Task<OzonWeeklyBudgetUpdate> UpdateWeeklyBudgetAsync(
        string storeId, string campaignId, int rubles, CancellationToken token = default)
    {
        var store = RequireStore(storeId);
        var updated = await api.UpdateWeeklyBudgetAsync(
            store.PerformanceClientId, Secret(store), campaignId, rubles, token);
        try
        {
            await database.UpdateWeeklyBudgetAsync(storeId, campaignId, updated, token);
            return new OzonWeeklyBudgetUpdate(updated);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
        {
            // Ozon already applied the change, so a failed local save becomes a warning rather
            // than an error; cancellation and out-of-memory still propagate.
            return new OzonWeeklyBudgetUpdate(updated,
                "Ozon принял лимит. Сохранить его на устройстве не удалось; он обновится при фоновой синхронизации.");
        }
    }

    public async Task<OzonOrderPercentLimits> ReadOrderPercentAsync(string storeId,
        string campaignId, string advObjectType, CancellationToken token = default)
    {
        if (advObjectType == "ALL_SKU_PROMO")
        {
            // The date is taken at UTC+3, so 22:30 UTC already counts as the next day; the bid is
            // then read over the 30 days up to that date.
            var store = RequireStore(storeId); var moscowNow = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(3)); var moscowToday = DateOnly.FromDateTime(moscowNow.DateTime);
            var all = await api.ReadAllSkuPromoBidAsync(store.PerformanceClientId, Secret(store), moscowToday.AddDays(-30), moscowToday, token);
            // Only a positive bid is saved; a null or zero result leaves the stored value
            // unchanged.
            if (all is > 0) await RememberBidAsync(storeId, campaignId, all.Value, token);
            // This path reports no minimum and offers the fixed allowed percents instead.
            return new OzonOrderPercentLimits(all, 0, OzonCampaignBudgetPolicy.AllSkuPromoPercents);
        }
        var (products, minimum) = await SearchLimitsAsync(storeId, campaignId, advObjectType, token);
        // For other campaign types, the current percent is derived from the campaign's products,
        // and the minimum comes from Ozon's per-SKU limits.
        var current = OzonOrderBidPercent.Common(campaignId, advObjectType, products);
        if (current is > 0) await RememberBidAsync(storeId, campaignId, current.Value, token);
        return new OzonOrderPercentLimits(current, minimum, Array.Empty<int>());
    }

    public async Task UpdateOrderPercentAsync(string storeId,
        string campaignId, string advObjectType, int percent, CancellationToken token = default)
    {
        var store = RequireStore(storeId); var secret = Secret(store);
        if (advObjectType == "ALL_SKU_PROMO")
        {
            // Validation runs before any API call, so a rejected percent throws without changing
            // anything on Ozon.
            OzonCampaignBudgetPolicy.RequireAllSkuPercent(percent.ToString(System.Globalization.CultureInfo.InvariantCulture));
            await api.SetAllSkuPromoBidAsync(store.PerformanceClientId, secret, percent, token);
            await RememberBidAsync(storeId, campaignId, percent, token); return;
        }
        // Limits are fetched again here so that the check uses Ozon's current minimum for these
        // products.
        var (products, minimum) = await SearchLimitsAsync(storeId, campaignId, advObjectType, token);
        OzonCampaignBudgetPolicy.RequireSearchPercent(
            percent.ToString(System.Globalization.CultureInfo.InvariantCulture), minimum);
        var skus = OzonOrderBidPercent.Skus(campaignId, advObjectType, products);
        await api.SetSearchPromoBidsAsync(store.PerformanceClientId, secret, skus, percent, token);
        await RememberBidAsync(storeId, campaignId, percent, token);
    }

    private async Task<(IReadOnlyList<OzonOrderBidProduct> Products, int Minimum)> SearchLimitsAsync(string storeId, string campaignId, string advObjectType, CancellationToken token)
    { var store = RequireStore(storeId); var products = await OrderProductsAsync(storeId, token);
        var skus = OzonOrderBidPercent.Skus(campaignId, advObjectType, products);
        // Fails before calling Ozon when the campaign selects no SKUs.
        if (skus.Length == 0) throw new InvalidOperationException("Нет товаров, для которых можно задать процент.");
        var limits = await api.GetCpoMinBidsAsync(store.PerformanceClientId, Secret(store), skus, token);
        // A null shared minimum stops the operation with a user-facing error.
        var minimum = OzonCampaignBudgetPolicy.SharedMinimum(limits) ?? throw new InvalidOperationException("Ozon не вернул допустимый процент для выбранных товаров.");
        return (products, minimum); }

    private async Task RememberBidAsync(string storeId, string campaignId, decimal percent, CancellationToken token)
    {
        // Failures are ignored because the bid is already set on Ozon; only the local copy goes
        // stale.
        try { await database.UpdateBidPercentAsync(storeId, campaignId, percent, token); }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException) { }
    }

    private async Task<IReadOnlyList<OzonOrderBidProduct>> OrderProductsAsync(string storeId, CancellationToken token)
    {
        var store = RequireStore(storeId);
        return Map(await api.GetOrderPromotionProductsAsync(
            store.PerformanceClientId, Secret(store), token));
    }

    private static OzonOrderBidProduct[] Map(IReadOnlyList<OzonOrderPromotionProduct> products)
        => [.. products.Select(product => new OzonOrderBidProduct(product.Sku,
            product.Enabled, product.BidPercent, product.CampaignId))];

    /// <summary>
    /// The store list is read again on each call, and only a store with a matching id on Ozon is
    /// accepted.
    /// </summary>
    private StoreProfile RequireStore(string storeId)
        => stores.Invoke().FirstOrDefault(store => store.Id == storeId
            && store.Marketplace == MarketplaceKind.Ozon)
            ?? throw new InvalidOperationException("Магазин кампании Ozon не найден. Обновите список.");

    /// <summary>
    /// A missing secret throws before any request is made.
    /// </summary>
    private string Secret(StoreProfile store)
        => tokens.LoadOzonPerformanceSecret(store.Id)
            ?? throw new InvalidOperationException(
                "В настройках магазина заполните ключ Performance API Ozon.");
}
