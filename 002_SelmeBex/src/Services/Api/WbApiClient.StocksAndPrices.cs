/*
 * Fetches stock, warehouse and price data from the WB seller APIs and turns the responses into
 * domain records, alongside shared helpers for retry timing, error messages, token checks and date
 * parsing. Each public call first validates the token, then sends requests built by
 * CreateAuthorizedRequest through SendWithRetryAsync, and passes every response to
 * EnsureSuccessAsync before reading its body. Both CSV stock reports follow one order: post a
 * report request under a fresh Guid, poll its status every 20 seconds until SUCCESS, then download
 * the archive by that same Guid and hand the bytes to a parser. Paged and batched calls collect
 * results into one list and report progress as they go.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.Security;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient : IDisposable
{
    /// <summary>
    /// Picks how long to wait before the next attempt, preferring what the server asked for in
    /// Retry-After over any fixed schedule.
    /// </summary>
    private static TimeSpan GetRetryDelay(HttpResponseMessage response, int attempt)
    {
        // A relative Retry-After wins over an absolute date; both are clamped so a server value
        // cannot stall the caller for more than five minutes.
        if (response.Headers.RetryAfter?.Delta is { } delta)
            return ClampDelay(delta);
        // An absolute date becomes a delay from now; a date already in the past gives a negative
        // span, which ClampDelay raises to one second.
        if (response.Headers.RetryAfter?.Date is { } date)
            return ClampDelay(date - DateTimeOffset.UtcNow);

        // Without Retry-After, 429 waits a flat minute while other statuses back off
        // exponentially, e.g. attempt 3 gives 2^3 = 8 seconds; this branch is not clamped.
        return response.StatusCode == HttpStatusCode.TooManyRequests
            ? TimeSpan.FromMinutes(1)
            : TimeSpan.FromSeconds(Math.Pow(2, attempt));
    }

    /// <summary>
    /// Keeps a server-supplied delay within 1 second to 5 minutes, so a zero or negative value
    /// still pauses briefly.
    /// </summary>
    private static TimeSpan ClampDelay(TimeSpan delay)
    {
        if (delay < TimeSpan.FromSeconds(1)) return TimeSpan.FromSeconds(1);
        return delay > TimeSpan.FromMinutes(5) ? TimeSpan.FromMinutes(5) : delay;
    }

    /// <summary>
    /// Turns a failed response into a WbApiException whose message combines a status-specific
    /// reason with the server's body; successful responses pass through untouched.
    /// </summary>
    private static async Task EnsureSuccessAsync(
        HttpResponseMessage response, string operation, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;

        // The body is read only on failure, so a successful response's content stays unread for
        // the caller.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // Keeps at most the first 2000 characters so a large error page does not flood the
        // exception message.
        if (body.Length > 2000)
            body = body[..2000];
        // 401, 402 and 429 get fixed explanations; any other status gets a generic message naming
        // the operation and the numeric HTTP code.
        var reason = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "WB отклонил токен. Проверьте персональный токен и категории доступа, необходимые для выбранного раздела.",
            HttpStatusCode.PaymentRequired => "WB ограничил доступ к методу для этого кабинета.",
            HttpStatusCode.TooManyRequests => "WB не принял запрос после повторов из-за лимита API.",
            _ => $"Ошибка WB при получении {operation}: HTTP {(int)response.StatusCode}.",
        };
        // A blank body leaves the reason alone; otherwise the body is appended after a space.
        throw new WbApiException(string.IsNullOrWhiteSpace(body) ? reason : reason + " " + body);
    }

    /// <summary>
    /// Copies one detailed finance row into a RealizationRecord: null strings become "", the two
    /// reward parts Vw and VwNds are summed into WbReward, and the currency is normalised only when
    /// present.
    /// </summary>
    private static RealizationRecord MapFinanceRow(FinanceDetailedDto row) =>
        new()
        {
            ReportId = row.ReportId,
            RrdId = row.RrdId,
            SupplyId = row.GiId,
            NmId = row.NmId,
            DateFrom = row.DateFrom ?? "",
            DateTo = row.DateTo ?? "",
            CreateDate = row.CreateDate ?? "",
            ReportDate = row.RrDate ?? "",
            SaleDate = row.SaleDt ?? "",
            OrderDate = row.OrderDt ?? "",
            SubjectName = row.SubjectName ?? "",
            BrandName = row.BrandName ?? "",
            VendorCode = row.VendorCode ?? "",
            Title = row.Title ?? "",
            TechSize = row.TechSize ?? "",
            Sku = row.Sku ?? "",
            DocTypeName = row.DocTypeName ?? "",
            SellerOperName = row.SellerOperName ?? "",
            Srid = row.Srid ?? "",
            BonusTypeName = row.BonusTypeName ?? "",
            DeliveryMethod = row.DeliveryMethod ?? "",
            Quantity = row.Quantity,
            RetailAmount = row.RetailAmount,
            RetailPriceWithDisc = row.RetailPriceWithDisc,
            WbReward = row.Vw + row.VwNds,
            KvvBase = row.KvwBase,
            SalesCommission = row.PpvzSalesCommission,
            DeliveryService = row.DeliveryService,
            ForPay = row.ForPay,
            AcquiringFee = row.AcquiringFee,
            AcquiringPercent = row.AcquiringPercent,
            Deduction = row.Deduction,
            Penalty = row.Penalty,
            PaidStorage = row.PaidStorage,
            PaidAcceptance = row.PaidAcceptance,
            AdditionalPayment = row.AdditionalPayment,
            CashbackAmount = row.CashbackAmount,
            CashbackDiscount = row.CashbackDiscount,
            CashbackCommissionChange = row.CashbackCommissionChange,
            PaymentSchedule = row.PaymentSchedule,
            CurrencyCode = string.IsNullOrWhiteSpace(row.ReportCurrency)
                ? "" : SelmeBex.Domain.Marketplaces.StoreCurrencyPolicy.Normalize(row.ReportCurrency),
            SourceCurrencyCode = string.IsNullOrWhiteSpace(row.ReportCurrency)
                ? "" : SelmeBex.Domain.Marketplaces.StoreCurrencyPolicy.Normalize(row.ReportCurrency)
        };

    /// <summary>
    /// Returns the calendar date of a string, or null when neither parse succeeds.
    /// </summary>
    private static DateOnly? ParseDate(string value)
    {
        // A plain date, with surrounding whitespace allowed, is tried first using the invariant
        // culture.
        if (DateOnly.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces, out var date))
            return date;
        // Falls back to a full timestamp; a value without an offset is read as UTC, and the date
        // part of the parsed DateTime is kept.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var offsetDate)
            ? DateOnly.FromDateTime(offsetDate.DateTime)
            : null;
    }

    /// <summary>
    /// Guards every public call: blank tokens are rejected before any request is made.
    /// </summary>
    private static void ValidateToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            throw new ArgumentException("Введите персональный токен WB.", nameof(token));

        // Expiry is checked locally by WbTokenInspector, so an expired token fails before any
        // network call.
        WbTokenInspector.ThrowIfExpired(token);

    }

    /// <summary>
    /// Disposes the HttpClient only when _ownsClient is set, so a client passed in from outside
    /// stays usable.
    /// </summary>
    public void Dispose()
    {
        if (_ownsClient)
            _httpClient.Dispose();
    }

    /// <summary>
    /// Builds a daily stock-history CSV for the whole period and fails unless every day from `from`
    /// to `to` is present in the parsed archive.
    /// </summary>
    public async Task<WbDailyStockCsvReport> GetDailyStockHistoryCsvAsync(
        string personalToken,
        DateOnly from,
        DateOnly to,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);
        // Equal dates are allowed and request a single day.
        if (from > to) throw new ArgumentException("Начало периода позже конца.");

        // The client chooses the report id itself, and the same Guid is later used to poll status
        // and download the file.
        var reportId = Guid.NewGuid();
        // Serialised once so every retry of the create request resends an identical body; the
        // empty stockType and skipDeletedNm=false leave the report unfiltered.
        var payload = JsonSerializer.Serialize(new
        {
            id = reportId,
            reportType = "STOCK_HISTORY_DAILY_CSV",
            userReportName = "SytaBex daily WB stock",
            @params = new
            {
                currentPeriod = new
                {
                    start = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    end = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                },
                stockType = "",
                skipDeletedNm = false
            }
        }, _jsonOptions);
        progress?.Report(
            $"История остатков WB: формирую CSV за {from:dd.MM.yyyy}–{to:dd.MM.yyyy}…");
        // The create response is disposed in its own block before polling starts, so its
        // connection is not held during the wait.
        using (var response = await SendWithRetryAsync(
            () => CreateAuthorizedRequest(
                HttpMethod.Post,
                InventoryMetricsDownloadsUrl,
                personalToken,
                new StringContent(payload, System.Text.Encoding.UTF8, "application/json")),
            progress,
            cancellationToken))
        {
            await EnsureSuccessAsync(response, "создания дневной истории остатков WB", cancellationToken);
        }

        // Polls at most 30 times, 20 seconds apart, which is about ten minutes before giving up.
        await WaitForInventoryMetricsReportAsync(personalToken, reportId, progress, cancellationToken, 30);

        // The archive is fetched from the file endpoint keyed by the same report id used to create
        // and poll it.
        using var download = await SendWithRetryAsync(
            () => CreateAuthorizedRequest(
                HttpMethod.Get,
                "https://seller-analytics-api.wildberries.ru/api/v2/nm-report/downloads/file/" +
                Uri.EscapeDataString(reportId.ToString()),
                personalToken),
            progress,
            cancellationToken);
        await EnsureSuccessAsync(download, "загрузки дневной истории остатков WB", cancellationToken);
        var report = WbDailyStockCsvParser.ParseArchive(
            await download.Content.ReadAsByteArrayAsync(cancellationToken));
        // Walks every calendar day in the range inclusively, e.g. 1–3 March requires three dates,
        // and throws on the first one absent from the CSV.
        for (var date = from; date <= to; date = date.AddDays(1))
            if (!report.Dates.Contains(date))
                throw new InvalidDataException($"В CSV истории остатков WB нет даты {date:dd.MM.yyyy}.");
        return report;
    }

    /// <summary>Получает FBS-склады продавца WB API.</summary>
    public async Task<IReadOnlyList<SelmeBex.Domain.SupplyExcel.WbSellerWarehouse>> GetSellerWarehousesAsync(
        string personalToken,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);
        progress?.Report("Склады WB FBS: загружаю список складов продавца…");
        // The request is built through a factory lambda, so each retry gets a fresh
        // HttpRequestMessage.
        using var response = await SendWithRetryAsync(
            () => CreateAuthorizedRequest(
                System.Net.Http.HttpMethod.Get,
                SellerWarehousesUrl,
                personalToken),
            progress,
            cancellationToken);
        await EnsureSuccessAsync(response, "списка складов продавца WB", cancellationToken);

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // A null JSON result becomes an empty list, so the filtering below never sees null.
        var raw = await JsonSerializer.DeserializeAsync<List<SellerWarehouseDto>>(
            stream, _jsonOptions, cancellationToken) ?? [];
        // Drops entries without a positive id or a name, and those being deleted, trims names and
        // sorts them by name in the current culture, ignoring case.
        var warehouses = raw
            .Where(w => w.Id > 0 && !w.IsDeleting && !string.IsNullOrWhiteSpace(w.Name))
            .Select(w => new SelmeBex.Domain.SupplyExcel.WbSellerWarehouse
            {
                Id = w.Id,
                OfficeId = w.OfficeId,
                Name = w.Name.Trim(),
                CargoType = w.CargoType,
                DeliveryType = w.DeliveryType,
                IsDeleting = w.IsDeleting,
                IsProcessing = w.IsProcessing
            })
            .OrderBy(w => w.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        // The progress figure counts only FBS warehouses, while the returned array holds every
        // warehouse that passed the filter.
        progress?.Report($"Склады WB FBS: найдено {warehouses.Count(w => w.IsFbs):N0}.");
        return warehouses;
    }

    /// <summary>Получает остатки по выбранным FBS-складам. Обрабатывает не более 1 000 chrtID за запрос.</summary>
    public async Task<IReadOnlyList<SelmeBex.Domain.SupplyExcel.WbSellerWarehouseStock>> GetSellerWarehouseStocksAsync(
        string personalToken,
        IReadOnlyCollection<SelmeBex.Domain.SupplyExcel.WbSellerWarehouse> warehouses,
        IReadOnlyCollection<int> chrtIds,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Requests stocks for every selected FBS warehouse in batches of 1000 ids and keeps only
        // rows with a positive amount.
        ValidateToken(personalToken);
        // Only FBS warehouses with a positive id are queried; everything else passed in is
        // ignored.
        var selected = warehouses.Where(w => w.IsFbs && w.Id > 0).ToArray();
        // Non-positive and repeated ids are removed so no id is sent twice.
        var productIds = chrtIds.Where(chrtId => chrtId > 0).Distinct().ToArray();
        // With no warehouse or no id there is nothing to ask for, so no request is made.
        if (selected.Length == 0 || productIds.Length == 0)
            return Array.Empty<SelmeBex.Domain.SupplyExcel.WbSellerWarehouseStock>();

        var rows = new List<SelmeBex.Domain.SupplyExcel.WbSellerWarehouseStock>();
        foreach (var warehouse in selected)
        {
            // Requests scale with warehouses times batches, e.g. 2500 ids and 2 warehouses make 3
            // batches each, 6 calls in total.
            foreach (var batch in productIds.Chunk(1000))
            {
                // Checked before each batch so a cancelled run stops between requests rather than
                // after the whole loop.
                cancellationToken.ThrowIfCancellationRequested();
                // The row count shown is cumulative across all warehouses processed so far, not
                // per warehouse.
                progress?.Report($"Остатки WB FBS · {warehouse.Name}: " +
                    $"проверено {rows.Count:N0} строк…");
                var payload = JsonSerializer.Serialize(new { chrtIds = batch }, _jsonOptions);
                // The warehouse id is appended to the base URL with the invariant culture so it
                // never picks up locale formatting.
                var url = SellerWarehouseStocksBaseUrl + warehouse.Id.ToString(CultureInfo.InvariantCulture);
                using var response = await SendWithRetryAsync(
                    () => CreateAuthorizedRequest(
                        System.Net.Http.HttpMethod.Post,
                        url,
                        personalToken,
                        new System.Net.Http.StringContent(
                            payload, System.Text.Encoding.UTF8, "application/json")),
                    progress,
                    cancellationToken);
                await EnsureSuccessAsync(response,
                    $"остатков FBS-склада WB «{warehouse.Name}»", cancellationToken);
                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                var result = await JsonSerializer.DeserializeAsync<SellerStocksResponse>(
                    stream, _jsonOptions, cancellationToken) ?? new SellerStocksResponse();
                // Each kept row is tagged with its warehouse id and name, so results from
                // different warehouses stay distinguishable in the single list.
                rows.AddRange(result.Stocks
                    .Where(stock => stock.ChrtId > 0 && stock.Amount > 0)
                    .Select(stock => new SelmeBex.Domain.SupplyExcel.WbSellerWarehouseStock
                    {
                        WarehouseId = warehouse.Id,
                        WarehouseName = warehouse.Name,
                        ChrtId = stock.ChrtId,
                        Amount = stock.Amount
                    }));
            }
        }
        progress?.Report($"Остатки WB FBS: загружено {rows.Count:N0} ненулевых строк.");
        return rows;
    }

    /// <summary>Формирует CSV-отчёт STOCK_HISTORY_REPORT_CSV с остатками WB
    /// по физическим складам за текущий день.</summary>
    public async Task<IReadOnlyList<SelmeBex.Domain.SupplyExcel.SupplyStockRecord>> GetSupplyInventoryMetricsCsvAsync(
        string personalToken,
        IReadOnlyCollection<int> nmIds,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Requests a single-day STOCK_HISTORY_REPORT_CSV for today and returns the parsed rows
        // after the report is ready.
        ValidateToken(personalToken);
        ArgumentNullException.ThrowIfNull(nmIds);
        var reportId = Guid.NewGuid();
        var timeZone = MoscowOffset;
        // "Today" is taken at MoscowOffset rather than the machine's local zone, so the reported
        // day is the same wherever the code runs.
        var today = DateOnly.FromDateTime(DateTimeOffset.UtcNow.ToOffset(timeZone).Date);
        // Keeps positive, distinct nmIds; the list is sent as is, even when it ends up empty.
        var ids = nmIds.Where(id => id > 0).Distinct().ToArray();
        // Limits the report to WB warehouses, skips deleted items, lists six availability filters
        // and sorts by orders count descending.
        var payload = JsonSerializer.Serialize(new
        {
            id = reportId,
            reportType = "STOCK_HISTORY_REPORT_CSV",
            userReportName = "SytaBex warehouse inventory",
            @params = new
            {
                nmIDs = ids,
                currentPeriod = new
                {
                    start = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    end = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                },
                stockType = "wb",
                skipDeletedNm = true,
                availabilityFilters = new[]
                {
                    "deficient", "actual", "balanced", "nonActual", "nonLiquid", "invalidData"
                },
                orderBy = new { field = "ordersCount", mode = "desc" }
            }
        }, _jsonOptions);

        progress?.Report($"Остатки WB по физическим складам: создаю CSV-отчёт для {ids.Length:N0} товаров…");
        // As in the daily report, the create response is disposed before polling begins.
        using (var response = await SendWithRetryAsync(
            () => CreateAuthorizedRequest(
                HttpMethod.Post,
                InventoryMetricsDownloadsUrl,
                personalToken,
                new StringContent(payload, System.Text.Encoding.UTF8, "application/json")),
            progress,
            cancellationToken))
        {
            await EnsureSuccessAsync(response, "создания CSV-отчёта по остаткам", cancellationToken);
        }

        // Uses the default attempt count InventoryMetricsStatusAttempts, unlike the daily report's
        // fixed 30.
        await WaitForInventoryMetricsReportAsync(
            personalToken, reportId, progress, cancellationToken);
        var rows = await DownloadInventoryMetricsReportAsync(
            personalToken, reportId, cancellationToken);
        progress?.Report(
            $"Остатки WB по физическим складам: загружено строк {rows.Count:N0}.");
        return rows;
    }

    /// <summary>
    /// Polls the report list for one report id until its status is SUCCESS; one FAILED status
    /// triggers a single retry request, and a second FAILED or running out of attempts throws.
    /// </summary>
    private async Task WaitForInventoryMetricsReportAsync(
        string token,
        Guid reportId,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        int maxAttempts = InventoryMetricsStatusAttempts)
    {
        // Ensures a failed report is retried once; a FAILED status seen again after the retry ends
        // the wait with an exception.
        var retried = false;
        var encodedId = Uri.EscapeDataString(reportId.ToString());
        // Each pass costs one status request plus a 20-second pause, so maxAttempts sets the total
        // wait time.
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            using var response = await SendWithRetryAsync(
                () => CreateAuthorizedRequest(
                    HttpMethod.Get,
                    "https://seller-analytics-api.wildberries.ru/api/v2/nm-report/downloads?" +
                    "filter[downloadIds]=" + encodedId,
                    token),
                progress,
                cancellationToken);
            await EnsureSuccessAsync(response, "статуса CSV-отчёта по остаткам", cancellationToken);
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var list = await JsonSerializer.DeserializeAsync<InventoryMetricsReportListResponse>(
                stream, _jsonOptions, cancellationToken) ?? new InventoryMetricsReportListResponse();
            // Matches the report by id case-insensitively; if it is not in the list yet, status
            // stays null and polling simply continues.
            var item = list.Data.FirstOrDefault(
                row => string.Equals(row.Id, reportId.ToString(), StringComparison.OrdinalIgnoreCase));
            // Status is trimmed before comparison so padded values still match SUCCESS or FAILED.
            var status = item?.Status.Trim();
            if (string.Equals(status, "SUCCESS", StringComparison.OrdinalIgnoreCase))
                return;
            if (string.Equals(status, "FAILED", StringComparison.OrdinalIgnoreCase))
            {
                if (retried)
                    throw new WbApiException("WB повторно не сформировал CSV-отчёт по остаткам.");
                // After asking for a retry the loop does not return; it pauses and polls again
                // under the same id.
                await RetryInventoryMetricsReportAsync(token, reportId, progress, cancellationToken);
                retried = true;
            }
            progress?.Report(
                $"Остатки WB по физическим складам: отчёт формируется, " +
                $"проверка {attempt}/{maxAttempts}…");
            // The delay honours cancellation, so a cancelled wait ends without finishing the
            // pause.
            await Task.Delay(TimeSpan.FromSeconds(20), cancellationToken);
        }
        // Minutes are computed from 20-second steps with integer division, e.g. 30 attempts give
        // 30 * 20 / 60 = 10.
        throw new WbApiException(
            $"WB не сформировал CSV-отчёт по остаткам за " +
            $"{maxAttempts * 20 / 60} минут.");
    }

    /// <summary>
    /// Asks the server to rebuild an existing report by its download id; only success or failure is
    /// checked, and the body is ignored.
    /// </summary>
    private async Task RetryInventoryMetricsReportAsync(
        string token, Guid reportId, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.Serialize(new { downloadId = reportId }, _jsonOptions);
        using var response = await SendWithRetryAsync(
            () => CreateAuthorizedRequest(
                HttpMethod.Post,
                "https://seller-analytics-api.wildberries.ru/api/v2/nm-report/downloads/retry",
                token,
                new StringContent(payload, System.Text.Encoding.UTF8, "application/json")),
            progress,
            cancellationToken);
        await EnsureSuccessAsync(response,
            "повторного создания CSV-отчёта по остаткам", cancellationToken);
    }

    /// <summary>
    /// Downloads the finished report archive and hands its bytes to WbInventoryMetricsCsvParser;
    /// progress is passed as null, so retries here report nothing.
    /// </summary>
    private async Task<IReadOnlyList<SelmeBex.Domain.SupplyExcel.SupplyStockRecord>> DownloadInventoryMetricsReportAsync(
        string token, Guid reportId, CancellationToken cancellationToken)
    {
        using var response = await SendWithRetryAsync(
            () => CreateAuthorizedRequest(
                HttpMethod.Get,
                "https://seller-analytics-api.wildberries.ru/api/v2/nm-report/downloads/file/" +
                Uri.EscapeDataString(reportId.ToString()),
                token),
            null,
            cancellationToken);
        await EnsureSuccessAsync(response, "CSV-отчёта по остаткам", cancellationToken);
        return WbInventoryMetricsCsvParser.ParseArchive(
            await response.Content.ReadAsByteArrayAsync(cancellationToken));
    }

    /// <summary>Загружает цены и скидки по всему кабинету WB постранично через offset.</summary>
    public async Task<IReadOnlyList<ProductPriceInfo>> GetProductPricesAsync(
        string personalToken,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Pages through all prices 1000 products at a time and flattens them to one record per
        // size.
        ValidateToken(personalToken);
        var result = new List<ProductPriceInfo>();
        // The offset is capped at 1,000,000, so at most 1001 pages are requested even if every
        // page comes back full.
        for (var offset = 0; offset <= 1_000_000; offset += 1000)
        {
            // Counts distinct nmIds, because a product with several sizes adds several records.
            progress?.Report($"Цены WB: загружено товаров {result.Select(x => x.NmId).Distinct().Count():N0}…");
            var url = $"{ProductPricesUrl}?limit={1000}&offset={offset}";

            using var response = await SendWithRetryAsync(
                () => CreateAuthorizedRequest(HttpMethod.Get, url, personalToken), progress, cancellationToken);
            await EnsureSuccessAsync(response, "цен товаров", cancellationToken);

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var payload = await JsonSerializer.DeserializeAsync<ProductPricesResponse>(
                stream, _jsonOptions, cancellationToken) ?? new ProductPricesResponse();
            // Missing data or a missing goods list counts as an empty page, which also ends the
            // loop below.
            var goods = payload.Data?.ListGoods ?? [];
            foreach (var item in goods)
            {
                var sizes = item.Sizes ?? [];
                // A product without sizes still gets one record carrying its discounts and
                // currency but no size or price values.
                if (sizes.Count == 0)
                {
                    result.Add(new ProductPriceInfo
                    {
                        NmId = item.NmId,
                        VendorCode = item.VendorCode ?? "",
                        DiscountPercent = item.Discount,
                        ClubDiscountPercent = item.ClubDiscount,
                        CurrencyCode = item.CurrencyIsoCode4217 ?? "RUB",
                        EditableSizePrice = item.EditableSizePrice
                    });
                    continue;
                }
                // Each size becomes its own record, sharing the product's vendor code, discount
                // percentages and currency.
                result.AddRange(sizes.Select(size => new ProductPriceInfo
                {
                    NmId = item.NmId,
                    VendorCode = item.VendorCode ?? "",
                    SizeId = size.SizeId,
                    Price = size.Price,
                    DiscountedPrice = size.DiscountedPrice,
                    ClubDiscountedPrice = size.ClubDiscountedPrice,
                    DiscountPercent = item.Discount,
                    ClubDiscountPercent = item.ClubDiscount,
                    CurrencyCode = item.CurrencyIsoCode4217 ?? "RUB",
                    EditableSizePrice = item.EditableSizePrice
                }));
            }
            // A short page means the last page was reached, e.g. 999 items stops the loop without
            // a further request.
            if (goods.Count < 1000)
                break;
            // Pauses 650 ms between full pages to space out requests to the API.
            await Task.Delay(TimeSpan.FromMilliseconds(650), cancellationToken);
        }
        progress?.Report($"Цены WB: загружено товаров {result.Select(x => x.NmId).Distinct().Count():N0}.");
        return result;
    }

}
