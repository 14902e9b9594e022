/*
 * One stock row, identified by NmId, ChrtId and WarehouseId. The string fields default to empty,
 * which SupplyStockEnricher treats as missing.
 */
namespace SelmeBex.Domain.SupplyExcel;

/// <summary>
/// Одна строка из отчёта "Остатки на складах продавца".
/// </summary>
public sealed record SupplyStockRecord
{
    /// <summary>
    /// Matched against SupplyProductCard.NmId during enrichment.
    /// </summary>
    public int NmId { get; init; }
    /// <summary>
    /// Matched against a card size's ChrtId; values of zero or less never match.
    /// </summary>
    public int ChrtId { get; init; }
    public int WarehouseId { get; init; }
    public string WarehouseExternalId { get; init; } = "";
    public string WarehouseName { get; init; } = "";
    public string RegionName { get; init; } = "";
    /// <summary>
    /// If this field or the next four are empty or whitespace, they are filled from the card or
    /// size.
    /// </summary>
    public string VendorCode { get; init; } = "";
    public string Title { get; init; } = "";
    public string Brand { get; init; } = "";
    public string TechSize { get; init; } = "";
    public string Barcode { get; init; } = "";
    public int Quantity { get; init; }
    public int InWayToClient { get; init; }
    public int InWayFromClient { get; init; }
    public int OrdersCount { get; init; }
    public int BuyoutCount { get; init; }
    public decimal BuyoutPercent { get; init; }
    public int LostOrdersCount { get; init; }
    public decimal LostOrdersSum { get; init; }
    public decimal AvgStockTurnoverDays { get; init; }
    public decimal SaleRateDays { get; init; }
}
