/*
 * Immutable records that carry inventory data for a dashboard. A snapshot pairs marketplace
 * positions with per-warehouse detail rows and a refresh flag. Every collection defaults to an
 * empty array, so a snapshot built without data still has non-null lists.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Warehouse;

namespace SelmeBex.Services.Dashboard;

public sealed record DashboardInventorySnapshot
{
    public IReadOnlyList<MarketplaceInventoryPosition> Positions { get; init; } =
        Array.Empty<MarketplaceInventoryPosition>();
    public IReadOnlyList<DashboardInventoryDetail> Details { get; init; } =
        Array.Empty<DashboardInventoryDetail>();
    public bool RefreshRequired { get; init; }
}

public sealed record DashboardInventoryDetail
{
    public string StoreId { get; init; } = "";
    public string ProductId { get; init; } = "";
    public string VendorCode { get; init; } = "";
    public string Barcode { get; init; } = "";
    public string WarehouseName { get; init; } = "";
    public WarehouseKind WarehouseKind { get; init; }
    /// <summary>
    /// Units are split into stock on hand and stock moving toward or back from the client, and the
    /// record does not total them.
    /// </summary>
    public int OnHandUnits { get; init; }
    public int InWayToClientUnits { get; init; }
    public int InWayFromClientUnits { get; init; }
}
