/*
 * Classifies a warehouse's stock as FBS for dashboard totals.
 */
using SelmeBex.Domain.Warehouse;

namespace SelmeBex.Services.Dashboard;

public static class DashboardStockFulfillment
{
    /// <summary>
    /// Own warehouses always count; marketplace ones count only with an "FBS:" external id prefix,
    /// in any letter case.
    /// </summary>
    public static bool IsFbs(InventoryWarehouse warehouse)
        => warehouse.Kind == WarehouseKind.Own ||
           warehouse.Kind == WarehouseKind.Marketplace &&
           warehouse.ExternalId.StartsWith("FBS:", StringComparison.OrdinalIgnoreCase);
}
