/*
 * Fetches advertising reports for one account, serving them from saved history when fresh chunks
 * already cover every requested campaign and day. Otherwise it follows a persisted pending-report
 * row: it reserves the row, creates the report, records its uuid, downloads and checks the rows,
 * saves a history chunk and clears the row. A per-account in-process semaphore refuses overlapping
 * local calls at once rather than queueing them. Failures are turned into persisted retry times
 * under the key "ozon:" plus the account.
 */
using System.Collections.Concurrent;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Api;
namespace SelmeBex.Services.Advertising;
public sealed class OzonAdvertisingReportQueue
{
    private readonly AdvertisingHistoryStore store;
    private readonly TimeProvider clock;
    /// <summary>
    /// Holds one single-slot gate per account, keyed by ordinal string comparison. Entries are
    /// created on first use and never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _gates = new(StringComparer.Ordinal);

    public OzonAdvertisingReportQueue(AdvertisingHistoryStore store, TimeProvider clock)
    {
        this.store = store;
        this.clock = clock;
    }

    /// <summary>
    /// Both cycle calls stamp the store operation with the current UTC time taken from the injected
    /// clock.
    /// </summary>
    public Task<DateTimeOffset> BeginCycleAsync(OzonReportScope scope, DateOnly from, DateOnly to, CancellationToken token) =>
        store.BeginOzonCycleAsync(scope.StoreId, from, to, clock.GetUtcNow(), token);

    public Task CompleteCycleAsync(OzonReportScope scope, DateOnly from, DateOnly to, CancellationToken token) =>
        store.CompleteOzonCycleAsync(scope.StoreId, from, to, clock.GetUtcNow(), token);

    /// <summary>
    /// Fixes the kind to CpcProducts and wraps the product-only download in a daily report, so the
    /// caller gets back just the product rows.
    /// </summary>
    public async Task<IReadOnlyList<OzonAdProductStatistics>> RunAsync(
        string account, OzonReportScope scope, IReadOnlyList<string> ids, DateOnly from, DateOnly to, int activeCampaigns,
        Func<OzonPendingAdvertisingReport, CancellationToken, Task<string>> create,
        Func<OzonPendingAdvertisingReport, CancellationToken, Task<IReadOnlyList<OzonAdProductStatistics>>> download,
        CancellationToken token,
        DateTimeOffset? freshAfter = null) =>
        (await RunReportAsync(account, scope, ids, from, to, activeCampaigns, create,
            async (pending, ct) =>
            {
                IReadOnlyList<OzonAdProductStatistics> products = await download(pending, ct);
                return new OzonAdvertisingDailyReport { Products = products };
            }, token, freshAfter, OzonAdvertisingReportKind.CpcProducts)).Products;

