/*
 * Builds per-campaign advertising metrics for a store over a rolling 30-day window, clamped to the
 * store's available history. LoadAsync starts several loads at once: the campaign list, product
 * profitability, today's expenses and statistics, and the earlier days' history. It then appends
 * today's data to the history and passes the result to the advertising calculator. Profitability
 * and history are each cached in a single slot, keyed by every input that shapes them, and live
 * for 30 minutes and 12 hours. One semaphore serializes both cache lookups. Foreign-currency
 * finance and paid-storage amounts are converted to rubles before profitability is calculated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Api;

namespace SelmeBex.Services.Advertising;

/// <summary>
/// Dispose also disposes the exchange-rate service passed in, so that service must not be shared
/// with code that outlives this object. The API client and statistics gateway are left alone.
/// </summary>
public sealed class WbAdvertisingAutomationDataService(
    WbApiClient api,
    CbrExchangeRateService currencyService,
    WbPromotionStatisticsGateway statistics) : IDisposable
{
    /// <summary>
    /// The window is inclusive: from is to minus 29 days, so the range covers 30 calendar days
    /// ending on to.
    /// </summary>
    private const int AnalysisDays = 30;
    private static readonly TimeSpan ProfitabilityCacheDuration = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan HistoricalAdvertisingCacheDuration = TimeSpan.FromHours(12);
    private readonly WbApiClient _api = api;
    private readonly CbrExchangeRateService _currencyService = currencyService;
    private readonly WbPromotionStatisticsGateway _statistics = statistics;
    private readonly ProfitabilityCalculator _profitabilityCalculator = new();
    private readonly AdvertisingProfitabilityCalculator _advertisingCalculator = new();
    /// <summary>
    /// Each cache holds one entry only, so a request with a different key replaces the previous
    /// entry rather than adding to it.
    /// </summary>
    private ProfitabilityCacheEntry? _profitabilityCache;
    private HistoricalAdvertisingCacheEntry? _historicalAdvertisingCache;
    /// <summary>
    /// One gate guards both caches and is held across network calls, so a history load can wait
    /// behind a running profitability load.
    /// </summary>
    private readonly SemaphoreSlim _cacheGate = new(1, 1);

    public async Task<WbAdvertisingAutomationData> LoadAsync(
        StoreProfile store,
        string token,
        UserPreferences preferences,
        IReadOnlyCollection<long> requestedCampaignIds,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // The window end is the calendar date of now as converted to the machine's local time
        // zone.
        var to = DateOnly.FromDateTime(now.LocalDateTime.Date);
        var from = to.AddDays(-(AnalysisDays - 1));
        // TryClamp may narrow both bounds to the store's history. If nothing is available, the
        // whole load fails.
        if (!MarketplaceHistoryPolicy.TryClamp(store, from, to, to, out from, out to))
            throw new InvalidOperationException("Для автоматизации рекламы нет доступной истории магазина.");
        // Campaigns and profitability are started without awaiting so they run alongside the
        // statistics requests below.
        var campaignsTask = _api.GetPromotionCampaignsAsync(token, cancellationToken);
        var profitabilityTask = GetProductProfitabilityAsync(store, token, preferences, from, to, now, cancellationToken);
        // Requested ids that match no campaign are dropped here but can still receive metrics
        // below.
        var campaigns = (await campaignsTask)
            .Where(campaign => requestedCampaignIds.Contains(campaign.Id))
            .ToArray();
        // Example: requested {5, 7, -1} with only campaign 5 found gives {5, 7}. Non-positive ids
        // are excluded, and found campaigns are included even if already requested.
        var metricCampaignIds = requestedCampaignIds
            .Where(campaignId => campaignId > 0)
            .Concat(campaigns.Select(campaign => campaign.Id))
            .Distinct()
            .ToArray();
        // Expenses for today only. The from and to bounds are both the window end.
        var liveExpensesTask = _statistics.GetExpensesRangeAsync(
            _api,
            store.Id,
            token,
            to,
            to,
            cancellationToken);
        var liveStatisticsTask = _statistics.GetCurrentDayAsync(
            _api,
            store.Id,
            token,
            metricCampaignIds,
            to,
            now,
            cancellationToken);
        // History stops at yesterday. If clamping leaves a one-day window, from exceeds yesterday
        // and the history comes back empty.
        var historyTask = GetHistoricalAdvertisingAsync(
            store.Id,
            token,
            metricCampaignIds,
            from,
            to.AddDays(-1),
            now,
            cancellationToken);
        // Waiting on all four first means any failure surfaces here. The awaits that follow only
        // read results that are already complete.
        await Task.WhenAll(profitabilityTask, liveExpensesTask, liveStatisticsTask, historyTask);
        var history = await historyTask;
        // Historical rows come first, then today's. The two sets are joined without removing
        // overlaps.
        var expenses = history.Expenses
            .Concat(await liveExpensesTask)
            .ToArray();
        var currentDayStatistics = await liveStatisticsTask;
        var statistics = history.Statistics
            .Concat(currentDayStatistics)
            .ToArray();
        var report = _advertisingCalculator.Calculate(
            campaigns,
            statistics,
            expenses,
            await profitabilityTask);
        // Today's statistics are returned separately as well as being folded into the metrics.
        return new WbAdvertisingAutomationData
        {
            Campaigns = campaigns,
            Metrics = report.Campaigns.ToArray(),
            CurrentDayStatistics = currentDayStatistics.ToArray()
        };
    }

    private async Task<ProfitabilityReport> GetProductProfitabilityAsync(
        StoreProfile store,
        string token,
        UserPreferences preferences,
        DateOnly from,
        DateOnly to,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // Null texts become empty strings so cache keys compare equal and the CSV parsers get a
        // string.
        var unitCostsText = preferences.UnitCostsText ?? string.Empty;
        var externalExpensesText = preferences.ExternalExpensesText ?? string.Empty;
        var settings = MarketplaceProfitabilityContextFactory.CreateSettings(preferences, store);
        // The key uses record value equality over all fields, including the full cost texts, so
        // any edit to them forces a reload. A missing store currency is keyed as RUB.
        var cacheKey = new ProfitabilityCacheKey(
            store.Id,
            store.CurrencyCode?.Trim().ToUpperInvariant() ?? "RUB",
            from,
            to,
            preferences.IncludePaidStorage,
            (int)settings.TaxMode,
            (double)settings.TaxRate,
            (double)settings.VatRate,
            unitCostsText,
            externalExpensesText);
        await _cacheGate.WaitAsync(cancellationToken);
        try
        {
            var cache = _profitabilityCache;
            // A hit needs an equal key and an age under 30 minutes, measured against the
            // caller-supplied now.
            if (cache?.Key == cacheKey && now - cache.LoadedAt < ProfitabilityCacheDuration)
                return cache.Report;
            var financeRows = await _api.GetFinanceReportAsync(token, from, to, null, cancellationToken);
            // Rows without their own operation date are converted at the window-end date's rate.
            financeRows = await ConvertFinanceToRublesAsync(financeRows, store, to, cancellationToken);
            IReadOnlyList<PaidStorageRecord> paidStorageRows = Array.Empty<PaidStorageRecord>();
            // Paid storage is fetched only when requested and when the period has finance rows at
            // all.
            if (preferences.IncludePaidStorage && financeRows.Count > 0)
            {
                paidStorageRows = await _api.GetPaidStorageAsync(token, from, to, null, cancellationToken);
                paidStorageRows = await ConvertStorageToRublesAsync(paidStorageRows, store, cancellationToken);
            }
            var report = _profitabilityCalculator.Calculate(
                financeRows,
                CsvDataParser.ParseUnitCosts(unitCostsText),
                CsvDataParser.ParseExternalExpenses(externalExpensesText),
                paidStorageRows,
                settings);
            // The cache is written only after a successful calculation. An exception leaves the
            // previous entry in place.
            _profitabilityCache = new ProfitabilityCacheEntry(cacheKey, now, report);
            return report;
        }
        finally
        {
            _cacheGate.Release();
        }
    }

    private async Task<HistoricalAdvertisingSnapshot> GetHistoricalAdvertisingAsync(
        string storeId,
        string token,
        IReadOnlyCollection<long> campaignIds,
        DateOnly from,
        DateOnly to,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // An empty range or an empty id list returns the shared empty snapshot without taking the
        // gate or caching.
        if (from > to || campaignIds.Count == 0)
            return HistoricalAdvertisingSnapshot.Empty;
        // Example: ids {7, 5, 7, -1} become the key text "5,7", so order and duplicates do not
        // affect hits. The gateway still receives the unfiltered id collection.
        var cacheKey = new HistoricalAdvertisingCacheKey(
            storeId,
            from,
            to,
            string.Join(',', campaignIds.Where(campaignId => campaignId > 0).Distinct().OrderBy(campaignId => campaignId)));
        await _cacheGate.WaitAsync(cancellationToken);
        try
        {
            var cache = _historicalAdvertisingCache;
            // Entries older than 12 hours, or for another store, range or id set, are reloaded.
            if (cache?.Key == cacheKey && now - cache.LoadedAt < HistoricalAdvertisingCacheDuration)
                return cache.Snapshot;
            var expensesTask = _statistics.GetExpensesRangeAsync(
                _api,
                storeId,
                token,
                from,
                to,
                cancellationToken);
            var statisticsTask = _statistics.GetRangeAsync(
                _api,
                storeId,
                token,
                campaignIds,
                from,
                to,
                now,
                cancellationToken);
            await Task.WhenAll(expensesTask, statisticsTask);
            var snapshot = new HistoricalAdvertisingSnapshot(
                await expensesTask,
                await statisticsTask);
            _historicalAdvertisingCache = new HistoricalAdvertisingCacheEntry(cacheKey, now, snapshot);
            return snapshot;
        }
        finally
        {
            _cacheGate.Release();
        }
    }

    /// <summary>
    /// Each row's currency is its own code, else the store's, else RUB, trimmed and upper-cased
    /// before the rate lookup.
    /// </summary>
    private async Task<IReadOnlyList<RealizationRecord>> ConvertFinanceToRublesAsync(
        IReadOnlyList<RealizationRecord> rows,
        StoreProfile store,
        DateOnly fallbackDate,
        CancellationToken cancellationToken)
    {
        var prepared = rows
            .Select(row =>
            {
                var originalCode = string.IsNullOrWhiteSpace(row.CurrencyCode) ? store.CurrencyCode : row.CurrencyCode;
                var normalizedCode = string.IsNullOrWhiteSpace(originalCode) ? "RUB" : originalCode.Trim().ToUpperInvariant();
                return (Row: row, Code: normalizedCode, Date: WbCurrencyConverter.ResolveOperationDate(row, fallbackDate));
            })
            .ToArray();
        // Rates are requested once per distinct (currency, date) pair, not once per row.
        var foreignKeys = prepared
            .Where(item => CbrExchangeRateService.RequiresConversion(item.Code))
            .Select(item => (item.Code, item.Date))
            .Distinct()
            .ToArray();
        // When nothing needs conversion, the original list is returned unchanged.
        if (foreignKeys.Length == 0)
            return rows;
        var rates = new Dictionary<(string Code, DateOnly Date), CurrencyRate>();
        // Rates are fetched one after another, awaiting each before the next.
        foreach (var key in foreignKeys)
            rates[key] = await _currencyService.GetRateAsync(key.Code, key.Date, cancellationToken);
        // Rows whose currency needs no conversion have no dictionary entry and pass through as
        // they are.
        return prepared
            .Select(item => rates.TryGetValue((item.Code, item.Date), out var rate)
                ? WbCurrencyConverter.ToRubles(item.Row, rate)
                : item.Row)
            .ToArray();
    }

    /// <summary>
    /// Storage rows carry no currency of their own, so the store currency applies to all of them,
    /// with one rate per distinct row date.
    /// </summary>
    private async Task<IReadOnlyList<PaidStorageRecord>> ConvertStorageToRublesAsync(
        IReadOnlyList<PaidStorageRecord> rows,
        StoreProfile store,
        CancellationToken cancellationToken)
    {
        var code = store.CurrencyCode?.Trim().ToUpperInvariant() ?? "RUB";
        if (!CbrExchangeRateService.RequiresConversion(code) || rows.Count == 0) return rows;
        var rates = new Dictionary<DateOnly, CurrencyRate>();
        foreach (var date in rows.Select(row => row.Date).Distinct())
            rates[date] = await _currencyService.GetRateAsync(code, date, cancellationToken);
        // Every row date was loaded above, so this lookup always finds a rate. Only WarehousePrice
        // is rescaled by the rubles-per-unit rate.
        return rows.Select(row => row with { WarehousePrice = row.WarehousePrice * rates[row.Date].RublesPerUnit }).ToArray();
    }

    public void Dispose()
    {
        _currencyService.Dispose();
        _cacheGate.Dispose();
    }

    /// <summary>
    /// Tax mode and rates are stored as int and double, and equality compares them field by field.
    /// </summary>
    private sealed record ProfitabilityCacheKey(
        string StoreId,
        string CurrencyCode,
        DateOnly From,
        DateOnly To,
        bool IncludePaidStorage,
        int TaxCalculationMode,
        double TaxRate,
        double VatRate,
        string UnitCostsText,
        string ExternalExpensesText);

    private sealed record ProfitabilityCacheEntry(
        ProfitabilityCacheKey Key,
        DateTimeOffset LoadedAt,
        ProfitabilityReport Report);

    private sealed record HistoricalAdvertisingCacheKey(
        string StoreId,
        DateOnly From,
        DateOnly To,
        string CampaignIds);

    /// <summary>
    /// Empty is one shared instance returned whenever there is no history to load.
    /// </summary>
    private sealed record HistoricalAdvertisingSnapshot(
        IReadOnlyList<PromotionExpense> Expenses,
        IReadOnlyList<PromotionCampaignStatistics> Statistics)
    {
        public static HistoricalAdvertisingSnapshot Empty { get; } = new(
            Array.Empty<PromotionExpense>(),
            Array.Empty<PromotionCampaignStatistics>());
    }

    private sealed record HistoricalAdvertisingCacheEntry(
        HistoricalAdvertisingCacheKey Key,
        DateTimeOffset LoadedAt,
        HistoricalAdvertisingSnapshot Snapshot);
}
