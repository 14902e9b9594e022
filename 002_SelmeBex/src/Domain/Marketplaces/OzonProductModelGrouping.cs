/*
 * Groups Ozon catalog items into product models, each with a sorted list of size variants. Build
 * drops items without a PlatformProductId and groups the rest by store and model key. SplitModel
 * then breaks each group into cards. If any item in the group has aspects, the split follows the
 * values of the non-size aspects; otherwise it follows the color attribute. BuildModel turns each
 * card into an OzonProductModel, labelling variants from the chosen size attributes. In the aspect
 * path those attributes are picked from aspect names; in the color path ResolveSizeAttributeId
 * infers them from the items' own values.
 */
namespace SelmeBex.Domain.Marketplaces;

using System.Globalization;

public static class OzonProductModelGrouping
{
    /// <summary>
    /// Trimmed values longer than this are never considered as size candidates in
    /// ResolveSizeAttributeId.
    /// </summary>
    private const int MaximumSizeValueLength = 24;
    private const long ColorAttributeId = 10096;
    private const long ManufacturerSizeAttributeId = 9533;
    private const long RussianSizeAttributeId = 4298;
    /// <summary>
    /// The array order sets PreferredSizeRank (index 0 ranks best) and the order in which
    /// ResolveSizeAttributes looks for a secondary id.
    /// </summary>
    private static readonly long[] PreferredSizeAttributeIds =
    [
        ManufacturerSizeAttributeId,
        RussianSizeAttributeId
    ];

    public static IReadOnlyList<OzonProductModel> Build(IEnumerable<OzonProductCatalogItem> items)
    {
        return items
            .Where(item => !string.IsNullOrWhiteSpace(item.PlatformProductId))
            .GroupBy(item => item.StoreId + "\u001F" + ModelKey(item), StringComparer.OrdinalIgnoreCase)
            .SelectMany(group => SplitModel(group.ToArray()))
            .ToArray();
    }

    private static IEnumerable<OzonProductModel> SplitModel(IReadOnlyList<OzonProductCatalogItem> items)
    {
        // Only the first non-empty aspect list in the group is used, and it applies to every item
        // in the group. When no item has aspects, the result is null and the group is split by
        // color instead.
        var attributeSets = items.Select(item => item.Aspects).FirstOrDefault(list => list.Count > 0);
        return attributeSets is null ? SplitByColor(items) : SplitByAspects(items, attributeSets);
    }

    private static IEnumerable<OzonProductModel> SplitByAspects(
        IReadOnlyList<OzonProductCatalogItem> items,
        IReadOnlyList<OzonAspectAttribute> aspects)
    {
        var storeId = items[0].StoreId;
        var modelKey = ModelKey(items[0]);
        var sizeAspects = aspects.Where(IsSizeAspect).ToArray();
        // Aspects whose names contain "размер" become the row aspects that label variants. If none
        // do and there is exactly one aspect, that aspect is the row aspect. With two or more
        // non-size aspects there is no row aspect, so every aspect becomes part of the card key.
        var rowAspects = sizeAspects.Length > 0
            ? sizeAspects
            : aspects.Count == 1 ? aspects.ToArray() : [];
        // Every aspect that is not a row aspect separates cards, so items that differ in any of
        // these values land on different models.
        var cardAspectIds = aspects.Where(aspect => !rowAspects.Contains(aspect))
            .Select(aspect => aspect.Id)
            .Distinct()
            .ToArray();
        var orderedSizeAspects = rowAspects.OrderBy(SizeAspectRank).ToArray();
        // The best-ranked row aspect is the primary size. A secondary size is set only when a
        // later row aspect contains "российск". For example, row aspects named with "производител"
        // and "российск" give primary = the first and secondary = the second. A lone "российск"
        // aspect becomes the primary, and the secondary stays 0.
        var sizeAttributes = new OzonSizeAttributes(
            orderedSizeAspects.Length > 0 ? orderedSizeAspects[0].Id : 0,
            orderedSizeAspects.Skip(1).FirstOrDefault(IsRussianSizeAspect)?.Id ?? 0);
        // When the card key is empty, the plain model key is kept. Otherwise the lowercased key is
        // appended after a colon, giving one model per distinct combination.
        return items
            .GroupBy(item => CardKey(item, cardAspectIds), StringComparer.CurrentCultureIgnoreCase)
            .Select(group => BuildModel(
                storeId,
                group.Key.Length == 0 ? modelKey : $"{modelKey}:{group.Key.ToLowerInvariant()}",
                group.ToArray(),
                sizeAttributes));
    }

    /// <summary>
    /// Builds the key by joining the trimmed values in cardAspectIds order, using empty text for
    /// missing ones. With ids [A, B] and only A = "Red", the key is "Red:". If every value is
    /// empty, the result is "", so such items share the base card.
    /// </summary>
    private static string CardKey(OzonProductCatalogItem item, IReadOnlyList<long> cardAspectIds)
    {
        var values = cardAspectIds
            .Select(id => item.Attributes.TryGetValue(id, out var value) ? value.Trim() : "")
            .ToArray();
        return values.All(value => value.Length == 0) ? "" : string.Join(":", values);
    }

