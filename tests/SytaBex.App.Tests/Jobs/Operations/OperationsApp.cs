/*
 * Sets up an isolated app environment for the operations tests. The constructor points
 * XDG_DATA_HOME at a temporary folder before any store is created, so the data store and
 * everything built over it live there. Dispose restores the previous value and deletes the folder.
 * All HTTP clients share one stub handler, whose Requests the tests read back. AddWbStoreAsync
 * writes a WB store, its token and a WB snapshot, then hydrates the catalog as launch does; the
 * factory methods build further services over the same stores, handler and token vault.
 */
using SelmeBex.Domain.Integrations;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.SupplyExcel;
using SelmeBex.Services;
using SelmeBex.Services.Advertising;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Api;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.MarketplaceReferences;
using SelmeBex.Services.Persistence;
using SelmeBex.Services.Pricing;
using SelmeBex.Services.Security;
using SelmeBex.Services.Supplies;
using SelmeBex.Services.Synchronization;
using SelmeBex.Services.Tables;
using SytaBex.App.Tests.TestSupport;

namespace SytaBex.App.Tests.Jobs.Operations;

/// <summary>
/// StoreCatalogService is static and reads DurableAppDataStore.CreateDefault(), so these tests run
/// alone, each with its own LocalApplicationData.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class OperationsCollection
{
    /// <summary>
    /// Every test class in these files joins this collection by this name.
    /// </summary>
    public const string Name = "Operations jobs";
}

/// <summary>
/// The stores and services App.OnLaunched builds for the operations pages, over a temporary
/// LocalApplicationData (XDG_DATA_HOME) and one stub HTTP handler for every marketplace client.
/// </summary>
internal sealed class OperationsApp : IDisposable
{
    /// <summary>
    /// Read when the object is created, before the constructor body replaces the value.
    /// </summary>
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly TempFolder _home = new();

    public OperationsApp(Func<HttpRequestMessage, HttpResponseMessage>? answer = null)
    {
        // Must come before DurableAppDataStore.CreateDefault; the assertion below checks this
        // through the root path.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home.Path);
        // Without an answer function, every request gets an empty JSON object.
        Http = new StubHttpHandler(answer ?? (_ => StubHttpHandler.Json("{}")));
        Data = DurableAppDataStore.CreateDefault();
        Assert.StartsWith(_home.Path, Data.RootDirectory);
        Analytics = MarketplaceAnalyticsStore.CreateDefault(Data);
        References = MarketplaceReferenceDataStore.CreateDefault(Data);
        Snapshots = OperationalSnapshotService.CreateDefault(Data);
        Preferences = new UserPreferencesService(Data);
        Images = new MarketplaceProductImageCacheService(Path.Combine(Data.CacheDirectory, "ProductImages"));
        // The cards store's database also backs the seller price history below.
        var cards = MarketplaceProductCardStore.CreateDefault(Data);
        // Tokens has an auto-property initializer, which runs before this constructor body, so it
        // is already set here.
        Catalog = new MarketplaceProductCatalogService(Tokens, Wb(),
            new OzonProductCatalogApiService(Client()), new OzonPricePromotionApiService(Client()), Images, cards,
            new OzonCatalogRefreshOwner(Analytics, new OzonProductCatalogApiService(Client()), TimeProvider.System,
                new SyncDiagnostics(Path.Combine(Data.RootDirectory, "Diagnostics")), new OzonPricePromotionApiService(Client()), References),
            Snapshots, new MarketplaceSellerPriceHistoryStore(cards.DatabasePath));
        Tables = new TableLayoutService(Data);
    }

    public StubHttpHandler Http { get; }
    public DurableAppDataStore Data { get; }
    public TokenVaultService Tokens { get; } = new();
    public MarketplaceAnalyticsStore Analytics { get; }
    public MarketplaceReferenceDataStore References { get; }
    public OperationalSnapshotService Snapshots { get; }
    public UserPreferencesService Preferences { get; }
    public MarketplaceProductImageCacheService Images { get; }
    public MarketplaceProductCatalogService Catalog { get; }
    public TableLayoutService Tables { get; }

    /// <summary>
    /// With disposeHandler false, disposing one client leaves the shared stub handler usable by the
    /// others.
    /// </summary>
    public HttpClient Client() => new(Http, disposeHandler: false);

    public WbApiClient Wb() => new(Client());

    /// <summary>
    /// Uses the analytics cache when it has any rows, and the plain catalog cache otherwise; the
    /// third delegate does nothing.
    /// </summary>
    public OzonSupplyAcceptanceSource OzonSupplySource() => new(References,
        storeId => Catalog.GetAnalyticsCached(storeId) is { Count: > 0 } analytics ? analytics : Catalog.GetCached(storeId),
        (_, _, _) => Task.CompletedTask);

    /// <summary>
    /// Budget records go into a settings store over the snapshot database.
    /// </summary>
    public WbAdvertisingBudgetService Budgets() => new(Wb(),
        new WbAdvertisingBudgetStore(new SqliteApplicationSettingsStore(Snapshots.DatabasePath)), Snapshots, StoreCatalogService.GetStores, Tokens.Load);

    /// <summary>A WB store with its key, and the cards and running campaign 77 the WB sync stores, hydrated as at launch.</summary>
    public async Task<StoreProfile> AddWbStoreAsync(params SupplyProductCard[] cards)
    {
        // Other tests expect the id "wb-1" and the token "wb-token" in their requests and saved
        // text.
        var store = StoreCatalogService.SaveStore("wb-1", "Магазин WB", null);
        Tokens.Save(store.Id, "wb-token");
        var now = DateTimeOffset.UtcNow;
        // Products and prices are marked as refreshed now, stocks are empty, and campaign 77 is
        // the only campaign.
        await Snapshots.SaveWildberriesSourceAsync(store.Id, new WbApiRefreshSnapshot
        {
            StoreId = store.Id,
            Products = cards,
            Prices = [.. cards.Select(card => new SelmeBex.Domain.Operational.ProductPriceInfo
                { NmId = card.NmId, VendorCode = card.VendorCode, Price = 2000, DiscountedPrice = 1500, DiscountPercent = 25 })],
            Stocks = [],
            AdvertisingCampaigns = [new() { Id = 77, Name = "Платья", Status = 9 }],
            RefreshedAt = new Dictionary<WbApiDataSource, DateTimeOffset> { [WbApiDataSource.Products] = now, [WbApiDataSource.Prices] = now },
        }, now);
        // Loads the saved snapshot into the catalog, so later catalog reads in the tests see these
        // cards.
        await Catalog.HydrateFromDatabaseAsync(StoreCatalogService.GetStores());
        return store;
    }

    /// <summary>
    /// Card(101, ...) gives vendor code ART-101, chrt id 1010 and one size 42 with the given
    /// barcode.
    /// </summary>
    public static SupplyProductCard Card(int nmId, string barcode) => new()
    {
        NmId = nmId, VendorCode = $"ART-{nmId}", Title = $"Товар {nmId}", PhotoUrl = $"ms-appx:///Assets/{nmId}.png",
        Sizes = [new SupplyProductSize { ChrtId = nmId * 10, TechSize = "42", WbSize = "42", Barcodes = [barcode] }],
    };

    public void Dispose()
    {
        // The catalog is disposed before the folder that holds its data is removed.
        Catalog.Dispose();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        _home.Dispose();
    }
}
