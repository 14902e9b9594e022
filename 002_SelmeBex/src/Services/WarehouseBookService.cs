/*
 * Moves the items of a marketplace supply from the company's own write-off warehouse to a
 * marketplace warehouse, recording each as a ledger transfer in a warehouse book kept in SQLite.
 * Every load and save passes through EnsureSystemWarehouses, so callers always get a transit
 * warehouse and at most one write-off flag. RegisterSupplyAsync loads the book and finds the
 * source, destination and products. It then builds working copies of the warehouse, product and
 * movement lists, checks stock against those copies, and writes everything back in a single save.
 */
using System.Linq;
using SelmeBex.Domain.Warehouse;
using SelmeBex.Services.Persistence;
using SelmeBex.Services.Warehouse;

namespace SelmeBex.Services;

public sealed class WarehouseBookService
{
    /// <summary>
    /// The only state the service keeps: every read and write goes through this store.
    /// </summary>
    private readonly WarehouseBookSqliteStore _store;

    /// <summary>
    /// If a store is passed in, the data store is never used to build it. If both arguments are
    /// null, both defaults are created.
    /// </summary>
    public WarehouseBookService(DurableAppDataStore? dataStore = null, WarehouseBookSqliteStore? store = null)
    {
        var durableDataStore = dataStore ?? DurableAppDataStore.CreateDefault();
        _store = store ?? WarehouseBookSqliteStore.CreateDefault(durableDataStore);
    }

    public async Task<WarehouseBook> LoadAsync()
    {
        var book = await _store.LoadAsync();
        return EnsureSystemWarehouses(book);
    }

    /// <summary>
    /// The book is normalized before it is written, so a book with several write-off flags is saved
    /// with only one.
    /// </summary>
    public Task SaveAsync(WarehouseBook book) => _store.SaveAsync(EnsureSystemWarehouses(book));

