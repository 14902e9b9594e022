/*
 * Narrows Wildberries product cards to displayable ones, one per NmId, and can further restrict
 * them to NmIds that carry a positive price.
 */
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.SupplyExcel;

namespace SelmeBex.Domain.Catalog;

/// <summary>
/// Prefer one selectable card per WB article, then retain only presentably complete and priced SKU handles.
/// </summary>
public static class MarketplaceCatalogSelectionPolicy
{
    /// <summary>
    /// Cards need a positive NmId, a title or vendor code, a photo URL and at least one size;
    /// duplicate NmIds keep the earliest in input order.
    /// </summary>
    public static IReadOnlyList<SupplyProductCard> SelectPresentableWildberriesCards(
        IReadOnlyCollection<SupplyProductCard> cards) =>
        cards.Where(card => card.NmId > 0)
            .Where(card => !string.IsNullOrWhiteSpace(card.Title) || !string.IsNullOrWhiteSpace(card.VendorCode))
            .Where(card => !string.IsNullOrWhiteSpace(card.PhotoUrl))
            .Where(card => card.Sizes.Count > 0)
            .GroupBy(card => card.NmId)
            .Select(group => group.First())
            .ToArray();

    public static IReadOnlyList<SupplyProductCard> SelectActiveWildberriesCards(
        IReadOnlyCollection<SupplyProductCard> cards,
        IReadOnlyCollection<ProductPriceInfo> prices)
    {
        // An NmId counts as priced if any of the three price fields exceeds zero, so Price 0 with
        // DiscountedPrice 150 still qualifies.
        var pricedProductIds = prices
            .Where(price => price.NmId > 0)
            .Where(price => price.Price > decimal.Zero
                            || price.DiscountedPrice > decimal.Zero
                            || price.ClubDiscountedPrice > decimal.Zero)
            .Select(price => price.NmId)
            .ToHashSet();
        // Pricing only narrows the presentable set; a priced card lacking a photo is still
        // dropped.
        return SelectPresentableWildberriesCards(cards)
            .Where(card => pricedProductIds.Contains(card.NmId))
            .ToArray();
    }
}
