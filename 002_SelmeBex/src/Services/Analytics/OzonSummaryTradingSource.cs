/*
 * Fills an Ozon period's raw snapshot with order figures built from daily metrics, falling back to
 * stored finance snapshots for days that lack daily order data. ReadAsync loads the daily rows,
 * their coverage and the snapshots of the uncovered days into one context. Apply then takes that
 * context, which is shared across periods, and passes it with the period's snapshot to
 * OzonSummaryOrderCalculator.
 */
using System.Linq;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.ProfitAndLoss;

namespace SelmeBex.Services.Analytics;
internal sealed record OzonSummaryTradingContext(
    IReadOnlyList<MarketplaceDailyMetric> Daily,
    IReadOnlyList<MarketplaceDailyCoverage> Coverage,
    IReadOnlyList<MarketplaceRawAnalyticsSnapshot> Finance);

internal sealed class OzonSummaryTradingSource
{
    private readonly MarketplaceAnalyticsStore _analytics;
    private readonly MarketplaceDailyMetricsStore _daily;

    public OzonSummaryTradingSource(MarketplaceAnalyticsStore analytics, MarketplaceDailyMetricsStore daily)
    { _analytics = analytics; _daily = daily; }

    public async Task<OzonSummaryTradingContext> ReadAsync(
        StoreProfile store, DateOnly from, DateOnly to, CancellationToken token)
    {
        IReadOnlyList<MarketplaceDailyMetric> rows = await _daily.LoadAsync(
            store.Id, MarketplaceKind.Ozon, from, to, token).ConfigureAwait(false);
        IReadOnlyList<MarketplaceDailyCoverage> coverage = await _daily.ReadCoverageAsync(
            store.Id, MarketplaceKind.Ozon, from, to, token).ConfigureAwait(false);
        // Only days whose availability includes the Orders flag count as covered, so a day with
        // other metrics but no orders still needs finance data.
        HashSet<DateOnly> covered = coverage
            .Where(day => day.Availability.HasFlag(DailyMetricAvailability.Orders))
            .Select(day => day.Date)
            .ToHashSet();
        // Each uncovered day becomes its own one-day period. For days 1 to 3 with only day 2
        // covered, this gives the periods 1–1 and 3–3. If from is after to, the list stays empty.
        List<MarketplaceHistoryPeriod> missing = [];
        for (DateOnly day = from; day <= to; day = day.AddDays(1))
        {
            if (!covered.Contains(day)) { missing.Add(new(day, day)); }
        }
        IReadOnlyList<MarketplaceAnalyticsPeriod> finance = await _analytics.ReadPeriodsAsync(
            store, missing, token).ConfigureAwait(false);
        // Periods that come back without a raw snapshot are dropped, so Finance can hold fewer
        // entries than there were missing days.
        return new(rows, coverage, finance
            .Where(period => period.RawSnapshot is not null)
            .Select(period => period.RawSnapshot!)
            .ToArray());
    }

    public static MarketplaceAnalyticsPeriod Apply(
        MarketplaceAnalyticsPeriod period, OzonSummaryTradingContext context)
    {
        MarketplaceRawAnalyticsSnapshot? raw = period.RawSnapshot;
        // Without a snapshot, an empty one is created that carries only the store, marketplace and
        // range, so the calculator always gets a snapshot to fill.
        if (raw is null)
        {
            raw = new MarketplaceRawAnalyticsSnapshot { StoreId = period.StoreId, StoreName = period.StoreName,
                Marketplace = period.Marketplace, From = period.From, To = period.To };
        }
        return period with { RawSnapshot = OzonSummaryOrderCalculator.Apply(
            raw, context.Daily, context.Coverage, context.Finance) };
    }
}
