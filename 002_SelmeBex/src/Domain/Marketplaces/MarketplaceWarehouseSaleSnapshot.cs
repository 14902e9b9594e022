/*
 * Immutable record of one marketplace sale or return, holding product identifiers, the warehouse
 * and revenue.
 */
namespace SelmeBex.Domain.Marketplaces;

public sealed record MarketplaceWarehouseSaleSnapshot
{
    public string SaleId { get; init; } = "";

    /// <summary>
    /// The order record has a field of the same name, so the two can be matched on it.
    /// </summary>
    public string Srid { get; init; } = "";

    public DateTimeOffset OccurredAt { get; init; }

    public string ProductId { get; init; } = "";

    public string VendorCode { get; init; } = "";

    public string Barcode { get; init; } = "";

    public string TechSize { get; init; } = "";

    public string WarehouseName { get; init; } = "";

    /// <summary>
    /// Marks a return rather than a sale.
    /// </summary>
    public bool IsReturn { get; init; }

    public decimal Revenue { get; init; }
}
