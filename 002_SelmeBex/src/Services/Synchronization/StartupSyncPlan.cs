using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Integrations;
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Synchronization;

/// <summary>
/// The stores and dashboard period of the first sync after launch, and the sources each store must
/// finish before startup counts as done.
/// </summary>
public sealed record StartupSyncPlan(IReadOnlyList<StoreProfile> Stores, DashboardDatePeriod Period)
{
    private static readonly WbApiDataSource[] WildberriesRequired =
        [WbApiDataSource.Products, WbApiDataSource.Prices, WbApiDataSource.Stocks, WbApiDataSource.Sales];

    public static StartupSyncPlan Create(IReadOnlyList<StoreProfile> stores, DateOnly today) =>
        new(stores.ToArray(), DashboardStartupPeriodPolicy.Create(today));

    /// <summary>Source names as the refresh services report them to the status service.</summary>
    public static IReadOnlyList<string> RequiredSources(StoreProfile store) => store.Marketplace == MarketplaceKind.Ozon
        ?
        [
            ApiSynchronizationSources.OzonCatalog,
            ApiSynchronizationSources.OzonPrices,
            ApiSynchronizationSources.OzonOperational,
            ApiSynchronizationSources.MarketplaceAnalytics
        ]
        : [.. WildberriesRequired.Select(source => WbApiRefreshCatalog.GetDefinition(source).DisplayName),
            ApiSynchronizationSources.MarketplaceAnalytics];
}
