/*
 * Gives advertising code the store list, the active store and store selection by passing each call
 * straight to StoreCatalogService.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Advertising;

public sealed class AdvertisingStoreSelectionService
{
    public IReadOnlyList<StoreProfile> GetStores() => StoreCatalogService.GetStores();
    public StoreProfile GetActiveStore() => StoreCatalogService.GetActiveStore();
    public bool SelectStore(string storeId) => StoreCatalogService.SelectStore(storeId);
}
