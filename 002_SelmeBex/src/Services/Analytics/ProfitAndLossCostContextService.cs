/*
 * Builds a separate profitability context for each store id, all starting from the same input
 * context. Ozon stores get supply costs applied to their copy, and other stores keep the input
 * unchanged.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.ProfitAndLoss;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.Supplies;

namespace SelmeBex.Services.Analytics;

public sealed class ProfitAndLossCostContextService
{
    private readonly OzonSupplyCostContextService _supplyCosts;

    /// <summary>
    /// This constructor creates its own supply cost service from the given sources.
    /// </summary>
    public ProfitAndLossCostContextService(OzonSupplyAcceptanceSource supplies, MarketplaceProductCardStore cards)
        : this(new OzonSupplyCostContextService(supplies, cards))
    {
    }

    public ProfitAndLossCostContextService(OzonSupplyCostContextService supplyCosts)
    {
        _supplyCosts = supplyCosts;
    }

    public async Task<IReadOnlyDictionary<string, MarketplaceProfitabilityContext>> LoadAsync(
        IReadOnlyCollection<StoreProfile> stores,
        MarketplaceProfitabilityContext context,
        CancellationToken cancellationToken = default)
    {
        // Keys are compared without regard to case, so a later store with the same id replaces the
        // earlier entry.
        var result = new Dictionary<string, MarketplaceProfitabilityContext>(StringComparer.OrdinalIgnoreCase);
        foreach (var store in stores)
        {
            // Each store starts again from the shared base context, so one store's additions never
            // reach another store's result.
            var storeContext = context;
            if (store.Marketplace == MarketplaceKind.Ozon)
            {
                storeContext = await _supplyCosts.ApplyAsync(store, context, cancellationToken).ConfigureAwait(false);
            }
            result[store.Id] = storeContext;
        }
        return result;
    }
}
