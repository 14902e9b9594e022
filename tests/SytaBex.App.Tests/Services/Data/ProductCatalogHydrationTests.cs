/*
 * Checks that hydrating the product catalog from the local database rebuilds each store's caches
 * without any network call. A Wildberries store with a stored refresh snapshot gets its price
 * catalog, analytics catalog, saved cards and cabinet price from that snapshot. A second store
 * with only saved cards keeps them in its analytics cache. The catalog service is wired to real
 * stores over a temporary folder and to an HTTP stub, whose request log shows whether any request
 * went out.
 */
using System.Net;
using SelmeBex.Domain.Integrations;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.SupplyExcel;
using SelmeBex.Services;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Api;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.MarketplaceReferences;
using SelmeBex.Services.Persistence;
using SelmeBex.Services.Pricing;
using SelmeBex.Services.Security;
using SelmeBex.Services.Synchronization;
using SytaBex.App.Tests.TestSupport;

namespace SytaBex.App.Tests.Services.Data;

public sealed class ProductCatalogHydrationTests : TempFolderTest
{
    [Fact]
    public async Task Hydrate_BuildsWbCatalogFromStoredSnapshot_AndFallsBackToSavedCards()
    {
        var data = new DurableAppDataStore(Folder);
        // Every request would get 404, and it would also be recorded in handler.Requests, which
        // the test expects to stay empty.
        var handler = new StubHttpHandler(_ => new HttpResponseMessage(HttpStatusCode.NotFound));
        var http = new HttpClient(handler);
        var snapshots = OperationalSnapshotService.CreateDefault(data);
        var cards = MarketplaceProductCardStore.CreateDefault(data);
        var catalog = new MarketplaceProductCatalogService(new TokenVaultService(data.RootDirectory), new WbApiClient(http),
            new OzonProductCatalogApiService(http), new OzonPricePromotionApiService(http),
            new MarketplaceProductImageCacheService(Path.Combine(data.CacheDirectory, "ProductImages")), cards,
            new OzonCatalogRefreshOwner(MarketplaceAnalyticsStore.CreateDefault(data), new OzonProductCatalogApiService(http),
                TimeProvider.System, new SyncDiagnostics(Path.Combine(data.RootDirectory, "Diagnostics")),
                new OzonPricePromotionApiService(http), MarketplaceReferenceDataStore.CreateDefault(data)),
            snapshots, new MarketplaceSellerPriceHistoryStore(cards.DatabasePath));
        var wb = new StoreProfile { Id = "wb", Name = "WB", Marketplace = MarketplaceKind.Wildberries };
        var offline = new StoreProfile { Id = "wb-offline", Name = "WB 2", Marketplace = MarketplaceKind.Wildberries };
        // Builds a card whose chrtId, vendor code and title come from nmId; for example, 111 gives
        // chrtId 1110 and vendor code A-111.
        SupplyProductCard Card(int nmId) => new()
        {
            NmId = nmId, VendorCode = $"A-{nmId}", Title = $"Товар {nmId}", PhotoUrl = "https://img/1.webp",
            Sizes = [new SupplyProductSize { ChrtId = nmId * 10, TechSize = "42", Barcodes = ["2000000000012"] }]
        };
        var now = DateTimeOffset.UtcNow;
        await snapshots.SaveWildberriesSourceAsync(wb.Id, new WbApiRefreshSnapshot
        {
            StoreId = wb.Id,
            Products = [Card(111), Card(222)],
            // 222 has no positive price: it stays out of the price catalog but in the analytics one.
            Prices = [new ProductPriceInfo { NmId = 111, Price = 1000m, DiscountedPrice = 700m }, new ProductPriceInfo { NmId = 111, Price = 1000m, DiscountedPrice = 900m }],
            RefreshedAt = new Dictionary<WbApiDataSource, DateTimeOffset> { [WbApiDataSource.Products] = now }
        }, now);
        // Only the second store gets saved cards, and it has no snapshot.
        await cards.SaveAsync(offline.Id, [new MarketplaceCatalogProduct { StoreId = offline.Id, Marketplace = MarketplaceKind.Wildberries, ProductId = "333" }], now);

        await catalog.HydrateFromDatabaseAsync([wb, offline]);

        var priced = Assert.Single(catalog.GetCached(wb.Id));
        // Product 111 has two price entries with discounted prices 700 and 900 off the same base
        // of 1000, and the expected current price of 800 lies midway between them.
        Assert.Equal(("111", 800m, 1000m), (priced.ProductId, priced.CurrentPrice, priced.BasePrice));
        Assert.Equal(["111", "222"], catalog.GetAnalyticsCached(wb.Id).Select(product => product.ProductId));
        // Hydration also writes the snapshot's products into the card store for the first store.
        Assert.Equal(["111", "222"], (await cards.LoadAsync(wb.Id)).Select(product => product.ProductId));
        // The cabinet price for nmId 111 equals the current price in the price cache.
        Assert.Equal(800m, catalog.GetCabinetPrice(wb.Id, 111));
        // A store without a stored snapshot keeps the cards saved earlier; hydration reads no network.
        Assert.Empty(catalog.GetCached(offline.Id));
        Assert.Equal("333", Assert.Single(catalog.GetAnalyticsCached(offline.Id)).ProductId);
        Assert.Empty(handler.Requests);
    }
}
