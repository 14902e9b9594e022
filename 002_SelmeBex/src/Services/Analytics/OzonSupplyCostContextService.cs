/*
 * Adds Ozon supply acceptance data to a profitability context. For one store, it makes sure the
 * context has catalog models for that store, loads the store's accepted supply ids and quantities,
 * and hands everything to OzonSupplyCostContextCalculator. The multi-store overload feeds each
 * result into the next call, so the returned context holds every store's additions.
 */
using System.Linq;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.ProfitAndLoss;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.Supplies;

namespace SelmeBex.Services.Analytics;
public sealed class OzonSupplyCostContextService
{
    private readonly OzonSupplyAcceptanceSource _supplies;
    private readonly MarketplaceProductCardStore _cards;

    public OzonSupplyCostContextService(OzonSupplyAcceptanceSource supplies, MarketplaceProductCardStore cards)
    {
        _supplies = supplies;
        _cards = cards;
    }

    public async Task<MarketplaceProfitabilityContext> ApplyAsync(
        StoreProfile store,
        MarketplaceProfitabilityContext context,
        CancellationToken cancellationToken = default)
    {
        // Stores that are not Ozon leave the context untouched.
        if (store.Marketplace != MarketplaceKind.Ozon)
        {
            return context;
        }
        var models = context.OzonModels;
        // Product cards are loaded only when no model in the context belongs to this store. The
        // card models are added after the existing models, which are all kept.
        if (!models.Any(model => model.StoreId == store.Id))
        {
            var cards = await _cards.LoadAsync(store.Id, cancellationToken).ConfigureAwait(false);
            models = models.Concat(OzonCatalogModelMapper.ToModels(cards)).ToArray();
        }
        var index = await _supplies.LoadIndexAsync([store], cancellationToken).ConfigureAwait(false);
        return OzonSupplyCostContextCalculator.Apply(
            context with { OzonModels = models },
            store.Id,
            index.AcceptedSupplyIds,
            index.Quantities);
    }

    public async Task<MarketplaceProfitabilityContext> ApplyAsync(
        IReadOnlyCollection<StoreProfile> stores,
        MarketplaceProfitabilityContext context,
        CancellationToken cancellationToken = default)
    {
        // Stores whose ids match without regard to case are applied only once.
        foreach (StoreProfile store in stores.Where(store => store.Marketplace == MarketplaceKind.Ozon).DistinctBy(store => store.Id, StringComparer.OrdinalIgnoreCase))
        {
            context = await ApplyAsync(store, context, cancellationToken).ConfigureAwait(false);
        }
        return context;
    }
}
