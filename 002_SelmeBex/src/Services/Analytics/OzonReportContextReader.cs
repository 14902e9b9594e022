/*
 * Builds the Ozon part of a profitability context for a set of stores and a date range. ReadAsync
 * returns the given context unchanged when no Ozon store is present. Otherwise it gathers product
 * models for each distinct Ozon store, then attaches external-expense allocation basis rows. When
 * a supply cost service was supplied, it also passes the result through that service. ForStore
 * narrows a context's models to one store.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;
using SelmeBex.Services.Catalog;

namespace SelmeBex.Services.Analytics;

public sealed class OzonReportContextReader
{
    private MarketplaceAnalyticsStore analytics;
    private MarketplaceProductCardStore cards;
    /// <summary>
    /// May be null, in which case ReadAsync returns the context without the supply-cost step.
    /// </summary>
    private OzonSupplyCostContextService supplyCosts;
    public OzonReportContextReader(MarketplaceAnalyticsStore analytics, MarketplaceProductCardStore cards, OzonSupplyCostContextService? supplyCosts = null)
    {
        this.analytics = analytics;
        this.cards = cards;
        this.supplyCosts = supplyCosts;
    }

    public async Task<MarketplaceProfitabilityContext> ReadAsync(IReadOnlyCollection<StoreProfile> stores, DateOnly from, DateOnly to, MarketplaceProfitabilityContext context, CancellationToken cancellationToken = default)
    {
        var hasOzon = stores.Any(store => store.Marketplace == MarketplaceKind.Ozon);
        if (!hasOzon)
        {
            return context;
        }
        var models = new List<OzonProductModel>();
        var ozonStores = stores.Where(store => store.Marketplace == MarketplaceKind.Ozon)
            .DistinctBy(store => store.Id);
        // Sources are tried in order: models already in the context, then persisted cards, then
        // the analytics catalog. The first non-empty source wins, so later stores are not read for
        // that store.
        foreach (var store in ozonStores)
        {
            var direct = context.OzonModels
                .Where(model => model.StoreId == store.Id)
                .ToArray();
            if (direct.Length > 0)
            {
                models.AddRange(direct);
                continue;
            }
            var persisted = await cards.LoadAsync(store.Id, cancellationToken).ConfigureAwait(false);
            if (persisted.Count > 0)
            {
                models.AddRange(OzonCatalogModelMapper.ToModels(persisted));
                continue;
            }
            var sql = await analytics.ReadCatalogAsync(store.Id, cancellationToken).ConfigureAwait(false);
            if (sql is not null)
            {
                // Grouped models are stamped with the store id so that ForStore can filter them
                // afterwards.
                models.AddRange(OzonProductModelGrouping.Build(sql.Products)
                    .Select(model => model with { StoreId = store.Id }));
            }
        }

        // The gathered list replaces the context's models entirely, so models of stores outside
        // the given list are dropped.
        var enriched = context with { OzonModels = models };
        // All given stores and the original context are passed here, not only the Ozon stores.
        var basisRows = await MarketplaceExternalExpenseBasisReader.ReadAsync(
                analytics,
                stores,
                from,
                to,
                context,
                cancellationToken)
            .ConfigureAwait(false);
        var withBasis = enriched with { ExternalExpenseAllocationBasis = basisRows };
        return supplyCosts is null
            ? withBasis
            : await supplyCosts.ApplyAsync(stores, withBasis, cancellationToken).ConfigureAwait(false);
    }

    public static MarketplaceProfitabilityContext ForStore(MarketplaceProfitabilityContext context, string storeId)
        => context with { OzonModels = context.OzonModels.Where(model => model.StoreId == storeId).ToArray() };
}

internal sealed record OzonReportRange(
    IReadOnlyList<OzonProfitabilityInput> Inputs,
    IReadOnlyList<OzonPaidStorageRecord> Storage,
    IReadOnlyList<MarketplaceHistoryPeriod> Coverage,
    IReadOnlyList<string> Payloads)
{
    /// <summary>
    /// Defaults to an empty list when a range is created without order coverage.
    /// </summary>
    public IReadOnlyList<MarketplaceHistoryPeriod> OrderCoverage { get; init; } = [];
}