    public async Task<WarehouseAutomationResult> RegisterSupplyAsync(
        string destinationName,
        IReadOnlyCollection<WarehouseSupplyItem> items,
        string? externalReference)
    {
        var book = await LoadAsync();
        // These early exits return before any save, so nothing is written when automation is off
        // or there are no items.
        if (!book.Settings.AutoMoveSupplies || items.Count == 0)
            return new WarehouseAutomationResult { Message = "Автоматическое складское перемещение отключено." };
        // This keeps registration idempotent. A reference already present on any movement,
        // compared without regard to case, means this supply was already handled. A blank
        // reference skips the check.
        if (!string.IsNullOrWhiteSpace(externalReference) &&
            book.Movements.Any(x => string.Equals(x.ExternalReference, externalReference, StringComparison.OrdinalIgnoreCase)))
            return new WarehouseAutomationResult { Message = "Перемещение для этой поставки уже существует." };

        // The warehouse named in the settings wins, and the first flagged write-off warehouse is
        // the fallback. Both must be Own, so a setting that points at a non-own warehouse falls
        // through to the flag.
        var source =
            book.Warehouses.FirstOrDefault(x =>
                x.Id == book.Settings.WriteOffWarehouseId &&
                x.Kind == WarehouseKind.Own) ??
            book.Warehouses.FirstOrDefault(x => x.IsWriteOffWarehouse && x.Kind == WarehouseKind.Own);
        if (source is null)
            return new WarehouseAutomationResult { SkippedItems = items.Count, Message = "Не задан собственный склад списания." };

        // Batch-level values come from the first item that has a non-blank value for each field.
        var marketplace = items
            .Select(x => x.Marketplace)
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "Маркетплейс";
        var storeId = items
            .Select(x => x.StoreId)
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
        var storeName = items
            .Select(x => x.StoreName)
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
        var warehouses = book.Warehouses.ToList();
        // Names are compared without regard to case under the current culture. The store id must
        // match only when the batch has one. A warehouse created here exists only in the working
        // list until the save.
        var destination = warehouses.FirstOrDefault(x =>
            x.Kind == WarehouseKind.Marketplace &&
            string.Equals(x.Name, destinationName, StringComparison.CurrentCultureIgnoreCase) &&
            (string.IsNullOrWhiteSpace(storeId) || string.Equals(x.StoreId, storeId, StringComparison.Ordinal)));
        if (destination is null)
        {
            destination = new InventoryWarehouse
            {
                Name = destinationName,
                Kind = WarehouseKind.Marketplace,
                Marketplace = marketplace,
                StoreId = storeId,
                StoreName = storeName,
                Comment = $"Создан автоматически для {marketplace}",
            };
            warehouses.Add(destination);
        }

        var products = book.Products.ToList();
        var movements = book.Movements.ToList();
        var created = 0;
        var skipped = 0;
        // Items with zero or negative quantity are dropped without being counted as either created
        // or skipped.
        foreach (var item in items.Where(x => x.Quantity > 0))
        {
            // A barcode match is tried first and needs a non-blank barcode. A match on the
            // marketplace product id comes second. Both need the same marketplace and, when the
            // item has a store id, the same store.
            var product = products.FirstOrDefault(x =>
                    (string.IsNullOrWhiteSpace(item.StoreId) || string.Equals(x.StoreId, item.StoreId, StringComparison.Ordinal)) &&
                    !string.IsNullOrWhiteSpace(item.Barcode) &&
                    string.Equals(x.Barcode, item.Barcode, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.Marketplace, item.Marketplace, StringComparison.OrdinalIgnoreCase)) ??
                products.FirstOrDefault(x =>
                    (string.IsNullOrWhiteSpace(item.StoreId) || string.Equals(x.StoreId, item.StoreId, StringComparison.Ordinal)) &&
                    string.Equals(x.MarketplaceProductId, item.MarketplaceProductId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.Marketplace, item.Marketplace, StringComparison.OrdinalIgnoreCase));
            if (product is null)
            {
                product = new WarehouseProduct
                {
                    StoreId = item.StoreId,
                    Marketplace = item.Marketplace,
                    MarketplaceProductId = item.MarketplaceProductId,
                    VendorCode = item.VendorCode,
                    Barcode = item.Barcode,
                    Name = item.Name,
                    UnitCost = book.Settings.TransferUnitCost ? item.UnitCost : 0m,
                    FulfillmentCost = book.Settings.TransferUnitCost ? item.FulfillmentCost : 0m,
                };
                products.Add(product);
            }
            else if (book.Settings.TransferUnitCost &&
                     (item.UnitCost > 0m || item.FulfillmentCost > 0m) &&
                     (product.UnitCost != item.UnitCost || product.FulfillmentCost != item.FulfillmentCost))
            {
                var updated = product with
                {
                    StoreId = string.IsNullOrWhiteSpace(item.StoreId) ? product.StoreId : item.StoreId,
                    UnitCost = item.UnitCost,
                    FulfillmentCost = item.FulfillmentCost,
                };
                products[products.FindIndex(x => x.Id == product.Id)] = updated;
                product = updated;
            }

            // Availability is read from the working lists, so the ledger it sees includes
            // transfers already added for earlier items in this batch.
            var available = WarehouseLedgerCalculator.Available(book with
            {
                Warehouses = warehouses,
                Products = products,
                Movements = movements,
            }, source.Id, product.Id);
            // An item without enough stock is skipped whole; no partial quantity is moved.
            if (available < item.Quantity)
            {
                skipped++;
                continue;
            }

            movements.Add(new WarehouseMovement
            {
                OccurredAt = DateTimeOffset.Now,
                Type = WarehouseMovementType.Transfer,
                Status = WarehouseMovementStatus.InTransit,
                FromWarehouseId = source.Id,
                ToWarehouseId = destination.Id,
                ProductId = product.Id,
                Quantity = item.Quantity,
                UnitCost = product.UnitCost,
                Comment = "Создано автоматически из Excel для поставки",
                ExternalReference = externalReference,
            });
            created++;
        }

        // The book is saved even when no movement was created, so any destination and products
        // created automatically are still kept.
        book = book with { Warehouses = warehouses, Products = products, Movements = movements };
        await SaveAsync(book);
        return new WarehouseAutomationResult
        {
            CreatedMovements = created,
            SkippedItems = skipped,
            Message = skipped == 0
                ? $"Создано складских перемещений: {created:N0}."
                : $"Создано перемещений: {created:N0}; пропущено из-за недостатка остатка: {skipped:N0}.",
        };
    }

    public static WarehouseBook EnsureSystemWarehouses(WarehouseBook book)
    {
        var warehouses = book.Warehouses.ToList();
        if (warehouses.All(x => x.Kind != WarehouseKind.Transit))
            warehouses.Add(new InventoryWarehouse
            {
                Name = "В пути",
                Kind = WarehouseKind.Transit,
                Comment = "Системный транзитный склад",
            });
        // When several warehouses are flagged, the one in the settings is kept, or the first
        // flagged one if no setting exists. If the setting names a warehouse that is not in the
        // list, every flag is cleared.
        if (warehouses.Count(x => x.IsWriteOffWarehouse) > 1)
        {
            var selected = book.Settings.WriteOffWarehouseId ??
                           warehouses.First(x => x.IsWriteOffWarehouse).Id;
            warehouses = warehouses.Select(x => x with { IsWriteOffWarehouse = x.Id == selected }).ToList();
        }

        return book with { Warehouses = warehouses };
    }
}
