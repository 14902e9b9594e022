/*
 * Immutable record of one product line supplied to a store, with its identifiers, quantity and
 * costs.
 */
namespace SelmeBex.Domain.Warehouse;

public sealed record WarehouseSupplyItem
{
    /// <summary>
    /// Each text field defaults to an empty string, so an unset value is never null.
    /// </summary>
    public string StoreId { get; init; } = "";
    public string StoreName { get; init; } = "";
    public string Marketplace { get; init; } = "";
    public string MarketplaceProductId { get; init; } = "";
    public string VendorCode { get; init; } = "";
    public string Barcode { get; init; } = "";
    public string Name { get; init; } = "";
    public int Quantity { get; init; }
    public decimal UnitCost { get; init; }
    public decimal FulfillmentCost { get; init; }
}
