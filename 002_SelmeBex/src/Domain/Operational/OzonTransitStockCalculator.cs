using SelmeBex.Domain.SupplyExcel;

namespace SelmeBex.Domain.Operational;

/// <summary>
/// Represents all goods that are still on their way to a customer and all goods returning
/// from a customer for one Ozon SKU.
/// </summary>
public readonly record struct OzonTransitStock(int ToCustomer, int FromCustomer);

/// <summary>
/// Calculates Ozon goods that are in transit, independently from physical warehouse stock.
/// </summary>
public static class OzonTransitStockCalculator
{
    /// <summary>
    /// Calculates transit and return quantities per SKU from one supply snapshot.
    ///
    /// toCustomer sums the products of postings flagged as on their way to the client.
    /// fromCustomer sums the customer returns of the stock rows and the seller returns.
    /// </summary>
    public static IReadOnlyDictionary<string, OzonTransitStock> Calculate(OzonSupplySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // SKUs are trimmed and compared case-insensitively, so " ab1" and "AB1" add into one
        // entry.
        Dictionary<string, OzonTransitStock> result = new(StringComparer.OrdinalIgnoreCase);

        // Only the in-way-to-client flag is used, not the posting state, so a package is
        // never counted twice.
        foreach (OzonSupplyPosting posting in snapshot.Postings.Where(value => value.IsInWayToClient))
        {
            foreach (OzonSupplyPostingProduct product in posting.Products.Where(value =>
                         !string.IsNullOrWhiteSpace(value.Sku) && value.Quantity > 0))
            {
                string key = product.Sku.Trim();
                OzonTransitStock current = result.GetValueOrDefault(key);

                // Overflow throws instead of wrapping to a negative count.
                result[key] = current with { ToCustomer = checked(current.ToCustomer + product.Quantity) };
            }
        }

        foreach (OzonSupplyStock stock in snapshot.Stocks.Where(value => !string.IsNullOrWhiteSpace(value.Sku)))
        {
            string key = stock.Sku.Trim();
            OzonTransitStock current = result.GetValueOrDefault(key);
            // Negative customer returns count as zero. A SKU with only stock rows still gets an
            // entry, even when it is zero.
            result[key] = current with { FromCustomer = checked(current.FromCustomer + Math.Max(0, stock.CustomerReturns)) };
        }

        // Seller returns add to the same FromCustomer total as customer returns.
        foreach (OzonSupplyReturn item in snapshot.SellerReturns.Where(value =>
                     !string.IsNullOrWhiteSpace(value.Sku) && value.Quantity > 0))
        {
            string key = item.Sku.Trim();
            OzonTransitStock current = result.GetValueOrDefault(key);
            result[key] = current with { FromCustomer = checked(current.FromCustomer + item.Quantity) };
        }

        return result;
    }
}
