/*
 * Abstracts asynchronous calls that read and toggle Ozon advertising control for a store; each
 * call takes the store profile and a cancellation token, and the SKU and activation calls also
 * take a control setting.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Promotion;

namespace SelmeBex.Services.Advertising;

public interface IOzonAdvertisingControlGateway
{
    Task<string> GetSelectedProductsStateAsync(StoreProfile store, CancellationToken token);
    Task<IReadOnlyList<string>> GetCampaignSkusAsync(
        StoreProfile store,
        OzonAdvertisingControlSetting setting,
        CancellationToken token);
    /// <summary>
    /// Returns a string result rather than a success flag.
    /// </summary>
    Task<string> SetActiveAsync(
        StoreProfile store,
        OzonAdvertisingControlSetting setting,
        bool active,
        CancellationToken token);
}
