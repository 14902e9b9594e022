/*
 * Builds a per-product history of weekly economics references by walking calendar weeks backwards
 * from the week before `to`. Each week is read only when stored periods with raw coverage span it.
 * Its snapshot is turned into product metrics by the raw analytics calculator, passed through the
 * caller's `map`, and kept for weeks with sales. The record at the end bundles funnel history,
 * daily trading facts and warehouse sales.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Operational;
using SelmeBex.Services.Analytics;

namespace SelmeBex.Services.Operational;

internal static class OperationalReferenceHistoryReader
{
    public static async Task<IReadOnlyDictionary<string, IReadOnlyList<OperationalEconomicsReference>>> ReadAsync(
        MarketplaceAnalyticsStore database,
        StoreProfile store,
        DateOnly from,
        DateOnly to,
        MarketplaceProfitabilityContext profitability,
        IReadOnlyCollection<OperationalProductRow> products,
        Func<IReadOnlyCollection<MarketplaceProductMetric>, IReadOnlyCollection<MarketplaceProductMetric>> map,
        CancellationToken cancellationToken)
    {
        // Product ids are deduplicated case-insensitively, so "A1" and "a1" share one list, and
        // every requested product gets a key even if it never sells.
        var result = products.Select(row => row.ProductId).Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(key => key, _ => new List<OperationalEconomicsReference>(), StringComparer.OrdinalIgnoreCase);
        var periods = await database.ReadPeriodStatesAsync(store.Id, cancellationToken).ConfigureAwait(false);
        var available = periods.Where(static period => period.RawCoverage is not null).ToArray();
        // With no raw-covered periods or no products, each product maps to an empty list.
        if (available.Length == 0 || result.Count == 0) return result.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<OperationalEconomicsReference>)pair.Value, StringComparer.OrdinalIgnoreCase);
        var earliest = available.Min(static period => period.From);
        var week = OperationalArticleMetricCalculator.PreviousCalendarWeek(to);
        // The walk cannot go further back than the earliest stored period start.
        while (week.To >= earliest)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An empty result from BuildMissing is taken to mean the stored periods span the whole
            // week. Partly covered weeks are skipped without a database read.
            if (MarketplaceHistoryBackfillPlanner.BuildMissing(week.From, week.To, available
                    .Select(static period => new MarketplaceHistoryPeriod(period.From, period.To)).ToArray(), 7, false).Count == 0)
            {
                var snapshot = (await database.ReadAsync(store, week.From, week.To, cancellationToken)
                    .ConfigureAwait(false)).RawSnapshot;
                // For Ozon stores, the snapshot's own finance coverage must also span the week.
                if (snapshot is not null
                    && (store.Marketplace is not MarketplaceKind.Ozon
                        || MarketplaceHistoryBackfillPlanner.BuildMissing(week.From, week.To,
                            snapshot.OzonFinanceCoverage, 7, false).Count == 0))
                    foreach (var metric in map(MarketplaceRawAnalyticsCalculator.Calculate(snapshot, profitability, false))
                                 .Where(metric => metric.HasFinancialData && result.ContainsKey(metric.ProductId))
                                 .GroupBy(metric => metric.ProductId, StringComparer.OrdinalIgnoreCase))
                    {
                        var reference = OperationalEconomicsReference.FromMetrics(week.From, week.To, metric);
                        // Weeks with zero sales units add nothing.
                        if (reference.SalesUnits > 0) result[metric.Key].Add(reference);
                    }
            }
            // Early stop once the week ends before `from` and every product already has a
            // reference ending before `from`. A product with no references keeps the walk going
            // back to `earliest`.
            if (week.To < from && result.Values.All(values => values.Any(value => value.To < from))) break;
            week = (week.From.AddDays(-7), week.To.AddDays(-7));
        }
        // Lists are sorted by end date ascending, so the oldest week comes first.
        return result.ToDictionary(pair => pair.Key,
            pair => (IReadOnlyList<OperationalEconomicsReference>)pair.Value.OrderBy(value => value.To).ToArray(),
            StringComparer.OrdinalIgnoreCase);
    }
}

internal sealed record OperationalTradingSource(
    IReadOnlyList<SalesFunnelProductHistory> Funnel,
    IReadOnlyDictionary<string, IReadOnlyList<OperationalTradingDay>> Facts,
    DateTimeOffset? CapturedAt)
{
    /// <summary>
    /// Defaults to an empty array when not set in an initializer.
    /// </summary>
    public IReadOnlyList<MarketplaceWarehouseSaleSnapshot> Sales { get; init; } = Array.Empty<MarketplaceWarehouseSaleSnapshot>();
}
