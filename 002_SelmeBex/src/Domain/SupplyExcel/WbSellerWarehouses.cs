/*
 * Plain records for seller warehouses and for the per-size stock amounts reported for them.
 */
namespace SelmeBex.Domain.SupplyExcel;

public sealed record WbSellerWarehouse
{
    public long Id { get; init; }
    public long OfficeId { get; init; }
    public string Name { get; init; } = "";
    public int CargoType { get; init; }
    public int DeliveryType { get; init; }
    public bool IsDeleting { get; init; }
    public bool IsProcessing { get; init; }
    /// <summary>
    /// A warehouse counts as FBS only when DeliveryType equals 1.
    /// </summary>
    public bool IsFbs => DeliveryType == 1;
}

public sealed record WbSellerWarehouseStock
{
    public long WarehouseId { get; init; }
    public string WarehouseName { get; init; } = "";
    public int ChrtId { get; init; }
    public int Amount { get; init; }
}
