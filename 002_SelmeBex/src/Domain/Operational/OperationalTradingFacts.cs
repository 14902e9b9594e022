/*
 * Per-day marketplace trading facts are filtered to a period, checked for order coverage and
 * folded into product rows. Attach sums a row's sales from its days and stores the days, the
 * period and derived flags in a copy of the row's calculation context. ForPeriod and HasOrders
 * later read those values back from the context. OzonProducts builds one Ozon product metric for
 * each distinct non-synthetic product id gathered from four sources.
 */
namespace SelmeBex.Domain.Operational;

public sealed record OperationalTradingDay
{
    public DateOnly Date { get; init; }
    public bool HasOrders { get; init; }
    public int Orders { get; init; }
    public decimal OrderAmount { get; init; }
    public bool HasOrderPrices { get; init; }
    public decimal? OrderAfterSppAmount { get; init; }
    public int? Sales { get; init; }
    public decimal? SalesAmount { get; init; }
    public int? Returns { get; init; }
    public decimal? ReturnAmount { get; init; }
    public int? Cancellations { get; init; }
}

public static class OperationalTradingFacts
{
    /// <summary>
    /// Keeps days whose date lies in the context's inclusive From..To range; a null day list yields
    /// an empty array.
    /// </summary>
    public static OperationalTradingDay[] ForPeriod(OperationalCalculationContext context) =>
        [.. (context.TradingDays ?? []).Where(day => day.Date >= context.From && day.Date <= context.To)];

    /// <summary>
    /// Coverage is complete only when the number of in-range days flagged with orders equals the
    /// inclusive range length, so 1 to 7 March needs seven such days. Without day data, the stored
    /// HasCompleteOrderHistory flag is returned instead.
    /// </summary>
    public static bool HasOrders(OperationalCalculationContext context, DateOnly from, DateOnly to) =>
        context.TradingDays is null
            ? context.HasCompleteOrderHistory
            : context.TradingDays.Count(day => day.Date >= from && day.Date <= to && day.HasOrders) == to.DayNumber - from.DayNumber + 1;

    public static void Attach(
        OperationalProductRow row,
        IReadOnlyList<OperationalTradingDay> days,
        DateTimeOffset? capturedAt,
        DateOnly from,
        DateOnly to)
    {
        // The rate must be computed before SalesAmount is overwritten below, because it divides
        // the row's previous discount amount by its previous sales: 150 over 1000 gives 0.15. It
        // is null when those sales are zero or less or the context lacks the discount flag, and it
        // is clamped to 0..1.
        decimal? marketplaceDiscountRate = row.SalesAmount <= 0
            || row.CalculationContext?.HasMarketplaceDiscount != true
            ? null
            : Math.Clamp(row.MarketplaceDiscountAmount / row.SalesAmount, 0m, 1m);
        // Missing daily sales counts and amounts are treated as zero.
        row.SalesUnits = days.Sum(day => day.Sales ?? 0);
        row.SalesAmount = days.Sum(day => day.SalesAmount ?? 0);
        row.OrderAmount = row.OrderSum;
        // A missing context starts from defaults. The with-expression sets the period, days,
        // capture time and discount rate, and sets the full-history flag using the same day-count
        // rule as HasOrders.
        row.CalculationContext = (row.CalculationContext ?? new OperationalCalculationContext()) with
        {
            From = from,
            To = to,
            TradingDays = days,
            TradingCapturedAt = capturedAt,
            KnownMarketplaceDiscountRate = marketplaceDiscountRate,
            HasCompleteOrderHistory = days.Count(day => day.HasOrders) == to.DayNumber - from.DayNumber + 1
        };
    }

    /// <summary>
    /// Ids are matched case-insensitively, so "ab1" and "AB1" merge into one product. Stock keys,
    /// advertising and delivered sales only add ids and name fallbacks, while orders come from the
    /// daily metrics alone.
    /// </summary>
    public static IReadOnlyList<Marketplaces.MarketplaceProductMetric> OzonProducts(
        IReadOnlyCollection<Marketplaces.MarketplaceDailyMetric> daily,
        IReadOnlyDictionary<string, int> stocks,
        IReadOnlyCollection<OperationalAdvertisingMetric>? advertising = null,
        IReadOnlyCollection<OzonDeliveredSale>? deliveredSales = null) =>
        daily.Select(day => day.ProductId)
            .Concat(stocks.Keys)
            .Concat((advertising ?? []).Select(row => row.ProductId))
            .Concat((deliveredSales ?? []).Select(sale => sale.Sku))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(id => !Marketplaces.MarketplaceSyntheticProducts.IsSynthetic(id))
            .Select(id =>
            {
                // An id known only from the other sources has no daily rows, so its orders and
                // order amount are zero.
                Marketplaces.MarketplaceDailyMetric[] rows = [.. daily.Where(day => day.ProductId.Equals(id, StringComparison.OrdinalIgnoreCase))];
                // The name is the first non-blank daily name, then the advertising name, then the
                // delivered-sale name, and finally the id itself; revenue and buyouts are left at
                // zero.
                return new Marketplaces.MarketplaceProductMetric
                {
                    Marketplace = Marketplaces.MarketplaceKind.Ozon,
                    ProductId = id,
                    ProductName = rows.Select(day => day.ProductName).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name))
                        ?? (advertising ?? []).FirstOrDefault(row => row.ProductId.Equals(id, StringComparison.OrdinalIgnoreCase))?.ProductName
                        ?? (deliveredSales ?? []).FirstOrDefault(sale => sale.Sku.Equals(id, StringComparison.OrdinalIgnoreCase))?.Name
                        ?? id,
                    Orders = rows.Sum(day => day.Units),
                    OrderAmount = rows.Sum(day => day.Revenue),
                    Revenue = 0,
                    Buyouts = 0
                };
            })
            .ToArray();
}
