/*
 * Folds one freshly loaded data source into an existing snapshot. The fields owned by that source
 * are taken from the new snapshot, and the other sources' data stays as it was in the current one.
 * The refresh time of that source is then recorded. Advertising is merged by its own accumulator.
 * Supplies and StockHistory change no data but still get a timestamp, and an unlisted enum value
 * throws.
 */
using System;
using System.Linq;
using SelmeBex.Domain.Integrations;
using SelmeBex.Services.Advertising;

namespace SelmeBex.Services;

internal static class WbApiRefreshSnapshotMerger
{
    public static WbApiRefreshSnapshot Merge(
        WbApiRefreshSnapshot current,
        WbApiRefreshSnapshot source,
        WbApiDataSource dataSource,
        DateTimeOffset refreshedAt)
    {
        // Date bounds are copied together with their data, so a period always matches its rows.
        // For example, a Prices refresh replaces only Prices and keeps Products, Stocks and
        // Finance from current.
        var merged = dataSource switch
        {
            WbApiDataSource.Products => current with { Products = source.Products },
            WbApiDataSource.Prices => current with { Prices = source.Prices },
            WbApiDataSource.Stocks => current with
            {
                Stocks = source.Stocks,
                SellerStocks = source.SellerStocks,
                SellerStocksComplete = source.SellerStocksComplete,
            },
            WbApiDataSource.Sales => current with
            {
                Orders = source.Orders,
                Sales = source.Sales,
            },
            WbApiDataSource.SalesAnalytics => current with
            {
                SalesAnalytics = source.SalesAnalytics,
                SalesAnalyticsFrom = source.SalesAnalyticsFrom,
                SalesAnalyticsTo = source.SalesAnalyticsTo,
            },
            WbApiDataSource.Finance => current with
            {
                Finance = source.Finance,
                FinanceFrom = source.FinanceFrom,
                FinanceTo = source.FinanceTo,
            },
            WbApiDataSource.PaidStorage => current with
            {
                PaidStorage = source.PaidStorage,
                PaidStorageFrom = source.PaidStorageFrom,
                PaidStorageTo = source.PaidStorageTo,
            },
            WbApiDataSource.Advertising => WbAdvertisingSnapshotAccumulator.Merge(
                current,
                source,
                refreshedAt),
            WbApiDataSource.Supplies => current,
            WbApiDataSource.StockHistory => current,
            _ => throw new ArgumentOutOfRangeException(nameof(dataSource)),
        };

        // The timestamps are copied into a new dictionary before the update. Because of this, the
        // map held by current or by the accumulator's result is never written to.
        var refreshTimes = merged.RefreshedAt
            .ToDictionary(static pair => pair.Key, static pair => pair.Value);
        refreshTimes[dataSource] = refreshedAt;

        // The map is reassigned through a with expression, so the caller gets a fresh instance.
        return merged with { RefreshedAt = refreshTimes };
    }
}
