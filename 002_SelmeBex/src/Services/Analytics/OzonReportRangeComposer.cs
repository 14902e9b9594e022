using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Analytics;

/// <summary>
/// Joins the Ozon parts of several stored snapshots into one range. The snapshots come in priority
/// order (an exact period first): each day of the range is taken from the first snapshot with Ozon
/// inputs that holds it, each snapshot's inputs are scaled to the days it gives, and the parts are
/// merged per product and month. For each storage row the first snapshot wins.
/// </summary>
internal static class OzonReportRangeComposer
{
    public static OzonReportRange Compose(
        StoreProfile store,
        DateOnly from,
        DateOnly to,
        IReadOnlyCollection<MarketplaceAnalyticsStoredSnapshot> snapshots)
    {
        var withInputs = snapshots.Where(stored => (stored.Snapshot.OzonInputs ?? []).Count > 0).ToArray();
        var owners = new Dictionary<DateOnly, MarketplaceAnalyticsStoredSnapshot>();
        for (var day = from; day <= to; day = day.AddDays(1))
            if (withInputs.FirstOrDefault(stored => stored.From <= day && day <= stored.To) is { } owner)
                owners[day] = owner;
        var inputs = withInputs
            .SelectMany(stored => stored.Snapshot.OzonInputs
                .Where(input => input is not null)
                .Select(input =>
                {
                    // An input holds one month of its snapshot's range.
                    var monthStart = new DateOnly(input.PeriodStart.Year, input.PeriodStart.Month, 1);
                    var monthEnd = monthStart.AddMonths(1).AddDays(-1);
                    var first = stored.From > monthStart ? stored.From : monthStart;
                    var last = stored.To < monthEnd ? stored.To : monthEnd;
                    var covered = owners.Count(pair => pair.Key >= first && pair.Key <= last && ReferenceEquals(pair.Value, stored));
                    return covered == 0 ? null : OzonProfitabilityInputScaling.Scale(input, covered, last.DayNumber - first.DayNumber + 1);
                }))
            .OfType<OzonProfitabilityInput>()
            .GroupBy(input => (Product: input.ProductId.Trim().ToUpperInvariant(), input.PeriodStart.Year, input.PeriodStart.Month))
            .Select(group => group.Aggregate(OzonProfitabilityInputScaling.Merge) with { StoreId = store.Id })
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
