/*
 * Gathers Ozon advertising statistics for a date range by running a series of report requests and
 * merging their rows into one OzonPerformanceData. Campaigns are fetched once unless supplied,
 * grouped by report kind, and each group is requested per period and per batch of ids. After that,
 * a lone ALL_SKU campaign gets its order report, and each eligible campaign gets search-query
 * history. When a report queue and a scope are both present, all loads sit between BeginCycleAsync
 * and CompleteCycleAsync, and the timestamp from the first call is passed to every report request.
 */
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Advertising;

namespace SelmeBex.Services.Api;

public sealed partial class OzonPerformanceApiService : IDisposable
{
    public async Task<OzonPerformanceData> LoadAsync(
        string clientId,
        string clientSecret,
        DateOnly from,
        DateOnly to,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        OzonReportScope? reportScope,
        IReadOnlyList<OzonAdCampaign>? knownCampaigns = null)
    {
        ValidateCredentials(clientId, clientSecret);
        // Equal dates are allowed, so a single-day range passes.
        if (from > to) throw new ArgumentException("Начало периода позже конца.");

        // Список кампаний загружается один раз, если он не передан заранее.
        var campaigns = knownCampaigns ?? await GetCampaignsAsync(clientId, clientSecret, cancellationToken);

        // The "Now" lists collect the per-kind reports, while the "Fresh" lists and percentFresh
        // are filled only by the ALL_SKU order pass below.
        var productNow = new List<OzonAdProductStatistics>();
        var dayNow = new List<OzonAdCampaignDay>();
        var coverage = new List<AdvertisingHistoryCoverage>();
        var productFresh = new List<OzonAdProductStatistics>();
        var coverageFresh = new List<AdvertisingHistoryCoverage>();
        decimal? percentFresh = null;

        // Stays null when there is no queue or no scope, and is passed unchanged to every report
        // call.
        var freshAfter = _reportQueue is not null && reportScope is not null
            ? await _reportQueue.BeginCycleAsync(reportScope, from, to, cancellationToken)
            : (DateTimeOffset?)null;
        // Campaigns whose Kind is null are dropped, and groups run in ascending kind order, so
        // rows are appended in that order.
        foreach (var group in OzonOrganizationAdvertising.ReportingCampaigns(campaigns)
            .Where(campaign => OzonAdvertisingReportPolicy.Kind(campaign) is not null)
            .GroupBy(c => OzonAdvertisingReportPolicy.Kind(c)!.Value)
            .OrderBy(group => group.Key))
        {
            // Группы, кроме товарных CPC-кампаний, загружаются, только если в них одна кампания.
            if (group.Key != OzonAdvertisingReportKind.CpcProducts && group.Count() != 1)
                continue;
            // Товарные CPC-кампании загружаются 62-дневными частями, остальные виды — 31-дневными.
            var windowDays = group.Key == OzonAdvertisingReportKind.CpcProducts ? 62 : 31;
            // Periods form the outer loop and batches the inner one. For example, 25 CPC product
            // campaigns over two periods give batches of 10, 10 and 5 per period, which makes six
            // requests.
            foreach (var period in SplitPeriods(from, to, windowDays))
                foreach (var chunk in group.Chunk(10))
                {
                    progress?.Report($"Загружаю рекламу Ozon: {period.From:dd.MM.yyyy}–{period.To:dd.MM.yyyy}…");
                    // The running count is taken over all campaigns, not just this batch, and it
                    // is recomputed for each call.
                    var report = await LoadAdvertisingReportAsync(
                        clientId, clientSecret, group.Key, period.From, period.To, chunk.Select(c => c.Id).ToArray(),
                        cancellationToken, reportScope, campaigns.Count(c => c.State == "CAMPAIGN_STATE_RUNNING"), freshAfter);
                    productNow.AddRange(report.Products);
                    dayNow.AddRange(report.CampaignDays);
                    coverage.AddRange(chunk.Select(c => new AdvertisingHistoryCoverage(c.Id, period.From, period.To)));
                }
        }

        // Run-level percentage is derived only from the ALL_SKU_PROMO report of a one-campaign organization.
        var allSku = campaigns
            .Where(campaign => OzonAdvertisingReportPolicy.Kind(campaign) == OzonAdvertisingReportKind.AllSku)
            .ToArray();
        // The list pattern matches exactly one campaign. With zero or several, productFresh and
        // coverageFresh stay empty and percentFresh stays null.
        if (allSku is [var skuCampaign])
            foreach (var period in SplitPeriods(from, to, 31))
            {
                var report = await LoadAdvertisingReportAsync(
                    clientId, clientSecret, OzonAdvertisingReportKind.AllSkuOrders, period.From, period.To,
                    new[] { skuCampaign.Id }, cancellationToken, reportScope,
                    campaigns.Count(c => c.State == "CAMPAIGN_STATE_RUNNING"), freshAfter);
                productFresh.AddRange(report.Products);
                // When several periods report a percent, the last non-null one wins.
                if (report.AllSkuBidPercent is { } reportPercent) percentFresh = reportPercent;
                coverageFresh.Add(new AdvertisingHistoryCoverage(skuCampaign.Id, period.From, period.To));
            }

        // История поисковых запросов загружается по одной кампании за запрос.
        var queryDays = new List<PromotionKeywordDailyStatistic>();
        // Campaigns with no kind, or with kind AllSku or OrderPayment, are skipped. Every
        // remaining campaign gets one request per 62-day split.
        foreach (var period in SplitPeriods(from, to, 62))
            foreach (var chunk in campaigns.Where(c => OzonAdvertisingReportPolicy.Kind(c) is { } kind &&
                kind != OzonAdvertisingReportKind.AllSku &&
                kind != OzonAdvertisingReportKind.OrderPayment).Chunk(1))
            {
                var report = await LoadAdvertisingReportAsync(
                    clientId, clientSecret, OzonAdvertisingReportKind.SearchQueries, period.From, period.To,
                    chunk.Select(c => c.Id).ToArray(), cancellationToken, reportScope,
                    campaigns.Count(c => c.State == "CAMPAIGN_STATE_RUNNING"), freshAfter);
                queryDays.AddRange(report.QueryDays);
            }

        // This point is reached only if no earlier load threw, so a failed run never completes its
        // cycle.
        if (_reportQueue is not null && reportScope is not null)
            await _reportQueue.CompleteCycleAsync(reportScope, from, to, cancellationToken);

        // Campaigns is the caller's list when one was passed in.
        return new OzonPerformanceData
        {
            Campaigns = campaigns,
            Products = productNow,
            CampaignDays = dayNow,
            Coverage = coverage,
            AllSkuOrderProducts = productFresh,
            ProductSpendCoverage = coverageFresh,
            AllSkuBidPercent = percentFresh,
            QueryDays = queryDays
        };
    }
}
