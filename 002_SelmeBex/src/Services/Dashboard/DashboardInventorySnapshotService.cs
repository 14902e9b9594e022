/*
 * Builds the dashboard's inventory view from the warehouse book: per-product positions and
 * per-warehouse detail rows. Both come from the ledger balances of own and marketplace warehouses
 * plus the book's marketplace stock records. LoadCachedAsync reads only the stored book and flags
 * whether a refresh is due. RefreshAsync first syncs the book with the marketplaces, saves it when
 * any store synced, and rebuilds the same two lists.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Warehouse;

namespace SelmeBex.Services.Dashboard;

public sealed class DashboardInventorySnapshotService(
    WarehouseBookService warehouseBookService,
    WarehouseMarketplaceSyncService marketplaceSyncService)
{
    private readonly WarehouseBookService _warehouseBookService = warehouseBookService;
    private readonly WarehouseMarketplaceSyncService _marketplaceSyncService = marketplaceSyncService;

    /// <summary>
    /// Runs the whole cached load on a thread pool thread via Task.Run.
    /// </summary>
    public Task<DashboardInventorySnapshot> LoadCachedAsync()
        => Task.Run(LoadCachedCoreAsync);

    private async Task<DashboardInventorySnapshot> LoadCachedCoreAsync()
    {
        var book = await _warehouseBookService.LoadAsync();
        var stores = StoreCatalogService.GetStores();
        return new DashboardInventorySnapshot
        {
            Positions = BuildPositions(book),
            Details = BuildDetails(book),
            RefreshRequired = WarehouseMarketplaceSyncService.NeedsRefresh(
                book,
                stores,
                DateTimeOffset.Now)
        };
    }

    public async Task<DashboardInventorySnapshot> RefreshAsync(
        CancellationToken cancellationToken = default)
    {
        var book = await _warehouseBookService.LoadAsync();
        var outcome = await _marketplaceSyncService.SyncAsync(
            book,
            null,
            cancellationToken);
        // The synced book replaces the loaded one, so both lists reflect the sync even when
        // nothing is saved.
        book = outcome.Book;
        // Saving happens only when at least one store synced; with zero synced stores the stored
        // book is left as it was.
        if (outcome.SyncedStoreCount > 0)
            await _warehouseBookService.SaveAsync(book);
        // RefreshRequired keeps its default value here.
        return new DashboardInventorySnapshot
        {
            Positions = BuildPositions(book),
            Details = BuildDetails(book)
        };
    }

    private static IReadOnlyList<DashboardInventoryDetail> BuildDetails(WarehouseBook book)
    {
        var report = WarehouseLedgerCalculator.Calculate(book);
        // Sums in-transit quantities per warehouse and product, clamping each record at zero
        // first, so records of -2 and 5 give 5, not 3.
        var stocksByKey = book.MarketplaceStocks
            .GroupBy(stock => (stock.WarehouseId, stock.ProductId))
            .ToDictionary(
                group => group.Key,
                group => (
                    InWayToClient: group.Sum(stock => Math.Max(0, stock.InWayToClientQuantity)),
                    InWayFromClient: group.Sum(stock => Math.Max(0, stock.InWayFromClientQuantity))));

        return report.Balances
            .Where(balance => balance.Warehouse.Kind is WarehouseKind.Own
                or WarehouseKind.Marketplace)
            .Select(balance =>
            {
                // A warehouse and product pair with no stock records gets the default tuple, which
                // is (0, 0).
                var stock = stocksByKey.GetValueOrDefault((balance.Warehouse.Id, balance.Product.Id));
                return new DashboardInventoryDetail
                {
                    StoreId = balance.Product.StoreId,
                    ProductId = balance.Product.MarketplaceProductId,
                    VendorCode = balance.Product.VendorCode,
                    Barcode = balance.Product.Barcode,
                    WarehouseName = balance.Warehouse.Name,
                    WarehouseKind = balance.Warehouse.Kind,
                    OnHandUnits = Math.Max(0, balance.Quantity),
                    InWayToClientUnits = stock.InWayToClient,
                    InWayFromClientUnits = stock.InWayFromClient
                };
            })
            .Where(detail => detail.OnHandUnits != 0
                || detail.InWayToClientUnits != 0
                || detail.InWayFromClientUnits != 0)
            .ToArray();
    }

    private static IReadOnlyList<MarketplaceInventoryPosition> BuildPositions(
        WarehouseBook book)
    {
        // Balances are grouped by product across own and marketplace warehouses; other warehouse
        // kinds never contribute.
        var positions = WarehouseLedgerCalculator.Calculate(book).Balances
            .Where(balance => balance.Warehouse.Kind is WarehouseKind.Own
                or WarehouseKind.Marketplace)
            .GroupBy(balance => balance.Product.Id)
            .Select(group =>
            {
                var product = group.First().Product;
                var sellerBalances = group
                    .Where(balance => balance.Warehouse.Kind == WarehouseKind.Marketplace)
                    .ToArray();
                var ownBalances = group
                    .Where(balance => balance.Warehouse.Kind == WarehouseKind.Own)
                    .ToArray();
                // The FBS set is drawn from the whole group, and IsFbs counts own warehouses too,
                // so own stock lands in both OwnUnits and FbsUnits. With own 5, marketplace
                // "FBS:1" 3 and another marketplace warehouse 4: MarketplaceUnits 7, OwnUnits 5,
                // FbsUnits 8, FboUnits 4.
                var fbsBalances = group
                    .Where(balance => DashboardStockFulfillment.IsFbs(balance.Warehouse))
                    .ToArray();
                var fboBalances = sellerBalances
                    .Where(balance => !DashboardStockFulfillment.IsFbs(
                        balance.Warehouse))
                    .ToArray();
                // In-transit totals come from every stock record of the product, whatever its
                // warehouse.
                var stocks = book.MarketplaceStocks
                    .Where(stock => stock.ProductId == product.Id)
                    .ToArray();
                return new MarketplaceInventoryPosition
                {
                    StoreId = product.StoreId,
                    ProductId = product.MarketplaceProductId,
                    VendorCode = product.VendorCode,
                    ProductName = product.DisplayName,
                    MarketplaceUnits = sellerBalances.Sum(balance => Math.Max(0, balance.Quantity)),
                    OwnUnits = ownBalances.Sum(balance => Math.Max(0, balance.Quantity)),
                    FbsUnits = fbsBalances.Sum(balance => Math.Max(0, balance.Quantity)),
                    FboUnits = fboBalances.Sum(balance => Math.Max(0, balance.Quantity)),
                    InWayToClientUnits = stocks.Sum(stock => Math.Max(0, stock.InWayToClientQuantity)),
                    InWayFromClientUnits = stocks.Sum(stock => Math.Max(0, stock.InWayFromClientQuantity)),
                    MarketplaceCapitalization = sellerBalances.Sum(balance => Math.Max(0m, balance.Capitalization)),
                    OwnCapitalization = ownBalances.Sum(balance => Math.Max(0m, balance.Capitalization))
                };
            })
            .Where(position => position.MarketplaceUnits != 0
                || position.OwnUnits != 0
                || position.MarketplaceCapitalization != 0m
                || position.OwnCapitalization != 0m)
            .ToArray();
        return positions;
    }
}
