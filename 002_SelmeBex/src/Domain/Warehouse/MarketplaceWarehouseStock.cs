/*
 * Holds one synced marketplace stock snapshot for a product in a warehouse, and derives in-transit
 * and total counts that treat any negative bucket as zero.
 */
using System;

namespace SelmeBex.Domain.Warehouse;

public sealed record MarketplaceWarehouseStock
{
    public string StoreId { get; init; } = "";

    public Guid WarehouseId { get; init; }

    public Guid ProductId { get; init; }

    public int OnHandQuantity { get; init; }

    public int InWayToClientQuantity { get; init; }

    public int InWayFromClientQuantity { get; init; }

    public int ReservedQuantity { get; init; }

    public int IncomingQuantity { get; init; }

    public DateTimeOffset SyncedAt { get; init; }

    public int InTransitQuantity => Math.Max(0, InWayToClientQuantity) + Math.Max(0, InWayFromClientQuantity);

    /// <summary>
    /// Example: on-hand 5, to-client -2, from-client 3, reserved 1, incoming 0 gives in-transit 3
    /// and total 9.
    /// </summary>
    public int TotalQuantity =>
        Math.Max(0, OnHandQuantity) + InTransitQuantity + Math.Max(0, ReservedQuantity) + Math.Max(0, IncomingQuantity);
}
