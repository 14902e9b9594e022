/*
 * Downloads a finished Ozon advertising report and turns it into a daily report. It waits for the
 * report, parses it according to its kind, and rejects product rows that are out of range or
 * duplicated. For most kinds, it then fills in campaign days from the campaign calendar, adding
 * order and revenue totals.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Advertising;

namespace SelmeBex.Services.Api;

public sealed partial class OzonPerformanceApiService : IDisposable
{
    public async Task<OzonAdvertisingDailyReport> LoadReportAsync(string account, string clientSecret, OzonPendingAdvertisingReport report, CancellationToken ct)
    {
        var token = await GetTokenAsync(account, clientSecret.Trim(), ct);
        var uuid = await WaitForReportAsync(account, token, report.Uuid, ct, false);
        // Fetches a token again after the wait, so the download does not use the token obtained
        // before polling.
        token = await GetTokenAsync(account, clientSecret.Trim(), ct);
        OzonAdvertisingDailyReport loaded;
        // Search-query and CPC-product reports may cover several campaigns; any other kind goes
        // through the CSV parser, where Single throws unless exactly one campaign id is present.
        if (report.Kind == OzonAdvertisingReportKind.SearchQueries)
            loaded = new OzonAdvertisingDailyReport { QueryDays = await DownloadQueriesAsync(account, token, uuid, report.CampaignIds, ct) };
        else if (report.Kind == OzonAdvertisingReportKind.CpcProducts)
            loaded = new OzonAdvertisingDailyReport { Products = await DownloadReportAsync(account, token, uuid, report.CampaignIds, ct) };
        else
            loaded = ParseConversionReport(await DownloadCsvAsync(account, token, uuid, ct), report.CampaignIds.Single(), report.Kind);
        // Проверяем дневные строки отчёта целиком перед их использованием.
        if (loaded.Products.Any(row => row.Date is null || row.Date < report.From || row.Date > report.To || !report.CampaignIds.Contains(row.CampaignId, StringComparer.Ordinal))
            || loaded.Products.GroupBy(row => (row.CampaignId, row.Sku, row.Date)).Any(group => group.Count() > 1))
            throw new OzonAdvertisingReportFailedException("Неверные или повторяющиеся дневные строки Ozon. Отчёт будет загружен повторно.");
        // All is true for an empty id list, so such a report also returns here unchanged.
        if (report.Kind == OzonAdvertisingReportKind.AllSkuOrders
            || report.CampaignIds.All(OzonOrganizationAdvertising.IsOrganizationReport))
            return loaded;

        // Only CpcProducts and AllSku get their own object types; every other kind, including
        // SearchQueries, is sent as SEARCH_PROMO.
        var campaigns = report.CampaignIds.Select(id => new OzonAdCampaign
        {
            Id = id,
            AdvObjectType = report.Kind == OzonAdvertisingReportKind.CpcProducts ? "SKU"
                : report.Kind == OzonAdvertisingReportKind.AllSku ? "ALL_SKU_PROMO" : "SEARCH_PROMO"
        }).ToArray();
        var calendarDays = await LoadCampaignDaysAsync(account, clientSecret, campaigns, report.From, report.To, ct);
        var days = new List<OzonAdCampaignDay>();
        // Covers every campaign on every date from From to To inclusive, so two campaigns over
        // three days give six entries.
        foreach (var id in report.CampaignIds)
            for (var date = report.From; date <= report.To; date = date.AddDays(1))
            {
                var day = calendarDays.FirstOrDefault(row => row.CampaignId == id && row.Date == date)
                    ?? new OzonAdCampaignDay { CampaignId = id, Date = date, HasTraffic = true };
                var detail = loaded.CampaignDays.FirstOrDefault(row => row.CampaignId == id && row.Date == date);
                var rows = loaded.Products.Where(row => row.CampaignId == id && row.Date == date).ToArray();
                days.Add(day with
                {
                    HasConversions = true,
                    Orders = detail?.Orders ?? rows.Sum(row => row.Orders),
                    Revenue = detail?.Revenue ?? rows.Sum(row => row.Revenue)
                });
            }
        // Products and QueryDays are kept, and CampaignDays is replaced by the list built above.
        return loaded with { CampaignDays = days };
    }
}
