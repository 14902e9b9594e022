/*
 * Immutable record for one supply line to export: product identity, target warehouse and region,
 * quantity to supply, supplier and cost data, plus free-form custom values. Every string property
 * defaults to empty, and Marketplace to "Wildberries".
 */
namespace SelmeBex.Domain.SupplyExcel;

public sealed record SupplyExportRow
{
    /// <summary>
    /// An object initializer that skips a property keeps these defaults, not null.
    /// </summary>
    public string Marketplace { get; init; } = "Wildberries";
    public string MarketplaceProductId { get; init; } = "";
    public string ModelKey { get; init; } = "";
    public int NmId { get; init; }
    public long WarehouseId { get; init; }
    public string WarehouseName { get; init; } = "";
    public string RegionName { get; init; } = "";
    public string RecommendationMode { get; init; } = "";
    public string VendorCode { get; init; } = "";
    public string Title { get; init; } = "";
    public string Brand { get; init; } = "";
    public string Category { get; init; } = "";
    public string TechSize { get; init; } = "";
    public string WbSize { get; init; } = "";
    public string Barcode { get; init; } = "";
    public string Color { get; init; } = "";
    public string Tnved { get; init; } = "";
    public string PhotoUrl { get; init; } = "";
    public int QuantityToSupply { get; init; }
    public string LabelText { get; init; } = "";
    public string SupplierName { get; init; } = "";
    public string ProductModel { get; init; } = "";
    public decimal SupplierPrice { get; init; }
    public string SupplierUrl { get; init; } = "";
    public string Note { get; init; } = "";
    public string FulfillmentTask { get; init; } = "";
    public string Gtin { get; init; } = "";
    public decimal UnitCost { get; init; }
    /// <summary>
    /// Defaults to the Empty map from SupplyCustomValues, so readers can enumerate it without a
    /// null check.
    /// </summary>
    public IReadOnlyDictionary<string, string> CustomValues { get; init; } = SupplyCustomValues.Empty;
    /// <summary>
    /// Nullable, so null stays distinct from an explicit false.
    /// </summary>
    public bool? NeedsMarking { get; init; }
}
