/*
 * Marks every product with whether the snapshot's order data is complete and whether summary
 * orders use finance data.
 */
namespace SelmeBex.Domain.Marketplaces;

public static class OzonDashboardOrderData
{
    public static IReadOnlyList<MarketplaceProductMetric> Apply(IReadOnlyList<MarketplaceProductMetric> products, MarketplaceRawAnalyticsSnapshot snapshot)
    {
        var completeOrders = snapshot.OzonOrderCoverage ?? snapshot.OzonAnalyticsCoverage;
        // Treats coverage as complete when the recorded periods, planned as one chunk over the
        // snapshot range, leave no gap.
        var byWritten = completeOrders.Count > 0 && MarketplaceHistoryBackfillPlanner.BuildMissing(snapshot.From, snapshot.To, completeOrders, Math.Max(1, snapshot.To.DayNumber - snapshot.From.DayNumber + 1)).Count == 0;
        var byInputsLegacy = completeOrders.Count == 0 && snapshot.OzonOrderCoverage is null && snapshot.OzonAnalyticsPayloads.Count > 0;
        // An explicit SummaryOrdersComplete overrides every inferred test, since ?? binds looser
        // than ||.
        var complete = snapshot.SummaryOrdersComplete ?? byWritten || byInputsLegacy || completeOrders.Count == 0 && snapshot.OzonInputs.Any(static input => input.Orders != 0 || input.OrderAmount != 0);
        return products.Select(product => product with { HasOrderData = complete, SummaryOrdersUseFinance = snapshot.SummaryOrdersUseFinance }).ToArray();
    }
}
