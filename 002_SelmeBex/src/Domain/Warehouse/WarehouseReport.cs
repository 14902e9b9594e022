/*
 * Immutable records for a warehouse report: per-product balances split into on-hand, in-transit,
 * reserved and incoming quantities plus capitalization, per-warehouse summaries of the same
 * figures, and report-wide totals. The records only carry values and compute nothing.
 */
using System;
using System.Collections.Generic;

namespace SelmeBex.Domain.Warehouse;

public sealed record WarehouseBalance
{
    /// <summary>
    /// Being required, Warehouse and Product must be set in every object initializer or the code
    /// does not compile.
    /// </summary>
    public required InventoryWarehouse Warehouse { get; init; }

    public required WarehouseProduct Product { get; init; }

    public int Quantity { get; init; }

    public int OnHandQuantity { get; init; }

    public int InTransitQuantity { get; init; }

    public int ReservedQuantity { get; init; }

    public int IncomingQuantity { get; init; }

    public bool IsApiSnapshot { get; init; }

    public DateTimeOffset? SyncedAt { get; init; }

    public decimal Capitalization { get; init; }
}

public sealed record WarehouseCapitalizationSummary
{
    public required InventoryWarehouse Warehouse { get; init; }

    public int ProductCount { get; init; }

    public int OnHandQuantity { get; init; }

    public int InTransitQuantity { get; init; }

    public int ReservedQuantity { get; init; }

    public int IncomingQuantity { get; init; }

    public int TotalUnits { get; init; }

    public decimal Capitalization { get; init; }

    public DateTimeOffset? SyncedAt { get; init; }
}

public sealed record WarehouseReport
{
    /// <summary>
    /// Both lists default to empty collections, so a report built without them yields zero items
    /// rather than null.
    /// </summary>
    public IReadOnlyList<WarehouseBalance> Balances { get; init; } = [];

    public IReadOnlyList<WarehouseCapitalizationSummary> Warehouses { get; init; } = [];

    public int TotalUnits { get; init; }

    public decimal TotalCapitalization { get; init; }
}
