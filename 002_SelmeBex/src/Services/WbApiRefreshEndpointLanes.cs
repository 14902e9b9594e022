/*
 * Groups data sources into lanes keyed by an endpoint path string, so sources sharing a key end up
 * together; every listed source has its own key.
 */
using System.Collections.Generic;

using ArgumentOutOfRangeException = System.ArgumentOutOfRangeException;
using SelmeBex.Domain.Integrations;
using StringComparer = System.StringComparer;
using System.Linq;

namespace SelmeBex.Services;

internal static class WbApiRefreshEndpointLanes
{
    public static IReadOnlyList<IReadOnlyList<WbApiDataSource>> Group(IEnumerable<WbApiDataSource> dataSources)
    {
        // Lanes follow first-appearance order and keep input order, e.g. [Stocks, Prices, Stocks]
        // gives [[Stocks, Stocks], [Prices]]; ToArray runs the lookup immediately, so an unmapped
        // value throws here.
        return dataSources
            .GroupBy(ResolveEndpointLane, StringComparer.Ordinal)
            .Select(lane => (IReadOnlyList<WbApiDataSource>)lane.ToArray())
            .ToArray();
    }

    private static string ResolveEndpointLane(WbApiDataSource dataSource)
    {
        // Any value without an arm, including an undefined cast integer, throws
        // ArgumentOutOfRangeException.
        return dataSource switch
        {
            WbApiDataSource.Products => "content/cards",
            WbApiDataSource.Prices => "prices/goods",
            WbApiDataSource.Stocks => "analytics/stocks",
            WbApiDataSource.Sales => "statistics/events",
            WbApiDataSource.SalesAnalytics => "analytics/sales-funnel",
            WbApiDataSource.Finance => "finance/detailed",
            WbApiDataSource.PaidStorage => "analytics/paid-storage",
            WbApiDataSource.Advertising => "advertising/statistics",
            WbApiDataSource.Supplies => "supplies/list",
            WbApiDataSource.StockHistory => "analytics/nm-downloads",
            _ => throw new ArgumentOutOfRangeException(nameof(dataSource))
        };
    }
}
