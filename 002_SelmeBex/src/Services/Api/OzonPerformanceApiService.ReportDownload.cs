/*
 * Requests, polls, downloads and parses Ozon Performance advertising reports. GenerateReportAsync
 * posts a report request and returns its UUID. WaitForReportAsync polls that UUID until a download
 * link is ready. DownloadReportAsync or DownloadQueriesAsync then fetch the link, which may be a
 * plain CSV body or a ZIP of per-campaign files. ReportCampaignId ties each downloaded file to a
 * campaign, and a download fails when any requested campaign is not accounted for. All HTTP calls
 * here go through the shared _requestLimiter keyed by account, and non-success responses become
 * exceptions in EnsureSuccessAsync.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Threading.Channels;
using SelmeBex.Services;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Advertising;

namespace SelmeBex.Services.Api;

/// <summary>Выполняет асинхронный обмен данными с внешним API.</summary>
public sealed partial class OzonPerformanceApiService : IDisposable
{
    /// <summary>
    /// Root for the relative report paths below, so "api/client/statistics" resolves directly under
    /// the host root. The trailing slash keeps relative paths from replacing the last segment.
    /// </summary>
    private static readonly Uri BaseUri = new("https://api-performance.ozon.ru/");
    private static readonly CultureInfo RussianCulture = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Accepts the normalized header names that mark a per-day date column; ValidateDailyReport
    /// requires at least one of them.
    /// </summary>
    private static bool IsDailyDateHeader(string value) => value is "день" or "дата" or "date";

    /// <summary>
    /// Finds which requested campaign a report file belongs to. The leading digits of the file name
    /// are tried first, then a "№ N" or "кампания N" pattern in the first line. A candidate is
    /// returned only if it is in the expected set, using ordinal comparison. For example,
    /// "12345_stats.csv" gives "12345", and a bare "12345.csv" also matches. If neither source
    /// yields an expected id, the result is null.
    /// </summary>
    private static string? ReportCampaignId(string fileName, string text, IReadOnlyCollection<string> expected)
    {
        // When the name does not match, Groups[1].Value is an empty string, which fails the
        // Contains check unless the expected set holds an empty id.
        var fromName = Regex.Match(Path.GetFileNameWithoutExtension(fileName), "^([0-9]+)(?:_|$)").Groups[1].Value;
        if (expected.Contains(fromName, StringComparer.Ordinal)) return fromName;
        // Only the first line is examined, so an id mentioned further down the file is ignored.
        var match = Regex.Match(text.Split(['\r', '\n'])[0], @"(?:№|кампани[яи])\s*([0-9]+)", RegexOptions.IgnoreCase);
        return match.Success && expected.Contains(match.Groups[1].Value, StringComparer.Ordinal)
            ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Returns silently on a 2xx status. Otherwise it throws InvalidOperationException naming the
    /// operation, the numeric status and at most the first 500 characters of the body. A 429
    /// response adds a note about the adaptive pause to the message; this method itself does not
    /// change any pause.
    /// </summary>
    private static async Task EnsureSuccessAsync(
        HttpResponseMessage response,
        string operation,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (body.Length > 500) body = body[..500];
        var suffix = response.StatusCode == HttpStatusCode.TooManyRequests
            ? " Адаптивная пауза увеличена; следующий запрос будет выполнен позже."
            : "";
        throw new InvalidOperationException(
            $"Ошибка {operation}: HTTP {(int)response.StatusCode}" +
            (string.IsNullOrWhiteSpace(body) ? "." : " — " + body) + suffix);
    }

    /// <summary>
    /// Loads CPC product statistics for the given campaigns and date range and keeps only the
    /// Products part of the combined report result. The scope, active-campaign count and freshness
    /// bound are passed through unchanged.
    /// </summary>
    public async Task<IReadOnlyList<OzonAdProductStatistics>> LoadDailyBatchAsync(string clientId, string clientSecret,
        IReadOnlyList<string> campaignIds, DateOnly from, DateOnly to, int activeCampaigns,
        CancellationToken cancellationToken, OzonReportScope? scope = null, DateTimeOffset? freshAfter = null) =>
        (await LoadAdvertisingReportAsync(clientId, clientSecret, OzonAdvertisingReportKind.CpcProducts, from, to, campaignIds,
            cancellationToken, scope, activeCampaigns, freshAfter)).Products;

        /// <summary>
        /// Converts an all-SKU orders report into per-day, per-SKU rows. Each source row yields two
        /// records: spend charged to the promoted SKU, and orders and revenue credited to the
        /// ordered SKU. Those orders and revenue count as direct when the two SKUs match and as
        /// associated otherwise. The records are then merged by (date, SKU).
        /// </summary>
        private static IReadOnlyList<OzonAdProductStatistics> ParseAllSkuOrderProducts(
            string campaignId, string[] headers, IReadOnlyList<string[]> rows)
        {
            var sku = Index(headers, x => x is "sku");
            var promotedSku = Index(headers, x => x is "sku продвигаемого товара");
            var quantity = Index(headers, x => x is "количество");
            var revenue = Index(headers, x => x is "стоимость, ₽");
            var spend = Index(headers, x => x.StartsWith("расход"));
            // Missing any of the five columns fails the whole report instead of producing partial
            // rows.
            if (new[] { sku, promotedSku, quantity, revenue, spend }.Any(index => index < 0))
                throw new OzonAdvertisingReportFailedException("В отчёте заказов всех товаров Ozon отсутствуют обязательные столбцы.");
            var products = new List<OzonAdProductStatistics>();
            foreach (var values in rows)
            {
                var orderedSku = Value(values, sku);
                var advertisedSku = Value(values, promotedSku);
                var count = Integer(values, quantity);
                // A row without either SKU or with a non-positive quantity fails the whole report,
                // so bad rows are never skipped silently.
                if (string.IsNullOrWhiteSpace(orderedSku) || string.IsNullOrWhiteSpace(advertisedSku) || count <= 0)
                    throw new OzonAdvertisingReportFailedException("В отчёте заказов всех товаров Ozon неверный SKU или количество.");
                var date = RequireReportDate(values, headers);
                var direct = orderedSku == advertisedSku;
                products.Add(new OzonAdProductStatistics
                {
                    CampaignId = campaignId,
                    Date = date,
                    Sku = advertisedSku,
                    Spend = Decimal(values, spend),
                    HasTraffic = false,
                    HasBaskets = false
                });
                products.Add(new OzonAdProductStatistics
                {
                    CampaignId = campaignId,
                    Date = date,
                    Sku = orderedSku,
                    DirectOrders = direct ? count : 0,
                    AssociatedOrders = direct ? 0 : count,
                    DirectRevenue = direct ? Decimal(values, revenue) : 0m,
                    AssociatedRevenue = direct ? 0m : Decimal(values, revenue),
                    HasTraffic = false,
                    HasBaskets = false
                });
            }
            // Merges records with the same date and SKU, summing the money and order fields. Other
            // fields are kept from the first record of the group. Example: promoted SKU 7 ordered
            // as SKU 7, quantity 2, cost 500, spend 30 gives two SKU 7 records. They merge into
            // one row with Spend 30, DirectOrders 2 and DirectRevenue 500.
            return products
                .GroupBy(static row => (row.Date, row.Sku))
                .Select(static group => group.First() with
                {
                    Spend = group.Sum(static row => row.Spend),
                    DirectOrders = group.Sum(static row => row.DirectOrders),
                    AssociatedOrders = group.Sum(static row => row.AssociatedOrders),
                    DirectRevenue = group.Sum(static row => row.DirectRevenue),
                    AssociatedRevenue = group.Sum(static row => row.AssociatedRevenue)
                })
                .ToArray();
        }

        /// <summary>
        /// Downloads a search-query report from an already ready link and parses every file in it
        /// with ParseQueryReport. It throws when any requested campaign id was neither matched to a
        /// file nor seen in parsed rows.
        /// </summary>
        private async Task<IReadOnlyList<PromotionKeywordDailyStatistic>> DownloadQueriesAsync(
            string account, string token, string link, IReadOnlyCollection<string> ids, CancellationToken ct)
        {
            using var request = Authorized(HttpMethod.Get, ReportUri(link), token);
            using var response = await _requestLimiter.SendAsync(_httpClient, account, request, ct);
            await EnsureSuccessAsync(response, "чтения поисковых фраз Ozon", ct);
            var content = await response.Content.ReadAsByteArrayAsync(ct);
            var rows = new List<PromotionKeywordDailyStatistic>();
            var received = new HashSet<string>(StringComparer.Ordinal);
            // Shared by the ZIP and plain-body paths. It records which campaigns were covered,
            // either by the resolved file id or by the campaign ids of the parsed rows.
            void Parse(string name, string text)
            {
                var id = ReportCampaignId(name, text, ids) ?? (ids.Count == 1 ? ids.Single() : null);
                var parsed = id is null
                    ? Array.Empty<PromotionKeywordDailyStatistic>()
                    : ParseQueryReport(text, id);
                // When neither the file name nor the first line yields a requested id, the single
                // requested id is used; with several requested ids the file is not parsed.
                if (ids.Contains(id!, StringComparer.Ordinal)) received.Add(id!);
                else foreach (var row in parsed) received.Add(row.Statistic.CampaignId.ToString(CultureInfo.InvariantCulture));
                rows.AddRange(parsed);
            }
            if (IsZip(content))
            {
                await using var stream = new MemoryStream(content, writable: false);
                using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
                // Empty entries and macOS resource-fork folders are skipped. The prefix check here
                // is case-sensitive, unlike the one in DownloadReportAsync.
                foreach (var entry in archive.Entries.Where(static e => e.Length > 0 && !e.FullName.StartsWith("__MACOSX/", StringComparison.Ordinal)))
                {
                    await using var entryStream = entry.Open();
                    using var reader = new StreamReader(entryStream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                    Parse(entry.Name, await reader.ReadToEndAsync(ct));
                }
            }
            else
            {
                // A plain body has no file name, so the campaign id comes from the first line of
                // the text or from the single requested id.
                Parse("", Encoding.UTF8.GetString(content));
            }
            // With an empty requested set this check passes, and whatever rows were parsed are
            // returned.
            if (ids.Any(id => !received.Contains(id)))
                throw new OzonAdvertisingReportFailedException("Ozon вернул неполный архив поисковых фраз.");
            return rows;
        }

        /// <summary>
        /// Parses one campaign's search-query CSV, using the row that contains a "sku" column as
        /// the header. Each data row becomes a traffic-only keyword statistic tagged with
        /// campaignId and the marketplace name "Ozon". long.Parse throws a FormatException when the
        /// campaign id or a SKU cell is not an integer, so one bad SKU fails the whole file.
        /// </summary>
        public static IReadOnlyList<PromotionKeywordDailyStatistic> ParseQueryReport(string text, string campaignId)
        {
            var parsed = DailyCsv(text, "sku");
            var headers = parsed.Item1;
            var query = Index(headers, x => x is "поисковый запрос");
            var sku = Index(headers, x => x is "sku");
            var views = Index(headers, x => x is "показы");
            var clicks = Index(headers, x => x is "клики");
            // All four columns are required; the date comes from RequireReportDate for each row.
            if (new[] { query, sku, views, clicks }.Any(index => index < 0))
                throw new OzonAdvertisingReportFailedException("В отчёте поисковых фраз Ozon отсутствуют обязательные столбцы.");
            return parsed.Item2.Select(values => new PromotionKeywordDailyStatistic
            {
                Date = RequireReportDate(values, headers),
                Statistic = new PromotionKeywordStatistic
                {
                    CampaignId = long.Parse(campaignId, CultureInfo.InvariantCulture),
                    NmId = long.Parse(Value(values, sku), CultureInfo.InvariantCulture),
                    Query = Value(values, query),
                    Views = Integer(values, views),
                    Clicks = Integer(values, clicks),
                    Metrics = AdvertisingMetricAvailability.Traffic,
                    MarketplaceShortName = "Ozon"
                }
            }).ToArray();
        }

        /// <summary>
        /// Posts a report request and returns the UUID that WaitForReportAsync polls. Dates are
        /// sent as yyyy-MM-dd in invariant culture, so the result does not depend on the machine's
        /// locale. groupBy and reportPath are passed through as given.
        /// </summary>
        private async Task<string> GenerateReportAsync(string accountKey, string token, IReadOnlyCollection<string> campaignIds, DateOnly from, DateOnly to, string groupBy, CancellationToken cancellationToken, string reportPath = "api/client/statistics")
        {
            var payload = JsonSerializer.Serialize(new
            {
                campaigns = campaignIds,
                from = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                to = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                groupBy
            });
            using var request = Authorized(HttpMethod.Post, new Uri(BaseUri, reportPath), token);
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await _requestLimiter.SendAsync(_httpClient, accountKey, request, cancellationToken);
            await EnsureSuccessAsync(response, "формирования рекламного отчёта Ozon", cancellationToken);
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            // The UUID is looked up under both the upper- and lower-case property names; an empty
            // or missing value is treated as a failure.
            var requestId = PropertyText(document.RootElement, "UUID", "uuid");
            if (string.IsNullOrWhiteSpace(requestId))
                throw new InvalidOperationException("Performance API Ozon не вернул UUID рекламного отчёта.");
            return requestId;
        }

        /// <summary>
        /// Polls the report status up to 18 times, waiting 10 seconds after each unfinished poll.
        /// That is about 180 seconds of waiting before a TimeoutException. The state is
        /// upper-cased, so "ok" and "OK" both count as ready.
        /// </summary>
        private async Task<string> WaitForReportAsync(string accountKey, string token, string requestId, CancellationToken cancellationToken, bool waitForReady = false)
        {
            for (var attempt = 0; attempt < 18; attempt++)
            {
                using var request = Authorized(HttpMethod.Get,
                    new Uri(BaseUri, "api/client/statistics/" + Uri.EscapeDataString(requestId)), token);
                using var response = await _requestLimiter.SendAsync(_httpClient, accountKey, request, cancellationToken);
                await EnsureSuccessAsync(response, "проверки рекламного отчёта Ozon", cancellationToken);
                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
                var state = PropertyText(document.RootElement, "state").ToUpperInvariant();
                if (state == "OK")
                {
                    var link = PropertyText(document.RootElement, "link");
                    if (string.IsNullOrWhiteSpace(link))
                        throw new InvalidOperationException("Готовый рекламный отчёт Ozon не содержит ссылки.");
                    return link;
                }
                if (state == "ERROR")
                {
                    var error = PropertyText(document.RootElement, "error");
                    throw new OzonAdvertisingReportFailedException(
                        "Performance API Ozon не сформировал отчёт" +
                        (string.IsNullOrWhiteSpace(error) ? "." : ": " + error));
                }
                // When a report queue exists and the caller did not ask to block, the first
                // unfinished poll throws a deferral exception. That exception asks for a retry one
                // minute later, so this method does not sleep in that mode.
                if (_reportQueue is not null && !waitForReady)
                    throw new AdvertisingRequestDeferredException(DateTimeOffset.UtcNow.AddMinutes(1),
                        "Ozon формирует отчёт. Проверим готовность позже.");
                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
            }
            throw new TimeoutException("Performance API Ozon слишком долго формирует рекламный отчёт.");
        }

        /// <summary>
        /// Downloads a ready CPC report link and parses it into product rows. Each ZIP entry, or
        /// the plain body, is first checked by ValidateDailyReport, so a file without SKU or date
        /// columns fails the download. Campaign coverage is tracked case-insensitively here.
        /// </summary>
        private async Task<IReadOnlyList<OzonAdProductStatistics>> DownloadReportAsync(
            string accountKey, string token, string link, IReadOnlyCollection<string> campaignIds, CancellationToken cancellationToken)
        {
            var uri = ReportUri(link);
            using var request = Authorized(HttpMethod.Get, uri, token);
            using var response = await _requestLimiter.SendAsync(_httpClient, accountKey, request, cancellationToken);
            await EnsureSuccessAsync(response, "скачивания рекламного отчёта Ozon", cancellationToken);
            var content = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            var result = new List<OzonAdProductStatistics>();
            var receivedCampaigns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (IsZip(content))
            {
                await using var memory = new MemoryStream(content, writable: false);
                using var archive = new ZipArchive(memory, ZipArchiveMode.Read);
                foreach (var entry in archive.Entries.Where(x => x.Length > 0 && !x.FullName.StartsWith("__MACOSX/", StringComparison.OrdinalIgnoreCase)))
                {
                    await using var stream = entry.Open();
                    using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                    var text = await reader.ReadToEndAsync(cancellationToken);
                    var fileCampaign = ReportCampaignId(entry.Name, text, campaignIds);
                    ValidateDailyReport(text);
                    // A file whose campaign could not be resolved is parsed with a null campaign
                    // id, and its coverage then comes from the campaign ids of the parsed rows.
                    var parsed = ParseReport(text,
                        campaignIds.Contains(fileCampaign!, StringComparer.OrdinalIgnoreCase) ? fileCampaign : null, campaignIds);
                    if (campaignIds.Contains(fileCampaign!, StringComparer.OrdinalIgnoreCase)) receivedCampaigns.Add(fileCampaign!);
                    else foreach (var row in parsed) receivedCampaigns.Add(row.CampaignId);
                    result.AddRange(parsed);
                }
            }
            else
            {
                var text = Encoding.UTF8.GetString(content);
                ValidateDailyReport(text);
                // A plain body is attributed to a campaign only when exactly one was requested.
                // With several requested ids nothing is marked received, so the completeness check
                // below always throws.
                result.AddRange(ParseReport(text, campaignIds.Count == 1 ? campaignIds.Single() : null, campaignIds));
                if (campaignIds.Count == 1) receivedCampaigns.Add(campaignIds.Single());
            }
            if (campaignIds.Any(id => !receivedCampaigns.Contains(id)))
                throw new OzonAdvertisingReportFailedException("Ozon вернул неполный архив отчётов. Пропущенные кампании не отмечены загруженными.");
            return result;
        }

        /// <summary>
        /// Takes the first non-empty line whose semicolon-separated, normalized columns include
        /// "sku" as the header row. It throws unless that row also has a daily date column, which
        /// rejects reports that are not broken down by day.
        /// </summary>
        private static void ValidateDailyReport(string text)
        {
            var headers = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Select(line => SplitSemicolon(TrimOuterQuotes(line.Trim())).Select(NormalizeHeader).ToArray())
                .FirstOrDefault(columns => columns.Contains("sku"));
            if (headers is null || !headers.Any(IsDailyDateHeader))
                throw new OzonAdvertisingReportFailedException("Не удалось прочитать дневной отчёт Ozon: отсутствуют столбцы SKU или даты.");
        }

        /// <summary>
        /// Maps the OAuth token response. When a property is absent from the JSON, its initializer
        /// value stays in place, so the lifetime defaults to 1800 seconds and the token to an empty
        /// string.
        /// </summary>
        private sealed record OzonTokenResponse
        {
            [JsonPropertyName("access_token")]
            public string AccessToken { get; init; } = "";

            [JsonPropertyName("expires_in")]
            public int ExpiresIn { get; init; } = 1800;
        }
    }
