/*
 * Serves Ozon catalog and price data per store, reusing persisted copies while they are fresh and
 * otherwise fetching from the API and saving the result. Each load runs through a shared operation
 * bound to one lifetime token, so disposal cancels and awaits in-flight loads before it releases
 * the API services. Freshness is judged by comparing stored timestamps with the injected clock.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Pricing;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Api;
using SelmeBex.Services.MarketplaceReferences;
using SelmeBex.Services.Pricing;
using SelmeBex.Services.Synchronization;

namespace SelmeBex.Services.Catalog;

public sealed class OzonCatalogRefreshOwner : IAsyncDisposable
{
    /// <summary>
    /// This is the catalog age limit: with a catalog saved at 10:00, a load at 11:30 reuses it and
    /// a load at 12:05 refetches.
    /// </summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(2);
    /// <summary>
    /// The price timestamp is stored and read under this key, which LoadPricesAsync and
    /// ReadPriceCapturedAtAsync share.
    /// </summary>
    private const string OzonPriceCatalogLoadKey = "ozon-prices";
    private const int PriceRefreshMinutes = 15;
    private readonly MarketplaceAnalyticsStore _store;
    private readonly OzonProductCatalogApiService _api;
    private readonly TimeProvider _clock;
    private readonly SyncDiagnostics _diagnostics;
    private readonly OzonPricePromotionApiService _prices;
    private readonly MarketplaceReferenceDataStore _references;
    /// <summary>
    /// Cancelled on disposal, and both operations receive its token at construction.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly SyncSharedOperation<IReadOnlyList<OzonProductCatalogItem>> _operation;
    private readonly SyncSharedOperation<IReadOnlyList<MarketplacePriceCatalogItem>> _priceOperation;

    public OzonCatalogRefreshOwner(
        MarketplaceAnalyticsStore store,
        OzonProductCatalogApiService api,
        TimeProvider clock,
        SyncDiagnostics diagnostics,
        OzonPricePromotionApiService prices,
        MarketplaceReferenceDataStore references)
    {
        _store = store;
        _api = api;
        _clock = clock;
        _diagnostics = diagnostics;
        _operation = new(_lifetime.Token);
        _priceOperation = new(_lifetime.Token);
        _prices = prices;
        _references = references;
    }

    /// <summary>
    /// The load runs inside _operation keyed by store id, and the lambda's token comes from that
    /// operation rather than straight from the caller.
    /// </summary>
    public Task<IReadOnlyList<OzonProductCatalogItem>> LoadAsync(StoreProfile store, string token, CancellationToken cancellationToken) => _operation.RunAsync(
        store.Id,
        async lifetime =>
        {
            using var diagnostic = _diagnostics.Begin(store.Id, "Каталог Ozon");
            var capturedAt = await _store.ReadCatalogUpdatedAtAsync(store.Id, lifetime);
            if (capturedAt is { } at && _clock.GetUtcNow() - at < RefreshInterval)
            {
                var stored = await _store.ReadCatalogAsync(store.Id, lifetime);
                // A fresh timestamp without a stored catalog falls through to an API load.
                if (stored is not null)
                {
                    diagnostic.Complete(true);
                    return stored.Products;
                }
            }
            var products = await _api.LoadAsync(store, token, lifetime);
            using (diagnostic.Saving())
                await _store.SaveCatalogAsync(store.Id, products.ToArray(), _clock.GetUtcNow(), lifetime);
            diagnostic.Complete(false);
            return products;
        },
        cancellationToken);

    public Task<IReadOnlyList<MarketplacePriceCatalogItem>> LoadPricesAsync(StoreProfile store, string token, CancellationToken cancellationToken) => _priceOperation.RunAsync(
        store.Id,
        async lifetime =>
        {
            using var diagnostic = _diagnostics.Begin(store.Id, "Цены Ozon");
            var capturedAt = await _references.ReadUpdatedAtAsync(store.Id, OzonPriceCatalogLoadKey, lifetime);
            // Prices follow the same pattern with a fifteen-minute limit, so prices saved at 10:00
            // are reused until 10:15.
            if (capturedAt is { } at && _clock.GetUtcNow() - at < TimeSpan.FromMinutes(PriceRefreshMinutes))
            {
                var stored = await _references.LoadOzonPricesAsync(store.Id, lifetime);
                if (stored is not null)
                {
                    diagnostic.Complete(true);
                    return stored.Data;
                }
            }
            var loaded = await _prices.GetPricesAsync(store, token, lifetime);
            // The result is materialized once, so the saved list and the returned list are the
            // same array.
            var materialized = loaded.ToArray();
            using (diagnostic.Saving())
                await _references.SaveOzonPricesAsync(store.Id, materialized, _clock.GetUtcNow(), lifetime);
            diagnostic.Complete(false);
            return (IReadOnlyList<MarketplacePriceCatalogItem>)materialized;
        },
        cancellationToken);

    public Task<DateTimeOffset?> ReadPriceCapturedAtAsync(string storeId, CancellationToken cancellationToken) =>
        _references.ReadUpdatedAtAsync(storeId, OzonPriceCatalogLoadKey, cancellationToken);

    /// <summary>
    /// Reads persisted data only, with no API call or freshness check, and a missing catalog or
    /// price record becomes an empty list.
    /// </summary>
    public async Task<(IReadOnlyList<OzonProductCatalogItem> Catalog, IReadOnlyList<MarketplacePriceCatalogItem> Prices)> ReadStoredAsync(string storeId, CancellationToken token)
    {
        var catalog = await _store.ReadCatalogAsync(storeId, token);
        var prices = await _references.LoadOzonPricesAsync(storeId, token);
        return (catalog?.Products ?? [], prices?.Data ?? []);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so that running loads stop before the drain waits on them.
        _lifetime.Cancel();
        // Cancellation raised by the drained loads is expected here and ignored.
        try { await Task.WhenAll(_operation.DrainAsync(), _priceOperation.DrainAsync()); }
        catch (OperationCanceledException) { }
        finally
        {
            // The token source is disposed only after the drain, and the API services are released
            // even if draining fails.
            _lifetime.Dispose();
            _api.Dispose();
            _prices.Dispose();
        }
    }
}
