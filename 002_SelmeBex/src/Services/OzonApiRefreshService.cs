/*
 * Pulls Ozon seller data for each Ozon store into local storage and tells subscribers when a fresh
 * report is ready. The catalog path and the operational path each check for the store's API key
 * and Client-Id before running. Each path hands its work to the shared source runner under a
 * status name and a refresh interval. The operational path loads daily metrics and stocks,
 * rebuilds and saves the report, and then reloads delivered orders. Advertising runs on its own
 * via RunAdvertisingAsync with the Performance credentials, saves campaign data in two stages, and
 * then records order bid percents.
 */
using SelmeBex.Domain;
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Api;
using SelmeBex.Services.Advertising;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.MarketplaceReferences;
using SelmeBex.Services.Analytics;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using SelmeBex.Services.Operational;
using SelmeBex.Services.Persistence;
using SelmeBex.Services.Security;
using SelmeBex.Services.Synchronization;
using System.Text.Json;

namespace SelmeBex.Services;

public sealed class OzonApiRefreshService : IDisposable
{
    /// <summary>
    /// Interval passed to the runner for the catalog, delivered orders and advertising; prices use
    /// a fixed 15 minutes instead.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(2);
    /// <summary>
    /// Interval for the sales and stocks source, shorter than RefreshInterval.
    /// </summary>
    private static readonly TimeSpan OperationalRefreshInterval = TimeSpan.FromMinutes(30);
    private readonly UserPreferencesService _preferences;
    private readonly TokenVaultService _tokens;
    private readonly MarketplaceApiService _api;
    private readonly OzonPerformanceApiService _performance;
    private readonly OzonSellerStockApiService _stocks;
    private readonly MarketplaceProductCatalogService _catalog;
    private readonly ApiSynchronizationStatusService _statuses;
    private readonly OperationalSnapshotService _snapshots;
    private readonly MarketplaceDailyMetricsStore _daily;
    private readonly MarketplaceAnalyticsStore _analytics;
    private readonly SyncSourceRunner _sources;
    private readonly OzonCatalogRefreshOwner _catalogOwner;
    /// <summary>
    /// Optional; when null, RunOperationalAsync skips the delivered-orders stage entirely.
    /// </summary>
    private readonly OzonDeliverySyncService? _deliveries;
    private readonly OzonAdvertisingDatabaseService _advertising;
    private readonly OperationalDatabaseReportService _reports;
    private readonly MarketplaceReferenceDataStore _references;
    public OzonApiRefreshService(UserPreferencesService preferences, TokenVaultService tokens,
        MarketplaceApiService api, OzonPerformanceApiService performance, OzonSellerStockApiService stocks,
        MarketplaceProductCatalogService catalog, ApiSynchronizationStatusService statuses,
        OperationalSnapshotService snapshots, MarketplaceDailyMetricsStore daily,
        MarketplaceAnalyticsStore analytics, SyncSourceRunner sources,
        OzonAdvertisingDatabaseService advertising, OperationalDatabaseReportService reports,
        MarketplaceReferenceDataStore references,
        OzonCatalogRefreshOwner catalogOwner,
        OzonDeliverySyncService? deliveries = null)
    {
        _preferences = preferences; _tokens = tokens; _api = api; _performance = performance; _stocks = stocks;
        _catalog = catalog; _statuses = statuses; _snapshots = snapshots; _daily = daily; _analytics = analytics;
        _sources = sources; _advertising = advertising; _reports = reports; _references = references;
        _catalogOwner = catalogOwner; _deliveries = deliveries;
    }
    /// <summary>
    /// Handlers are awaited one after another by NotifyAsync, so a slow handler delays the rest of
    /// that refresh.
    /// </summary>
    public event Func<object, OzonApiRefreshEventArgs, Task>? DataRefreshed;
    public async Task RunDueAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Stores are processed sequentially, each finishing catalog and operational work before
        // the next store starts.
        foreach (var store in StoreCatalogService.GetStores().Where(s => s.Marketplace == MarketplaceKind.Ozon))
            await RunStoreAsync(store, now, cancellationToken);
    }
    public async Task RunStoreAsync(StoreProfile store, DateTimeOffset now, CancellationToken token)
    { await RunCatalogAsync(store, now, token); await RunOperationalAsync(store, now, token); }
    public async Task RunCatalogAsync(StoreProfile store, DateTimeOffset now, CancellationToken token)
    {
        var key = _tokens.Load(store.Id);
        // Without a key or Client-Id nothing is called; every source in the store's startup plan
        // is marked failed with a message asking for both values.
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(store.ClientId))
        {
            foreach (var source in StartupSyncPlan.RequiredSources(store))
                _statuses.MarkFailed(store, source, now, "В настройках магазина заполните API-ключ и Client-Id.");
            return;
        }
        // Catalog and prices run concurrently; each loads into storage through the catalog owner,
        // then rebuilds the product catalog from the database. The last argument gives the runner
        // each source's stored update time.
        await Task.WhenAll(
            _sources.RunAsync(store, "Каталог Ozon", RefreshInterval, async ct =>
            {
                await _catalogOwner.LoadAsync(store, key, ct);
                await _catalog.RefreshOzonFromDatabaseAsync(store, ct);
            }, token, ct => _analytics.ReadCatalogUpdatedAtAsync(store.Id, ct)),
            _sources.RunAsync(store, "Цены Ozon", TimeSpan.FromMinutes(15), async ct =>
            {
                await _catalogOwner.LoadPricesAsync(store, key, ct);
                await _catalog.RefreshOzonFromDatabaseAsync(store, ct);
            }, token, ct => _references.ReadUpdatedAtAsync(store.Id, "ozon-prices", ct)));
    }
    public async Task RunOperationalAsync(StoreProfile store, DateTimeOffset now, CancellationToken token,
        DashboardDatePeriod? target = null)
    {
        var key = _tokens.Load(store.Id);
        // Only the single sales-and-stocks status is marked failed here, unlike the per-source
        // marking in RunCatalogAsync.
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(store.ClientId))
        {
            _statuses.MarkFailed(store, "Продажи и остатки Ozon", now, "В настройках магазина заполните API-ключ и Client-Id.");
            return;
        }
        // With no explicit target, the period comes from the startup policy applied to the local
        // calendar date of now.
        var period = target ?? DashboardStartupPeriodPolicy.Create(DateOnly.FromDateTime(now.LocalDateTime));
        OzonApiRefreshSnapshot? refreshed = null;
        // refreshed is assigned only inside the work, so it stays null unless that work runs to
        // completion, and then no notification is sent. hasLocalData reports whether any saved
        // report exists for the store.
        await _sources.RunAsync(store, "Продажи и остатки Ozon", OperationalRefreshInterval, async ct =>
        {
            refreshed = await RefreshOperationalAsync(store, key, period, now, ct);
        }, token, hasLocalData: async ct => await _snapshots.LoadLatestReportAsync(store.Id, ct) is not null);
        if (refreshed is not null)
            await NotifyAsync(refreshed);
        // Действительно доставленные заказы загружаем после основного отчёта,
        // затем снова публикуем отчёт, чтобы уже открытая страница обновилась.
        if (_deliveries is not null)
        {
            // The flag is set only after the delivery refresh returns, so the report is reloaded
            // and republished only when the deliveries actually came in.
            var deliveryLoaded = false;
            await _sources.RunAsync(store, "Вручённые заказы Ozon", RefreshInterval, async ct =>
            {
                await _deliveries.RefreshAsync(store, key, ct);
                deliveryLoaded = true;
            }, token);
            OperationalStoredReport? delivered = null;
            if (deliveryLoaded)
                delivered = await _reports.LoadAsync(store, period.From, period.To, true, token);
            // A missing stored report after the delivery load means no second notification.
            if (deliveryLoaded && delivered is not null)
                await NotifyAsync(new OzonApiRefreshSnapshot
                {
                    StoreId = store.Id,
                    From = period.From,
                    To = period.To,
                    Report = delivered.Report,
                    CapturedAt = now
                });
        }
    }
    private async Task<OzonApiRefreshSnapshot?> RefreshOperationalAsync(
        StoreProfile store, string key, DashboardDatePeriod period, DateTimeOffset now, CancellationToken token)
    {
        // Daily metrics for the period are persisted before anything else, so they survive even if
        // the stock call later fails.
        var batch = await _api.LoadDailyMetricsBatchAsync(store, key, period.From, period.To, token);
        // The saving scope is null when no diagnostics session is active; otherwise it stays open
        // until the method returns.
        using var saving = _statuses.Diagnostics?.Current?.Saving();
        await _daily.SaveBatchAsync(store.Id, MarketplaceKind.Ozon, batch, now, token);
        var daily = batch.Rows;
        var old = await _snapshots.LoadLatestReportAsync(store.Id, token);
        var catalog = await _analytics.ReadCatalogAsync(store.Id, token);
        // Stock lookup IDs are the product IDs from daily rows plus every catalog SKU, kept only
        // if they parse as ulong and deduplicated. For example, daily "123" and catalog SKUs "123"
        // and "abc" yield just "123".
        var modelIds = daily.Select(m => m.ProductId)
            .Concat((catalog?.Products ?? []).SelectMany(product => product.Skus))
            .Where(id => ulong.TryParse(id, out _)).Distinct().ToArray();
        var stocks = await _stocks.GetAvailableStocksAsync(store.ClientId, key, modelIds, token, true);
        var sizeAvailability = OperationalOzonSizeStocks.Calculate(
                OzonProductModelGrouping.Build(catalog?.Products ?? []), stocks);
        await _snapshots.SaveOzonStockSnapshotAsync(store.Id, stocks, now, sizeAvailability, token);
        // The previous saved report, if any, becomes the opening snapshot at its own capture time;
        // the first run has no opening state.
        var opening = old is null ? null : OperationalReportCalculator.CreateSnapshot(old.Report, old.CapturedAt);
        var products = OperationalTradingFacts.OzonProducts(daily, stocks);
        var report = new OperationalReportCalculator().CalculateMarketplace("Ozon", products, stocks, [],
            opening, daily.Select(day => day with { Orders = day.Units }).ToArray(), null, 0m, true);
        // Stamps the stock capture time as now, since stocks were fetched in this same run.
        report = report with { StockCapturedAt = now };
        await _snapshots.SaveReportAsync(store.Id, store.MarketplaceText, period.From, period.To, report, now, token);
        // Returns the report as reloaded from storage, falling back to the freshly computed one
        // when the reload yields nothing.
        var refreshedReport = await _reports.LoadAsync(store, period.From, period.To, true, token);
        return new OzonApiRefreshSnapshot
        {
            StoreId = store.Id,
            From = period.From,
            To = period.To,
            Report = refreshedReport?.Report ?? report,
            CapturedAt = now
        };
    }
    public async Task RunAdvertisingAsync(StoreProfile store, DateTimeOffset now, CancellationToken token)
    {
        var secret = _tokens.LoadOzonPerformanceSecret(store.Id);
        // Advertising needs the Performance client id and secret, not the seller key; without them
        // the source is marked not configured rather than failed.
        if (string.IsNullOrWhiteSpace(store.PerformanceClientId) || string.IsNullOrWhiteSpace(secret))
        { _statuses.MarkNotConfigured(store, "Реклама Ozon", now); return; }
        // The window ends on the calendar date at UTC+3 and spans 30 inclusive days: to minus 29
        // days, so a window ending on day 30 starts on day 1.
        var to = DateOnly.FromDateTime(now.ToOffset(TimeSpan.FromHours(3)).DateTime);
        var from = to.AddDays(-29);
        var refreshed = false;
        await _sources.RunAsync(store, "Реклама Ozon", RefreshInterval, async ct =>
        {
            var campaigns = await _performance.GetCampaignsAsync(store.PerformanceClientId, secret, ct);
            // Saving the campaign list first and setting refreshed lets the page be notified even
            // if the detailed report steps later fail, as long as the runner returns normally.
            await _advertising.SaveCatalogAsync(store.Id, campaigns, from, to, now, ct);
            refreshed = true;
            var campaignDays = await _performance.LoadCampaignDaysAsync(
                store.PerformanceClientId, secret, campaigns, from, to, ct);
            // First-stage snapshot: campaigns with their daily rows. Totals coverage is claimed
            // only for campaigns that have a report kind or at least one daily row.
            await _advertising.SaveAsync(new OzonAdvertisingSourceSnapshot
            {
                StoreId = store.Id, From = from, To = to,
                Campaigns = campaigns, CampaignDays = campaignDays,
                DataVersion = 3,
                TotalsCoverage = campaigns
                    .Where(c => OzonAdvertisingReportPolicy.Kind(c) is not null ||
                                campaignDays.Any(day => day.CampaignId == c.Id))
                    .Select(c => new AdvertisingHistoryCoverage(c.Id, from, to))
                    .ToArray()
            }, now, ct);
            var data = await _performance.LoadAsync(store.PerformanceClientId, secret, from, to, null, ct,
                new OzonReportScope(store.Id,
                    string.IsNullOrWhiteSpace(store.ClientId) ? store.PerformanceClientId : store.ClientId),
                campaigns);
            // Second-stage snapshot with the full report data; unlike the first, it sets
            // RefreshedAt, which the runner's timestamp reader at the end returns.
            using (var capacitySaving = _statuses.Diagnostics?.Current?.Saving())
                await _advertising.SaveAsync(new OzonAdvertisingSourceSnapshot
                {
                    StoreId = store.Id, From = from, To = to, RefreshedAt = DateTimeOffset.UtcNow,
                    Campaigns = data.Campaigns,
                    Products = data.Products,
                    DataVersion = 3,
                    Coverage = data.Coverage,
                    CampaignDays = data.CampaignDays,
                    QueryDays = data.QueryDays,
                    AllSkuOrderProducts = data.AllSkuOrderProducts,
                    ProductSpendCoverage = data.ProductSpendCoverage
                }, now, ct);
            await RememberOrderBidsAsync(store, secret, campaigns, from, to, ct,
                data.AllSkuBidPercent);
            refreshed = true;
        }, token, async ct =>
            (await _advertising.ReadAsync(store, from, to, ct))?.RefreshedAt);
        if (refreshed)
        {
            // The notification carries the dashboard startup period rather than the 30-day ad
            // window, with an empty report if none is stored.
            var period = DashboardStartupPeriodPolicy.Create(DateOnly.FromDateTime(now.LocalDateTime));
            var snapshot = await _reports.LoadAsync(store, period.From, period.To, true, token);
            await NotifyAsync(new OzonApiRefreshSnapshot
            {
                StoreId = store.Id, From = period.From, To = period.To,
                Report = snapshot?.Report ?? new OperationalReport(),
                CapturedAt = now, HasAdvertising = true
            });
        }
    }
    private async Task RememberOrderBidsAsync(
        StoreProfile store, string secret, IReadOnlyList<OzonAdCampaign> campaigns,
        DateOnly from, DateOnly to, CancellationToken token, decimal? allSkuBidFromReport)
    {
        // Per-SKU bids stay empty unless a SEARCH_PROMO campaign exists; failures in either read
        // leave the defaults in place.
        IReadOnlyList<OzonOrderBidProduct> products = [];
        decimal? allSku = allSkuBidFromReport;
        if (campaigns.Any(campaign => campaign.AdvObjectType == "SEARCH_PROMO"))
        {
            try
            {
                var rows = await _performance.GetOrderPromotionProductsAsync(
                    store.PerformanceClientId, secret, token);
                products = rows.Select(row => new OzonOrderBidProduct(
                    row.Sku, row.Enabled, row.BidPercent, row.CampaignId)).ToArray();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
            {
                // The bid read is secondary evidence: never discard
                // a completed refresh over it.
            }
        }
        // A bid already taken from the report wins; the API is asked only when it is missing and
        // an ALL_SKU_PROMO campaign exists.
        if (allSku is null && campaigns.Any(campaign => campaign.AdvObjectType == "ALL_SKU_PROMO"))
        {
            try
            {
                allSku = await _performance.ReadAllSkuPromoBidAsync(
                    store.PerformanceClientId, secret, from, to, token);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
            {
            }
        }
        foreach (var campaign in OzonOrderBidPercent.Apply(campaigns, products, allSku))
        {
            // Campaigns whose computed bid is zero or negative are not written.
            if (campaign.BidPercent <= 0m) continue;
            // Each write is isolated, so one failed campaign does not stop the remaining bid
            // updates.
            try
            {
                await _advertising.UpdateBidPercentAsync(store.Id, campaign.Id, campaign.BidPercent, token);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
            {
                // Same contract as the rest of this refresh path: a
                // failed cache write must never discard completed work.
            }
        }
    }
    private async Task NotifyAsync(OzonApiRefreshSnapshot snapshot)
    {
        // Copies the delegate to a local first, so a concurrent unsubscribe cannot null it between
        // the check and the call.
        var callback = DataRefreshed;
        if (callback is null) return;
        foreach (var handler in callback.GetInvocationList().Cast<Func<object, OzonApiRefreshEventArgs, Task>>())
        {
            // Each handler gets its own event args, and any exception it throws is swallowed so
            // the remaining handlers still run.
            try { await handler(this, new OzonApiRefreshEventArgs { Snapshot = snapshot }); }
            catch (Exception) { }
        }
    } 
    /// <summary>
    /// Disposes the API, Performance and stock clients; the other injected services are not
    /// disposed here.
    /// </summary>
    public void Dispose() { _api.Dispose(); _performance.Dispose(); _stocks.Dispose(); }
}
