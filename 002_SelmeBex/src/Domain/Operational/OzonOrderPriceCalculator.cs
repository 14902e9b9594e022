using SelmeBex.Domain.SupplyExcel;

namespace SelmeBex.Domain.Operational;

public static class OzonOrderPriceCalculator
{
    /// <summary>
    /// Postings with no creation time are skipped. A posting number repeated within the same FBS or
    /// FBO kind keeps only its last entry, so a later copy replaces an earlier one. Products with
    /// zero or negative quantity are dropped.
    /// </summary>
    public static IReadOnlyList<OzonOrderPriceDay> FromPostings(OzonSupplySnapshot snapshot)
    {
        return snapshot.Postings
            .Where(posting => posting.CreatedAt != DateTimeOffset.MinValue)
            .GroupBy(posting => (posting.IsFbs, posting.PostingNumber))
            .Select(group => group.Last())
            // A real FBO SKU can appear more than once in the same posting, usually with
            // different SPP. Those variants are independent evidence, so do not merge or
            // let one of them replace the other. The synthetic FBS fallback only carries
            // posting totals and intentionally has no duplicate product evidence.
            .SelectMany(posting => posting.Products
                .Where(product => product.Quantity > 0)
                .Select(product => new OzonOrderPriceDay
                {
                    ProductId = product.Sku,
                    Date = DateOnly.FromDateTime(posting.CreatedAt.UtcDateTime),
                    Units = product.Quantity,
                    SellerAmount = product.SellerUnitPrice is { } sellerUnit
                        ? sellerUnit * product.Quantity
                        : null,
                    CustomerAmount = product.CustomerUnitPrice is { } customerUnit
                        ? customerUnit * product.Quantity
                        : null
                }))
            .GroupBy(row => (row.ProductId, row.Date))
            .Select(group => Sum(group))
            .ToArray();
    }

    /// <summary>
    /// Mapping can fold several SKUs into one product id, and ids differing only in case share an
    /// entry. Their days are then summed again.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyDictionary<DateOnly, OzonOrderPriceDay>> ByProduct(
        IEnumerable<OzonOrderPriceDay> rows,
        Func<string,string> mapProductId)
    {
        return rows.Select(row => row with { ProductId = mapProductId(row.ProductId) })
            .GroupBy(row => row.ProductId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => (IReadOnlyDictionary<DateOnly, OzonOrderPriceDay>)group
                .GroupBy(row => row.Date)
                .ToDictionary(day => day.Key, Sum), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sets the after-SPP order amount only for days whose units and seller amount match the
    /// price data. A null price leaves the day unchanged.
    /// </summary>
    public static IReadOnlyList<OperationalTradingDay> Apply(
        IReadOnlyList<OperationalTradingDay> days,
        IReadOnlyDictionary<DateOnly, OzonOrderPriceDay>? prices)
    {
        return days.Select(day =>
        {
            var price = prices?.GetValueOrDefault(day.Date);
            // The customer amount is accepted only when units match and the seller amount agrees
            // to within one cent. For example, 1000.004 against 1000 matches, but 1000.01 does
            // not.
            return day.HasOrders && day.Orders > 0
                && price?.Units == day.Orders
                && price.SellerAmount is { } sellerAmount
                && Math.Abs(sellerAmount - day.OrderAmount) < 0.01m
                && price.CustomerAmount is { } customerAmount
                ? day with { OrderAfterSppAmount = customerAmount }
                : day;
        }).ToArray();
    }

    /// <summary>
    /// Needs at least one row, which every GroupBy group has. One missing amount makes that total
    /// null rather than a partial sum.
    /// </summary>
    private static OzonOrderPriceDay Sum(IEnumerable<OzonOrderPriceDay> rows)
    {
        var values = rows.ToArray();
        return values[0] with
        {
            Units = values.Sum(row => row.Units),
            SellerAmount = values.All(row => row.SellerAmount.HasValue) ? values.Sum(row => row.SellerAmount!.Value) : null,
            CustomerAmount = values.All(row => row.CustomerAmount.HasValue) ? values.Sum(row => row.CustomerAmount!.Value) : null
        };
    }
}
