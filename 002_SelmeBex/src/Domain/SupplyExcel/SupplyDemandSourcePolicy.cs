/*
 * Decides whether demand for a period comes from order statistics or from realization reports.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.SupplyExcel;

public static class SupplyDemandSourcePolicy
{
    public const int OrderStatisticsDays = 90;

    public static SupplyDemandSource Resolve(
        DateOnly periodFrom,
        DateOnly periodTo,
        DateOnly today,
        IReadOnlyCollection<MarketplaceHistoryPeriod> orderCoverage,
        bool hasFinancialCoverage = false)
    {
        ArgumentNullException.ThrowIfNull(orderCoverage);
        // Financial coverage wins before the period is checked at all.
        if (hasFinancialCoverage)
            return SupplyDemandSource.RealizationReports;

        // Reversed bounds are swapped so that a backwards range still works.
        if (periodFrom > periodTo)
            (periodFrom, periodTo) = (periodTo, periodFrom);

        // The window includes today, so its first day is today minus 89 days.
        var orderWindowStart = today.AddDays(-(OrderStatisticsDays - 1));
        if (periodFrom >= orderWindowStart)
            return SupplyDemandSource.Orders;

        var missingHistory = MarketplaceHistoryBackfillPlanner.BuildMissing(
            periodFrom,
            periodTo,
            orderCoverage,
            OrderStatisticsDays);
        // An older period uses orders only when the planner reports no missing history against the
        // stored coverage.
        return missingHistory.Count > 0
            ? SupplyDemandSource.RealizationReports
            : SupplyDemandSource.Orders;
    }
}
