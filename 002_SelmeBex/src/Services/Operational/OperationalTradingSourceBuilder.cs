/*
 * Builds per-day operational trading rows for every day from `from` through `to` inclusive, so a
 * range with `from` after `to` yields no days. OzonDays turns one product's stored daily metrics
 * and coverage flags into those rows. Wildberries merges stored warehouse orders and sales with
 * the latest API refresh, skipping refresh rows whose srid or sale id is already stored. It then
 * builds rows for each product seen anywhere and wraps them with funnel data and a timestamp. Date
 * and Timestamp are the shared helpers.
 */
using SelmeBex.Domain.Integrations;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Operational;

namespace SelmeBex.Services.Operational;

internal static class OperationalTradingSourceBuilder
{
    public static IReadOnlyList<OperationalTradingDay> OzonDays(
        string productId,
        IReadOnlyCollection<MarketplaceDailyMetric> daily,
        IReadOnlyList<MarketplaceDailyCoverage> coverage,
        DateOnly from,
        DateOnly to)
    {
        // Product ids match case-insensitively. Several metric rows on one date are grouped, and
        // their values are summed later.
        var metrics = daily.Where(day => day.ProductId.Equals(productId, StringComparison.OrdinalIgnoreCase)).GroupBy(day => day.Date).ToDictionary(group => group.Key, group => group.ToArray());
        // Coverage may hold at most one entry per date, because ToDictionary throws on a
        // duplicate.
        var flags = coverage.ToDictionary(day => day.Date);
        var days = new List<OperationalTradingDay>();
        for (var day = from; day <= to; day = day.AddDays(1))
        {
            var rows = metrics.GetValueOrDefault(day, []);
            var availability = flags.GetValueOrDefault(day)?.Availability ?? DailyMetricAvailability.None;
            // A metric counts as known if the day's coverage flags it, or if there are rows and
            // every one carries the flag. With rows flagged Returns and None and no coverage,
            // Returns stays null.
            bool Known(DailyMetricAvailability flag) => availability.HasFlag(flag) || rows.Length != 0 && rows.All(row => row.Availability.HasFlag(flag));
            // HasOrders is also true whenever any row exists. Orders and OrderAmount are summed
            // even when unknown, giving 0 on an empty day. Ozon never supplies sales.
            days.Add(new() { Date = day, HasOrders = Known(DailyMetricAvailability.Orders) || rows.Length != 0, Orders = rows.Sum(row => row.Units), OrderAmount = rows.Sum(row => row.Revenue), Sales = null, SalesAmount = null, Returns = Known(DailyMetricAvailability.Returns) ? rows.Sum(row => row.Returns) : null, Cancellations = Known(DailyMetricAvailability.Cancellations) ? rows.Sum(row => row.Cancellations) : null });
        }
        return days;
    }