    public async Task<OzonAdvertisingDailyReport> RunReportAsync(
        string account, OzonReportScope scope, IReadOnlyList<string> ids, DateOnly from, DateOnly to, int activeCampaigns,
        Func<OzonPendingAdvertisingReport, CancellationToken, Task<string>> create,
        Func<OzonPendingAdvertisingReport, CancellationToken, Task<OzonAdvertisingDailyReport>> download,
        CancellationToken token,
        DateTimeOffset? freshAfter = null,
        OzonAdvertisingReportKind kind = OzonAdvertisingReportKind.CpcProducts)
    {
        // The persistent pending row is the only global admission authority. This
        // process gate merely removes needless local concurrent calls.
        SemaphoreSlim gate = _gates.GetOrAdd(account, _ => new SemaphoreSlim(1, 1));
        // A zero timeout makes this a non-blocking try. Because it throws before the try block,
        // this deferral is neither persisted nor followed by a Release of a gate this call never
        // took.
        if (!await gate.WaitAsync(0, token))
            throw new AdvertisingRequestDeferredException(clock.GetUtcNow().AddMinutes(1), "В этом кабинете Ozon уже загружается отчёт.");
        try
        {
            // These filters trim cached rows to the requested campaigns and the inclusive date
            // range. Query rows carry a numeric campaign id, so it is formatted with the invariant
            // culture before matching.
            Func<PromotionKeywordDailyStatistic, bool> sameQueries = row =>
                ids.Contains(row.Statistic.CampaignId.ToString(System.Globalization.CultureInfo.InvariantCulture))
                && row.Date >= from && row.Date <= to;
            Func<OzonAdProductStatistics, bool> sameProducts = row =>
                ids.Contains(row.CampaignId)
                && row.Date >= from && row.Date <= to;
            Func<OzonAdCampaignDay, bool> sameDays = row =>
                ids.Contains(row.CampaignId) && row.Date >= from && row.Date <= to;
            DateTimeOffset now = clock.GetUtcNow();
            OzonPendingAdvertisingReport? pending = await store.PendingAsync(account, token);
            // Campaign ids are compared after sorting, so order is ignored but duplicates still
            // count.
            bool sameRequest = pending is not null
                               && pending.StoreId == scope.StoreId
                               && pending.Kind == kind
                               && pending.From == from
                               && pending.To == to
                               && pending.CampaignIds.Order()
                                   .SequenceEqual(ids.Order());
            // Saved data must be newer than freshAfter, or two hours by default. If the matching
            // pending row is newer still, chunks captured before that reservation are rejected.
            // For example, with now at 12:00 and the row created at 11:30, only chunks captured at
            // or after 11:30 count.
            DateTimeOffset threshold = freshAfter ?? now.AddHours(-2);
            if (sameRequest && pending!.CreatedAt > threshold) threshold = pending.CreatedAt;
            AdvertisingHistoryChunk[] saved = (await store.ReadAsync(
                    scope.StoreId,
                    MarketplaceKind.Ozon,
                    from,
                    to,
                    token,
                    queries: kind == OzonAdvertisingReportKind.SearchQueries,
                    productSpends: kind == OzonAdvertisingReportKind.AllSkuOrders))
                .Where(chunk => chunk.CapturedAt >= threshold
                                && chunk.DataVersion >= OzonAdvertisingReportPolicy.RequiredVersion(kind)
                                && chunk.OzonReportKind == kind)
                .ToArray();
            // The cache is used only if, for each id, the chunks listing it leave no missing
            // period. With an empty id list, All is true and the cached path is always taken.
            if (ids.All(id => MarketplaceHistoryBackfillPlanner.BuildMissing(
                    from,
                    to,
                    saved.Where(chunk => chunk.CampaignIds.Contains(id))
                        .Select(chunk => new MarketplaceHistoryPeriod(chunk.From, chunk.To)).ToArray(),
                    maximumChunkDays: 62).Count == 0))
            {
                // The requested data is already present, so a pending row for this exact request
                // is cleared instead of being downloaded again.
                if (sameRequest)
                    await store.CompleteReportAsync(account, token);
                return new OzonAdvertisingDailyReport()
                {
                    AllSkuBidPercent = saved.OrderBy(chunk => chunk.To).LastOrDefault()?.OzonAllSkuBidPercent,
                    QueryDays = saved.SelectMany(chunk => chunk.OzonQueries).Where(sameQueries).ToArray(),
                    Products = saved.SelectMany(chunk => chunk.OzonProducts).Where(sameProducts).ToArray(),
                    CampaignDays = saved.SelectMany(chunk => chunk.OzonCampaignDays).Where(sameDays).ToArray()
                };
            }
            // A retry time still in the future rejects the call. The deferral catch below then
            // writes that same time back.
            DateTimeOffset? deferredUntil = await store.RetryAtAsync("ozon:" + account, token);
            if (deferredUntil.HasValue)
            {
                DateTimeOffset retryAt = deferredUntil.GetValueOrDefault();
                if (retryAt > now)
                    throw new AdvertisingRequestDeferredException(retryAt, "Пауза перед следующим запросом Ozon.");
            }

            // A row without a uuid was reserved, but create never recorded its result. It blocks
            // new requests for 20 minutes from its creation and is dropped after that.
            if (pending is not null && pending.Uuid is null)
            {
                if (now < pending.CreatedAt.AddMinutes(20.0))
                    throw new AdvertisingRequestDeferredException(pending.CreatedAt.AddMinutes(20.0), "Ожидаем завершения предыдущего запроса Ozon.");
                await store.CompleteReportAsync(account, token);
                pending = null;
            }

            // A row older than 20 hours is abandoned, even if it has a uuid.
            if (pending is not null && now - pending.CreatedAt > TimeSpan.FromHours(20.0))
            {
                await store.CompleteReportAsync(account, token);
                pending = null;
            }

            // Downloaded rows are checked against the pending row, not against this request,
            // because that row may belong to an earlier, different request. A product row with no
            // date counts as foreign.
            Func<OzonAdProductStatistics, bool> foreignProducts = row =>
                row.Date is not { } date
                || date < pending!.From
                || date > pending.To
                || !pending.CampaignIds.Contains(row.CampaignId, StringComparer.Ordinal);
            Func<PromotionKeywordDailyStatistic, bool> foreignQueries = row =>
                row.Date < pending!.From
                || row.Date > pending.To
                || !pending.CampaignIds.Contains(row.Statistic.CampaignId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Func<OzonAdCampaignDay, bool> foreignDays = row =>
                row.Date < pending!.From
                || row.Date > pending.To
                || !pending.CampaignIds.Contains(row.CampaignId, StringComparer.Ordinal);

            // The first pass may finish another request's pending report. That pass saves the
            // report and then loops to create this call's own report on the second pass.
            for (int attempt = 0; attempt < 2; ++attempt)
            {
                if (pending is null)
                {
                    // Persist the admission into Ozon’s single report queue before
                    // making the only network side effect. A crash afterwards leaves
                    // a detectable pending job; a crash before it leaves nothing.
                    pending = new OzonPendingAdvertisingReport(
                        account,
                        scope.OrganizationKey,
                        scope.StoreId,
                        from,
                        to,
                        ids,
                        clock.GetUtcNow(),
                        Uuid: null,
                        kind);
                    // Reserving before create means a crash after the network call leaves a row
                    // without a uuid, which the 20-minute rule later clears.
                    await store.ReserveReportAsync(pending, activeCampaigns, token);
                    string uuid = await create(pending, token);
                    pending = pending with
                    {
                        Uuid = uuid
                    };
                    // Storing the uuid lets a later call resume by downloading this report instead
                    // of creating another.
                    await store.SetReportUuidAsync(pending, token);
                }

                OzonAdvertisingDailyReport downloaded = await download(pending!, token);
                OzonAdvertisingDailyReport report = downloaded;
                IReadOnlyList<OzonAdProductStatistics> products = report.Products;
                // Any row outside the pending scope fails the whole report. The catch for that
                // exception then clears the row and defers for 15 minutes.
                if (products.Any(foreignProducts)
                    || report.QueryDays.Any(foreignQueries)
                    || report.CampaignDays.Any(foreignDays))
                    throw new OzonAdvertisingReportFailedException("Отчёт Ozon не содержит корректной дневной статистики. История не отмечена загруженной.");

                // The chunk takes its range, campaigns and kind from the pending row, so another
                // request's report is stored under its own scope and marked with the current data
                // version.
                await store.SaveAsync(new AdvertisingHistoryChunk
                    {
                        StoreId = pending!.StoreId,
                        Marketplace = MarketplaceKind.Ozon,
                        From = pending.From,
                        To = pending.To,
                        CampaignIds = pending.CampaignIds,
                        CapturedAt = clock.GetUtcNow(),
                        OzonProducts = products,
                        OzonQueries = report.QueryDays,
                        OzonCampaignDays = report.CampaignDays,
                        OzonReportKind = pending.Kind,
                        OzonAllSkuBidPercent = report.AllSkuBidPercent,
                        DataVersion = OzonAdvertisingReportPolicy.DataVersion
                    },
                    token);
                // The row is cleared only after the save succeeds, so a failed save leaves it in
                // place to be downloaded again.
                await store.CompleteReportAsync(account, token);
                // The report is returned only if it answers this call's request; otherwise pending
                // is reset and the loop runs again.
                if (pending is not null
                    && pending.StoreId == scope.StoreId
                    && pending.Kind == kind
                    && pending.From == from
                    && pending.To == to
                    && pending.CampaignIds.Order()
                        .SequenceEqual(ids.Order()))
                    return report;
                pending = null;
            }

            throw new InvalidOperationException("Не удалось получить рекламный отчёт Ozon.");
        }
        catch (AdvertisingRequestDeferredException ex)
        {
            // Persisting the retry time makes every caller of this account wait, not just this
            // process.
            await store.DeferAsync("ozon:" + account, ex.RetryAt, token);
            throw;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Cancellation through the caller's token skips any deferral. An
            // OperationCanceledException raised while the token is not cancelled falls through to
            // the generic catch instead.
            throw;
        }
        catch (OzonAdvertisingReportFailedException)
        {
            // Ozon returned a terminal template/unknown-filter/unparseable response.
            // Clearing the local row remains mandatory.
            await store.CompleteReportAsync(account, token);
            // The row is cleared before deferring, so the next attempt after 15 minutes creates a
            // fresh report.
            await store.DeferAsync("ozon:" + account, clock.GetUtcNow().AddMinutes(15.0), token);
            throw;
        }
        catch (Exception)
        {
            // Unknown/transient API or parser failures must not silently wedge
            // refresh.
            await store.DeferAsync("ozon:" + account, clock.GetUtcNow().AddMinutes(5.0), token);
            // Here the pending row is kept, so after five minutes a later call can resume with the
            // same uuid.
            throw;
        }
        finally
        {
            // Release runs only after a successful WaitAsync, keeping the gate count at one.
            gate.Release();
        }
    }
}
