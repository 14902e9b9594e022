/*
 * Immutable record of one paid-storage charge: date, supply, item, size, warehouse and price, with
 * strings defaulting to empty.
 */
namespace SelmeBex.Domain.Profitability;

public sealed record PaidStorageRecord
{
    public DateOnly Date { get; init; }
    public long SupplyId { get; init; }
    public int NmId { get; init; }
    public string VendorCode { get; init; } = "";
    public string Size { get; init; } = "";
    public string Warehouse { get; init; } = "";
    public decimal WarehousePrice { get; init; }
}
