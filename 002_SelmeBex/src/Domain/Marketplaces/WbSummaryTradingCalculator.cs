/*
 * Combines summary trading days, warehouse sale events and finance rows into per-product order,
 * buyout and return figures for the period raw.From to raw.To, then raises dashboard flags from
 * them. Attach builds a WbSummaryTradingValues for each product that has summary days in the
 * period and writes it into the product's order and buyout fields when those sources cover them.
 * Apply then sets the dashboard flags from the attached values before calling
 * MarketplaceSummarySources.Apply. IsTradingMetric and IsPending sort metric keys so non-trading
 * metrics can be shown as pending while finance lags the period.
 */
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
        // Without any summary trading days the same product list is returned untouched.
        if (raw.WbSummaryTradingDays is null) return products;
        // Finance rows come from history when it is given, otherwise from raw, and that same
        // snapshot is passed to ConvertFinanceRow.
        var finance = (history ?? raw).WbFinanceRows
            .Select(row => MarketplaceRawAnalyticsCalculator.ConvertFinanceRow(history ?? raw, row)).ToArray();
        // NmId is turned into an invariant-culture string so the groups can be looked up by
        // product.ProductId.
        var byProduct = finance.GroupBy(row => row.NmId.ToString(CultureInfo.InvariantCulture)).ToDictionary(group => group.Key, group => group.ToArray());
        var eventsByProduct = raw.WbSummarySales.GroupBy(row => row.ProductId).ToDictionary(group => group.Key, group => group.ToArray());
        // Finance is pending while no finance period reaches raw.To.
        var pendingFinance = !finance.Any(row => ParseDate(row.DateTo) is { } to && to >= raw.To);
        return products.Select(product =>
        {
            // Only days inside the inclusive period are kept; a product absent from the dictionary
            // gets an empty array.
            var days = raw.WbSummaryTradingDays.GetValueOrDefault(product.ProductId, [])
                .Where(day => day.Date >= raw.From && day.Date <= raw.To).ToArray();
            // Without summary days the product keeps what it has.
            if (days.Length == 0) return product;
            var daily = byProduct.GetValueOrDefault(product.ProductId, []);
            var events = eventsByProduct.GetValueOrDefault(product.ProductId, []);
            // Orders come from the summary days when every day has them; otherwise from the
            // financial sale rows ordered inside the period.
            var hasOrders = days.All(day => day.HasOrders);
            // Only rows with a positive Sign whose order date parses and falls inside the period
            // count; a row whose order date cannot be parsed is skipped.
            var financeOrders = daily.Where(row => Sign(row) > 0 && OrderDate(row) is { } date && date >= raw.From && date <= raw.To).ToArray();
            // A day without summary sales takes that day's warehouse sale events instead.
            var dayEvents = days.Where(day => day.Sales is null)
                .SelectMany(day => events.Where(row => DateOnly.FromDateTime(row.OccurredAt.Date) == day.Date)).ToArray();
            // Each fallback event counts as one unit, and amounts use the absolute Revenue.
            var buyouts = dayEvents.Where(row => !row.IsReturn).ToArray();
            var returns = dayEvents.Where(row => row.IsReturn).ToArray();
            var hasOperationalSales = days.Any(day => day.Sales is not null) || dayEvents.Length > 0;
            // Example: summary sales 3 and 2 plus one day without summary sales holding two
            // events, one of them a return, give Buyouts 3 + 2 + 1 = 6 and add one to Returns.
            // Cancellations come only from summary days.
            WbSummaryTradingValues trading = new(
                hasOrders ? days.Sum(day => day.Orders) : financeOrders.Sum(row => row.Quantity),
                hasOrders ? days.Sum(day => day.OrderAmount) : financeOrders.Sum(row => Math.Abs(row.RetailPriceWithDisc)),
                hasOrders || financeOrders.Length > 0,
                days.Sum(day => day.Sales ?? 0) + buyouts.Length,
                days.Sum(day => day.SalesAmount ?? 0m) + buyouts.Sum(row => Math.Abs(row.Revenue)),
                days.Sum(day => day.Returns ?? 0) + returns.Length,
                days.Sum(day => day.ReturnAmount ?? 0m) + returns.Sum(row => Math.Abs(row.Revenue)),
                days.Sum(day => day.Cancellations ?? 0),
                hasOperationalSales,
                hasOperationalSales && pendingFinance,
                !hasOrders && financeOrders.Length > 0);
            // The product's order, buyout and cancellation figures take the trading values: orders
            // of complete summary days, or the sale rows where the funnel does not cover the period.
            var tradingOrders = hasOrders || trading.HasOrders && product.HasOrderData != true;
            // Example: no complete summary orders, finance orders present and HasOrderData null
            // give tradingOrders true; if HasOrderData is already true the product keeps its own
            // figures. Buyouts are replaced only when operational sales exist.
            return product with
            {
                WbSummaryTrading = trading,
                HasOrderData = tradingOrders ? true : product.HasOrderData,
                Orders = tradingOrders ? trading.Orders : product.Orders,
                OrderAmount = tradingOrders ? trading.OrderAmount : product.OrderAmount,
                Cancellations = tradingOrders ? trading.Cancellations : product.Cancellations,
                Buyouts = trading.HasOperationalSales ? trading.Buyouts : product.Buyouts
            };
        }).ToArray();
    }

    /// <summary>
    /// The operation name is trimmed and lowercased invariantly before matching; any unlisted name
    /// gives 0, so it is never counted as an order.
    /// </summary>
    private static int Sign(RealizationRecord row) => row.SellerOperName.Trim().ToLowerInvariant() switch
    {
        "продажа" or "сторно возвратов" or "корректная продажа" => 1,
        "возврат" or "сторно продаж" or "корректный возврат" => -1,
        _ => 0
    };

    private static DateOnly? OrderDate(RealizationRecord row) => ParseDate(row.OrderDate);

    /// <summary>
    /// The time part is dropped; text that does not parse gives null.
    /// </summary>
    private static DateOnly? ParseDate(string value) => DateTime.TryParse(
        value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var date)
        ? DateOnly.FromDateTime(date) : null;

    /// <summary>
    /// Each flag is true when any product carrying trading values has it set; products without
    /// trading values are ignored.
    /// </summary>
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

    /// <summary>
    /// Fixed list of keys whose values come from the trading figures.
    /// </summary>
    public static bool IsTradingMetric(string key) => key is "orders" or "orders_units" or "orders_amount" or "revenue"
        or "buyouts" or "returns" or "total_sales" or "buyout_rate" or "sales" or "refusals_returns"
        or "price_before_spp" or "average_sale_price" or "turnover_sales";

    /// <summary>
    /// True only while finance is pending and the key is neither a trading metric nor a period,
    /// stock, capitalization or turnover_orders key; for example "orders" is never pending.
    /// </summary>
    public static bool IsPending(MarketplaceDashboardMetrics value, string key)
        => value.HasPendingWbFinance && !IsTradingMetric(key)
            && key is not "period" and not "stock" and not "own_stock" and not "own_capitalization"
                and not "capitalization_cost" and not "capitalization_retail" and not "average_capitalization"
                and not "turnover_orders";
}
