/*
 * Downloads WB sales-funnel figures, the detailed finance report and paid-storage data, sending
 * every request through the shared retrying sender. The funnel call posts one day for up to 1000
 * products per request, spaces requests 21 seconds apart, and checks each reply against the
 * requested ids and day. The finance report is read in pages driven by an rrdId cursor: weekly
 * rows first, then daily rows for the days after the last weekly one, and the two sets are merged
 * with weekly rows winning. Paid storage is fetched per date chunk as a server task that is
 * created, polled until done and then downloaded, in that order.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient
{
    /// <summary>
    /// One endpoint serves both weekly and daily data; the period field in the request body chooses
    /// which.
    /// </summary>
    private const string FinanceDetailedUrl = "https://finance-api.wildberries.ru/api/finance/v1/sales-reports/detailed";
    private const string PaidStorageBaseUrl = "https://seller-analytics-api.wildberries.ru/api/v1/paid_storage";
    /// <summary>
    /// Each page asks for up to 100,000 rows, and a page that comes back full also triggers a
    /// one-minute pause before the next request.
    /// </summary>
    private const int FinancePageSize = 100000;

    /// <summary>
    /// Returns one history entry per distinct positive id, each holding a single day; ids that WB
    /// leaves out still get an entry, with their counts and sums left unset.
    /// </summary>
    public async Task<IReadOnlyList<SalesFunnelProductHistory>> GetHistoricalFunnelDayAsync(
        string personalToken, IReadOnlyCollection<long> nmIds, DateOnly date, CancellationToken token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(personalToken);
        var result = new List<SalesFunnelProductHistory>();
        // Non-positive ids and duplicates are dropped before chunking into groups of 1000, which
        // matches the request limit, so one page covers a whole batch. Example: 2500 ids make
        // batches of 1000, 1000 and 500.
        var batches = nmIds.Where(id => id > 0).Distinct().Chunk(1000).ToArray();

        for (var batchIndex = 0; batchIndex < batches.Length; batchIndex++)
        {
            // The pause runs only between batches, so the 2500-id example waits 21 seconds twice
            // and a single batch never waits.
            if (batchIndex > 0)
                await Task.Delay(TimeSpan.FromSeconds(21), token);
            var batch = batches[batchIndex];
            // Invariant culture keeps the ISO form whatever the machine locale is; the same string
            // is later compared with the period WB returns.
            var day = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var payload = JsonSerializer.Serialize(new
            {
                selectedPeriod = new { start = day, end = day },
                nmIds = batch,
                skipDeletedNm = false,
                limit = 1000,
                offset = 0
            });
            // No progress is passed, so retry notices from this call are not reported.
            using var response = await SendWithRetryAsync(() => CreateAuthorizedRequest(
                HttpMethod.Post, "https://seller-analytics-api.wildberries.ru/api/analytics/v3/sales-funnel/products",
                personalToken,
                new StringContent(payload, System.Text.Encoding.UTF8, "application/json")), null, token);
            await EnsureSuccessAsync(response, "исторической воронки карточек WB", token);
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            // A missing data or products node aborts the whole load rather than returning partial
            // results.
            if (!document.RootElement.TryGetProperty("data", out var data) ||
                !data.TryGetProperty("products", out var products) ||
                products.ValueKind != JsonValueKind.Array)
                throw new InvalidOperationException("WB вернул неверный формат исторической воронки.");
            // Tracks the ids already seen in this batch; an id outside the batch, or one repeated
            // within it, makes the reply invalid and throws.
            var found = new HashSet<long>();
            foreach (var item in products.EnumerateArray())
            {
                var product = item.GetProperty("product");
                // GetInt32 throws if nmId is not a whole number within Int32 range.
                var id = product.GetProperty("nmId").GetInt32();
                if (!batch.Contains(id) || !found.Add(id))
                    throw new InvalidOperationException("WB вернул неверный набор товаров воронки.");
                var selected = item.GetProperty("statistic").GetProperty("selected");
                var period = selected.GetProperty("period");
                // A reply for a different day throws instead of being stored under the requested
                // date.
                if (period.GetProperty("start").GetString() != day ||
                    period.GetProperty("end").GetString() != day)
                    throw new InvalidOperationException("WB вернул воронку за другой период.");
                result.Add(new SalesFunnelProductHistory
                {
                    NmId = id,
                    Title = GetStringProperty(product, "title"),
                    VendorCode = GetStringProperty(product, "vendorCode"),
                    BrandName = GetStringProperty(product, "brandName"),
                    CurrencyCode = GetStringProperty(data, "currency"),
                    Days =
                    [
                        new SalesFunnelDay
                        {
                            Date = date,
                            OpenCount = selected.GetProperty("openCount").GetInt32(),
                            CartCount = selected.GetProperty("cartCount").GetInt32(),
                            OrderCount = selected.GetProperty("orderCount").GetInt32(),
                            OrderSum = selected.GetProperty("orderSum").GetDecimal(),
                            BuyoutCount = selected.GetProperty("buyoutCount").GetInt32(),
                            BuyoutSum = selected.GetProperty("buyoutSum").GetDecimal()
                        }
                    ]
                });
            }
            // Requested ids that are absent from the reply still get an entry for the date, so the
            // result holds one entry per requested id; the checked cast throws OverflowException
            // for ids above Int32.MaxValue.
            foreach (var id in batch.Where(id => !found.Contains(id)))
                result.Add(new SalesFunnelProductHistory
                {
                    NmId = checked((int)id),
                    Days = [new SalesFunnelDay { Date = date }]
                });
        }
        return result;
    }

    /// <summary>
    /// Throws when the range is reversed; equal start and end dates load a single day.
    /// </summary>
    public async Task<IReadOnlyList<RealizationRecord>> GetFinanceReportAsync(string personalToken, DateOnly dateFrom,
        DateOnly dateTo, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);
        if (dateFrom > dateTo)
            throw new ArgumentException("Начало периода финансового отчёта не может быть позже конца.");

        progress?.Report($"Финансовый отчёт WB: сначала недельные данные {dateFrom:dd.MM.yyyy}–{dateTo:dd.MM.yyyy}…");
        var weekly = await LoadFinanceReportPeriodAsync(personalToken, dateFrom, dateTo, "weekly", progress,
            cancellationToken);
        // Takes the latest weekly DateTo that parses and skips rows without a parsable date; when
        // nothing parses, the result stays default, the DateOnly minimum, which means no weekly
        // report yet.
        var weeklyTo = weekly.Select(row => ParseDate(row.DateTo)).OfType<DateOnly>().DefaultIfEmpty().Max();
        // Daily rows start the day after weekly coverage ends. Example: asking for days 1–20 when
        // weekly rows end on day 14 loads daily data for days 15–20; the clamp below stops a
        // weekly end that falls before the range from moving the start earlier.
        var dailyFrom = weeklyTo == default ? dateFrom : weeklyTo.AddDays(1);
        if (dailyFrom < dateFrom)
            dailyFrom = dateFrom;
        IReadOnlyList<RealizationRecord> daily = Array.Empty<RealizationRecord>();
        // Skipped when weekly coverage already reaches or passes the end of the range.
        if (dailyFrom <= dateTo)
        {
            progress?.Report(weeklyTo == default
                ? $"Недельный отчёт WB ещё не опубликован; догружаю дневные данные {dailyFrom:dd.MM.yyyy}–{dateTo:dd.MM.yyyy}…"
                : $"Недельный отчёт WB доступен по {weeklyTo:dd.MM.yyyy}; " +
                  $"догружаю дневной хвост {dailyFrom:dd.MM.yyyy}–{dateTo:dd.MM.yyyy}…");
            daily = await LoadFinanceReportPeriodAsync(personalToken, dailyFrom, dateTo, "daily", progress,
                cancellationToken);
        }

        // Weekly rows are placed after daily ones, so when both carry the same identity Last keeps
        // the weekly row; duplicates within one set also collapse to their last copy, and the
        // result is sorted by RrdId.
        return daily.Concat(weekly)
            .GroupBy(FinanceRowIdentity, StringComparer.Ordinal)
            .Select(group => group.Last())
            .OrderBy(row => row.RrdId)
            .ToArray();
    }

    /// <summary>
    /// Pages through one period with an rrdId cursor that starts at zero. It stops on a 204 or an
    /// empty page, and throws after 100 pages, which caps a run at ten million rows.
    /// </summary>
    private async Task<IReadOnlyList<RealizationRecord>> LoadFinanceReportPeriodAsync(string personalToken,
        DateOnly dateFrom, DateOnly dateTo, string period, IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var result = new List<RealizationRecord>();
        long cursor = 0;
        for (var page = 1; page <= 100; page++)
        {
            progress?.Report($"Финансовый отчёт WB ({period}): страница {page}, " +
                             $"получено строк {result.Count:N0}…");
            var payload = JsonSerializer.Serialize(new FinanceDetailedRequest
            {
                DateFrom = dateFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                DateTo = dateTo.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Limit = FinancePageSize,
                RrdId = cursor,
                Period = period
            });
            using var response = await SendWithRetryAsync(() => CreateAuthorizedRequest(
                HttpMethod.Post, FinanceDetailedUrl, personalToken,
                new StringContent(payload, System.Text.Encoding.UTF8, "application/json")), progress,
                cancellationToken);
            // A 204 means there are no more rows; it is handled before the success check so that
            // its empty body is never parsed.
            if (response.StatusCode == HttpStatusCode.NoContent)
                return result;
            await EnsureSuccessAsync(response, "финансового отчёта", cancellationToken);
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // A null JSON body is treated like an empty page.
            var rows = await JsonSerializer.DeserializeAsync<List<FinanceDetailedDto>>(stream, _jsonOptions,
                cancellationToken) ?? [];
            if (rows.Count == 0)
                return result;
            result.AddRange(rows.Select(MapFinanceRow));
            // The last row's RrdId becomes the next cursor and must grow, otherwise the same page
            // would be requested forever.
            var nextCursor = rows[^1].RrdId;
            if (nextCursor <= cursor)
                throw new WbApiException(
                    $"WB вернул некорректный курсор пагинации: текущий {cursor}, следующий {nextCursor}.");
            cursor = nextCursor;
            // Only a full page waits a minute; a shorter page moves on at once, and the loop ends
            // only when a request returns 204 or no rows.
            if (rows.Count >= FinancePageSize)
            {
                progress?.Report("Финансовый отчёт больше 100 000 строк. Следующая страница будет запрошена через 1 минуту по лимиту WB…");
                await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken);
            }
        }
        throw new WbApiException("Финансовый отчёт превысил безопасный предел в 100 страниц.");
    }

    /// <summary>
    /// A nonzero RrdId alone identifies a row; rows without one use a key built from report id,
    /// srid, nmId, sale date, operation and document type. The "rrd:" and "fallback" prefixes keep
    /// the two kinds of key from colliding; for example, RrdId 42 gives "rrd:42".
    /// </summary>
    private static string FinanceRowIdentity(RealizationRecord row) => row.RrdId != 0
        ? "rrd:" + row.RrdId.ToString(CultureInfo.InvariantCulture)
        : string.Join("|", "fallback", row.ReportId.ToString(CultureInfo.InvariantCulture), row.Srid,
            row.NmId.ToString(CultureInfo.InvariantCulture), row.SaleDate, row.SellerOperName, row.DocTypeName);

    /// <summary>
    /// Splits the range into chunks of eight inclusive days, since chunkTo is chunkFrom plus seven.
    /// Example: days 1–20 give 1–8, 9–16 and 17–20. A reversed range runs no chunk and returns an
    /// empty list.
    /// </summary>
    public async Task<IReadOnlyList<PaidStorageRecord>> GetPaidStorageAsync(string personalToken,
        DateOnly dateFrom, DateOnly dateTo, IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);
        var result = new List<PaidStorageRecord>();
        for (var chunkFrom = dateFrom; chunkFrom <= dateTo;)
        {
            var chunkTo = chunkFrom.AddDays(7);
            if (chunkTo > dateTo)
                chunkTo = dateTo;
            progress?.Report($"Платное хранение: период {chunkFrom:dd.MM.yyyy}–{chunkTo:dd.MM.yyyy}…");
            // Each chunk is fully created, awaited and downloaded before the next one begins; the
            // task id links the three calls.
            var taskId = await CreateStorageTaskAsync(personalToken, chunkFrom, chunkTo, progress,
                cancellationToken);
            await WaitForStorageTaskAsync(personalToken, taskId, progress, cancellationToken);
            result.AddRange(await DownloadStorageTaskAsync(personalToken, taskId, cancellationToken));
            chunkFrom = chunkTo.AddDays(1);
        }
        progress?.Report($"Платное хранение: загружено строк {result.Count:N0}.");
        return result;
    }

    /// <summary>
    /// Starts a server-side report for the given dates and returns its task id, throwing when the
    /// reply lacks one.
    /// </summary>
    private async Task<string> CreateStorageTaskAsync(string token, DateOnly dateFrom, DateOnly dateTo,
        IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var url = $"{PaidStorageBaseUrl}?dateFrom={dateFrom:yyyy-MM-dd}&dateTo={dateTo:yyyy-MM-dd}";
        using var response = await SendWithRetryAsync(() => CreateAuthorizedRequest(HttpMethod.Get, url, token), progress,
            cancellationToken);
        await EnsureSuccessAsync(response, "задания платного хранения", cancellationToken);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var task = await JsonSerializer.DeserializeAsync<StorageTaskResponse>(stream, _jsonOptions,
            cancellationToken);
        if (string.IsNullOrWhiteSpace(task?.Data.TaskId))
            throw new WbApiException("WB не вернул taskId для отчёта платного хранения.");
        return task.Data.TaskId;
    }

    /// <summary>
    /// Polls the task status up to 60 times, five seconds apart, about five minutes in all. The
    /// status is trimmed and lower-cased before comparison: "done" returns, "error" throws, and any
    /// other value, including a missing one, keeps polling.
    /// </summary>
    private async Task WaitForStorageTaskAsync(string token, string taskId, IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // The task id is escaped because it is placed inside the URL path.
        var statusUrl = PaidStorageBaseUrl + "/tasks/" + Uri.EscapeDataString(taskId) + "/status";
        for (var attempt = 1; attempt <= 60; attempt++)
        {
            using var response = await SendWithRetryAsync(() => CreateAuthorizedRequest(HttpMethod.Get, statusUrl, token), progress,
                cancellationToken);
            await EnsureSuccessAsync(response, "статуса платного хранения", cancellationToken);
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var status = await JsonSerializer.DeserializeAsync<StorageStatusResponse>(stream, _jsonOptions,
                cancellationToken);
            var state = status?.Data.Status?.Trim().ToLowerInvariant();
            if (state == "done")
                return;
            if (state == "error")
                throw new WbApiException("Формирование отчёта платного хранения завершилось ошибкой WB.");
            progress?.Report($"Платное хранение: WB формирует отчёт, проверка {attempt}/60…");
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
        }
        throw new WbApiException("WB не сформировал отчёт платного хранения за 5 минут.");
    }

    /// <summary>
    /// No progress is passed here, so retry notices during the download are not reported; a 204
    /// reply yields no rows.
    /// </summary>
    private async Task<IReadOnlyList<PaidStorageRecord>> DownloadStorageTaskAsync(string token, string taskId,
        CancellationToken cancellationToken)
    {
        var url = PaidStorageBaseUrl + "/tasks/" + Uri.EscapeDataString(taskId) + "/download";
        using var response = await SendWithRetryAsync(
            () => CreateAuthorizedRequest(HttpMethod.Get, url, token), null,
            cancellationToken);
        if (response.StatusCode == HttpStatusCode.NoContent)
            return Array.Empty<PaidStorageRecord>();
        await EnsureSuccessAsync(response, "выгрузки платного хранения", cancellationToken);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var rows = await JsonSerializer.DeserializeAsync<List<PaidStorageDto>>(stream, _jsonOptions,
            cancellationToken) ?? [];
        return rows.Select(FinanceReportMapping.MapStorage).ToArray();
    }

    /// <summary>
    /// Text columns that come back null become empty strings, while the supply id, nmId and price
    /// are copied unchanged.
    /// </summary>
    private static class FinanceReportMapping
    {
        /// <summary>The row date falls back to rr_dt and ends at DateOnly.MinValue when none parses.</summary>
        public static PaidStorageRecord MapStorage(PaidStorageDto row) => new()
        {
            Date = ParseDate(row.Date ?? "") ?? ParseDate(row.RrDt ?? "") ?? ParseDate(row.RrDtAlt ?? "") ?? DateOnly.MinValue,
            SupplyId = row.GiId,
            NmId = row.NmId,
            VendorCode = row.VendorCode ?? "",
            Size = row.Size ?? "",
            Warehouse = row.Warehouse ?? "",
            WarehousePrice = row.WarehousePrice
        };
    }
}
