using System.Globalization;
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Catalog;

/// <summary>
/// Нормализованные карточки маркетплейсов развёртываются в размерные артикулы. Многоразмерную группу Wildberries
/// нельзя считать одним цифровым идентификатором, а строковый артикул Ozon нельзя ошибочно трактовать как вариант.
/// </summary>
public static class MarketplaceCatalogItemPolicy
{
    public static IReadOnlyList<MarketplaceCatalogProduct> ExpandToMarketplaceItems(
        IReadOnlyList<MarketplaceCatalogProduct> cards)
    {
        ArgumentNullException.ThrowIfNull(cards);
        if (cards.Count == 0) return Array.Empty<MarketplaceCatalogProduct>();

        List<MarketplaceCatalogProduct> items = new(cards.Count);
        foreach (MarketplaceCatalogProduct card in cards)
        {
            // A card whose identifier is already numeric stays a single item; only the other cards
            // are split into their variants.
            if (card.TryGetNumericProductId(out _))
            {
                items.Add(card);
                continue;
            }

            foreach (MarketplaceCatalogVariant variant in card.Variants)
            {
                // Variants without a positive integer identifier are skipped, so a card with none
                // of them adds nothing.
                if (!IsMarketplaceArticle(variant.Id)) continue;
                // A blank variant vendor code falls back to the card's one.
                items.Add(card with
                {
                    ProductId = variant.Id,
                    VendorCode = string.IsNullOrWhiteSpace(variant.VendorCode)
                        ? card.VendorCode
                        : variant.VendorCode,
                    Variants = [variant]
                });
            }
        }

        // Одна и та же размерная строка может быть возвращена несколькими страницами Ozon: оставляем только первую.
        return items
            .GroupBy(static item => item.ProductId, StringComparer.Ordinal)
            .Select(static group => group.First())
            .OrderBy(static item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(static item => item.ProductId, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators; zero and values beyond long range
    /// also fail.
    /// </summary>
    private static bool IsMarketplaceArticle(string value) =>
        long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out long article) && article > 0;
}
