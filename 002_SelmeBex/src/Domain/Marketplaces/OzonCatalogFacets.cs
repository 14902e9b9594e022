/*
 * Reads brand and TN VED values from an Ozon attribute map keyed by attribute id. It returns an
 * empty string when nothing usable is found.
 */
namespace SelmeBex.Domain.Marketplaces;

/// <summary>Правила фасетов каталога Ozon.</summary>
public static class OzonCatalogFacets
{
    /// <summary>Официальный бренд каталога.</summary>
    public const long BrandAttributeId = 85;

    /// <summary>Бренд одежды — фолбэк (без значения бренда может приходить «Нет бренда»).</summary>
    public const long ClothingBrandAttributeId = 31;

    /// <summary>Код ТН ВЭД.</summary>
    public const long TnvedAttributeId = 22232;

    private const string NoBrandPlaceholder = "Нет бренда";
    /// <summary>
    /// The order sets priority: the catalogue brand is tried before the clothing brand.
    /// </summary>
    private static readonly long[] BrandAttributeIds = [BrandAttributeId, ClothingBrandAttributeId];

    public static string ResolveBrand(IReadOnlyDictionary<long, string>? attributes)
    {
        if (attributes is null) return "";
        foreach (var id in BrandAttributeIds)
        {
            // A value that is blank or equal to the "Нет бренда" placeholder is skipped, so the
            // clothing brand can still supply one.
            if (attributes.TryGetValue(id, out var value) && IsBrand(value))
            {
                return value.Trim();
            }
        }

        return "";
    }

    public static string ResolveTnved(IReadOnlyDictionary<long, string>? attributes)
    {
        // A null map, a missing id or a blank value all give an empty string.
        return attributes is not null && attributes.TryGetValue(TnvedAttributeId, out var value)
            && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : "";
    }

    public static bool IsBrand(string? value)
    {
        // Comparison is trimmed and case-insensitive under the current culture.
        return !string.IsNullOrWhiteSpace(value)
            && !string.Equals(value.Trim(), NoBrandPlaceholder, StringComparison.CurrentCultureIgnoreCase);
    }
}
