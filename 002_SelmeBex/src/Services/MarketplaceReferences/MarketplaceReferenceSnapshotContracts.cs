/*
 * Immutable records for marketplace reference data: a generic snapshot pairs any payload with its
 * store and update time, and a catalog product holds one store's product fields.
 */
namespace SelmeBex.Services.MarketplaceReferences;

public sealed record MarketplaceReferenceSnapshot<T>
{
    public required string StoreId { get; init; }

    public required DateTimeOffset UpdatedAt { get; init; }

    public required T Data { get; init; }
}

public sealed record MarketplaceReferenceCatalogProduct
{
    public required string StoreId { get; init; }

    public required Domain.Marketplaces.MarketplaceKind Marketplace { get; init; }

    public required string ProductId { get; init; }

    /// <summary>
    /// Optional text fields start as empty strings and numeric fields as zero, so an unset value is
    /// never null.
    /// </summary>
    public string VendorCode { get; init; } = "";

    public string Name { get; init; } = "";

    public decimal CurrentPrice { get; init; }

    public long DescriptionCategoryId { get; init; }

    public long TypeId { get; init; }
}
