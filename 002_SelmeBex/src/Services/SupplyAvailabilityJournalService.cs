using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services.SupplyExcel;

namespace SelmeBex.Services;

/// <summary>
/// Records the store's current stock into its availability history (WB warehouses or Ozon
/// clusters), so out-of-stock days can be told apart later.
/// </summary>
public sealed class SupplyAvailabilityJournalService(
    SupplyPlanningDataService planning,
    SupplyAvailabilityHistoryService wildberriesHistory,
    SupplyAvailabilityHistoryService ozonHistory,
    Func<IReadOnlyList<StoreProfile>> getStores)
{
    /// <summary>Does nothing for a removed store or when no stock snapshot exists yet.</summary>
    public async Task RunStoreAsync(StoreProfile store, DateTimeOffset started, CancellationToken cancellationToken)
    {
        if (!getStores().Any(candidate => candidate.Id == store.Id)) return;
        var stocks = await planning.LoadAvailabilityStocksAsync(store, cancellationToken).ConfigureAwait(false);
        if (stocks is null) return;
        var history = store.Marketplace == MarketplaceKind.Ozon ? ozonHistory : wildberriesHistory;
        await history.SaveAsync(store.Id, stocks.Stocks, stocks.CapturedAt, cancellationToken).ConfigureAwait(false);
    }
}
