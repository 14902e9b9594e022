/*
 * Fills gaps in per-product sales funnel histories using warehouse orders and non-return warehouse
 * sales dated inside an inclusive range. Each source is reduced to a count, revenue sum and vendor
 * code per product id and day. Each product with warehouse activity receives synthesized days for
 * dates its history lacks, and those days are marked as having no funnel data. Histories without
 * activity are carried over, and the result is ordered by product id.
 */
using SelmeBex.Domain.Marketplaces;
using System.Globalization;

namespace SelmeBex.Domain.Operational;

public static class OperationalFunnelBackfill
{
    public static IReadOnlyList<SalesFunnelProductHistory> Extend(
        IReadOnlyCollection<SalesFunnelProductHistory> funnel,
        IReadOnlyCollection<MarketplaceWarehouseOrderSnapshot> warehouseOrders,
        IReadOnlyCollection<MarketplaceWarehouseSaleSnapshot> warehouseSales,
        DateOnly from,
        DateOnly to)
    {
        ArgumentNullException.ThrowIfNull(funnel);
        // An inverted range, or no warehouse rows at all, returns a plain copy of the funnel,
        // duplicates and non-positive ids included.
        if (from > to || ((warehouseOrders is null || warehouseOrders.Count == 0)
                          && (warehouseSales is null || warehouseSales.Count == 0)))
        {
            return funnel.ToArray();
        }

        // Time of day is dropped, and revenue is the discounted price; two orders for product 123
        // on one day at 100 and 50 give Count 2, Sum 150. The vendor code is the first non-blank
        // one in the group, else empty.
        var orderDays = (warehouseOrders ?? [])
            .Select(order => (NmId: ParseNmId(order.ProductId), Date: DateOnly.FromDateTime(order.OrderedAt.Date), Revenue: order.PriceWithDiscount, order.VendorCode))
            .Where(order => order.NmId > 0 && order.Date >= from && order.Date <= to)
            .GroupBy(order => (order.NmId, order.Date))
            .ToDictionary(group => group.Key, group => (Count: group.Count(), Sum: group.Sum(order => order.Revenue), VendorCode: group.Select(order => order.VendorCode).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? ""));
        // Returns are removed before grouping, so buyout figures count only completed sales.
        var saleDays = (warehouseSales ?? [])
            .Where(sale => !sale.IsReturn)
            .Select(sale => (NmId: ParseNmId(sale.ProductId), Date: DateOnly.FromDateTime(sale.OccurredAt.Date), Revenue: sale.Revenue, sale.VendorCode))
            .Where(sale => sale.NmId > 0 && sale.Date >= from && sale.Date <= to)
            .GroupBy(sale => (sale.NmId, sale.Date))
            .ToDictionary(group => group.Key, group => (Count: group.Count(), Sum: group.Sum(sale => sale.Revenue), VendorCode: group.Select(sale => sale.VendorCode).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? ""));
        // Every row had an unparseable id or fell outside the range, so there is nothing to add.
        if (orderDays.Count == 0 && saleDays.Count == 0)
        {
            return funnel.ToArray();
        }

        // Only the first history per positive id survives from here on; entries with id zero or
        // below are not carried into the result.
        var historyByProduct = funnel
            .Where(product => product.NmId > 0)
            .GroupBy(product => product.NmId)
            .ToDictionary(group => group.Key, group => group.First());
        // The union of both key sets means a day with only an order or only a sale is synthesized
        // exactly once.
        var dayKeysByProduct = orderDays.Keys.Concat(saleDays.Keys)
            .Distinct()
            .GroupBy(key => key.NmId)
            .ToDictionary(group => group.Key, group => group.ToArray());
        var extended = new List<SalesFunnelProductHistory>(historyByProduct.Count + dayKeysByProduct.Count);
        foreach ((int nmId, var keys) in dayKeysByProduct)
        {
            // Removing the product leaves only histories without warehouse activity, which are
            // appended unchanged later.
            historyByProduct.Remove(nmId, out var product);
            // Existing funnel days win: warehouse data fills only absent dates and never
            // overwrites a day already present.
            var knownDates = (product?.Days ?? Array.Empty<SalesFunnelDay>()).Select(day => day.Date).ToHashSet();
            var missingDays = keys
                .Where(key => !knownDates.Contains(key.Date))
                .Select(key => new SalesFunnelDay
                {
                    Date = key.Date,
                    HasFunnel = false,
                    OrderCount = orderDays.TryGetValue(key, out var order) ? order.Count : 0,
                    OrderSum = orderDays.TryGetValue(key, out var orderSum) ? orderSum.Sum : 0m,
                    BuyoutCount = saleDays.TryGetValue(key, out var sale) ? sale.Count : 0,
                    BuyoutSum = saleDays.TryGetValue(key, out var saleSum) ? saleSum.Sum : 0m
                })
                .ToArray();
            // For a new product, the vendor code is taken per key from the order entry whenever
            // one exists, even a blank one, and falls back to the sale entry otherwise.
            if (product is null)
            {
                extended.Add(new SalesFunnelProductHistory
                {
                    NmId = nmId,
                    VendorCode = keys
                        .Select(key => orderDays.TryGetValue(key, out var order) ? order.VendorCode
                            : saleDays.TryGetValue(key, out var sale) ? sale.VendorCode : "")
                        .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "",
                    Days = missingDays.OrderBy(day => day.Date).ToArray()
                });
            }
            else
            {
                // With nothing missing, the same instance is reused; otherwise a copy holds the
                // merged days, sorted by date.
                extended.Add(missingDays.Length == 0
                    ? product
                    : product with { Days = product.Days.Concat(missingDays).OrderBy(day => day.Date).ToArray() });
            }
        }

        extended.AddRange(historyByProduct.Values);
        return extended.OrderBy(product => product.NmId).ToArray();
    }

    /// <summary>
    /// Ids that are not invariant-culture integers become 0, which the positive-id filters then
    /// drop.
    /// </summary>
    private static int ParseNmId(string productId) =>
        int.TryParse(productId, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : 0;
}
