/*
 * Plain init-only records carrying per-product, per-warehouse sales metrics and daily stock
 * counts. String properties default to empty rather than null.
 */
namespace SelmeBex.Domain.Warehouse;

public sealed record WarehouseOfficeMetricSnapshot
{
    public string ProductId { get; init; } = "";
    public string VendorCode { get; init; } = "";
    public string WarehouseName { get; init; } = "";
    public int OrdersCount { get; init; }
    public int BuyoutCount { get; init; }
    public decimal BuyoutPercent { get; init; }
    public int LostOrdersCount { get; init; }
    public decimal LostOrdersSum { get; init; }
    public decimal AvgStockTurnoverDays { get; init; }
    public int StockCount { get; init; }
}

/// <summary>
/// One row per date, warehouse and product, splitting stock into on-hand quantity and quantities
/// moving to and from the client.
/// </summary>
public sealed record WarehouseStockDailySnapshot
{
    public DateOnly Date { get; init; }
    public string WarehouseName { get; init; } = "";
    public string ProductId { get; init; } = "";
    public int OnHandQuantity { get; init; }
    public int InWayToClientQuantity { get; init; }
    public int InWayFromClientQuantity { get; init; }
}

public sealed record WbDailyStockQuantity(DateOnly Date, string ProductId, int Quantity);
