/*
 * Estimates a stock position's retail value from one store's product metrics: it sums net units
 * and realization over the matching rows, preferring size-level matches by barcode or article, and
 * scales the average realization per unit by the position's marketplace units.
 */
namespace SelmeBex.Domain.Marketplaces;

internal static class MarketplaceDashboardInventoryValuation
{
    public static decimal RetailValue(MarketplaceInventoryPosition position, IReadOnlyCollection<MarketplaceProductMetric> products)
    {
        var netUnits = 0m;
        var realization = 0m;
        foreach (var product in products.Where(row => row.StoreId == position.StoreId))
        {
            var sizes = product.SizeMetrics
                .Where(size => Matches(size.Barcode, position.ProductId) || Matches(size.Article, position.VendorCode))
                .ToArray();
            if (sizes.Length > 0)
            {
                netUnits += sizes.Sum(static size => size.NetUnits);
                realization += sizes.Sum(static size => size.RealizationAmount);
                continue;
            }

            if (Matches(product.ProductId, position.ProductId) || Matches(product.Article, position.VendorCode))
            {
                // Outside Ozon and workbook reports, a row with no sales units falls back to
                // buyouts, and a row with no realization falls back to revenue.
                netUnits += product.Marketplace != MarketplaceKind.Ozon && !product.IsWbWorkbookReport && product.SalesUnits == 0
                    ? product.Buyouts
                    : product.SalesUnits;
                realization += product.Marketplace != MarketplaceKind.Ozon && !product.IsWbWorkbookReport && product.RealizationAmount == 0
                    ? product.Revenue
                    : product.RealizationAmount;
            }
        }

        // Zero net units yields zero instead of dividing; for example, 4 units with 1000
        // realization over 10 net units gives 400.
        return netUnits == 0 ? 0 : position.MarketplaceUnits * realization / netUnits;
    }

    private static bool Matches(string left, string right)
        => !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
}
