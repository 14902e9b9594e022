/*
 * Ozon product model records, each holding its size variants. Identifiers gathers every non-blank,
 * trimmed SKU, platform product id and offer id across all variants, for matching against other
 * data.
 */
using System.Collections.Generic;
using System.Linq;

namespace SelmeBex.Domain.Marketplaces;

public sealed record OzonProductModelVariant
{
    public string PlatformProductId { get; init; } = "";
    public string OfferId { get; init; } = "";
    public string SizeLabel { get; init; } = "";
    public string SecondarySizeLabel { get; init; } = "";
    public IReadOnlyList<string> Skus { get; init; } = [];

    /// <summary>
    /// Order is SKUs first, then the platform product id, then the offer id. Blank values are
    /// skipped and duplicates are kept.
    /// </summary>
    public IEnumerable<string> Identifiers => Skus
        .Append(PlatformProductId)
        .Append(OfferId)
        .Where(value => !string.IsNullOrWhiteSpace(value))
        .Select(value => value.Trim());
}

public sealed record OzonProductModel
{
    public string StoreId { get; init; } = "";
    public string ModelKey { get; init; } = "";
    public string Name { get; init; } = "";
    public string OfferId { get; init; } = "";
    public string PrimaryImage { get; init; } = "";
    public long DescriptionCategoryId { get; init; }
    public long TypeId { get; init; }
    public string Brand { get; init; } = "";
    public string Category { get; init; } = "";
    public string Tnved { get; init; } = "";
    public IReadOnlyList<OzonProductModelVariant> Variants { get; init; } = [];
    /// <summary>
    /// Flattens the identifiers of all variants in order. The model's own OfferId is not included.
    /// </summary>
    public IEnumerable<string> Identifiers => Variants.SelectMany(variant => variant.Identifiers);
}
