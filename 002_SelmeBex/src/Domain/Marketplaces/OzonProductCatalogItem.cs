/*
 * Holds one product's catalog entry as an immutable record. Every string defaults to empty and
 * every collection to an empty instance, so an item built without some values still gives readers
 * non-null values.
 */
namespace SelmeBex.Domain.Marketplaces;

public sealed record OzonProductCatalogItem
{
    public string StoreId { get; init; } = "";
    public string PlatformProductId { get; init; } = "";
    public string GroupId { get; init; } = "";
    public string OfferId { get; init; } = "";
    public string Name { get; init; } = "";
    public string PrimaryImage { get; init; } = "";
    public long DescriptionCategoryId { get; init; }
    public long TypeId { get; init; }
    public string Category { get; init; } = "";
    public IReadOnlyList<string> Skus { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Attributes are keyed by a numeric id and each maps to one string value.
    /// </summary>
    public IReadOnlyDictionary<long, string> Attributes { get; init; } = new Dictionary<long, string>();
    public IReadOnlyList<OzonAspectAttribute> Aspects { get; init; } = Array.Empty<OzonAspectAttribute>();
}
