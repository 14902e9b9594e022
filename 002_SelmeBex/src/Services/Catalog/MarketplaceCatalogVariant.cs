/*
 * An immutable record for one variant of a catalog product, holding its identifiers, barcodes and
 * prices.
 */
namespace SelmeBex.Services.Catalog;

public sealed record MarketplaceCatalogVariant
{
    public string Id { get; init; } = "";

    public string Name { get; init; } = "";

    public string SecondaryName { get; init; } = "";

    public string VendorCode { get; init; } = "";

    /// <summary>
    /// Defaults to an empty list, so it is not null unless explicitly set.
    /// </summary>
    public IReadOnlyList<string> Barcodes { get; init; } = [];

    public decimal CurrentPrice { get; init; }

    public decimal BasePrice { get; init; }
}
