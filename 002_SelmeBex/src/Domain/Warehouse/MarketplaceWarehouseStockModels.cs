/*
 * Immutable records for one marketplace warehouse stock sync. A batch carries the store identity,
 * a timestamp and a list of per-warehouse, per-product stock rows. A result pairs a WarehouseBook
 * with warehouse, product and unit counts.
 */
using System;
using System.Collections.Generic;

namespace SelmeBex.Domain.Warehouse;

public sealed record MarketplaceWarehouseSyncBatch
{
    public required string StoreId { get; init; }
    public string StoreName { get; init; } = "";
    public required string Marketplace { get; init; }
    /// <summary>
    /// Defaults to the local time and offset when the record is created, unless set.
    /// </summary>
    public DateTimeOffset SyncedAt { get; init; } = DateTimeOffset.Now;
    /// <summary>
    /// Defaults to an empty list, so an unset batch has no rows.
    /// </summary>
    public IReadOnlyList<MarketplaceWarehouseStockInput> Stocks { get; init; } = [];
}

public sealed record MarketplaceWarehouseStockInput
{
    /// <summary>
    /// Store fields repeat on each row with empty defaults, independent of the batch's required
    /// values.
    /// </summary>
    public string StoreId { get; init; } = "";
    public string StoreName { get; init; } = "";
    public string Marketplace { get; init; } = "";
    public string WarehouseExternalId { get; init; } = "";
    public string WarehouseName { get; init; } = "";
    public string ProductExternalId { get; init; } = "";
    public string VendorCode { get; init; } = "";
    public string Barcode { get; init; } = "";
    public string ProductName { get; init; } = "";
    public int OnHandQuantity { get; init; }
    public int InWayToClientQuantity { get; init; }
    public int InWayFromClientQuantity { get; init; }
    public int ReservedQuantity { get; init; }
    public int IncomingQuantity { get; init; }
    /// <summary>
    /// Left unset, HasCost is false and both costs are zero.
    /// </summary>
    public bool HasCost { get; init; }
    public decimal UnitCost { get; init; }
    public decimal FulfillmentCost { get; init; }
}

public sealed record MarketplaceWarehouseSyncResult
{
    /// <summary>
    /// Book is required, while the three counts default to zero.
    /// </summary>
    public required WarehouseBook Book { get; init; }
    public int WarehouseCount { get; init; }
    public int ProductCount { get; init; }
    public int TotalUnits { get; init; }
}
