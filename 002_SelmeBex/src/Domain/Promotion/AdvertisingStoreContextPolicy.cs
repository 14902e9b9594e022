/*
 * Picks a store for one marketplace: the active store if it belongs to that marketplace, otherwise
 * the first matching store, otherwise null.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.Promotion;

public static class AdvertisingStoreContextPolicy
{
    public static StoreProfile? ResolvePrimaryStore(IReadOnlyCollection<StoreProfile> stores, string? activeStoreId, MarketplaceKind marketplace)
    {
        ArgumentNullException.ThrowIfNull(stores);
        var platformStores = stores.Where(store => store.Marketplace == marketplace).ToArray();
        return platformStores.FirstOrDefault(store => string.Equals(store.Id, activeStoreId, StringComparison.Ordinal))
               ?? platformStores.FirstOrDefault();
    }
}
