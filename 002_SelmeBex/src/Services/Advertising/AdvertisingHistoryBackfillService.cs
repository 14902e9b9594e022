/*
 * Loads one missing slice of advertising history per call for a Wildberries or Ozon store, saves
 * it as a chunk, and schedules the next attempt. RunStoreAsync holds a per-store gate so a second
 * call for the same store returns at once. It then checks a retry time stored under a per-store
 * key, picks the next batch from stored coverage, fetches the data, and saves it. For Wildberries
 * it first runs BackfillFunnelAsync, which fills one missing funnel day under its own retry key.
 * Success defers the next run by one minute; failure defers it longer and reports a retry status.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Api;
using SelmeBex.Services.Security;
using SelmeBex.Services.Synchronization;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Advertising;

/// <summary>Backfills marketplace advertising history one bounded chunk at a time.</summary>
public sealed class AdvertisingHistoryBackfillService(
    AdvertisingHistoryStore history,
    OperationalSnapshotService snapshots,
    WbApiClient wb,
    WbPromotionStatisticsGateway wbStatistics,
    OzonPerformanceApiService ozon,
    TokenVaultService tokens,
    ApiSynchronizationStatusService statuses,
    SelmeBex.Services.Analytics.MarketplaceAnalyticsStore analytics,
    TimeProvider clock,
    WbKeywordDailyAnalyticsService keywords)
{
    /// <summary>
    /// One semaphore per store id, created on first use and kept for the life of the service; with
    /// a count of 1, at most one run per store proceeds at a time.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _gates = new(StringComparer.Ordinal);

    public async Task RunStoreAsync(StoreProfile store, DateTimeOffset now, CancellationToken token)
    {
        SemaphoreSlim gate = _gates.GetOrAdd(store.Id, _ => new SemaphoreSlim(1, 1));
        // A zero timeout means a busy gate makes this call return at once instead of waiting. This
        // return comes before the try block, so a gate that was never acquired is never released.
        if (!await gate.WaitAsync(0, token).ConfigureAwait(false)) return;
        string source = store.Marketplace == MarketplaceKind.Ozon ? "История рекламы Ozon" : "История рекламы WB";
        string chunkKey = "history:" + store.Id;
        try
        {
            DateTimeOffset? due = await history.RetryAtAsync(chunkKey, token).ConfigureAwait(false);
            // A stored retry time later than now means an earlier run asked to wait: one minute
            // after success, or fifteen minutes or a server-given time after failure.
            if (due is { } earliest && earliest > now) return;
            // Dates use UTC+3, so 22:30 UTC on the 5th counts as 01:30 on the 6th and already
            // makes the 6th "today".
            DateTimeOffset moscow = now.ToOffset(TimeSpan.FromHours(3));
            DateOnly today = DateOnly.FromDateTime(moscow.DateTime);
            DateOnly earliestDate = MarketplaceHistoryPolicy.GetStoreEarliestDate(store, today);
            // Coverage filtered by minimumVersion 2 is the baseline list, and both marketplace
            // branches use it.
            IReadOnlyList<AdvertisingHistoryCoverage> coverage = await history.CoverageAsync(
                store.Id, store.Marketplace, token,
                minimumVersion: 2).ConfigureAwait(false);
            AdvertisingHistoryBatch? batch;
            if (store.Marketplace == MarketplaceKind.Wildberries)
            {
                string apiKey = tokens.Load(store.Id);
                // A missing or blank key ends the run quietly, with no status and no deferral.
                if (string.IsNullOrWhiteSpace(apiKey)) return;
                WbApiRefreshSnapshot? snapshot = await snapshots.LoadWildberriesSourceAsync<WbApiRefreshSnapshot>(store.Id, token).ConfigureAwait(false);
                // Both the funnel backfill and the campaign selection need the stored campaign
                // list, so nothing runs without it.
                if (snapshot?.AdvertisingCampaigns is null) return;
                // The funnel step runs first and catches its own failures other than cancellation,
                // so a funnel error does not stop the history chunk below.
                await BackfillFunnelAsync(store, snapshot.AdvertisingCampaigns, apiKey, today, now, token).ConfigureAwait(false);
                // Only campaigns with status 7, 9 or 11 are offered. Their ids are formatted with
                // the invariant culture to match the string ids held in batches.
                IEnumerable<string> observed = snapshot.AdvertisingCampaigns
                    .Where(row => row.Status is 7 or 9 or 11)
                    .Select(row => row.Id.ToString(CultureInfo.InvariantCulture));
                batch = AdvertisingHistoryPolicy.Next(
                    store.Marketplace, today, observed, coverage, maximumDays: null,
                    earliest: earliestDate);
                // When no chunk is missing from plain coverage, a second pass looks for chunks
                // that still lack WB keywords, limited to 30 days.
                if (batch is null)
                {
                    IReadOnlyList<AdvertisingHistoryCoverage> expenseCoverage = await history.CoverageAsync(
                        store.Id, store.Marketplace, token, minimumVersion: 0,
                        requireKeywords: true).ConfigureAwait(false);
                    batch = AdvertisingHistoryPolicy.Next(
                        store.Marketplace, today, observed, expenseCoverage, maximumDays: 30,
                        earliest: earliestDate);
                }
                // No gap in either pass means no work, so there is no deferral and no success
                // status.
                if (batch is null) return;
                statuses.MarkRunning(store, "История рекламы WB", now, $"Загружаю {batch.From:dd.MM.yyyy}–{batch.To:dd.MM.yyyy}…");
                // Batch ids are strings parsed back to long. A non-numeric id makes long.Parse
                // throw, which lands in the general catch and causes a 15-minute deferral.
                IReadOnlyList<PromotionCampaignStatistics> rows = await wbStatistics.GetRangeAsync(
                    wb,
                    store.Id,
                    apiKey,
                    batch.CampaignIds.Select(long.Parse).ToArray(),
                    batch.From,
                    batch.To,
                    now,
                    token).ConfigureAwait(false);
                // Expenses are requested for the whole date range, without the campaign id filter
                // used for statistics.
                IReadOnlyList<PromotionExpense> expenses = await wbStatistics.GetExpensesRangeAsync(
                    wb,
                    store.Id,
                    apiKey,
                    batch.From,
                    batch.To,
                    token).ConfigureAwait(false);
                AdvertisingHistoryChunk chunk = new AdvertisingHistoryChunk
                {
                    StoreId = store.Id,
                    Marketplace = store.Marketplace,
                    From = batch.From,
                    To = batch.To,
                    CampaignIds = batch.CampaignIds,
                    CapturedAt = clock.GetUtcNow(),
                    WbStatistics = rows,
                    WbExpenses = expenses,
                    DataVersion = 3,
                };
                // The chunk is saved before keywords load, so statistics and expenses stay stored
                // if the keyword loop throws. The later save writes the same chunk again with
                // keywords added.
                await history.SaveAsync(chunk, token).ConfigureAwait(false);
                var keywordRows = new List<PromotionKeywordDailyStatistic>();
                // Keyword loading covers only snapshot campaigns whose ids are in this batch.
                PromotionCampaign[] keywordCampaigns = snapshot.AdvertisingCampaigns
                    .Where(row => batch.CampaignIds.Contains(row.Id.ToString(CultureInfo.InvariantCulture)))
                    .ToArray();
                // The batch range is cut by PromotionHistoryPeriodSplitter with 30 as its limit.
                // Each piece is loaded separately, and its daily rows are appended to one list.
                foreach ((DateOnly keywordFrom, DateOnly keywordTo) in
                    PromotionHistoryPeriodSplitter.Split(batch.From, batch.To, 30))
                {
                    WbKeywordAnalyticsLoadResult keywordResult = await keywords.LoadCampaignsAsync(
                        apiKey,
                        keywordCampaigns,
                        keywordFrom,
                        keywordTo,
                        progress: null,
                        token).ConfigureAwait(false);
                    keywordRows.AddRange(keywordResult.DailyStatistics);
                }
                // The record copy marks HasWbKeywords true even when the list is empty, so a range
                // with no keyword rows still counts as done.
                await history.SaveAsync(chunk with { WbKeywords = keywordRows, HasWbKeywords = true }, token).ConfigureAwait(false);
            }
            else if (store.Marketplace == MarketplaceKind.Ozon)
            {
                string secret = tokens.LoadOzonPerformanceSecret(store.Id);
                // Ozon needs both the performance secret and the performance client id; without
                // either the run ends quietly.
                if (string.IsNullOrWhiteSpace(secret) || string.IsNullOrWhiteSpace(store.PerformanceClientId)) return;
                OzonAdvertisingSourceSnapshot? snapshot = await snapshots.LoadAdvertisingSourceAsync<OzonAdvertisingSourceSnapshot>(store.Id, token).ConfigureAwait(false);
                if (snapshot is null) return;
                // The pending report is looked up by the trimmed performance client id, not by
                // store id. Its Kind is taken even if it belongs to another store, but its dates
                // and campaigns are resumed only when StoreId matches.
                OzonPendingAdvertisingReport? pending = await history.PendingAsync(store.PerformanceClientId.Trim(), token).ConfigureAwait(false);
                OzonAdvertisingReportKind kind = pending?.Kind ?? OzonAdvertisingReportKind.CpcProducts;
                batch = pending is not null && pending.StoreId == store.Id
                    ? new AdvertisingHistoryBatch(pending.From, pending.To, pending.CampaignIds) : null;
                if (batch is null)
                {
                    // Two further coverage views go to the policy along with the baseline: version
                    // 2 or later with queries, and version 3 or later with product spends.
                    IReadOnlyCollection<AdvertisingHistoryCoverage> shelfCoverage = await history.CoverageAsync(
                        store.Id, store.Marketplace, token,
                        minimumVersion: 2,
                        queries: true).ConfigureAwait(false);
                    IReadOnlyCollection<AdvertisingHistoryCoverage> unifiedCoverage = await history.CoverageAsync(
                        store.Id, store.Marketplace, token, minimumVersion: 3,
                        productSpends: true).ConfigureAwait(false);
                    OzonAdvertisingBackfillSelection? selection = OzonAdvertisingBackfillPolicy.Next(
                        today, earliestDate, snapshot.Campaigns, coverage, shelfCoverage, unifiedCoverage);
                    batch = selection?.Batch;
                    // The policy's kind overrides the one from the pending report or the
                    // CpcProducts default.
                    if (selection is not null) kind = selection.Kind;
                }
                if (batch is null) return;
                statuses.MarkRunning(store, "История рекламы Ozon", now, $"Загружаю {batch.From:dd.MM.yyyy}–{batch.To:dd.MM.yyyy}…");
                // The scope uses ClientId, falling back to PerformanceClientId when ClientId is
                // blank. The last argument counts the snapshot campaigns in state
                // CAMPAIGN_STATE_RUNNING.
                OzonAdvertisingDailyReport report = await ozon.LoadAdvertisingReportAsync(
                    store.PerformanceClientId,
                    secret,
                    kind,
                    batch.From,
                    batch.To,
                    batch.CampaignIds,
                    token,
                    new OzonReportScope(store.Id, string.IsNullOrWhiteSpace(store.ClientId) ? store.PerformanceClientId : store.ClientId),
                    snapshot.Campaigns.Count(row => row.State == "CAMPAIGN_STATE_RUNNING")).ConfigureAwait(false);
                // The report kind is stored with the Ozon products, queries and campaign days, at
                // data version 3.
                await history.SaveAsync(new AdvertisingHistoryChunk
                {
                    StoreId = store.Id,
                    Marketplace = store.Marketplace,
                    From = batch.From,
                    To = batch.To,
                    CampaignIds = batch.CampaignIds,
                    CapturedAt = clock.GetUtcNow(),
                    OzonProducts = report.Products,
                    OzonQueries = report.QueryDays,
                    OzonCampaignDays = report.CampaignDays,
                    OzonReportKind = kind,
                    DataVersion = 3,
                }, token).ConfigureAwait(false);
            }
            else return;

            // Both branches reach here only after a save. The one-minute deferral makes repeated
            // calls advance at most one chunk per minute per store.
            await history.DeferAsync(chunkKey, clock.GetUtcNow().AddMinutes(1), token).ConfigureAwait(false);
            statuses.MarkSucceeded(store, source, clock.GetUtcNow());
            // Consumers are told that only this batch's date range changed.
            analytics.NotifyChanged(store.Id, batch.From, batch.To);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // An AdvertisingRequestDeferredException supplies its own retry time; any other error
            // waits 15 minutes.
            DateTimeOffset retryAt = ex is AdvertisingRequestDeferredException deferred ? deferred.RetryAt : clock.GetUtcNow().AddMinutes(15);
            await history.DeferAsync(chunkKey, retryAt, token).ConfigureAwait(false);
            statuses.Report(store, source, now, new SyncSourceResult
            { State = ApiSynchronizationState.RetryScheduled, Error = ex.Message, NextRetryAt = retryAt, HasLocalData = true });
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Loads at most one missing sales-funnel day per call for the products in the given campaigns,
    /// using its own retry key and status source.
    /// </summary>
    private async Task BackfillFunnelAsync(StoreProfile store,
        IReadOnlyList<PromotionCampaign> campaigns, string key, DateOnly today, DateTimeOffset now, CancellationToken token)
    {
        WbSalesFunnelHistoryStore? funnelHistory = analytics.SalesFunnelHistory;
        // Without a funnel history store there is nothing to fill.
        if (funnelHistory is null) return;
        // A separate key lets funnel retries run on their own schedule without blocking history
        // chunks.
        string chunkKey = "advertising-funnel:" + store.Id;
        DateTimeOffset? due = await history.RetryAtAsync(chunkKey, token).ConfigureAwait(false);
        if (due is { } earliest && earliest > now) return;
        try
        {
            // Product ids come from both NmIds and product bids. Non-positive ids are dropped and
            // duplicates removed, so each product is requested once.
            long[] ids = campaigns.SelectMany(c => c.NmIds
                .Concat(c.ProductBids.Select(p => p.NmId)))
                .Where(id => id > 0).Distinct().ToArray();
            if (ids.Length == 0) return;
            DateOnly furthest = MarketplaceHistoryPolicy.GetStoreEarliestDate(store, today);
            // The window is clamped to 364 days back. If today is D, at most the 358 days from
            // D-364 through D-7 are checked.
            DateOnly floor = today.AddDays(-364);
            if (furthest < floor) furthest = floor;
            // The most recent seven days are left out of the scan.
            DateOnly weekAgo = today.AddDays(-7);
            IReadOnlyList<SalesFunnelProductHistory> cached = await funnelHistory
                .LoadAsync(store.Id, furthest, weekAgo, token).ConfigureAwait(false);
            // A product-day counts as covered only when a cached day has HasFunnel set.
            HashSet<(long, DateOnly)> covered = cached
                .SelectMany(p => p.Days.Where(d => d.HasFunnel).Select(d => ((long)p.NmId, d.Date)))
                .ToHashSet();
            DateOnly? target = null;
            // The scan goes from newest to oldest, and the first date where any product lacks
            // funnel data is chosen, so recent gaps fill first. If furthest is after weekAgo, the
            // loop never runs and the method returns.
            for (DateOnly d = weekAgo; d >= furthest; d = d.AddDays(-1))
                if (ids.Any(id => !covered.Contains((id, d)))) { target = d; break; }
            if (target is not { } date) return;
            statuses.MarkRunning(store, "История воронки рекламы WB", now, $"Загружаю {date:dd.MM.yyyy}…");
            // One request covers every product id for the chosen date.
            var rows = await wb.GetHistoricalFunnelDayAsync(key, ids, date, token).ConfigureAwait(false);
            await funnelHistory.UpsertAsync(store.Id, rows, clock.GetUtcNow(), token).ConfigureAwait(false);
            await history.DeferAsync(chunkKey, clock.GetUtcNow().AddMinutes(1), token).ConfigureAwait(false);
            statuses.MarkSucceeded(store, "История воронки рекламы WB", clock.GetUtcNow());
            analytics.NotifyChanged(store.Id, date, date);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Unlike the history path, every funnel failure waits a fixed 15 minutes.
            DateTimeOffset retryAt = clock.GetUtcNow().AddMinutes(15);
            await history.DeferAsync(chunkKey, retryAt, token).ConfigureAwait(false);
            statuses.Report(store, "История воронки рекламы WB", now,
                new SyncSourceResult { State = ApiSynchronizationState.RetryScheduled, Error = ex.Message,
                    NextRetryAt = retryAt, HasLocalData = true });
        }
    }
}
