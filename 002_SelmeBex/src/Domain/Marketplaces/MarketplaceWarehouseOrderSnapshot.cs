/*
 * Immutable record of one marketplace order line, carrying product identifiers, the warehouse and
 * region it came from, cancellation status and price.
 */
namespace SelmeBex.Domain.Marketplaces;

public sealed record MarketplaceWarehouseOrderSnapshot
{
    /// <summary>
    /// Every string defaults to empty rather than null, so missing fields read as "".
    /// </summary>
    public string Srid { get; init; } = "";

    public DateTimeOffset OrderedAt { get; init; }

    public string ProductId { get; init; } = "";

    public string VendorCode { get; init; } = "";

    public string Barcode { get; init; } = "";

    public string TechSize { get; init; } = "";

    public string WarehouseName { get; init; } = "";

    public string CountryName { get; init; } = "";

    public string FederalDistrictName { get; init; } = "";

    public string RegionName { get; init; } = "";

    public bool IsCancelled { get; init; }

    public decimal PriceWithDiscount { get; init; }

    /// <summary>
    /// Nullable, so an absent percentage stays distinct from zero.
    /// </summary>
    public decimal? SppPercent { get; init; }
}
