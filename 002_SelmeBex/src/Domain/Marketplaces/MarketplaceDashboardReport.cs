/*
 * Pairs required current and previous dashboard metrics for period-over-period comparison.
 */
namespace SelmeBex.Domain.Marketplaces;

public sealed record MarketplaceDashboardReport
{
    public required MarketplaceDashboardMetrics Current { get; init; }

    public required MarketplaceDashboardMetrics Previous { get; init; }
}
