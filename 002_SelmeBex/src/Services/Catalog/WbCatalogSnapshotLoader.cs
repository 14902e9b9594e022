/*
 * Loads Wildberries product cards and prices for a store, from the stored snapshot when a snapshot
 * service is given and otherwise directly from the API.
 */
using SelmeBex.Domain.Integrations;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.SupplyExcel;
using SelmeBex.Services.Api;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Catalog;

internal static class WbCatalogSnapshotLoader
{
    public static async Task<(IReadOnlyList<SupplyProductCard> Products, IReadOnlyList<ProductPriceInfo>? Prices)> LoadAsync(
        StoreProfile store,
        string token,
        OperationalSnapshotService? snapshots,
        WbApiClient api,
        CancellationToken ct)
    {
        if (snapshots is not null)
        {
            var snapshot = await snapshots.LoadWildberriesSourceAsync<WbApiRefreshSnapshot>(store.Id, ct)
                ?? throw new InvalidOperationException("Каталог WB ожидает обновления карточек.");
            // A snapshot not yet refreshed for products is treated like a missing snapshot and
            // throws the same error, while its prices may be null.
            if (!snapshot.RefreshedAt.ContainsKey(WbApiDataSource.Products))
                throw new InvalidOperationException("Каталог WB ожидает обновления карточек.");
            return (snapshot.Products ?? [], snapshot.Prices);
        }

        // Both requests start before either is awaited, so they run together; a card failure
        // propagates, while a price failure gives null.
        var cards = api.GetSupplyProductsAsync(token, cancellationToken: ct);
        var prices = OptionalPricesAsync(api, token, ct);
        await Task.WhenAll(cards, prices);
        return (await cards, await prices);
    }

    private static async Task<IReadOnlyList<ProductPriceInfo>?> OptionalPricesAsync(
        WbApiClient api,
        string token,
        CancellationToken ct)
    {
        // Cancellation still propagates, but any other price error is swallowed so that prices
        // stay optional.
        try
        {
            return await api.GetProductPricesAsync(token, cancellationToken: ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }
}
