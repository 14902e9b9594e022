/*
 * Immutable records for a warehouse ledger: products with per-unit costs, stock movements between
 * warehouses, automation settings, and per-store marketplace sync timestamps. WarehouseBook
 * gathers these into one snapshot together with warehouses and marketplace stock lists. Records
 * change only through `with` copies, so updates produce new instances.
 */
using System;
using System.Collections.Generic;

namespace SelmeBex.Domain.Warehouse;

public sealed record WarehouseProduct
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public string StoreId { get; init; } = "";

    /// <summary>
    /// New products default to "Wildberries", while MarketplaceWarehouseSyncState defaults
    /// Marketplace to an empty string.
    /// </summary>
    public string Marketplace { get; init; } = "Wildberries";

    public string MarketplaceProductId { get; init; } = "";

    public string VendorCode { get; init; } = "";

    public string Barcode { get; init; } = "";

    public string Name { get; init; } = "";

    /// <summary>
    /// Product purchase price for one unit, without commercial costs.
    /// </summary>
    public decimal UnitCost { get; init; }

    /// <summary>
    /// Marketplace logistics and processing costs for one unit.
    /// </summary>
    public decimal FulfillmentCost { get; init; }

    /// <summary>
    /// Whitespace-only values count as missing, so Name " " with VendorCode "A1" shows "A1"; if
    /// both are blank, MarketplaceProductId is shown even when empty.
    /// </summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(Name) ? Name :
        !string.IsNullOrWhiteSpace(VendorCode) ? VendorCode :
        MarketplaceProductId;

    /// <summary>
    /// Each part is clamped at zero on its own, so UnitCost -5 and FulfillmentCost 30 give 30, not
    /// 25.
    /// </summary>
    public decimal CapitalizedUnitCost =>
        Math.Max(0m, UnitCost) + Math.Max(0m, FulfillmentCost);

    /// <summary>
    /// Two decimals with the ruble sign appended; group and decimal separators follow the current
    /// culture, so the text differs between machines.
    /// </summary>
    public string UnitCostText =>
        UnitCost.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " ₽";

    public string CapitalizedUnitCostText =>
        CapitalizedUnitCost.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " ₽";
}

public sealed record WarehouseMovement
{
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// The default is the local clock with its offset, taken when the instance is created.
    /// </summary>
    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.Now;

    public WarehouseMovementType Type { get; init; }

    public WarehouseMovementStatus Status { get; init; }

    /// <summary>
    /// Both warehouse ids are nullable, and nothing in this record requires either one to be set.
    /// </summary>
    public Guid? FromWarehouseId { get; init; }

    public Guid? ToWarehouseId { get; init; }

    public Guid ProductId { get; init; }

    public int Quantity { get; init; }

    /// <summary>
    /// Arrival cost for product and fulfillment.
    /// </summary>
    public decimal UnitCost { get; init; }

    public string Comment { get; init; } = "";

    public string ExternalReference { get; init; } = "";
}

public sealed record WarehouseAutomationSettings
{
    public bool AutoMoveSupplies { get; init; }

    public bool TransferUnitCost { get; init; }

    /// <summary>
    /// Optional destination for automatic write-off movements.
    /// </summary>
    public Guid? WriteOffWarehouseId { get; init; }
}

public sealed record WarehouseBook
{
    /// <summary>
    /// Every list defaults to an empty array, so a fresh book has no null collections.
    /// </summary>
    public IReadOnlyList<InventoryWarehouse> Warehouses { get; init; } = Array.Empty<InventoryWarehouse>();

    public IReadOnlyList<WarehouseProduct> Products { get; init; } = Array.Empty<WarehouseProduct>();

    public IReadOnlyList<WarehouseMovement> Movements { get; init; } = Array.Empty<WarehouseMovement>();

    public IReadOnlyList<MarketplaceWarehouseStock> MarketplaceStocks { get; init; } =
        Array.Empty<MarketplaceWarehouseStock>();

    public IReadOnlyList<MarketplaceWarehouseSyncState> MarketplaceSyncStates { get; init; } =
        Array.Empty<MarketplaceWarehouseSyncState>();

    public WarehouseAutomationSettings Settings { get; init; } = new();
}

/// <summary>
/// Nothing here prevents two entries for the same store and marketplace pair.
/// </summary>
public sealed record MarketplaceWarehouseSyncState
{
    public string StoreId { get; init; } = "";

    public string Marketplace { get; init; } = "";

    public DateTimeOffset SyncedAt { get; init; }
}
