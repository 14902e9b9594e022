using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Profitability;
using System.Globalization;

namespace SelmeBex.Domain.Marketplaces;

public static class WbSummaryTradingCalculator
{
    public static IReadOnlyList<MarketplaceProductMetric> Attach(
        IReadOnlyList<MarketplaceProductMetric> products,
        MarketplaceRawAnalyticsSnapshot raw,
        MarketplaceRawAnalyticsSnapshot? history = null)
    {
        if (raw.WbSummaryTradingDays is null) return products;
        // Finance rows come from the history snapshot when one is given, so they can reach back
        // before raw.From.
        var finance = (history ?? raw).WbFinanceRows
            .Select(row => MarketplaceRawAnalyticsCalculator.ConvertFinanceRow(history ?? raw, row)).ToArray();
        var byProduct = finance.GroupBy(row => row.NmId.ToString(CultureInfo.InvariantCulture)).ToDictionary(group => group.Key, group => group.ToArray());
        var eventsByProduct = raw.WbSummarySales.GroupBy(row => row.ProductId).ToDictionary(group => group.Key, group => group.ToArray());
        // Only periods whose both bounds parse are kept, deduplicated.
        var financePeriods = finance.Select(row => (
            ParseDate(row.DateFrom),
            ParseDate(row.DateTo))).Where(period => period.Item1 is not null && period.Item2 is not null).Distinct().ToArray();
        return products.Select(product =>
        {
            // Without orders_amount, days are rebuilt from funnel rows. A row matches by product
            // id or, when an article is set, by vendor code ignoring case.
            if (!product.Metrics.ContainsKey("orders_amount"))
            {
                var productHistory = raw.WbSummaryDaily
                    .Where(row => row.NmId.ToString(CultureInfo.InvariantCulture) == product.ProductId ||
                        (!string.IsNullOrWhiteSpace(product.Article) && row.VendorCode.Equals(product.Article, StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(row => row.Date)
                    .ToArray();
                // No funnel rows means nothing to rebuild, so the product is returned unchanged.
                if (productHistory.Length == 0) return product;
                var funnelFinance = finance.Where(row => row.NmId.ToString(CultureInfo.InvariantCulture) == product.ProductId).ToArray();
                var funnelDays = productHistory.Select(row => new OperationalTradingDay(
                    row.Date,
                    row.OrderedCount,
                    Math.Abs(row.OrderedSum),
                    row.BuyoutsCount,
                    row.BuyoutsSum,
                    row.CancelCount - CancelledSum(funnelFinance.FirstOrDefault(sale =>
                        ParseDate(sale.OrderDate) is { } date && date == row.Date && sale.BonusTypeName.Equals("От клиента при отмене", StringComparison.OrdinalIgnoreCase)))));
                return product with
                {
                    WbSummaryTrading = new(funnelDays, new()),
                    Metrics = WbSummaryTrading.Merge(product.Metrics, funnelDays, true, true)
                };
            }
            // A product already on financial orders is replaced by the snapshot's own days from
            // raw.From, once any such day exists.
            if (product.WbSummaryTrading is { UsesFinancialOrders: true } current
                && raw.WbSummaryTradingDays.Days.Any(day => day.Date >= raw.From))
            {
                var funnelDays = raw.WbSummaryTradingDays.Days.Where(day => day.Date >= raw.From).ToArray();
                return product with
                {
                    WbSummaryTrading = new(funnelDays, new()),
                    Metrics = WbSummaryTrading.Merge(product.Metrics, funnelDays, true, true)
                };
            }
            // More than one summary day means the product keeps what it has.
            if (product.WbSummaryDays.Count > 1) return product;

            var daily = byProduct.GetValueOrDefault(product.ProductId, []);
            var events = eventsByProduct.GetValueOrDefault(product.ProductId, []);
            var raws = raw.WbSummaryTradingDays.Days;
            var byDate = raws.ToDictionary(day => day.Date);
            var dataBounds = daily
                .Select(OrderDate).Concat(events.Select(row => (DateOnly?)DateOnly.FromDateTime(row.OccurredAt.Date))).OfType<DateOnly>()
                .Concat(financePeriods.SelectMany(period => new[] { period.Item1, period.Item2 }).OfType<DateOnly>()).Order().ToArray();
            if (dataBounds.Length == 0) return product;
            // An existing DetailSince wins over the earliest order, event or finance-period date.
            var since = product.WbSummaryTrading is { DetailSince: not null } tradingHistory ? tradingHistory.DetailSince.Value : dataBounds[0];
            // Covers since through raw.To inclusive, so the 1st to the 3rd is 3 days. If since is
            // after raw.To, the count is negative and Enumerable.Range throws.
            var trading = Enumerable.Range(0, (raw.To.DayNumber - since.DayNumber) + 1)
                .Select(offset => since.AddDays(offset))
                .Select(date => byDate.GetValueOrDefault(date)
                    ?? new OperationalTradingDay(date, 0, 0, 0, 0, 0)).ToArray();
            var days = trading
                .Select(day =>
                {
                    var funnelDay = raw.WbSummaryDaily.FirstOrDefault(row => row.NmId.ToString(CultureInfo.InvariantCulture) == product.ProductId && row.Date == day.Date);
                    // Days without a funnel row keep the snapshot figures and get no funnel
                    // fields.
                    if (funnelDay is null) return day;
                    var dailyForDay = daily.Where(row => OrderDate(row) == day.Date).ToArray();
                    var eventsForDay = events.Where(row => DateOnly.FromDateTime(row.OccurredAt.Date) == day.Date).ToArray();
                    var order = Additional(dailyForDay, daily, eventsForDay, funnelDay.OrderedCount, Math.Abs(funnelDay.OrderedSum), false);
                    var buyout = Additional(dailyForDay, daily, eventsForDay, funnelDay.BuyoutsCount, funnelDay.BuyoutsSum, false);
                    // Cancelled units are funnel cancels minus buyouts. The amount is ordered
                    // minus bought out, floored at zero, so 1000 ordered and 1200 bought out gives
                    // 0.
                    var cancel = Additional(dailyForDay, daily, eventsForDay, funnelDay.CancelCount - funnelDay.BuyoutsCount,
                        Math.Max(0m, Math.Abs(funnelDay.OrderedSum) - funnelDay.BuyoutsSum), false);
                    // Returns add only units, because the amount passed is zero.
                    var returned = Additional(dailyForDay, daily, eventsForDay, funnelDay.BuyoutsCount - funnelDay.ReturnedCount, 0, true);
                    // Keeps one row per Srid, the one with the largest absolute price. Each kept
                    // row adds its price less the sale percent and the promo percent. For example,
                    // 1000 with 20% and 5% adds 750.
                    var spp = dailyForDay
                        .GroupBy(row => row.Srid)
                        .Select(group => group.OrderByDescending(row => Math.Abs(row.RetailPriceWithDisc)).First())
                        .Sum(row => Math.Abs(row.RetailPriceWithDisc)
                            - Math.Abs(row.RetailPriceWithDisc) * row.SalePercent / 100m
                            - Math.Abs(row.RetailPriceWithDisc) * Math.Abs(row.SellerPromoDiscount) / 100m);
                    return day with
                    {
                        OrderedCount = day.OrderedCount + order.Item1,
                        OrderedSum = day.OrderedSum + order.Item2,
                        BuyoutsCount = day.BuyoutsCount + buyout.Item1,
                        BuyoutsSum = day.BuyoutsSum + buyout.Item2,
                        CancelCount = day.CancelCount + cancel.Item1,
                        CancelSum = day.CancelSum + cancel.Item2,
                        ReturnedCount = day.ReturnedCount + returned.Item1,
                        FunnelOrderedCount = funnelDay.OrderedCount,
                        FunnelOrderedSum = funnelDay.OrderedSum,
                        FunnelBuyoutsCount = funnelDay.BuyoutsCount,
                        FunnelBuyoutsSum = funnelDay.BuyoutsSum,
                        FunnelCancelCount = funnelDay.CancelCount,
                        FunnelCancelSum = funnelDay.CancelSum,
                        FunnelReturnedCount = funnelDay.ReturnedCount,
                        BuyoutsSpp = spp,
                        BuyoutsSppCount = dailyForDay.Select(row => row.Srid).Distinct(StringComparer.Ordinal).Count()
                    };
                }).ToArray();
            return product with
            {
                WbSummaryTrading = new(days, new(), product.WbMonthDays.Max(day => day.Date)),
                Metrics = WbSummaryTrading.Merge(product.Metrics, days, true, true)
            };
        }).ToArray();
    }

    /// <summary>
    /// Returns the units and amount a day has beyond what finance rows already cover. The Srid path
    /// ignores the funnel figures apart from the null check. With funnel 5 units for 5000 and
    /// finance quantity 3 for 2800, the fallback gives (2, 2200).
    /// </summary>
    private static (int Units, decimal Amount) Additional(
        RealizationRecord[] daily,
        RealizationRecord[] history,
        MarketplaceWarehouseSaleSnapshot[] events,
        int? units,
        decimal? amount,
        bool returned)
    {
        if (units is null || amount is null) return (0, 0);
        var sign = returned ? -1 : 1;
        var dailyRows = daily.Where(row => Sign(row) == sign).ToArray();
        var eventRows = events.Where(row => row.IsReturn == returned).ToArray();
        var historyRows = history.Where(row => Sign(row) == sign).ToArray();
        // Srid matching is used only when there are events and every event and history row has a
        // Srid. An empty history passes the All check.
        if (eventRows.Length > 0 && eventRows.All(row => !string.IsNullOrWhiteSpace(row.Srid))
            && historyRows.All(row => !string.IsNullOrWhiteSpace(row.Srid)))
        {
            var srids = historyRows.Select(row => row.Srid!).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var extra = eventRows.Where(row => !srids.Contains(row.Srid!))
                .DistinctBy(row => string.IsNullOrWhiteSpace(row.SaleId) ? row.Srid : row.SaleId).ToArray();
            return (extra.Length, extra.Sum(row => Math.Abs(row.Revenue)));
        }
        var missingUnits = units.Value - dailyRows.Sum(row => row.Quantity);
        // A surplus of zero or less gives (0, 0), even when amounts differ.
        if (missingUnits <= 0) return (0, 0);
        var amountValue = amount.Value - dailyRows.Sum(row => Math.Abs(row.RetailPriceWithDisc));
        return (missingUnits, amountValue);
    }

    /// <summary>
    /// Operation names are trimmed and lower-cased before matching. Any unlisted name gives 0, so
    /// the row counts as neither sale nor return.
    /// </summary>
    private static int Sign(RealizationRecord row) => row.SellerOperName.Trim().ToLowerInvariant() switch
    {
        "продажа" or "сторно возвратов" or "корректная продажа" => 1,
        "возврат" or "сторно продаж" or "корректный возврат" => -1,
        _ => 0
    };

    private static DateOnly? OrderDate(RealizationRecord row) => ParseDate(row.OrderDate);

    private static decimal CancelledSum(RealizationRecord? row) => row is null
        ? 0 : Math.Abs(row.RetailPriceWithDisc) - Math.Abs(row.RetailPriceWithDisc) * row.SalePercent / 100m - Math.Abs(row.RetailPriceWithDisc) * Math.Abs(row.SellerPromoDiscount) / 100m;

    /// <summary>
    /// Parsing uses the invariant culture. Text that does not parse yields null, which drops the
    /// row from any date match.
    /// </summary>
    private static DateOnly? ParseDate(string value) => DateTime.TryParse(
        value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var date)
        ? DateOnly.FromDateTime(date) : null;

    public static MarketplaceDashboardMetrics Apply(MarketplaceDashboardMetrics value, IReadOnlyList<MarketplaceProductMetric> products)
    {
        var trading = products.Where(row => row.WbSummaryTrading is not null).ToArray();
        return MarketplaceSummarySources.Apply(value with
        {
            HasWbOperationalSales = trading.Any(row => row.WbSummaryTrading!.HasOperationalSales),
            HasPendingWbFinance = trading.Any(row => row.WbSummaryTrading!.PendingFinance),
            HasWbFinancialOrderFallback = trading.Any(row => row.WbSummaryTrading!.UsesFinancialOrders)
        }, products);
    }

    public static bool IsTradingMetric(string key) => key is "orders" or "orders_units" or "orders_amount" or "revenue"
        or "buyouts" or "returns" or "total_sales" or "buyout_rate" or "sales" or "refusals_returns"
        or "price_before_spp" or "average_sale_price" or "turnover_sales";

    /// <summary>
    /// Pending applies only while finance is pending, and never to trading, period, stock or
    /// capitalization keys.
    /// </summary>
    public static bool IsPending(MarketplaceDashboardMetrics value, string key)
        => value.HasPendingWbFinance && !IsTradingMetric(key)
            && key is not "period" and not "stock" and not "own_stock" and not "own_capitalization"
                and not "capitalization_cost" and not "capitalization_retail" and not "average_capitalization"
                and not "turnover_orders";
}