    private static bool IsSizeAspect(OzonAspectAttribute aspect) =>
        aspect.Name.Contains("размер", StringComparison.CurrentCultureIgnoreCase);

    private static bool IsRussianSizeAspect(OzonAspectAttribute aspect) =>
        aspect.Name.Contains("российск", StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Ranks 0, 1 or 2. OrderBy is stable, so aspects with equal rank keep their aspect-list order.
    /// </summary>
    private static int SizeAspectRank(OzonAspectAttribute aspect) =>
        aspect.Name.Contains("производител", StringComparison.CurrentCultureIgnoreCase)
            ? 0
            : IsRussianSizeAspect(aspect)
                ? 1
                : 2;

    private static IEnumerable<OzonProductModel> SplitByColor(IReadOnlyList<OzonProductCatalogItem> items)
    {
        var storeId = items[0].StoreId;
        var modelKey = ModelKey(items[0]);
        var colorGroups = items.GroupBy(Color, StringComparer.CurrentCultureIgnoreCase).ToArray();
        // With fewer than two color groups, nothing is split, so items without a color do not end
        // up in a separate card.
        if (colorGroups.Length < 2)
        {
            // Один цвет (или вовсе пустой) — не отделяем пустой группой карточку без цвета.
            return [BuildModel(storeId, modelKey, items, ResolveSizeAttributes(items))];
        }

        // With two or more colors, items without a color form a card under the plain model key.
        // Size attributes are resolved separately for each color card.
        return colorGroups.Select(group =>
        {
            var groupItems = group.ToArray();
            return BuildModel(
                storeId,
                group.Key.Length == 0 ? modelKey : $"{modelKey}:{group.Key.ToLowerInvariant()}",
                groupItems,
                ResolveSizeAttributes(groupItems));
        });
    }

    private static string Color(OzonProductCatalogItem item)
    {
        return item.Attributes.TryGetValue(ColorAttributeId, out var value) ? value.Trim() : "";
    }

    /// <summary>
    /// A GroupId of "0" counts as absent, and the product id becomes the key, so each such item is
    /// its own model.
    /// </summary>
    private static string ModelKey(OzonProductCatalogItem item)
    {
        return !string.IsNullOrWhiteSpace(item.GroupId) && item.GroupId != "0"
            ? item.GroupId
            : item.PlatformProductId;
    }

    /// <summary>
    /// Variants are sorted naturally by size label, then by OfferId. The model's OfferId comes from
    /// the first sorted variant. Image, ids, brand, category and TNVED each take the first
    /// non-empty value in input order.
    /// </summary>
    private static OzonProductModel BuildModel(
        string storeId,
        string modelKey,
        IReadOnlyList<OzonProductCatalogItem> items,
        OzonSizeAttributes sizeAttributes)
    {
        var variants = items.Select(item =>
            {
                var (size, secondarySize) = SizeLabels(item, sizeAttributes);
                return new OzonProductModelVariant
                {
                    PlatformProductId = item.PlatformProductId,
                    OfferId = item.OfferId,
                    SizeLabel = size,
                    SecondarySizeLabel = secondarySize,
                    Skus = item.Skus
                };
            })
            .OrderBy(variant => variant.SizeLabel, NaturalOzonSizeComparer.Instance)
            .ThenBy(variant => variant.OfferId, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new OzonProductModel
        {
            StoreId = storeId,
            ModelKey = modelKey,
            Name = ModelName(items),
            OfferId = variants[0].OfferId,
            PrimaryImage = items.Select(item => item.PrimaryImage).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "",
            DescriptionCategoryId = items.Select(item => item.DescriptionCategoryId).FirstOrDefault(value => value > 0),
            TypeId = items.Select(item => item.TypeId).FirstOrDefault(value => value > 0),
            Brand = items.Select(item => OzonCatalogFacets.ResolveBrand(item.Attributes)).FirstOrDefault(value => value.Length > 0) ?? "",
            Category = items.Select(item => (item.Category ?? "").Trim()).FirstOrDefault(value => value.Length > 0) ?? "",
            Tnved = items.Select(item => OzonCatalogFacets.ResolveTnved(item.Attributes)).FirstOrDefault(value => value.Length > 0) ?? "",
            Variants = variants
        };
    }

    /// <summary>
    /// Chooses the most frequent trimmed name, compared case-insensitively, with ties going to the
    /// shorter name. Returns "" if every name is blank.
    /// </summary>
    private static string ModelName(IReadOnlyList<OzonProductCatalogItem> items)
    {
        return items.Select(item => item.Name.Trim())
            .Where(name => name.Length > 0)
            .GroupBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key.Length)
            .Select(group => group.Key)
            .FirstOrDefault() ?? "";
    }

    /// <summary>
    /// The secondary id is the first preferred id, other than the primary, that appears on any
    /// item. FirstOrDefault returns 0 when there is none.
    /// </summary>
    private static OzonSizeAttributes ResolveSizeAttributes(IReadOnlyList<OzonProductCatalogItem> items)
    {
        var primaryId = ResolveSizeAttributeId(items);
        if (primaryId == 0)
        {
            return new(0, 0);
        }

        var secondaryId = PreferredSizeAttributeIds.FirstOrDefault(id =>
            id != primaryId && items.Any(item => item.Attributes.ContainsKey(id)));
        return new(primaryId, secondaryId);
    }

    /// <summary>
    /// Returns 0 for a single item, since no attribute can vary.
    /// </summary>
    private static long ResolveSizeAttributeId(IReadOnlyList<OzonProductCatalogItem> items)
    {
        if (items.Count < 2)
        {
            return 0;
        }

        // Attribute values equal to any SKU, offer id or product id are excluded, so article-like
        // attributes are not mistaken for sizes.
        var identifiers = items.SelectMany(item => item.Skus.Append(item.OfferId).Append(item.PlatformProductId))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A candidate must be present on every item with at least two distinct values. Fully
        // distinct candidates win, then preferred ids, then more distinct values, then shorter
        // values, then the lower id. For example, across 3 items, values S/M/L (3 distinct) beat
        // 44/44/46 (2 distinct).
        var candidates = items.SelectMany(item => item.Attributes)
            .Where(pair => pair.Key != ColorAttributeId)
            .Select(pair => new { AttributeId = pair.Key, Value = pair.Value.Trim() })
            .Where(pair => pair.Value.Length > 0 && pair.Value.Length <= MaximumSizeValueLength)
            .Where(pair => !identifiers.Contains(pair.Value))
            .GroupBy(pair => pair.AttributeId)
            .Select(group => new
            {
                AttributeId = group.Key,
                Present = group.Count(),
                Distinct = group.Select(pair => pair.Value).Distinct(StringComparer.CurrentCultureIgnoreCase).Count(),
                AverageLength = group.Average(pair => pair.Value.Length)
            })
            .Where(candidate => candidate.Present == items.Count && candidate.Distinct > 1)
            .OrderByDescending(candidate => candidate.Distinct == items.Count)
            .ThenBy(candidate => PreferredSizeRank(candidate.AttributeId))
            .ThenByDescending(candidate => candidate.Distinct)
            .ThenBy(candidate => candidate.AverageLength)
            .ThenBy(candidate => candidate.AttributeId)
            .ToArray();

        return candidates.Length > 0 ? candidates[0].AttributeId : 0;
    }

    private static int PreferredSizeRank(long attributeId)
    {
        var index = Array.IndexOf(PreferredSizeAttributeIds, attributeId);
        return index >= 0 ? index : PreferredSizeAttributeIds.Length;
    }

    /// <summary>
    /// If the primary value is missing, the secondary moves into its place. If both are missing,
    /// the trimmed OfferId becomes the label with no secondary.
    /// </summary>
    private static (string Size, string SecondarySize) SizeLabels(
        OzonProductCatalogItem item,
        OzonSizeAttributes sizeAttributes)
    {
        var size = AttributeValue(item, sizeAttributes.PrimaryId);
        var secondarySize = AttributeValue(item, sizeAttributes.SecondaryId);
        if (size.Length == 0)
        {
            (size, secondarySize) = (secondarySize, "");
        }
        return size.Length == 0
            ? (item.OfferId.Trim(), "")
            : (size, MarketplaceSizeLabel.Secondary(size, secondarySize));
    }

    private static string AttributeValue(OzonProductCatalogItem item, long attributeId)
    {
        // An id of 0 or below means no attribute was chosen and yields "", as does a blank value.
        return attributeId > 0 && item.Attributes.TryGetValue(attributeId, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : "";
    }

    /// <summary>
    /// An id of 0 in either field means no attribute.
    /// </summary>
    private readonly record struct OzonSizeAttributes(long PrimaryId, long SecondaryId);
}

/// <summary>
/// Orders size labels with numbers first, compared numerically, then text compared
/// case-insensitively by the current culture. Null counts as empty text. For example, "9" sorts
/// before "10", and "46" before "S".
/// </summary>
public sealed class NaturalOzonSizeComparer : IComparer<string?>
{
    public static NaturalOzonSizeComparer Instance { get; } = new();

    public int Compare(string? x, string? y)
    {
        var leftText = x?.Trim() ?? "";
        var rightText = y?.Trim() ?? "";
        // NumberStyles.Any with the invariant culture accepts signs, decimal points and
        // surrounding whitespace. Anything that does not parse is compared as text.
        var leftIsNumber = decimal.TryParse(leftText, NumberStyles.Any, CultureInfo.InvariantCulture, out var leftNumber);
        var rightIsNumber = decimal.TryParse(rightText, NumberStyles.Any, CultureInfo.InvariantCulture, out var rightNumber);
        if (leftIsNumber && rightIsNumber)
        {
            return leftNumber.CompareTo(rightNumber);
        }

        if (leftIsNumber != rightIsNumber)
        {
            return leftIsNumber ? -1 : 1;
        }

        return string.Compare(leftText, rightText, StringComparison.CurrentCultureIgnoreCase);
    }
}
