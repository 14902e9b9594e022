/*
 * Builds the whole application at launch and tears it down when the main window closes. OnLaunched
 * first runs the startup update step and exits if it reports true. Otherwise it creates the
 * durable data store, diagnostics, HTTP clients, stores, sync services, advertising coordinators
 * and the main window. The window receives factory delegates, so pages and their view models are
 * built when it invokes them rather than up front. Long-lived objects are kept in fields, and
 * MainWindow_Closed disposes them in a fixed order. Licensing, updates and the three background
 * coordinators are started only after the window is wired up and assigned.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelmeBex.Composition;
using SelmeBex.Controls;
using SelmeBex.Domain.Integrations;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Pages;
using SelmeBex.Services;
using SelmeBex.Services.Advertising;
using SelmeBex.Services.Api;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.MarketplaceReferences;
using SelmeBex.Services.Pricing;
using SelmeBex.Services.Operational;
using SelmeBex.Services.Persistence;
using SelmeBex.Services.Security;
using SelmeBex.Services.SearchMonitoring;
using SelmeBex.Services.Synchronization;
using SelmeBex.Services.SupplyExcel;
using SelmeBex.Services.Support;
using SelmeBex.Services.Tables;
using SelmeBex.Services.UnitEconomics;
using SelmeBex.Services.Updates;
using SelmeBex.Services.Warehouse;
using SelmeBex.Services.Supplies;
using SelmeBex.ViewModels;
using System.Net.Http.Headers;
using System.Reflection;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;

namespace SelmeBex;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : Application, Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
{
    /// <summary>
    /// Fields hold the objects that must outlive OnLaunched so that MainWindow_Closed can dispose
    /// them and set them to null; objects captured only by local lambdas are released through the
    /// background coordinator's disposables list instead.
    /// </summary>
    private Window? _window;
    /// <summary>
    /// The two search clients are fields because they need AttachWindow with the window handle and
    /// dispatcher, which exist only after MainWindow is constructed.
    /// </summary>
    private OzonSearchClient? _ozonSearchClient;
    private WbBrowserSearchClient? _wbBrowserSearchClient;
    private PriceMonitoringService? _priceMonitoringService;
    private ManualMarketplacePriceService? _manualMarketplacePriceService;
    private PriceMonitoringViewModel? _priceMonitoringViewModel;
    private WbAdvertisingAutomationService? _wbAdvertisingAutomationService;
    private WbAdvertisingAutomationCoordinator? _wbAdvertisingAutomationCoordinator;
    private OzonAdvertisingControlCoordinator? _ozonAdvertisingControlCoordinator;
    private MarketplaceProductCatalogService? _productCatalogService;
    private ApplicationBackgroundCoordinator? _backgroundCoordinator;
    private InitialStoreSyncProgressService? _initialStoreSyncProgressService;
    private InitialStoreSyncProgressViewModel? _initialStoreSyncProgressViewModel;
    private FeedbackApiClient? _feedbackApiClient;
    /// <summary>
    /// Only cleared on close, never disposed; the exception handlers keep their own captured
    /// reference to the same journal.
    /// </summary>
    private AppDiagnosticsJournal? _diagnosticsJournal;

    public App()
    {
        // Loads the XAML-declared application resources before any window or page is created.
        InitializeComponent();
    }

#pragma warning disable CA1506
    /// <summary>
    /// Composition root: every service is created here in dependency order, so a new service must
    /// be constructed after everything it takes and before the factory or coordinator that uses it.
    /// </summary>
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        var startupCommandLine = Environment.GetCommandLineArgs();
        // Tray launch is decided from the raw process command line; it later decides whether the
        // window is activated immediately.
        var launchedInTray = WindowsStartupService.IsTrayLaunch(startupCommandLine);

        // When the startup update step reports true, the app exits before any data store, HTTP
        // client or window exists, so nothing needs disposing on this path.
        if (await UpdateStartupComposition.TryInstallAsync(launchedInTray))
        {
            Exit();
            return;
        }

        // All persistent paths below derive from this store's RootDirectory or CacheDirectory,
        // e.g. the Diagnostics folder and the ProductImages cache.
        var durableDataStore = DurableAppDataStore.CreateDefault();
        var syncDiagnostics = new SyncDiagnostics(Path.Combine(durableDataStore.RootDirectory, "Diagnostics"));

        // Every client created by the two local factories is added to this scope, and the scope is
        // passed in the background coordinator's disposables list, so these clients live until
        // that coordinator is disposed on window close.
        var syncHttpClients = new SyncResourceScope();
        // Each call creates a new Ozon seller API client with its own timeout; the default is 3
        // minutes, and CreateSyncHttpClient(2) gives a 2-minute client as used for the seller
        // stock API.
        HttpClient CreateSyncHttpClient(int minutes = 3)
        {
            var client = OzonSellerApiHttp.Create(
                TimeSpan.FromMinutes(minutes),
                syncDiagnostics);
            syncHttpClients.Add(client);
            return client;
        }

        // Plain HttpClient wrapped in the diagnostics handler; callers always pass the timeout,
        // e.g. 1 minute for licensing, 2 for WB budgets, 5 for Ozon performance and 10 for WB API
        // clients.
        HttpClient CreateWbIdentityHttpClient(int minutes)
        {
            var client = new HttpClient(new SyncDiagnosticsHttpHandler(syncDiagnostics))
            {
                Timeout = TimeSpan.FromMinutes(minutes),
            };
            syncHttpClients.Add(client);
            return client;
        }

        var updates = new UpdatesComposition();
        // The last argument is a delegate, so licensing reads updates.CanRunWork at the moment it
        // checks, not the value at construction.
        var licensing = new LicensingComposition(
            durableDataStore,
            CreateWbIdentityHttpClient(1),
            updates.ViewModel,
            () => updates.CanRunWork);
        // Runs after licensing is composed but before any store's CreateDefault, so the stores
        // below open data that has already been migrated.
        new AppDataMigrationService(durableDataStore).MigrateAll();
        var analyticsStore = MarketplaceAnalyticsStore.CreateDefault(durableDataStore);
        var accrualCache = OzonAccrualCache.CreateDefault(durableDataStore);
        var marketplaceReferenceStore = MarketplaceReferenceDataStore.CreateDefault(durableDataStore);
        var operationalSnapshotStore = OperationalSnapshotService.CreateDefault(durableDataStore);
        var preferencesService = new UserPreferencesService(durableDataStore);
        var windowsStartupService = WindowsStartupService.CreateDefault();
        // Any failure while refreshing the Windows startup command is swallowed so launch
        // continues.
        try { windowsStartupService.EnsureCommandUpToDate(); } catch { }
        var tokenVaultService = new TokenVaultService();
        var wbPromotionStatistics = new WbPromotionStatisticsGateway();
        var productImageCacheService = new MarketplaceProductImageCacheService(Path.Combine(durableDataStore.CacheDirectory, "ProductImages"));
        var productCardStore = MarketplaceProductCardStore.CreateDefault(durableDataStore);
        // The seller price history shares the product card database file rather than having its
        // own.
        var sellerPriceHistoryStore = new MarketplaceSellerPriceHistoryStore(productCardStore.DatabasePath);
        var apiSynchronizationStatusService = new ApiSynchronizationStatusService(syncDiagnostics);
        // One clock instance is handed to every sync component, so they all share the same notion
        // of current time.
        var syncClock = TimeProvider.System;
        // Sync checkpoints are stored in the analytics database file.
        var ozonSyncRunner = new SyncSourceRunner(
            new SyncCheckpointStore(analyticsStore.DatabasePath),
            apiSynchronizationStatusService,
            syncClock);
        // A single refresh owner is shared by the product catalog service and the Ozon refresh
        // service created later.
        var ozonCatalogRefresh = new OzonCatalogRefreshOwner(
            analyticsStore,
            new OzonProductCatalogApiService(CreateSyncHttpClient()),
            syncClock,
            syncDiagnostics,
            new OzonPricePromotionApiService(CreateSyncHttpClient()),
            marketplaceReferenceStore);
        // Stored in a field for disposal, then copied to a non-nullable local that all later
        // lambdas capture.
        _productCatalogService = new MarketplaceProductCatalogService(tokenVaultService, new WbApiClient(CreateWbIdentityHttpClient(10)),
            new OzonProductCatalogApiService(CreateSyncHttpClient()), new OzonPricePromotionApiService(CreateSyncHttpClient()),
            productImageCacheService, productCardStore,
            ozonCatalogRefresh, operationalSnapshotStore, sellerPriceHistoryStore);
        var productCatalogService = _productCatalogService;
        var catalogStores = StoreCatalogService.GetStores();
        // Hydration from the local database runs on the thread pool and is not awaited; a faulted
        // task here reaches the UnobservedTaskException handler registered below only when the
        // task is finalized.
        _ = Task.Run(() => productCatalogService.HydrateFromDatabaseAsync(catalogStores));
        _ozonSearchClient = new OzonSearchClient();
        _wbBrowserSearchClient = new WbBrowserSearchClient();
        // Price monitoring combines the WB and Ozon search clients with the catalog service for
        // product data.
        _priceMonitoringService = new PriceMonitoringService(
            new PriceMonitoringStore(durableDataStore),
            new WbPriceSearchClient(),
            _ozonSearchClient,
            new WbCardPriceClient(),
            productCatalogService,
            _wbBrowserSearchClient);
        _manualMarketplacePriceService = new ManualMarketplacePriceService(
            tokenVaultService,
            new WbApiClient(CreateWbIdentityHttpClient(10)),
            new OzonPricePromotionApiService(CreateSyncHttpClient()));
        var tableLayoutService = new TableLayoutService(durableDataStore);
        // The PricePromotionPage factory reads this field later with a null-forgiving operator, so
        // it must be assigned before the window can invoke that factory.
        _priceMonitoringViewModel = new PriceMonitoringViewModel(
            _priceMonitoringService,
            _manualMarketplacePriceService,
            productCatalogService,
            tableLayoutService);

        // A separate token vault instance for advertising; it is passed to WB automation, Ozon
        // control, both budget services, bulk operations and campaign catalog sync.
        var wbAdvertisingTokenVault = new TokenVaultService();
        var wbAdvertisingStore = new WbAdvertisingAutomationStore(preferencesService);
        // One WB client with a 10-minute timeout is shared by the automation service, its data
        // service and the search-cluster service.
        var wbAdvertisingClient = new WbApiClient(CreateWbIdentityHttpClient(10));

        _wbAdvertisingAutomationService = new WbAdvertisingAutomationService(
            wbAdvertisingStore,
            wbAdvertisingTokenVault,
            preferencesService,
            wbAdvertisingClient,
            new WbAdvertisingAutomationDataService(
                wbAdvertisingClient,
                new CbrExchangeRateService(),
                wbPromotionStatistics),
            new WbSearchClusterAutomationService(wbAdvertisingClient));
        // The licensing check is a delegate, so the coordinator sees licensing changes made after
        // startup.
        _wbAdvertisingAutomationCoordinator = new WbAdvertisingAutomationCoordinator(
            _wbAdvertisingAutomationService,
            () => licensing.CanRunWork);

        // Assigned to both the field and a local; the handlers capture the local, so they keep
        // recording even after the field is nulled on close.
        var diagnosticsJournal = _diagnosticsJournal = new AppDiagnosticsJournal(apiSynchronizationStatusService);
        // Every UI-thread unhandled exception is recorded; only those classified as network
        // failures are marked handled, so all others keep the default outcome.
        UnhandledException += (_, args) =>
        {
            diagnosticsJournal.RecordException("Приложение", args.Exception);

            // Временная недоступность провайдера не должна завершать процесс:
            // UI остаётся в последнем рабочем состоянии.
            if (NetworkFailurePolicy.IsNetworkFailure(args.Exception))
                args.Handled = true;
        };
        // Faulted tasks that were never awaited are recorded and then marked observed.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            diagnosticsJournal.RecordException("Фоновая задача", args.Exception);
            args.SetObserved();
        };
        var feedbackApiClient = _feedbackApiClient = new FeedbackApiClient();
        var desktopNotifications = new DesktopNotificationService();
        // Registration happens before the Show delegate is handed to the progress service and the
        // window.
        desktopNotifications.EnsureRegistered();
        var initialStoreSyncProgressService = _initialStoreSyncProgressService = new InitialStoreSyncProgressService(
            apiSynchronizationStatusService,
            desktopNotifications.Show);
        var initialStoreSyncProgressViewModel = _initialStoreSyncProgressViewModel =
            new InitialStoreSyncProgressViewModel(initialStoreSyncProgressService);
        // The plan is built from the current store list and today's local date; the same plan
        // instance is begun here and later given to the sync job executor.
        var startupSyncPlan = StartupSyncPlan.Create(StoreCatalogService.GetStores(), DateOnly.FromDateTime(DateTime.Today));
        initialStoreSyncProgressService.Begin(startupSyncPlan);
        // Shared 10-minute WB client for paid storage, keywords, supply acceptance, WB refresh,
        // stock history and advertising backfill.
        var wbApiClient = new WbApiClient(CreateWbIdentityHttpClient(10));
        var wbPaidStorageStore = WbPaidStorageHistoryStore.CreateDefault(durableDataStore);
        var wbStockHistoryStore = WarehouseStockHistoryStore.CreateDefault(durableDataStore);
        var wbDailyStockHistoryStore = WbDailyStockHistoryStore.CreateDefault(durableDataStore);
        var warehouseOfficeMetricsStore = WarehouseOfficeMetricsStore.CreateDefault(durableDataStore);
        var wbPaidStorageHistoryService = new WbPaidStorageHistoryService(wbApiClient, wbPaidStorageStore);
        // The analytics store receives its history stores through properties; these three
        // assignments happen before any sync service is started by the background coordinator.
        analyticsStore.PaidStorageHistory = wbPaidStorageStore;
        var ozonPlacementHistoryStore = OzonPlacementHistoryStore.CreateDefault(durableDataStore);
        analyticsStore.OzonPlacementHistory = ozonPlacementHistoryStore;
        var marketplaceDailyMetricsStore = MarketplaceDailyMetricsStore.CreateDefault(durableDataStore);
        var wbFunnelHistoryStore = WbSalesFunnelHistoryStore.CreateDefault(durableDataStore);
        analyticsStore.SalesFunnelHistory = wbFunnelHistoryStore;
        var wbKeywordAnalyticsService = new WbKeywordDailyAnalyticsService(wbApiClient);
        var supplyAcceptanceStore = SupplyAcceptanceSqliteStore.CreateDefault(durableDataStore);
        var supplyAcceptanceService = new SupplyAcceptanceService(supplyAcceptanceStore, tokenVaultService, wbApiClient);
        // Budgets get their own 2-minute client and keep settings in the operational snapshot
        // database; the store list and token loading are delegates, so both are read at call time.
        var wbCampaignBudgets = new WbAdvertisingBudgetService(
            new WbApiClient(CreateWbIdentityHttpClient(2)),
            new WbAdvertisingBudgetStore(new SqliteApplicationSettingsStore(operationalSnapshotStore.DatabasePath)),
            operationalSnapshotStore,
            StoreCatalogService.GetStores,
            wbAdvertisingTokenVault.Load);
        // WB refresh aggregates paid storage, funnel, promotion, keyword, supply acceptance,
        // budget and daily stock sources behind one schedule and status service.
        var wbUpdatesService = new WbApiRefreshService(
            preferencesService,
            new TokenVaultService(),
            wbApiClient,
            wbPaidStorageHistoryService,
            wbFunnelHistoryStore,
            wbPromotionStatistics,
            wbKeywordAnalyticsService,
            new WbApiRefreshSchedule(),
            apiSynchronizationStatusService,
            operationalSnapshotStore,
            supplyAcceptanceService,
            wbCampaignBudgets,
            new WbDailyStockHistoryService(wbApiClient, wbDailyStockHistoryStore));
        // Advertising history and the campaign archive both live in the analytics database file.
        var advertisingHistoryStore = new AdvertisingHistoryStore(analyticsStore.DatabasePath);
        var advertisingCampaignArchiveStore = new AdvertisingCampaignArchiveStore(analyticsStore.DatabasePath);
        // Supply cost context reads Ozon acceptances through the read-only source plus product
        // cards; it is shared by advertising, reports, profitability and P&L.
        var ozonSupplyCostContextService = new OzonSupplyCostContextService(
            OzonSupplyAcceptanceSource.ForReading(marketplaceReferenceStore),
            productCardStore);
        // Ozon advertising control settings are stored in the operational snapshot database.
        var ozonAdvertisingControlStore = new OzonAdvertisingControlStore(
            new SqliteApplicationSettingsStore(operationalSnapshotStore.DatabasePath));
        var ozonAdvertisingDatabaseService = new OzonAdvertisingDatabaseService(
            operationalSnapshotStore,
            advertisingHistoryStore,
            ozonAdvertisingControlStore,
            analyticsStore,
            preferencesService,
            ozonSupplyCostContextService);
        // One performance API instance with a 5-minute client and a report queue over advertising
        // history is shared by the control gateway, budgets, Ozon refresh, backfill and campaign
        // catalog sync.
        var ozonPerformanceApiService = new OzonPerformanceApiService(
            CreateWbIdentityHttpClient(5),
            reportQueue: new OzonAdvertisingReportQueue(advertisingHistoryStore, syncClock));
        var ozonAdvertisingControlGateway = new OzonAdvertisingControlGateway(
            ozonPerformanceApiService,
            wbAdvertisingTokenVault);
        var ozonAdvertisingControlService = new OzonAdvertisingControlService(
            ozonAdvertisingControlStore,
            ozonAdvertisingDatabaseService,
            ozonAdvertisingControlGateway,
            StoreCatalogService.GetStores);
        var ozonBudgets = new OzonAdvertisingBudgetService(
            ozonPerformanceApiService,
            ozonAdvertisingDatabaseService,
            wbAdvertisingTokenVault,
            StoreCatalogService.GetStores);
        _ozonAdvertisingControlCoordinator = new OzonAdvertisingControlCoordinator(
            ozonAdvertisingControlService,
            preferencesService,
            () => licensing.CanRunWork);
        var wbAdvertisingDatabaseService = new WbAdvertisingDatabaseService(
            operationalSnapshotStore,
            analyticsStore,
            preferencesService,
            advertisingHistoryStore);
        // Delivery evidence is kept in the analytics database and read back by the operational
        // report service.
        var ozonDeliveryStore = new OzonDeliveryStore(
            new SqliteApplicationSettingsStore(analyticsStore.DatabasePath));
        var ozonDeliverySync = new OzonDeliverySyncService(
            new OzonDeliveryReportApi(CreateSyncHttpClient()),
            ozonDeliveryStore,
            syncClock);
        // The Ozon refresh service receives its own operational report service, built with named
        // arguments; the OperationalViewModel factory below builds a separate one.
        var ozonUpdatesService = new OzonApiRefreshService(
            preferencesService,
            new TokenVaultService(),
            new MarketplaceApiService(
                CreateSyncHttpClient(),
                wbPromotionStatistics,
                accrualCache),
            ozonPerformanceApiService,
            new OzonSellerStockApiService(CreateSyncHttpClient(2)),
            productCatalogService,
            apiSynchronizationStatusService,
            operationalSnapshotStore,
            marketplaceDailyMetricsStore,
            analyticsStore,
            ozonSyncRunner,
            ozonAdvertisingDatabaseService,
            new OperationalDatabaseReportService(
                analyticsStore,
                operationalSnapshotStore,
                preferencesService,
                marketplaceDailyMetricsStore,
                advertisingDatabaseService: ozonAdvertisingDatabaseService,
                productCatalogService: productCatalogService,
                referenceStore: marketplaceReferenceStore,
                wbDailyStockHistoryStore: wbDailyStockHistoryStore,
                sellerPriceHistoryStore: sellerPriceHistoryStore,
                supplyCostContextService: ozonSupplyCostContextService,
                deliveryEvidenceStore: ozonDeliveryStore),
            marketplaceReferenceStore,
            ozonCatalogRefresh,
            ozonDeliverySync);
        // Uses its own MarketplaceApiService but shares the accrual cache with the Ozon refresh
        // service.
        var analyticsSynchronizationService = new MarketplaceAnalyticsSynchronizationService(
            analyticsStore,
            new MarketplaceApiService(
                CreateSyncHttpClient(),
                wbPromotionStatistics,
                accrualCache),
            tokenVaultService,
            preferencesService,
            apiSynchronizationStatusService);
        // Reference sync covers Ozon supplies and commissions and WB commissions and box tariffs;
        // its RefreshOzonAcceptancesAsync is also used by the acceptance source below.
        var referenceSynchronizationService = new MarketplaceReferenceSynchronizationService(
            marketplaceReferenceStore,
            productCatalogService,
            new OzonSupplyApiService(CreateSyncHttpClient()),
            new OzonCategoryCommissionApiService(CreateSyncHttpClient()),
            new WbCategoryCommissionApiService(),
            new WbBoxTariffsApiService(),
            tokenVaultService,
            apiSynchronizationStatusService);

        var wbWarehouseBookService = new WarehouseBookService();
        var supplyPlanningDataService = new SupplyPlanningDataService(
            analyticsStore,
            wbWarehouseBookService,
            operationalSnapshotStore,
            marketplaceReferenceStore,
            preferencesService,
            productImageCacheService);
        // Arguments are an identifier, a display label, a JSON file name and a predicate deciding
        // which store id the history applies to.
        var wbAvailabilityHistory = new SupplyAvailabilityHistoryService(
            "wb-supply-availability",
            "Склад WB",
            "supply-availability-history.json",
            storeId => IsOnlyStore(storeId, MarketplaceKind.Wildberries),
            durableDataStore);
        var ozonAvailabilityHistory = new SupplyAvailabilityHistoryService(
            "ozon-supply-availability",
            "Кластеры Ozon",
            "ozon-supply-availability-history-v2.json",
            storeId => IsOnlyStore(storeId, MarketplaceKind.Ozon),
            durableDataStore);
        // The journal takes both histories and a store-list delegate, so it sees stores added
        // after startup.
        var supplyAvailabilityJournal = new SupplyAvailabilityJournalService(
            supplyPlanningDataService,
            wbAvailabilityHistory,
            ozonAvailabilityHistory,
            StoreCatalogService.GetStores);

        // Receives both the Ozon placement report API and history and the WB paid storage service
        // and history.
        var wbStorageReportBackfillService = new StorageReportBackfillService(
            new OzonPlacementReportApiService(CreateSyncHttpClient()),
            ozonPlacementHistoryStore,
            wbPaidStorageHistoryService,
            wbPaidStorageStore,
            analyticsStore,
            tokenVaultService,
            preferencesService,
            apiStatus: apiSynchronizationStatusService,
            storesProvider: StoreCatalogService.GetStores);
        var advertisingBackfillService = new AdvertisingHistoryBackfillService(
            advertisingHistoryStore,
            operationalSnapshotStore,
            wbApiClient,
            wbPromotionStatistics,
            ozonPerformanceApiService,
            tokenVaultService,
            apiSynchronizationStatusService,
            analyticsStore,
            syncClock,
            wbKeywordAnalyticsService);
        // Key expiration reads tokens through a Load delegate and keeps its state in the analytics
        // database settings.
        var ozonApiKeyExpirationService = new OzonApiKeyExpirationService(
            CreateSyncHttpClient(),
            new SqliteApplicationSettingsStore(analyticsStore.DatabasePath),
            tokenVaultService.Load,
            syncClock);
        // The executor receives every sync service plus the startup plan and the advertising
        // backfill, so scheduled jobs and initial store sync run through one place.
        var syncJobExecutor = new MarketplaceSyncJobExecutor(
            analyticsStore,
            analyticsSynchronizationService,
            referenceSynchronizationService,
            wbUpdatesService,
            ozonUpdatesService,
            supplyAvailabilityJournal,
            wbStorageReportBackfillService,
            apiSynchronizationStatusService,
            StoreCatalogService.GetStores,
            syncClock,
            startupSyncPlan,
            advertisingBackfillService,
            ozonApiKeyExpirationService);
        // At most 2 sync works run at once, and no work runs while licensing reports it cannot.
        var syncWorkScheduler = new SyncWorkScheduler(
            syncJobExecutor,
            syncClock,
            maximumConcurrentWork: 2,
            () => licensing.CanRunWork);
        // Disposing the coordinator on close is what releases these services and the HTTP client
        // scope; the catalog service's StopAsync is passed as well.
        _backgroundCoordinator = new ApplicationBackgroundCoordinator(
            syncJobExecutor,
            syncWorkScheduler,
            analyticsStore,
            syncClock,
            new IDisposable[]
            {
                syncJobExecutor,
                analyticsSynchronizationService,
                referenceSynchronizationService,
                wbUpdatesService,
                ozonUpdatesService,
                wbStorageReportBackfillService,
                ozonApiKeyExpirationService,
                syncHttpClients
            },
            productCatalogService.StopAsync);

        var campaignCatalogSync = new AdvertisingCampaignCatalogSyncCoordinator(
            wbUpdatesService,
            ozonPerformanceApiService,
            ozonAdvertisingDatabaseService,
            wbAdvertisingTokenVault,
            syncClock);

        // The product lookup prefers the analytics cache when it returns a non-empty list; a null
        // or empty result falls back to the plain cache, e.g. zero analytics products for a store
        // uses GetCached for that store.
        var ozonSupplyAcceptanceSource = new OzonSupplyAcceptanceSource(
            marketplaceReferenceStore,
            storeId => productCatalogService.GetAnalyticsCached(storeId) is { Count: > 0 } analyticsProducts
                ? analyticsProducts
                : productCatalogService.GetCached(storeId),
            (store, progress, cancellationToken) =>
                referenceSynchronizationService.RefreshOzonAcceptancesAsync(store, progress, cancellationToken));
        var supplyExcelConfigurationStore = SupplyExcelConfigurationStore.CreateDefault(durableDataStore);

        var navigationMenuVisibilityService = new NavigationMenuVisibilityService();
        var releaseNotesService = new AppReleaseNotesService(
            durableDataStore,
            typeof(App).Assembly.GetName().Version ?? new Version(1, 0, 0, 0));
        // Each argument that is a lambda builds its page or view model when the window calls it,
        // and many create fresh helpers (SupplyWorkbookService, InsightsDataService, WbApiClient)
        // on every call; shared stores and services are captured locals and therefore the same
        // instances across calls.
        var window = new MainWindow(
            () => new PricePromotionPage(_priceMonitoringViewModel!),
            () => new ProfitabilityViewModel(
                new Services.Profitability.ProfitabilityDatabaseService(
                    analyticsStore,
                    wbPaidStorageStore,
                    operationalSnapshotStore,
                    ozonSupplyCostContextService),
                preferencesService,
                tokenVaultService,
                new InsightsDataService()),
            () => new SettingsPage(
                new SettingsViewModel(
                    preferencesService,
                    new TokenVaultService(),
                    apiSynchronizationStatusService,
                    initialStoreSyncProgressService),
                new WindowsStartupSettingsViewModel(windowsStartupService),
                new NavigationMenuSettingsViewModel(navigationMenuVisibilityService)),
            () => new FeedbackDialog(new FeedbackViewModel(feedbackApiClient, diagnosticsJournal)),
            licensing.CreateDialog,
            licensing.Access,
            licensing.Onboarding,
            updates.ViewModel,
            updates.CreateDialog,
            _ => new AutoAdsPage(
                new AutoAdsViewModel(
                    new WbApiClient(CreateWbIdentityHttpClient(10)),
                    wbAdvertisingDatabaseService,
                    wbAdvertisingTokenVault,
                    wbAdvertisingStore,
                    _wbAdvertisingAutomationService!,
                    productCatalogService,
                    new SupplyWorkbookService(),
                    tableLayoutService,
                    advertisingCampaignArchiveStore,
                    wbCampaignBudgets,
                    ozonAdvertisingDatabaseService,
                    ozonAdvertisingControlService,
                    ozonBudgets,
                    campaignCatalogSync),
                new WbCampaignBulkOperationsViewModel(
                    new WbCampaignBulkOperationsService(
                        new WbApiClient(CreateWbIdentityHttpClient(10)),
                        operationalSnapshotStore,
                        StoreCatalogService.GetStores,
                        wbAdvertisingTokenVault.Load),
                    wbAdvertisingTokenVault,
                    wbAdvertisingStore,
                    productCatalogService),
                new WbAdvertisingInsightsViewModel(),
                new AdvertisingStoreSelectionViewModel(new AdvertisingStoreSelectionService())),
            () => new MarketplaceComparisonViewModel(
                analyticsStore,
                preferencesService,
                new DashboardCustomizationService(),
                new InsightsDataService(),
                new SupplyWorkbookService(),
                new Services.Dashboard.DashboardInventorySnapshotService(
                    new WarehouseBookService(),
                    new WarehouseMarketplaceSyncService(
                        wbStockHistoryStore,
                        warehouseOfficeMetricsStore,
                        marketplaceReferenceStore)),
                new MarketplaceSummaryReportService(
                    analyticsStore,
                    new Services.Analytics.OzonReportContextReader(
                        analyticsStore,
                        productCardStore,
                        ozonSupplyCostContextService),
                    operationalSnapshotStore,
                    marketplaceDailyMetricsStore),
                productCatalogService,
                tableLayoutService),
            comparisonViewModel => new BusinessDashboardPage(comparisonViewModel),
            () => new ProfitAndLossPage(new ProfitAndLossViewModel(
                new ProfitAndLossDataService(
                    analyticsStore,
                    preferencesService,
                    new ProfitAndLossCostContextService(ozonSupplyCostContextService)),
                new SupplyWorkbookService(),
                preferencesService,
                StoreCatalogService.GetStores)),
            comparisonViewModel => new ProfitabilityPage(comparisonViewModel),
            () => new CostsPage(new CostsViewModel(
                preferencesService,
                productCatalogService,
                tableLayoutService,
                new SupplyWorkbookService(),
                new SimpleXlsxTableReader(),
                supplyAcceptanceService,
                ozonSupplyAcceptanceSource)),
            () => new SupplyExcelPage(
                new SupplyExcelViewModel(
                    new OzonSupplyApiService(CreateSyncHttpClient()),
                    supplyPlanningDataService,
                    new TokenVaultService(),
                    new SupplyWorkbookService(),
                    preferencesService,
                    wbAvailabilityHistory,
                    ozonAvailabilityHistory,
                    supplyExcelConfigurationStore,
                    tableLayoutService,
                    analyticsStore),
                new SupplyProductDataViewModel(
                    supplyExcelConfigurationStore,
                    productCatalogService,
                    new SupplyProductSettingsWorkbookService(
                        new SupplyWorkbookService(),
                        new SimpleXlsxTableReader()),
                    tableLayoutService)),
            (operationalViewModel, profitabilityViewModel) => new OperationalPage(
                operationalViewModel,
                new InsightsViewModel(
                    operationalViewModel,
                    profitabilityViewModel,
                    new InsightsDataService(),
                    new SupplyWorkbookService())),
            _ => new OperationalViewModel(
                new OperationalDatabaseReportService(
                    analyticsStore,
                    operationalSnapshotStore,
                    preferencesService,
                    marketplaceDailyMetricsStore,
                    supplyAcceptanceStore,
                    wbPaidStorageStore,
                    ozonAdvertisingDatabaseService,
                    productCatalogService,
                    marketplaceReferenceStore,
                    wbDailyStockHistoryStore,
                    sellerPriceHistoryStore,
                    ozonSupplyCostContextService,
                    ozonDeliveryStore),
                new OperationalMetricCustomizationService(durableDataStore),
                new InsightsDataService(),
                productCatalogService,
                analyticsStore,
                preferencesService,
                tableLayoutService),
            () =>
            {
                // One unit-economics database service is created per calculator page and shared by
                // its WB and Ozon calculators.
                var unitEconomicsDatabaseService = new UnitEconomicsDatabaseService(
                    analyticsStore,
                    marketplaceReferenceStore);
                return new CalculatorPage(
                    new WbUnitCalculatorViewModel(unitEconomicsDatabaseService, preferencesService),
                    new OzonUnitCalculatorViewModel(
                        unitEconomicsDatabaseService,
                        preferencesService,
                        new OzonCommissionTariffCatalog()),
                    new CalculatorHistoryViewModel(preferencesService));
            },
            wbUpdatesService,
            ozonUpdatesService,
            productCatalogService,
            tokenVaultService,
            ozonApiKeyExpirationService,
            navigationMenuVisibilityService,
            initialStoreSyncProgressViewModel,
            releaseNotesService,
            (windowHandle, iconPath, exitAction) => new SystemTrayService(windowHandle, iconPath, exitAction),
            desktopNotifications.Show);
        // The native handle is needed for the search clients and for the tray service factory
        // passed above.
        var windowHandle = WindowNative.GetWindowHandle(window);

        // The Ozon client is known non-null here; the WB client uses a null-conditional call even
        // though it was also assigned above.
        _ozonSearchClient.AttachWindow(windowHandle, window.DispatcherQueue);
        _wbBrowserSearchClient?.AttachWindow(windowHandle, window.DispatcherQueue);
        window.ApplyTheme(AppThemeService.Current);
        // Closed handlers run in subscription order: resource teardown first, then licensing, then
        // updates; each async handler runs synchronously only up to its first await.
        window.Closed += MainWindow_Closed;
        window.Closed += async (_, _) => await licensing.DisposeAsync();
        window.Closed += async (_, _) => await updates.DisposeAsync();
        // Published through the static property so other code can reach the window after launch.
        MainWindow = window;
        _window = window;

        // Start order is licensing, updates, window activation, then the background, WB
        // advertising and Ozon advertising coordinators.
        licensing.Start();
        updates.Start();
        // The window is shown unless the launch came from the tray and a tray is available; a tray
        // launch without a tray still activates the window.
        if (!launchedInTray || !window.IsSystemTrayAvailable)
            _window.Activate();
        _backgroundCoordinator.Start();
        _wbAdvertisingAutomationCoordinator.Start();
        _ozonAdvertisingControlCoordinator.Start();
    }
#pragma warning restore CA1506

    /// <summary>
    /// True only when exactly one store of that marketplace exists and its id matches ordinally;
    /// with zero or two WB stores it returns false for every id. The store list is re-read on each
    /// call.
    /// </summary>
    private static bool IsOnlyStore(string storeId, MarketplaceKind marketplace)
    {
        var stores = StoreCatalogService.GetStores().Where(store => store.Marketplace == marketplace).ToArray();
        return stores.Length == 1 && string.Equals(stores[0].Id, storeId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Awaits the async disposal of the three coordinators first, then disposes the remaining
    /// services synchronously, and disposes the two search clients last; each field is nulled after
    /// release, so a second invocation skips what is already gone.
    /// </summary>
    private async void MainWindow_Closed(object sender, WindowEventArgs args)
    {
        if (_backgroundCoordinator is not null)
        {
            await _backgroundCoordinator.DisposeAsync();
            _backgroundCoordinator = null;
        }
        if (_wbAdvertisingAutomationCoordinator is not null)
        {
            await _wbAdvertisingAutomationCoordinator.DisposeAsync();
            _wbAdvertisingAutomationCoordinator = null;
        }
        if (_ozonAdvertisingControlCoordinator is not null)
        {
            await _ozonAdvertisingControlCoordinator.DisposeAsync();
            _ozonAdvertisingControlCoordinator = null;
        }

        _initialStoreSyncProgressViewModel?.Dispose();
        _initialStoreSyncProgressViewModel = null;
        _initialStoreSyncProgressService?.Dispose();
        _initialStoreSyncProgressService = null;
        _wbAdvertisingAutomationService?.Dispose();
        _wbAdvertisingAutomationService = null;
        _priceMonitoringViewModel?.Dispose();
        _priceMonitoringViewModel = null;
        _manualMarketplacePriceService?.Dispose();
        _manualMarketplacePriceService = null;
        _priceMonitoringService?.Dispose();
        _priceMonitoringService = null;
        _productCatalogService?.Dispose();
        _productCatalogService = null;
        _feedbackApiClient?.Dispose();
        _feedbackApiClient = null;
        _diagnosticsJournal = null;
        if (_ozonSearchClient is not null)
        {
            await _ozonSearchClient.DisposeAsync();
            _ozonSearchClient = null;
        }
        if (_wbBrowserSearchClient is not null)
        {
            await _wbBrowserSearchClient.DisposeAsync();
            _wbBrowserSearchClient = null;
        }
    }

    /// <summary>
    /// Null until OnLaunched assigns it; set only from inside App.
    /// </summary>
    public static Window? MainWindow { get; private set; }
}
