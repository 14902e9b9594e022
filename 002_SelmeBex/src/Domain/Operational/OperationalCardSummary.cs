/*
 * Aggregates product rows into card totals and per-period sales, and condenses marketplace metric
 * rows into a reference economics snapshot that can be copied onto a product row. Build takes its
 * grand total from OperationalArticleMetricCalculator results, but takes each period from raw
 * funnel days that fall inside the bucket's dates. FromMetrics sums metric rows field by field and
 * adds a weighted unit cost. ApplyForDate fetches such a reference through the row's calculation
 * context and writes its fields onto the row.
 */
using System.Runtime.CompilerServices;
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.Operational;

public sealed record OperationalSalesSummary(decimal Turnover, decimal Orders);

public sealed record OperationalCardSummary(
    OperationalSalesSummary Total,
    IReadOnlyList<OperationalSalesSummary> Periods)
{
    /// <summary>
    /// Builds card totals only from the same math as the product table. Drilldown
    /// rows are deliberately not considered here, otherwise filters, ordered art
    /// and per-size details would be counted twice.
    /// </summary>
    public static OperationalCardSummary Build(
        IReadOnlyCollection<OperationalProductRow> products,
        IReadOnlyList<OperationalPeriodBucket> buckets)
    {
        // Materialized once so the two sums below reuse the calculated values instead of running
        // the calculator again.
        IReadOnlyList<OperationalArticleMetricValues> metrics = [.. products.Select(OperationalArticleMetricCalculator.Calculate)];
        var total = new OperationalSalesSummary(
            metrics.Sum(value => value.ActualOrderAmount),
            metrics.Sum(value => value.ActualOrders));

        // A single product with no days, or with a context that cannot aggregate days, turns off
        // period figures for every product; an empty product set does the same.
        bool hasHistory = products.Count > 0 &&
                          products.All(product =>
                              product.Days.Count > 0 &&
                              (product.CalculationContext is null ||
                               OperationalPeriodMetricCalculator.CanAggregateDays(product)));

        IReadOnlyList<OperationalSalesSummary> byPeriod = [.. buckets.Select(bucket =>
        {
            // Without history each bucket maps to null, so Periods keeps one entry per bucket but
            // those entries are null.
            if (!hasHistory)
                return null!;

            decimal turnover = 0;
            decimal orders = 0;
            foreach (OperationalProductRow product in products)
            {
                // Both bounds are inclusive; the query is deferred, so it is filtered again by
                // each of the two sums below.
                IEnumerable<SalesFunnelDay> days = product.Days
                    .Where(day => day.Date >= bucket.From && day.Date <= bucket.To);
                turnover += days.Sum(day => day.OrderSum);
                // The clamp applies per product and only to orders: daily counts of -3 and 1 sum
                // to -2 and add 0, while turnover is added as summed, even when negative.
                orders += Math.Max(0, days.Sum(day => (decimal)day.OrderCount));
            }
            return new OperationalSalesSummary(turnover, orders);
        })];

        return new OperationalCardSummary(total, byPeriod);
    }
}

public sealed record OperationalEconomicsReference
{
    public DateOnly From { get; init; }
    public DateOnly To { get; init; }
    public decimal SalesUnits { get; init; }
    public decimal SalesAmount { get; init; }
    public decimal Buyouts { get; init; }
    public decimal Returns { get; init; }
    public decimal Cancellations { get; init; }
    public decimal Tax { get; init; }
    public decimal Logistics { get; init; }
    public decimal Commission { get; init; }
    public decimal Acquiring { get; init; }
    public decimal CostOfGoods { get; init; }
    public decimal UnitCost { get; init; }

    public static OperationalEconomicsReference FromMetrics(
        DateOnly from,
        DateOnly to,
        IEnumerable<MarketplaceProductMetric> source)
    {
        MarketplaceProductMetric[] rows = source.ToArray();
        return new OperationalEconomicsReference
        {
            From = from,
            To = to,
            SalesUnits = rows.Sum(row => row.Buyouts > 0 ? row.Buyouts : Math.Max(0, row.SalesUnits)),
            SalesAmount = rows.Sum(row => row.SalesAmount == 0 ? row.Revenue : row.SalesAmount),
            Buyouts = rows.Sum(row => row.Buyouts),
            Returns = rows.Sum(row => row.Returns),
            Cancellations = rows.Sum(row => row.Cancellations),
            Tax = rows.Sum(row => row.Tax),
            Logistics = rows.Sum(row => row.Logistics),
            Commission = rows.Sum(row => row.Commission),
            Acquiring = rows.Sum(row => row.Acquiring),
            CostOfGoods = rows.Sum(row => row.CostOfGoods),
            UnitCost = WeightedUnitCost(rows)
        };
    }

    public static decimal WeightedUnitCost(IEnumerable<MarketplaceProductMetric> source)
    {
        // Rows without a positive unit cost are dropped. Costs 100 (weight 3) and 200 (weight 1)
        // give (300 + 200) / 4 = 125. If all weights are 0, a plain average is used, and 0 is
        // returned when no rows remain.
        MarketplaceProductMetric[] rows = [.. source.Where(row => row.UnitCost > 0)];
        decimal weight = rows.Sum(EconomicsWeight);
        if (weight <= 0)
            return rows.Length > 0 ? rows.Average(row => row.UnitCost) : 0;
        return rows.Sum(row => row.UnitCost * EconomicsWeight(row)) / weight;

        static decimal EconomicsWeight(MarketplaceProductMetric row) =>
            row.Buyouts > 0
                ? row.Buyouts
                : Math.Max(0, row.SalesUnits);
    }

    public static void ApplyForDate(OperationalProductRow row, DateOnly date)
    {
        OperationalCalculationContext? context = row.CalculationContext;
        // Returns when there is no context or the flag is not true, leaving the row's reference
        // fields as they were.
        if (context?.RequireHistoricalEconomics != true)
            return;
        OperationalEconomicsReference? reference = context.ReferenceForDate(date);
        // A missing reference sets the flag false and resets every reference field to 0.
        row.HasReferenceEconomics = reference is not null;
        row.ReferenceSalesUnits = reference?.SalesUnits ?? 0;
        row.ReferenceSalesAmount = reference?.SalesAmount ?? 0;
        row.ReferenceBuyouts = reference?.Buyouts ?? 0;
        row.ReferenceReturns = reference?.Returns ?? 0;
        row.ReferenceCancellations = reference?.Cancellations ?? 0;
        row.ReferenceTax = reference?.Tax ?? 0;
        row.ReferenceLogistics = reference?.Logistics ?? 0;
        row.ReferenceCommission = reference?.Commission ?? 0;
        row.ReferenceAcquiring = reference?.Acquiring ?? 0;
        row.ReferenceCostOfGoods = reference?.CostOfGoods ?? 0;
        row.ReferenceUnitCost = reference?.UnitCost ?? 0;
    }
}
