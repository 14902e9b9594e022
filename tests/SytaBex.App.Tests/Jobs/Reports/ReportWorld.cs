/*
 * Builds, in one constructor, the stores and services the report tests use. HOME and XDG_DATA_HOME
 * are pointed at a temporary folder before anything reads the default data store, so every
 * database and export lands inside that folder. Each service that calls HTTP gets its own client
 * from Client(), and all of those clients share one stub handler. SeedAsync and SeedOzonStoreAsync
 * put analytics periods in place the way a sync would. Dispose restores the variables and deletes
 * the folder. The collection definition below keeps tests marked with the same name from running
 * in parallel, because the variables belong to the whole process.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services;
using SelmeBex.Services.Advertising;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Api;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.MarketplaceReferences;
using SelmeBex.Services.Operational;
using SelmeBex.Services.Persistence;
using SelmeBex.Services.Pricing;
using SelmeBex.Services.Security;
using SelmeBex.Services.Supplies;
using SelmeBex.Services.Synchronization;
using SelmeBex.Services.Tables;
using SelmeBex.Services.Warehouse;
using SytaBex.App.Tests.TestSupport;

namespace SytaBex.App.Tests.Jobs.Reports;

/// <summary>
/// The stores and services App.OnLaunched builds, in its order, over a temporary data folder.
/// The static store catalog and the services built without a data store read
/// DurableAppDataStore.CreateDefault(), and exports go to ~/Downloads: HOME and XDG_DATA_HOME point
/// them at the folder, so the tests of this collection run alone.
/// </summary>
public sealed class ReportWorld : IDisposable
{
    /// <summary>
    /// Collection name used both by the definition at the end of this file and by each test class
    /// marked with it.
    /// </summary>
    public const string Name = "SytaBex data folder";
    /// <summary>
    /// Deleted on Dispose, and every path in this class is built under it.
    /// </summary>
    private readonly TempFolder _folder = new();
    /// <summary>
    /// Answers every request of every client that Client() creates.
    /// </summary>
    private readonly StubHttpHandler _http;
    /// <summary>
    /// Field initializers run before the constructor body, so these are the process's values from
    /// before the redirect. Dispose writes them back, and a variable that was unset comes back as
    /// null, which removes it again.
    /// </summary>
    private readonly Dictionary<string, string?> _previous = new[] { "HOME", "XDG_DATA_HOME" }
        .ToDictionary(name => name, Environment.GetEnvironmentVariable);

    /// <summary>
    /// With no answer given, every request gets an empty JSON object.
    /// </summary>
    public ReportWorld(Func<HttpRequestMessage, HttpResponseMessage>? answer = null)
    {
        Environment.SetEnvironmentVariable("HOME", _folder.Path);
        // Creates folder/share at once and points XDG_DATA_HOME at its full path.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_folder.Path, "share")).FullName);
        _http = new StubHttpHandler(answer ?? (_ => StubHttpHandler.Json("{}")));
        // Must follow both SetEnvironmentVariable calls; if it ran earlier, it would resolve the
        // real data folder instead of the temporary one.
        Data = DurableAppDataStore.CreateDefault();
        // Ordinal prefix check on the resolved root: if the redirect did not take effect, the
        // world throws here before any store writes outside the temporary folder.
        if (!Data.RootDirectory.StartsWith(_folder.Path, StringComparison.Ordinal))
            throw new InvalidOperationException("Папка данных не перенаправлена: " + Data.RootDirectory);
        Diagnostics = new SyncDiagnostics(Path.Combine(Data.RootDirectory, "Diagnostics"));
        Analytics = MarketplaceAnalyticsStore.CreateDefault(Data);
        References = MarketplaceReferenceDataStore.CreateDefault(Data);
        Snapshots = OperationalSnapshotService.CreateDefault(Data);
        Preferences = new UserPreferencesService(Data);
        Tokens = new TokenVaultService();
        Statuses = new ApiSynchronizationStatusService(Diagnostics);
        Cards = MarketplaceProductCardStore.CreateDefault(Data);
        // Kept in the Cards database and handed to both Catalog and Operational, so the two share
        // one price history.
        var priceHistory = new MarketplaceSellerPriceHistoryStore(Cards.DatabasePath);
        // Built before Catalog, which takes it as a dependency.
        CatalogRefresh = new OzonCatalogRefreshOwner(Analytics, new OzonProductCatalogApiService(Client()), TimeProvider.System,
            Diagnostics, new OzonPricePromotionApiService(Client()), References);
        Catalog = new MarketplaceProductCatalogService(Tokens, new WbApiClient(Client()),
            new OzonProductCatalogApiService(Client()), new OzonPricePromotionApiService(Client()),
            new MarketplaceProductImageCacheService(Path.Combine(Data.CacheDirectory, "ProductImages")), Cards,
            CatalogRefresh, Snapshots, priceHistory);
        Tables = new TableLayoutService(Data);
        PaidStorage = WbPaidStorageHistoryStore.CreateDefault(Data);
        // These history stores are attached to Analytics as properties after it exists, not passed
        // to its factory.
        Analytics.PaidStorageHistory = PaidStorage;
        Analytics.OzonPlacementHistory = OzonPlacementHistoryStore.CreateDefault(Data);
        DailyMetrics = MarketplaceDailyMetricsStore.CreateDefault(Data);
        Analytics.SalesFunnelHistory = WbSalesFunnelHistoryStore.CreateDefault(Data);
        SupplyCosts = new OzonSupplyCostContextService(OzonSupplyAcceptanceSource.ForReading(References), Cards);
        AdvertisingHistory = new AdvertisingHistoryStore(Analytics.DatabasePath);
        // The advertising control settings live in the Snapshots database, while Deliveries below
        // keep theirs in the Analytics database: two settings stores over two files.
        OzonAdvertising = new OzonAdvertisingDatabaseService(Snapshots, AdvertisingHistory,
            new OzonAdvertisingControlStore(new SqliteApplicationSettingsStore(Snapshots.DatabasePath)), Analytics, Preferences, SupplyCosts);
        Deliveries = new OzonDeliveryStore(new SqliteApplicationSettingsStore(Analytics.DatabasePath));
        // Takes most of the stores above, so it is built last.
        Operational = new OperationalDatabaseReportService(Analytics, Snapshots, Preferences, DailyMetrics,
            SupplyAcceptanceSqliteStore.CreateDefault(Data), PaidStorage, OzonAdvertising, Catalog, References,
            WbDailyStockHistoryStore.CreateDefault(Data), priceHistory, SupplyCosts, Deliveries);
    }

    public DurableAppDataStore Data { get; }
    public SyncDiagnostics Diagnostics { get; }
    public MarketplaceAnalyticsStore Analytics { get; }
    public MarketplaceReferenceDataStore References { get; }
    public OperationalSnapshotService Snapshots { get; }
    public UserPreferencesService Preferences { get; }
    public TokenVaultService Tokens { get; }
    public ApiSynchronizationStatusService Statuses { get; }
    public MarketplaceProductCardStore Cards { get; }
    public OzonCatalogRefreshOwner CatalogRefresh { get; }
    public MarketplaceProductCatalogService Catalog { get; }
    public TableLayoutService Tables { get; }
    public WbPaidStorageHistoryStore PaidStorage { get; }
    public MarketplaceDailyMetricsStore DailyMetrics { get; }
    public OzonSupplyCostContextService SupplyCosts { get; }
    public AdvertisingHistoryStore AdvertisingHistory { get; }
    public OzonAdvertisingDatabaseService OzonAdvertising { get; }
    public OzonDeliveryStore Deliveries { get; }
    public OperationalDatabaseReportService Operational { get; }

    /// <summary>
    /// Where exports land once HOME is redirected; the path is only computed here, not created.
    /// </summary>
    public string Downloads => Path.Combine(_folder.Path, "Downloads");

    /// <summary>
    /// disposeHandler: false lets a caller dispose its client without disposing the shared stub
    /// handler.
    /// </summary>
    public HttpClient Client() => new(_http, disposeHandler: false);

    /// <summary>Stores a completed period the way the analytics sync does: queued, claimed, completed.</summary>
    public async Task SeedAsync(StoreProfile store, DateOnly from, DateOnly to, MarketplaceRawAnalyticsSnapshot snapshot)
    {
        // One instant stamps all three steps.
        var now = DateTimeOffset.UtcNow;
        await Analytics.RequestAsync(store, from, to, now);
        // Claims exactly the store and period just requested; a null claim means nothing was
        // queued, and seeding stops with an exception.
        var period = await Analytics.ClaimNextAsync(now, store.Id, from, to) ?? throw new InvalidOperationException("Период не поставлен в очередь.");
        // The with copy overwrites the snapshot's store and period fields with the arguments, so a
        // Kettle built for any month is filed under this store and these dates.
        await Analytics.CompleteAsync(period, snapshot with { StoreId = store.Id, StoreName = store.Name, Marketplace = store.Marketplace, From = from, To = to }, now);
    }

    /// <summary>
    /// An Ozon store without tax, a unit cost of 1000 for SKU 111, and the kettle's figures for the
    /// first ten days of last month and the ten days before them.
    /// </summary>
    public async Task<(StoreProfile Store, DateOnly From, DateOnly To)> SeedOzonStoreAsync()
    {
        // Static call that writes to the store catalog of the default data folder, which the
        // constructor has redirected.
        var store = StoreCatalogService.SaveStore("ozon-1", "Озон", null, MarketplaceKind.Ozon, clientId: "42",
            taxSystem: "NoTax", taxRatePercent: 0, vatRatePercent: 0);
        var today = DateOnly.FromDateTime(DateTime.Today);
        // On any day of a month, from is the first of the previous month and to is the tenth of
        // it, a ten-day span.
        var from = new DateOnly(today.Year, today.Month, 1).AddMonths(-1);
        var to = from.AddDays(9);
        // Unit costs are given as text: product 111, the kettle, costs 1000.
        await Preferences.UpdateAsync(preferences => preferences with { UnitCostsText = "111;1000" });
        await SeedAsync(store, from, to, Kettle(from, orders: 5, units: 4, revenue: 10000, payout: 8000));
        // The ten days just before from, which are the last ten days of the month before it;
        // PeriodStart is the first of that month.
        await SeedAsync(store, from.AddDays(-10), from.AddDays(-1), Kettle(from.AddMonths(-1), orders: 2, units: 2, revenue: 4000, payout: 3000));
        return (store, from, to);
    }

    /// <summary>
    /// One Ozon profitability row for product 111. Buyouts equal units, and the commission is
    /// revenue minus payout, so 10000 and 8000 give 2000.
    /// </summary>
    public static MarketplaceRawAnalyticsSnapshot Kettle(DateOnly month, int orders, int units, decimal revenue, decimal payout) => new()
    {
        OzonInputs =
        [
            new OzonProfitabilityInput
            {
                ProductId = "111", ProductName = "Чайник", Article = "CH-1", PeriodStart = month, Orders = orders, Units = units,
                Buyouts = units, OrderRevenue = revenue, RealizationAmount = revenue, Commission = revenue - payout,
                Payout = payout, HasFinancialData = true
            }
        ]
    };

    public void Dispose()
    {
        // The only service disposed here, and it goes first, while the redirected folder still
        // exists.
        Catalog.Dispose();
        foreach (var (name, value) in _previous) Environment.SetEnvironmentVariable(name, value);
        // Removed last, after the environment variables are restored.
        _folder.Dispose();
    }
}

/// <summary>Runs its tests alone, as they move the default data folder of the whole process.</summary>
[CollectionDefinition(ReportWorld.Name, DisableParallelization = true)]
public sealed class DataFolderCollection;
