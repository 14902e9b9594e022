using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Analytics;

/// <summary>
/// Joins the Ozon parts of several stored snapshots into one range. The snapshots come in priority
/// order, so for each product and month, and for each storage row, the first snapshot wins.
/// </summary>
internal static class OzonReportRangeComposer
{
    public static OzonReportRange Compose(
        StoreProfile store,
        DateOnly from,
        DateOnly to,
        IReadOnlyCollection<MarketplaceAnalyticsStoredSnapshot> snapshots)
    {
        var monthFrom = new DateOnly(from.Year, from.Month, 1);
        var inputs = snapshots
            .SelectMany(stored => stored.Snapshot.OzonInputs ?? [])
            .Where(input => input is not null && input.PeriodStart >= monthFrom && input.PeriodStart <= to)
            .GroupBy(input => (Product: input.ProductId.Trim().ToUpperInvariant(), input.PeriodStart.Year, input.PeriodStart.Month))
            .Select(group => group.First() with { StoreId = store.Id })
            .ToArray();
        var storage = snapshots
            .SelectMany(stored => stored.Snapshot.OzonPaidStorage ?? [])
            .Where(row => row is not null && row.Date >= from && row.Date <= to)
            .GroupBy(row => (row.Date, row.Sku, row.ServiceName, row.Amount))
            .Select(group => group.First())
            .OrderBy(row => row.Date)
            .ToArray();
        var withFinance = snapshots.Where(stored => (stored.Snapshot.OzonFinancePayloads ?? []).Count > 0).ToArray();
        return new OzonReportRange(
            inputs,
            storage,
            Clip(withFinance, from, to),
            withFinance.SelectMany(stored => stored.Snapshot.OzonFinancePayloads).Distinct(StringComparer.Ordinal).ToArray())
        {
            OrderCoverage = Clip(snapshots.Where(stored => (stored.Snapshot.OzonInputs ?? []).Count > 0), from, to)
        };
    }

    /// <summary>Each snapshot's range clipped to from..to, ordered by start.</summary>
    private static IReadOnlyList<MarketplaceHistoryPeriod> Clip(IEnumerable<MarketplaceAnalyticsStoredSnapshot> snapshots, DateOnly from, DateOnly to) =>
        snapshots
            .Select(stored => new MarketplaceHistoryPeriod(stored.From < from ? from : stored.From, stored.To > to ? to : stored.To))
            .Where(period => period.From <= period.To)
            .OrderBy(period => period.From)
            .ThenBy(period => period.To)
            .ToArray();
}
