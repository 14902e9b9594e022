/*
 * Loads one OZON Performance advertising report for an account. It first checks the credentials,
 * the period length and the campaign count. Campaign totals come straight from daily campaign
 * data. Other kinds go to a shared report queue when both the queue and a scope are supplied.
 * Otherwise the method submits and fetches the report itself, one report at a time per account.
 * Two local functions capture the client secret so the queue can call back to submit and fetch.
 * The file also declares a failure exception, a rate-limit snapshot and result records.
 */
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Advertising;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace SelmeBex.Services.Api;

/// <summary>Client for the OZON Performance advertising API.</summary>
public sealed partial class OzonPerformanceApiService : IDisposable
{
    /// <summary>Loads an advertising report of the requested kind from OZON Performance API.</summary>
    public async Task<OzonAdvertisingDailyReport> LoadAdvertisingReportAsync(string clientId, string clientSecret, OzonAdvertisingReportKind kind, DateOnly from, DateOnly to, IReadOnlyList<string> campaignIds, CancellationToken cancellationToken = default, OzonReportScope? scope = null, int activeCampaigns = 0, DateTimeOffset? freshAfter = null)
    {
        ValidateCredentials(clientId, clientSecret);
        var maximumDays = kind is OzonAdvertisingReportKind.CpcProducts or OzonAdvertisingReportKind.SearchQueries ? 62 : 31;
        // Spans are inclusive, so CpcProducts and SearchQueries allow at most 62 days (from 1 Jan, to
        // may be 3 Mar: 61 days apart) and other kinds at most 31. Every kind needs 1 to 10
        // campaigns. Kinds other than CpcProducts, CampaignTotals and OrderPayment need exactly one; &&
        // binds tighter than ||, which keeps that clause grouped.
        if (from > to || to.DayNumber - from.DayNumber >= maximumDays || campaignIds.Count is < 1 or > 10 || kind is not OzonAdvertisingReportKind.CpcProducts and not OzonAdvertisingReportKind.CampaignTotals and not OzonAdvertisingReportKind.OrderPayment && campaignIds.Count != 1) throw new ArgumentException("Недопустимый период или набор кампаний рекламного отчёта Ozon.");
        // The trimmed client id is the key for the per-account lock, the queue and the token
        // request, so ids that differ only in surrounding spaces share one lock and one queue
        // slot.
        var account = clientId.Trim();
        if (kind == OzonAdvertisingReportKind.CampaignTotals)
        {
            // Campaign totals skip both the queue and the lock; each campaign object is built from
            // its id alone.
            return new OzonAdvertisingDailyReport { CampaignDays = await LoadCampaignDaysAsync(account, clientSecret, campaignIds.Select(id => new OzonAdCampaign { Id = id }).ToArray(), from, to, cancellationToken).ConfigureAwait(false) };
        }
        // The queue needs both values; if either is null the method falls back to the locked path
        // below. The queue receives the submit and fetch functions so it can decide when to call
        // them.
        if (_reportQueue is not null && scope is not null)
            return await _reportQueue.RunReportAsync(account, scope, campaignIds, from, to, activeCampaigns, SubmitReportAsync, RetrieveReportAsync, cancellationToken, freshAfter, kind).ConfigureAwait(false);
        // One semaphore per account is created on first use and kept for later calls. For the same
        // account this path allows only one submit-and-fetch sequence at a time.
        var gate = _reportGates.GetOrAdd(account, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The account fills the first three positions. The Uuid stays null until submission,
            // and the request time is recorded in UTC.
            var pending = new OzonPendingAdvertisingReport(account, account, account, from, to, campaignIds, DateTimeOffset.UtcNow, null, kind);
            // The with expression copies the record with the identifier returned by submission,
            // which retrieval needs.
            pending = pending with { Uuid = await SubmitReportAsync(pending, cancellationToken).ConfigureAwait(false) };
            return await RetrieveReportAsync(pending, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Releasing in finally keeps the account from staying locked when submission or
            // retrieval throws or is cancelled.
            gate.Release();
        }

        // Gets a token, then picks the endpoint by kind: CpcProducts and SearchQueries are
        // requested grouped by "DATE", and SearchQueries uses the phrases path. Every other kind
        // goes to the conversion report. The result is the report identifier.
        async Task<string> SubmitReportAsync(OzonPendingAdvertisingReport report, CancellationToken ct)
        {
            var token = await GetTokenAsync(report.Account, clientSecret.Trim(), ct);
            return report.Kind switch
            {
                OzonAdvertisingReportKind.CpcProducts => await GenerateReportAsync(report.Account, token, report.CampaignIds, report.From, report.To, "DATE", ct),
                OzonAdvertisingReportKind.SearchQueries => await GenerateReportAsync(report.Account, token, report.CampaignIds, report.From, report.To, "DATE", ct, "api/client/statistics/phrases"),
                _ => await GenerateConversionReportAsync(report.Account, token, report, ct)
            };
        }

        // Retrieval passes the pending report, now carrying its Uuid, to LoadReportAsync.
        Task<OzonAdvertisingDailyReport> RetrieveReportAsync(OzonPendingAdvertisingReport report, CancellationToken ct) =>
            LoadReportAsync(report.Account, clientSecret, report, ct);
    }
}

public sealed class OzonAdvertisingReportFailedException : Exception
{
    public OzonAdvertisingReportFailedException(string message) : base(message)
    {
    }
}

public sealed record OzonPerformanceRateLimitSnapshot
{
    public TimeSpan CurrentDelay { get; init; }
    public int ConsecutiveSuccesses { get; init; }
    public DateTimeOffset? LastLimitedAt { get; init; }
}

public sealed record OzonPerformanceData
{
    /// <summary>
    /// Each list defaults to an empty array, so a record left unset still enumerates without null
    /// checks. AllSkuBidPercent stays null when unset.
    /// </summary>
    public IReadOnlyList<OzonAdCampaign> Campaigns { get; init; } = Array.Empty<OzonAdCampaign>();
    public IReadOnlyList<OzonAdProductStatistics> Products { get; init; } = Array.Empty<OzonAdProductStatistics>();
    public IReadOnlyList<OzonAdCampaignDay> CampaignDays { get; init; } = Array.Empty<OzonAdCampaignDay>();
    public IReadOnlyList<AdvertisingHistoryCoverage> Coverage { get; init; } = Array.Empty<AdvertisingHistoryCoverage>();
    public IReadOnlyList<AdvertisingHistoryCoverage> ProductSpendCoverage { get; init; } = Array.Empty<AdvertisingHistoryCoverage>();
    public IReadOnlyList<OzonAdProductStatistics> AllSkuOrderProducts { get; init; } = Array.Empty<OzonAdProductStatistics>();
    public decimal? AllSkuBidPercent { get; init; }
    public IReadOnlyList<PromotionKeywordDailyStatistic> QueryDays { get; init; } = Array.Empty<PromotionKeywordDailyStatistic>();
}

/// <summary>
/// When omitted, BidPercent defaults to 0 and CampaignId to an empty string.
/// </summary>
public sealed record OzonOrderPromotionProduct(string Sku, bool Enabled, decimal BidPercent = 0m, string CampaignId = "");
