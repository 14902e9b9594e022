using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.SupplyExcel;
using SelmeBex.Services.Api;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.Security;
using SelmeBex.Services.Synchronization;

namespace SelmeBex.Services.MarketplaceReferences;

/// <summary>
/// Refreshes a store's reference data in the reference store: the catalog used by other screens,
/// category commissions, WB box tariffs and Ozon FBO stock and supply acceptances.
/// </summary>
public sealed class MarketplaceReferenceSynchronizationService(
    MarketplaceReferenceDataStore store,
    MarketplaceProductCatalogService catalog,
    OzonSupplyApiService ozonSupplies,
    OzonCategoryCommissionApiService ozonCommissions,
    WbCategoryCommissionApiService wbCommissions,
    WbBoxTariffsApiService wbTariffs,
    TokenVaultService tokens,
    ApiSynchronizationStatusService statuses) : IDisposable
{
    public const string Source = "Справочные данные";
    public const string OzonSuppliesSource = "Поставки Ozon";
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(12);

    /// <summary>
    /// The catalog is saved on every run; the marketplace references are loaded again only when the
    /// last success is older than 12 hours. A failure propagates, so the job is reported as failed.
    /// </summary>
    public async Task RunStoreAsync(StoreProfile profile, DateTimeOffset started, CancellationToken cancellationToken)
    {
        var key = tokens.Load(profile.Id);
        if (string.IsNullOrWhiteSpace(key))
        {
            statuses.MarkNotConfigured(profile, Source, started);
            return;
        }
        var products = catalog.GetCached(profile.Id)
            .Select(product => new MarketplaceReferenceCatalogProduct
            {
                StoreId = profile.Id,
                Marketplace = profile.Marketplace,
                ProductId = product.ProductId,
                VendorCode = product.VendorCode,
                Name = product.Name,
                CurrentPrice = product.CurrentPrice,
                DescriptionCategoryId = product.DescriptionCategoryId,
                TypeId = product.TypeId
            })
            .ToArray();
        if (products.Length > 0)
            await store.SaveCatalogAsync(profile.Id, products, started, cancellationToken).ConfigureAwait(false);
        if (statuses.Get(profile.Id, Source) is { State: ApiSynchronizationState.Succeeded, LastSuccessAt: { } succeededAt }
            && started - succeededAt < RefreshInterval)
            return;
        statuses.MarkRunning(profile, Source, started);
        if (profile.Marketplace == MarketplaceKind.Ozon)
        {
            var categories = await ozonCommissions.LoadAsync(profile, key, cancellationToken).ConfigureAwait(false);
            await store.SaveOzonCategoriesAsync(profile.Id, categories, started, cancellationToken).ConfigureAwait(false);
            var skus = MarketplaceReferenceDataStore.OzonCatalogSkus(products);
            var stocks = await ozonSupplies.GetFboStocksAsync(profile.ClientId, key, skus, null, cancellationToken).ConfigureAwait(false);
            await store.SaveOzonSupplyAsync(profile.Id, new OzonSupplySnapshot { Stocks = stocks, RequestedSkus = skus }, started, cancellationToken).ConfigureAwait(false);
            statuses.MarkSucceeded(profile, OzonSuppliesSource, DateTimeOffset.UtcNow);
        }
        else
        {
            var categories = await wbCommissions.LoadAsync(key, cancellationToken).ConfigureAwait(false);
            await store.SaveWbCategoriesAsync(profile.Id, categories, started, cancellationToken).ConfigureAwait(false);
            var today = DateOnly.FromDateTime(started.ToOffset(TimeSpan.FromHours(3)).DateTime);
            var tariffs = await wbTariffs.LoadAsync(key, today, cancellationToken).ConfigureAwait(false);
            await store.SaveWbBoxTariffsAsync(profile.Id, tariffs, started, cancellationToken).ConfigureAwait(false);
        }
        statuses.MarkSucceeded(profile, Source, DateTimeOffset.UtcNow);
    }

    /// <summary>Loads the Ozon supply orders with their acceptance and saves them for the costs screens.</summary>
    public async Task RefreshOzonAcceptancesAsync(StoreProfile profile, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var key = tokens.Load(profile.Id);
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(profile.ClientId))
            throw new InvalidOperationException("В настройках магазина заполните API-ключ и Client-Id.");
        var acceptances = await ozonSupplies.GetSupplyAcceptancesAsync(profile.ClientId, key, progress, cancellationToken).ConfigureAwait(false);
        await store.SaveOzonAcceptancesAsync(profile.Id, acceptances, DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        ozonSupplies.Dispose();
        ozonCommissions.Dispose();
        wbCommissions.Dispose();
        wbTariffs.Dispose();
    }
}