    /// <summary>
    /// WB facts per product and day from the stored warehouse orders and sales plus the latest
    /// statistics refresh (rows already stored win by srid or sale id). A day is complete when the
    /// stored coverage marks it, or when the refresh ran after it ended and its rows reach back to
    /// it; days without complete sales leave Sales null and carry the sale events instead.
    /// </summary>
    public static OperationalTradingSource Wildberries(
        MarketplaceRawAnalyticsSnapshot raw,
        WbApiRefreshSnapshot? source,
        DateTimeOffset? rawAt,
        DateOnly from,
        DateOnly to)
    {
        // This single Sales refresh time gates completeness for both orders and sales in
        // Refreshed.
        var refreshedAt = Timestamp(source, WbApiDataSource.Sales);
        // Empty srids are left out, so refresh orders with an empty srid are never treated as
        // already stored.
        var storedOrders = raw.WbWarehouseOrders.Select(order => order.Srid).Where(srid => srid.Length > 0).ToHashSet(StringComparer.Ordinal);
        var orders = raw.WbWarehouseOrders
            .Select(order => (Product: order.ProductId, Day: Date(order.OrderedAt), order.IsCancelled, order.PriceWithDiscount))
            .Concat((source?.Orders ?? [])
                .Where(order => order.Srid.Length == 0 || !storedOrders.Contains(order.Srid))
                .Select(order => (Product: order.NmId.ToString(System.Globalization.CultureInfo.InvariantCulture), Day: Date(order.OrderedAt), order.IsCancelled, order.PriceWithDiscount)))
            .ToArray();
        var storedSales = raw.WbWarehouseSales.Select(sale => sale.SaleId).Where(id => id.Length > 0).ToHashSet(StringComparer.Ordinal);
        // Unlike orders, sales are cut to the range here, because this merged list is also handed
        // out as the result's Sales.
        var sales = raw.WbWarehouseSales
            .Concat((source?.Sales ?? [])
                .Where(sale => sale.SaleId.Length == 0 || !storedSales.Contains(sale.SaleId))
                .Select(sale => new MarketplaceWarehouseSaleSnapshot
                {
                    SaleId = sale.SaleId,
                    Srid = sale.Srid,
                    OccurredAt = sale.OccurredAt,
                    ProductId = sale.NmId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    VendorCode = sale.VendorCode,
                    Barcode = sale.Barcode,
                    TechSize = sale.TechSize,
                    WarehouseName = sale.WarehouseName,
                    // WB marks returns with an "R" sale id.
                    IsReturn = sale.SaleId.StartsWith('R'),
                    Revenue = sale.PriceWithDiscount
                }))
            .Where(sale => Date(sale.OccurredAt) >= from && Date(sale.OccurredAt) <= to)
            .ToArray();
        // A null coverage list is treated as empty. Duplicate dates would throw.
        var coverage = (raw.WbTradingCoverage ?? []).ToDictionary(day => day.Date);
        // This is the earliest day the refreshed orders reach. It is null when the refresh carried
        // no orders, and then Refreshed is false for every day.
        DateOnly? sourceOrdersFrom = source?.Orders is { Count: > 0 } sourceOrders ? sourceOrders.Min(order => Date(order.OrderedAt)) : null;
        DateOnly? sourceSalesFrom = source?.Sales is { Count: > 0 } sourceSales ? sourceSales.Min(sale => Date(sale.OccurredAt)) : null;
        // A refresh finished on day D+1 whose rows reach back to D-3 completes D. A refresh during
        // D does not, and neither does one whose rows start after D.
        bool Refreshed(DateOnly day, DateOnly? reachesBack) =>
            refreshedAt is { } at && reachesBack <= day && Date(at) > day;
        // Stored funnel data wins outright. The refresh analytics are used only when nothing is
        // stored.
        var funnel = raw.WbSalesFunnel.Count > 0 ? raw.WbSalesFunnel : source?.SalesAnalytics ?? [];
        // A product known only from the catalog or funnel still gets a full run of days with zero
        // orders.
        var products = orders.Select(order => order.Product)
            .Concat(sales.Select(sale => sale.ProductId))
            .Concat((source?.Products ?? []).Select(product => product.NmId.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            .Concat(funnel.Select(product => product.NmId.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            .Where(id => id.Length > 0 && id != "0")
            .Distinct(StringComparer.OrdinalIgnoreCase);
        // Keys are upper-cased to match the case-insensitive product set. A missing key yields an
        // empty sequence.
        var ordersByDay = orders.ToLookup(order => (order.Product.ToUpperInvariant(), order.Day));
        var salesByDay = sales.ToLookup(sale => (sale.ProductId.ToUpperInvariant(), Date(sale.OccurredAt)));
        var facts = new Dictionary<string, IReadOnlyList<OperationalTradingDay>>(StringComparer.OrdinalIgnoreCase);
        foreach (var product in products)
        {
            var days = new List<OperationalTradingDay>();
            for (var day = from; day <= to; day = day.AddDays(1))
            {
                var dayOrders = ordersByDay[(product.ToUpperInvariant(), day)].ToArray();
                var daySales = salesByDay[(product.ToUpperInvariant(), day)].ToArray();
                var covered = coverage.GetValueOrDefault(day);
                var hasSales = covered?.SalesCapturedAt is not null || Refreshed(day, sourceSalesFrom);
                // Orders counts cancelled orders too, so Cancellations is a subset of it. Amounts
                // use Math.Abs, so returns report positive sums whatever sign the revenue has.
                days.Add(new()
                {
                    Date = day,
                    HasOrders = covered?.OrdersCapturedAt is not null || Refreshed(day, sourceOrdersFrom),
                    Orders = dayOrders.Length,
                    OrderAmount = dayOrders.Sum(order => order.PriceWithDiscount),
                    Cancellations = dayOrders.Count(order => order.IsCancelled),
                    Sales = hasSales ? daySales.Count(sale => !sale.IsReturn) : null,
                    SalesAmount = hasSales ? daySales.Where(sale => !sale.IsReturn).Sum(sale => Math.Abs(sale.Revenue)) : null,
                    Returns = hasSales ? daySales.Count(sale => sale.IsReturn) : null,
                    ReturnAmount = hasSales ? daySales.Where(sale => sale.IsReturn).Sum(sale => Math.Abs(sale.Revenue)) : null
                });
            }
            facts[product] = days;
        }
        // The stamp falls back to rawAt when the refresh has no Sales time.
        return new OperationalTradingSource(funnel, facts, refreshedAt ?? rawAt) { Sales = sales };
    }

    /// <summary>
    /// Takes the calendar date in the value's own offset, without converting to UTC.
    /// </summary>
    static DateOnly Date(DateTimeOffset value) => DateOnly.FromDateTime(value.Date);

    /// <summary>
    /// Null when there is no refresh or it has no entry for this kind.
    /// </summary>
    static DateTimeOffset? Timestamp(WbApiRefreshSnapshot? source, WbApiDataSource kind)
        => source?.RefreshedAt.TryGetValue(kind, out var value) == true ? value : null;
}
