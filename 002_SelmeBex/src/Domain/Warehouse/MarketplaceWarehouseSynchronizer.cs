/*
 * Merges one store's marketplace stock snapshot into a warehouse book and returns a new book with
 * summary counts. Apply keeps only the batch rows for the batch's store and marketplace, then
 * discards that store's previous stock rows and sync state. For each row it finds or creates the
 * API-managed warehouse and the product, caching their ids by normalized key so repeated rows
 * reuse them. Updated warehouses and products are swapped into working lists as record copies
 * through Replace. At the end, stock rows sharing a store, warehouse and product are summed, and
 * the result is returned through a with-copy of the source book.
 */
using System.Linq;

namespace SelmeBex.Domain.Warehouse;

public static class MarketplaceWarehouseSynchronizer
{
    public static MarketplaceWarehouseSyncResult Apply(WarehouseBook source, MarketplaceWarehouseSyncBatch batch)
    {
        // Both checks run on the raw values, so a whitespace-only store id or marketplace throws
        // instead of becoming an empty key.
        ArgumentException.ThrowIfNullOrWhiteSpace(batch.StoreId);
        ArgumentException.ThrowIfNullOrWhiteSpace(batch.Marketplace);

        // The store id is compared ordinally and case-sensitively everywhere below, while the
        // marketplace is compared ignoring case.
        var storeId = batch.StoreId.Trim();
        var marketplace = batch.Marketplace.Trim();
        var storeName = batch.StoreName.Trim();
        // Rows for another store or marketplace, rows with no warehouse name, and rows with
        // neither a product id nor a barcode are dropped without error.
        var stocks = batch.Stocks
            .Where(stock => string.Equals(stock.StoreId.Trim(), storeId, StringComparison.Ordinal)
                && string.Equals(stock.Marketplace.Trim(), marketplace, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(stock.WarehouseName)
                && (!string.IsNullOrWhiteSpace(stock.ProductExternalId) || !string.IsNullOrWhiteSpace(stock.Barcode)))
            .ToArray();

        var warehouses = source.Warehouses.ToList();
        var products = source.Products.ToList();
        // All earlier stock rows of this store are removed, so a pair absent from the batch ends
        // with no row at all instead of keeping its old quantities. Other stores' rows pass
        // through unchanged.
        var marketplaceStocks = source.MarketplaceStocks
            .Where(stock => !string.Equals(stock.StoreId, storeId, StringComparison.Ordinal))
            .ToList();
        // The store gets exactly one fresh sync state stamped with the batch time, even when no
        // row survived the filter.
        var syncStates = source.MarketplaceSyncStates
            .Where(state => !string.Equals(state.StoreId, storeId, StringComparison.Ordinal))
            .Append(new MarketplaceWarehouseSyncState
            {
                StoreId = storeId,
                Marketplace = marketplace,
                SyncedAt = batch.SyncedAt
            })
            .ToArray();

        // Per-batch caches with case-insensitive keys, so each distinct warehouse key and product
        // key is resolved only once.
        var warehouseByExternalId = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        var productByKey = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var input in stocks)
        {
            // A row without a warehouse external id is keyed by its name, trimmed and upper-cased:
            // " Kazan " becomes "KAZAN".
            var warehouseExternalId = NormalizeExternalId(input.WarehouseExternalId, input.WarehouseName);
            if (!warehouseByExternalId.TryGetValue(warehouseExternalId, out var warehouseId))
            {
                // The candidate's own key is normalized the same way, so a stored warehouse
                // without an external id still matches by name.
                var warehouse = warehouses.FirstOrDefault(candidate =>
                    candidate.IsApiManaged
                    && string.Equals(candidate.StoreId, storeId, StringComparison.Ordinal)
                    && string.Equals(candidate.Marketplace, marketplace, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(NormalizeExternalId(candidate.ExternalId, candidate.Name), warehouseExternalId, StringComparison.OrdinalIgnoreCase));
                if (warehouse is null)
                {
                    warehouse = new InventoryWarehouse
                    {
                        Name = input.WarehouseName.Trim(),
                        Kind = WarehouseKind.Marketplace,
                        Marketplace = marketplace,
                        StoreId = storeId,
                        StoreName = storeName,
                        ExternalId = warehouseExternalId,
                        IsApiManaged = true,
                        LastSyncedAt = batch.SyncedAt,
                        Comment = "Остатки синхронизируются по API"
                    };
                    warehouses.Add(warehouse);
                }
                else
                {
                    // The copy keeps the original Id, so stock rows built with warehouseId stay
                    // valid after the swap.
                    var replacement = warehouse with
                    {
                        Name = input.WarehouseName.Trim(),
                        Marketplace = marketplace,
                        StoreName = storeName,
                        ExternalId = warehouseExternalId,
                        LastSyncedAt = batch.SyncedAt
                    };
                    Replace(warehouses, warehouse, replacement);
                    warehouse = replacement;
                }

                warehouseId = warehouse.Id;
                warehouseByExternalId[warehouseExternalId] = warehouseId;
            }

            // The U+001F separator keeps combinations distinct: id "A" with barcode "BC" does not
            // collide with id "AB" with barcode "C".
            var productKey = ProductKey(input.ProductExternalId, input.Barcode);
            if (!productByKey.TryGetValue(productKey, out var productId))
            {
                // The search runs over the working list, so a product created earlier in this loop
                // under a different key can be matched here.
                var product = FindProduct(products, storeId, marketplace, input);
                if (product is null)
                {
                    // Costs are clamped to zero or more, and they start at zero when the row
                    // carries no cost.
                    product = new WarehouseProduct
                    {
                        StoreId = storeId,
                        Marketplace = marketplace,
                        MarketplaceProductId = input.ProductExternalId.Trim(),
                        VendorCode = input.VendorCode.Trim(),
                        Barcode = input.Barcode.Trim(),
                        Name = input.ProductName.Trim(),
                        UnitCost = input.HasCost ? Math.Max(0m, input.UnitCost) : 0m,
                        FulfillmentCost = input.HasCost ? Math.Max(0m, input.FulfillmentCost) : 0m
                    };
                    products.Add(product);
                }
                else
                {
                    // A blank incoming field keeps the existing value. StoreId is always set to
                    // the batch store, so a matched product that had no store becomes bound to
                    // this one.
                    var replacement = product with
                    {
                        StoreId = storeId,
                        Marketplace = marketplace,
                        MarketplaceProductId = Prefer(input.ProductExternalId, product.MarketplaceProductId),
                        VendorCode = Prefer(input.VendorCode, product.VendorCode),
                        Barcode = Prefer(input.Barcode, product.Barcode),
                        Name = Prefer(input.ProductName, product.Name),
                        UnitCost = input.HasCost ? Math.Max(0m, input.UnitCost) : product.UnitCost,
                        FulfillmentCost = input.HasCost ? Math.Max(0m, input.FulfillmentCost) : product.FulfillmentCost
                    };
                    Replace(products, product, replacement);
                    product = replacement;
                }

                productId = product.Id;
                productByKey[productKey] = productId;
            }

            // Negative quantities are clamped to zero. Several rows for the same warehouse and
            // product are summed in the grouping below.
            marketplaceStocks.Add(new MarketplaceWarehouseStock
            {
                StoreId = storeId,
                WarehouseId = warehouseId,
                ProductId = productId,
                OnHandQuantity = Math.Max(0, input.OnHandQuantity),
                InWayToClientQuantity = Math.Max(0, input.InWayToClientQuantity),
                InWayFromClientQuantity = Math.Max(0, input.InWayFromClientQuantity),
                ReservedQuantity = Math.Max(0, input.ReservedQuantity),
                IncomingQuantity = Math.Max(0, input.IncomingQuantity),
                SyncedAt = batch.SyncedAt
            });
        }

        // Every API-managed warehouse of this store is restamped with the batch marketplace, store
        // name and time, including warehouses that had no rows in this batch.
        warehouses = warehouses
            .Select(warehouse => warehouse.IsApiManaged && string.Equals(warehouse.StoreId, storeId, StringComparison.Ordinal)
                ? warehouse with { Marketplace = marketplace, StoreName = storeName, LastSyncedAt = batch.SyncedAt }
                : warehouse)
            .ToList();
        // Grouping also covers other stores' rows. Quantities are summed and the latest SyncedAt
        // is kept, so two rows with OnHand 3 and 4 become one row with 7.
        marketplaceStocks = marketplaceStocks
            .GroupBy(stock => (stock.StoreId, stock.WarehouseId, stock.ProductId))
            .Select(group => new MarketplaceWarehouseStock
            {
                StoreId = group.Key.StoreId,
                WarehouseId = group.Key.WarehouseId,
                ProductId = group.Key.ProductId,
                OnHandQuantity = group.Sum(value => value.OnHandQuantity),
                InWayToClientQuantity = group.Sum(value => value.InWayToClientQuantity),
                InWayFromClientQuantity = group.Sum(value => value.InWayFromClientQuantity),
                ReservedQuantity = group.Sum(value => value.ReservedQuantity),
                IncomingQuantity = group.Sum(value => value.IncomingQuantity),
                SyncedAt = group.Max(value => value.SyncedAt)
            })
            .ToList();
        // The summary counts only this store's merged rows, and TotalUnits adds up each row's
        // TotalQuantity.
        var importedStocks = marketplaceStocks
            .Where(stock => string.Equals(stock.StoreId, storeId, StringComparison.Ordinal))
            .ToArray();
        return new MarketplaceWarehouseSyncResult
        {
            Book = source with
            {
                Warehouses = warehouses,
                Products = products,
                MarketplaceStocks = marketplaceStocks,
                MarketplaceSyncStates = syncStates
            },
            WarehouseCount = importedStocks.Select(stock => stock.WarehouseId).Distinct().Count(),
            ProductCount = importedStocks.Select(stock => stock.ProductId).Distinct().Count(),
            TotalUnits = importedStocks.Sum(stock => stock.TotalQuantity)
        };
    }

    /// <summary>
    /// Looks first among products of the same store, then among products with no store, so
    /// unassigned catalogue entries are reused before a new product is created.
    /// </summary>
    private static WarehouseProduct? FindProduct(
        IReadOnlyCollection<WarehouseProduct> products,
        string storeId,
        string marketplace,
        MarketplaceWarehouseStockInput input)
    {
        // A product matches on the same marketplace and either an equal barcode, or an equal
        // product id when the input or the product lacks a barcode. For example, id 10 with
        // barcode "111" does not match a stored id 10 with barcode "222".
        bool Matches(WarehouseProduct product) =>
            string.Equals(product.Marketplace, marketplace, StringComparison.OrdinalIgnoreCase)
            && ((!string.IsNullOrWhiteSpace(input.Barcode)
                && string.Equals(product.Barcode, input.Barcode.Trim(), StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(input.ProductExternalId)
                    && string.Equals(product.MarketplaceProductId, input.ProductExternalId.Trim(), StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrWhiteSpace(input.Barcode) || string.IsNullOrWhiteSpace(product.Barcode))));
        return products.FirstOrDefault(product => string.Equals(product.StoreId, storeId, StringComparison.Ordinal) && Matches(product))
            ?? products.FirstOrDefault(product => string.IsNullOrWhiteSpace(product.StoreId) && Matches(product));
    }

    private static string ProductKey(string productExternalId, string barcode) =>
        productExternalId.Trim().ToUpperInvariant() + "\u001f" + barcode.Trim().ToUpperInvariant();

    private static string NormalizeExternalId(string? externalId, string fallbackName) =>
        (string.IsNullOrWhiteSpace(externalId) ? fallbackName : externalId).Trim().ToUpperInvariant();

    private static string Prefer(string current, string fallback) =>
        string.IsNullOrWhiteSpace(current) ? fallback : current.Trim();

    /// <summary>
    /// IndexOf uses the record's value equality. When nothing is found, the list is left unchanged.
    /// </summary>
    private static void Replace<T>(IList<T> values, T current, T replacement)
    {
        var index = values.IndexOf(current);
        if (index >= 0)
            values[index] = replacement;
    }
}
