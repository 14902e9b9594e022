/*
 * Builds the dashboard product list so that stocked items appear even without sales rows. Product
 * metrics with no usable identifier are dropped first. Inventory positions are then grouped by
 * store and product identifier. Each group that has no existing row and a known store gets a
 * placeholder metric carrying only the store, identifiers and name. Rows added earlier in the loop
 * count as existing for later groups.
 */
namespace SelmeBex.Domain.Marketplaces;

public static class MarketplaceDashboardProductCatalog
{
    public static IReadOnlyList<MarketplaceProductMetric> IncludeInventoryProducts(
        IReadOnlyCollection<MarketplaceProductMetric> products,
        IReadOnlyCollection<MarketplaceInventoryPosition> inventory,
        IReadOnlyCollection<StoreProfile> stores)
    {
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(stores);

        var result = products.Where(HasProductIdentity).ToList();
        // ToDictionary throws if two stores share an Id.
        var storesById = stores.ToDictionary(static store => store.Id, StringComparer.Ordinal);
        foreach (var group in inventory
            .Where(static position => !string.IsNullOrWhiteSpace(position.StoreId) && (!string.IsNullOrWhiteSpace(position.ProductId) || !string.IsNullOrWhiteSpace(position.VendorCode)))
            .GroupBy(static position => InventoryKey(position), StringComparer.OrdinalIgnoreCase))
        {
            var position = group.First();
            // Only the group's first position is checked for an existing row, and a store missing
            // from the list skips the group.
            if (result.Any(product => Matches(product, position)) || !storesById.TryGetValue(position.StoreId, out var store))
            {
                continue;
            }

            var productId = FirstNotEmpty(group.Select(static item => item.ProductId));
            var article = FirstNotEmpty(group.Select(static item => item.VendorCode));
            result.Add(new MarketplaceProductMetric
            {
                StoreId = store.Id,
                StoreName = store.Name,
                Marketplace = store.Marketplace,
                ProductId = productId.Length == 0 ? article : productId,
                ProductName = FirstNotEmpty(group.Select(static item => item.ProductName)),
                Article = article
            });
        }

        return result;
    }

    private static bool HasProductIdentity(MarketplaceProductMetric product)
        => IsMeaningfulIdentifier(product.ProductId) || IsMeaningfulIdentifier(product.Article);

    private static bool IsMeaningfulIdentifier(string? value)
    {
        var text = value?.Trim() ?? "";
        // Blank, "0" and "nmID 0" count as no identifier, and the last of these matches in any
        // letter case.
        return text.Length > 0 && text != "0" && !string.Equals(text, "nmID 0", StringComparison.OrdinalIgnoreCase);
    }

    private static string InventoryKey(MarketplaceInventoryPosition position)
    {
        var productId = position.ProductId.Trim();
        var identity = productId.Length == 0 ? position.VendorCode.Trim() : productId;
        // The separator keeps store and identity apart, so store "a" with item "bc" cannot collide
        // with store "ab" with item "c".
        return position.StoreId + '\u001f' + identity;
    }

    private static bool Matches(MarketplaceProductMetric product, MarketplaceInventoryPosition position)
        => string.Equals(product.StoreId, position.StoreId, StringComparison.Ordinal)
            && (!string.IsNullOrWhiteSpace(position.ProductId) && string.Equals(product.ProductId, position.ProductId, StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrWhiteSpace(position.VendorCode) && string.Equals(product.Article, position.VendorCode, StringComparison.OrdinalIgnoreCase));

    private static string FirstNotEmpty(IEnumerable<string> values)
        => values.FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
}
