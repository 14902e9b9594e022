/*
 * Computes stock balances and capitalization from a warehouse book. Non-cancelled movements for
 * known products with positive quantity are replayed into a per warehouse-and-product tally via
 * Change, and that tally feeds rows for warehouses not managed by API. API-managed warehouses
 * instead take their rows from grouped marketplace stock snapshots. Both row sets are merged,
 * sorted and rolled up into per-warehouse summaries and report totals, and Available rebuilds the
 * whole report to read one on-hand figure.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelmeBex.Domain.Warehouse;

public static class WarehouseLedgerCalculator
{
    public static WarehouseReport Calculate(WarehouseBook book)
    {
        // ToDictionary throws if two warehouses or two products share an Id. These lookups also
        // let later steps skip movements and snapshots that refer to unknown warehouses or
        // products.
        var warehouses = book.Warehouses.ToDictionary(x => x.Id);
        var products = book.Products.ToDictionary(x => x.Id);
        // Only the first Transit-kind warehouse receives in-transit transfers. With none, an
        // InTransit transfer is debited from its source and then skipped at the completion check,
        // so it is credited nowhere.
        var transit = book.Warehouses.FirstOrDefault(x => x.Kind == WarehouseKind.Transit);
        var balances = new Dictionary<(Guid Warehouse, Guid Product), int>();

        foreach (var movement in book.Movements.Where(x => x.Status != WarehouseMovementStatus.Cancelled).OrderBy(x => x.OccurredAt).ThenBy(x => x.Id))
        {
            // Movements for unknown products, or with zero or negative quantity, are ignored
            // entirely.
            if (!products.ContainsKey(movement.ProductId) || movement.Quantity <= 0)
                continue;

            switch (movement.Type)
            {
                case WarehouseMovementType.Receipt:
                    // Receipts count only once Completed and only when they have a known
                    // destination.
                    if (movement.Status != WarehouseMovementStatus.Completed || movement.ToWarehouseId is not { } receiptWarehouse || !warehouses.ContainsKey(receiptWarehouse))
                        continue;
                    Change(balances, receiptWarehouse, movement.ProductId, movement.Quantity);
                    break;
                case WarehouseMovementType.Transfer:
                    if (movement.FromWarehouseId is not { } fromWarehouse || !warehouses.ContainsKey(fromWarehouse))
                        continue;
                    // The source is debited for any non-cancelled transfer before its status is
                    // examined. Example: moving 5 units in transit from A gives A -5 and the
                    // transit warehouse +5; once Completed, the destination gets the +5 instead.
                    Change(balances, fromWarehouse, movement.ProductId, -movement.Quantity);
                    if (movement.Status == WarehouseMovementStatus.InTransit && transit != null)
                    {
                        Change(balances, transit.Id, movement.ProductId, movement.Quantity);
                        break;
                    }
                    if (movement.Status != WarehouseMovementStatus.Completed || movement.ToWarehouseId is not { } toWarehouse || !warehouses.ContainsKey(toWarehouse))
                        continue;
                    Change(balances, toWarehouse, movement.ProductId, movement.Quantity);
                    break;
                case WarehouseMovementType.WriteOff:
                    // Write-offs debit the source only when Completed; any other status changes
                    // nothing.
                    if (movement.Status == WarehouseMovementStatus.Completed && movement.FromWarehouseId is { } writeoffWarehouse && warehouses.ContainsKey(writeoffWarehouse))
                        Change(balances, writeoffWarehouse, movement.ProductId, -movement.Quantity);
                    break;
            }
        }

        var apiManagedWarehouseIds = book.Warehouses.Where(x => x.IsApiManaged).Select(x => x.Id).ToHashSet();
        // Zero tallies are dropped but negative ones are kept as rows. Ledger rows use the net
        // tally as both total and on-hand quantity. Tallies for API-managed warehouses are
        // discarded so the snapshot rows below stand alone.
        var ledgerRows = balances.Where(x => x.Value != 0 && !apiManagedWarehouseIds.Contains(x.Key.Warehouse)).Select(x =>
        {
            var warehouse = warehouses[x.Key.Warehouse];
            var product = products[x.Key.Product];
            return new WarehouseBalance { Warehouse = warehouse, Product = product, Quantity = x.Value, OnHandQuantity = x.Value, Capitalization = x.Value * product.CapitalizedUnitCost };
        }).ToArray();

        // API marketplace остатки являются точным снимком Ozon/WB. Их нельзя увеличивать
        // внутренними входящими документами, чтобы не задвоить приход и не выдумать брак.
        var apiRows = book.MarketplaceStocks
            .Where(x => warehouses.ContainsKey(x.WarehouseId) && products.ContainsKey(x.ProductId) && apiManagedWarehouseIds.Contains(x.WarehouseId))
            .GroupBy(x => (x.WarehouseId, x.ProductId))
            .Select(group =>
            {
                var warehouse = warehouses[group.Key.WarehouseId];
                var product = products[group.Key.ProductId];
                // Several snapshots for one pair are summed. On-hand, reserved and incoming are
                // floored at zero per snapshot, while in-transit is not. Example: on-hand 10,
                // in-transit 2, reserved 3 and incoming 0 give quantity 15 and capitalization of
                // 15 times the unit cost.
                var onHand = group.Sum(x => Math.Max(0, x.OnHandQuantity));
                var inTransit = group.Sum(x => x.InTransitQuantity);
                var reserved = group.Sum(x => Math.Max(0, x.ReservedQuantity));
                var incoming = group.Sum(x => Math.Max(0, x.IncomingQuantity));
                var quantity = onHand + inTransit + reserved + incoming;
                return new WarehouseBalance
                {
                    Warehouse = warehouse,
                    Product = product,
                    Quantity = quantity,
                    OnHandQuantity = onHand,
                    InTransitQuantity = inTransit,
                    ReservedQuantity = reserved,
                    IncomingQuantity = incoming,
                    IsApiSnapshot = true,
                    SyncedAt = group.Max(x => x.SyncedAt),
                    Capitalization = quantity * product.CapitalizedUnitCost
                };
            })
            .Where(x => x.Quantity != 0)
            .ToArray();

        // Rows sort by warehouse kind in enum order, then by warehouse name, then by product name.
        var balanceRows = ledgerRows.Concat(apiRows)
            .OrderBy(x => x.Warehouse.Kind)
            .ThenBy(x => x.Warehouse.Name)
            .ThenBy(x => x.Product.DisplayName)
            .ToArray();
        var rowsByWarehouse = balanceRows
            .GroupBy(x => x.Warehouse.Id)
            .ToDictionary(group => group.Key, group => group.ToArray());

        // Every warehouse in the book gets a summary, with zero totals when it has no rows.
        // SyncedAt takes the newest snapshot time among its rows and falls back to the warehouse's
        // own LastSyncedAt, since ledger rows leave SyncedAt unset.
        var warehouseSummaries = book.Warehouses.Select(warehouse =>
        {
            var rows = rowsByWarehouse.GetValueOrDefault(warehouse.Id) ?? Array.Empty<WarehouseBalance>();
            return new WarehouseCapitalizationSummary
            {
                Warehouse = warehouse,
                ProductCount = rows.Select(x => x.Product.Id).Distinct().Count(),
                OnHandQuantity = rows.Sum(x => x.OnHandQuantity),
                InTransitQuantity = rows.Sum(x => x.InTransitQuantity),
                ReservedQuantity = rows.Sum(x => x.ReservedQuantity),
                IncomingQuantity = rows.Sum(x => x.IncomingQuantity),
                TotalUnits = rows.Sum(x => x.Quantity),
                Capitalization = rows.Sum(x => x.Capitalization),
                SyncedAt = rows.Where(x => x.SyncedAt.HasValue).Max(x => x.SyncedAt) ?? warehouse.LastSyncedAt
            };
        }).OrderBy(x => x.Warehouse.Kind).ThenBy(x => x.Warehouse.SourceText).ThenBy(x => x.Warehouse.Name).ToArray();

        return new WarehouseReport
        {
            Balances = balanceRows,
            Warehouses = warehouseSummaries,
            TotalUnits = balanceRows.Sum(x => x.Quantity),
            TotalCapitalization = balanceRows.Sum(x => x.Capitalization)
        };
    }

    /// <summary>
    /// Runs the full calculation on each call and returns only the on-hand figure, so for API rows
    /// the reserved, incoming and in-transit units are excluded. A missing row yields 0.
    /// </summary>
    public static int Available(WarehouseBook book, Guid warehouseId, Guid productId) =>
        Calculate(book).Balances.FirstOrDefault(x => x.Warehouse.Id == warehouseId && x.Product.Id == productId)?.OnHandQuantity ?? 0;

    private static void Change(IDictionary<(Guid Warehouse, Guid Product), int> balances, Guid warehouseId, Guid productId, int delta)
    {
        var key = (warehouseId, productId);
        // TryGetValue leaves value at 0 for a new key, so the first change for a pair stores the
        // delta itself, e.g. -5 for a first transfer out.
        balances.TryGetValue(key, out var value);
        balances[key] = value + delta;
    }
}
