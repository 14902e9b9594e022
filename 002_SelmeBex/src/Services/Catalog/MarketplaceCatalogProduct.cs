/*
 * An immutable record for one product in a store's marketplace catalog. It carries identifiers,
 * descriptive and classification fields, prices, and per-variant entries, and derives a display
 * label and a numeric-id check from these values.
 */
using System.Globalization;

using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Catalog;

public sealed record MarketplaceCatalogProduct
{
    public required string StoreId { get; init; }

    public required MarketplaceKind Marketplace { get; init; }

    public required string ProductId { get; init; }

    public string PlatformProductId { get; init; } = "";

    public string VendorCode { get; init; } = "";

    public string Name { get; init; } = "";

    public string ImageUrl { get; init; } = "";

    public string Brand { get; init; } = "";

    public string Category { get; init; } = "";

    public bool? NeedsMarking { get; init; }

    public string Tnved { get; init; } = "";

    public decimal CurrentPrice { get; init; }

    public decimal BasePrice { get; init; }

    public bool EditableSizePrice { get; init; }

    public long DescriptionCategoryId { get; init; }

    public long TypeId { get; init; }

    public IReadOnlyList<MarketplaceCatalogVariant> Variants { get; init; } = [];

    /// <summary>
    /// Falls back to VendorCode when Name is blank, so Name "", VendorCode "A1" and ProductId "7"
    /// give "A1 · 7".
    /// </summary>
    public string DisplayName =>
        $"{(string.IsNullOrWhiteSpace(Name) ? VendorCode : Name)} · {ProductId}";

    /// <summary>
    /// NumberStyles.None rejects signs and whitespace, so "-5", " 12" and "0" all return false;
    /// only a positive integer succeeds.
    /// </summary>
    public bool TryGetNumericProductId(out long value) =>
        long.TryParse(ProductId, NumberStyles.None, CultureInfo.InvariantCulture, out value)
        && value > 0;
}
