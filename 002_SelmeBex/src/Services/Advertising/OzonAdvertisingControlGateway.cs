/*
 * Turns a store's Ozon advertising control setting into calls on the Performance API service,
 * signed with the store's Performance secret from the token vault. Every method fetches the secret
 * before calling the API, so a missing secret fails before any request is sent. For order-product
 * kinds the result is one of two fixed state strings. Click campaigns instead return whatever
 * state the API call reports.
 */
using SelmeBex.Services.Security;

namespace SelmeBex.Services.Advertising;

public sealed class OzonAdvertisingControlGateway(Api.OzonPerformanceApiService performance, TokenVaultService tokens) : IOzonAdvertisingControlGateway
{
    /// <summary>
    /// Throws InvalidOperationException when the vault has no secret for this store id, which
    /// blocks every API call in this class.
    /// </summary>
    string Secret(Domain.Marketplaces.StoreProfile store) =>
        tokens.LoadOzonPerformanceSecret(store.Id) ?? throw new InvalidOperationException("В настройках магазина заполните ключ Performance API Ozon.");

    public async Task<string> GetSelectedProductsStateAsync(Domain.Marketplaces.StoreProfile store, CancellationToken token)
    {
        var products = await performance.GetOrderPromotionProductsAsync(store.PerformanceClientId, Secret(store), token);
        // The state is running if at least one order-promotion product is enabled; an empty
        // product list counts as inactive.
        return products.Any(product => product.Enabled) ? "CAMPAIGN_STATE_RUNNING" : "CAMPAIGN_STATE_INACTIVE";
    }

    public async Task<IReadOnlyList<string>> GetCampaignSkusAsync(Domain.Marketplaces.StoreProfile store, Domain.Promotion.OzonAdvertisingControlSetting setting, CancellationToken token)
    {
        // Only selected-order-products settings carry a SKU list, so other kinds get an empty
        // array without an API call.
        if (setting.Kind != Domain.Promotion.OzonAdvertisingControlKind.SelectedOrderProducts) return [];
        var products = await performance.GetOrderPromotionProductsAsync(store.PerformanceClientId, Secret(store), token);
        // Every SKU saved as paused must still appear in Ozon's list; otherwise the method throws
        // rather than return a partial set. Example: PausedSkus ["1","2"] with products ["1"]
        // throws.
        if (setting.PausedSkus.Any(sku => products.All(product => product.Sku != sku))) throw new InvalidOperationException("Ozon вернул не все сохранённые SKU кампании. Статус не изменён.");
        // Enabled SKUs plus saved paused ones, deduplicated ordinally. Example: 1 enabled, 2
        // disabled but paused, 3 disabled gives ["1","2"].
        return products.Where(x => x.Enabled || setting.PausedSkus.Contains(x.Sku)).Select(x => x.Sku).Distinct(StringComparer.Ordinal).ToArray();
    }

    public async Task<string> SetActiveAsync(Domain.Marketplaces.StoreProfile store, Domain.Promotion.OzonAdvertisingControlSetting setting, bool active, CancellationToken token)
    {
        var secret = Secret(store);
        switch (setting.Kind)
        {
            case Domain.Promotion.OzonAdvertisingControlKind.Clicks:
                return await performance.ChangeCampaignStateAsync(store.PerformanceClientId, secret, setting.CampaignId, active, token);
            case Domain.Promotion.OzonAdvertisingControlKind.AllOrderProducts:
                await performance.SetAllOrderProductsActiveAsync(store.PerformanceClientId, secret, active, token);
                break;
            case Domain.Promotion.OzonAdvertisingControlKind.SelectedOrderProducts:
                // An empty PausedSkus list throws here; the service's PrepareProductCommandAsync
                // fills it before calling.
                if (setting.PausedSkus.Length == 0) throw new InvalidOperationException("Нет товаров для запуска. Укажите SKU в настройках кампании.");
                await performance.SetOrderProductsActiveAsync(store.PerformanceClientId, secret, setting.PausedSkus, active, token);
                break;
            default:
                throw new InvalidOperationException("Выберите тип управления кампанией в настройках.");
        }
        // For order-product kinds the state is not read back from Ozon; it is taken from the
        // requested flag.
        return active ? "CAMPAIGN_STATE_RUNNING" : "CAMPAIGN_STATE_INACTIVE";
    }
}
