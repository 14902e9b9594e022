/*
 * Reads and writes Wildberries seller data over HTTP: paid-storage and stock reports, sales-funnel
 * history, seller warehouses and current prices, price updates, the next free card-creation date,
 * and new product cards. Each public method first passes the token through ExtractTokenPayload and
 * throws InvalidOperationException when the result is blank, before it sends any request. The two
 * report flows, paid storage and remaining stock, share one shape: a create request, a bounded
 * polling loop on the task status, then a download that is parsed as JSON or as a gzip CSV.
 * Several calls try more than one token format in turn and throw an AggregateException only when
 * no attempt gets through. Shared state is _httpClient for every request, _settings for the funnel
 * history window and its refresh flag, and _httpCacheStore for the cached nmId list.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

using System.Linq;
using SelmeBex.Domain.Promotion;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Feedbacks;
using SelmeBex.Domain.Returns;
using SelmeBex.Domain.Reviews;
using SelmeBex.Domain.SupplyExcel;
namespace SelmeBex.Services.Api
{
    public sealed partial class WbApiClient : IDisposable  // WB Marketplace API integration.
    {
        /// <summary>
        /// Builds the paid-storage report for the last daysBack days in three steps: a GET that
        /// creates a report task, polling through WaitPaidStorageTaskAsync until the task is done,
        /// then a download whose JSON array is mapped to PaidStorageRecord. Returns an empty list
        /// when the download answers 204 or the body is an empty wrapper. Any other non-array body,
        /// and any non-success status, throws InvalidOperationException.
        /// </summary>
        public async Task<IReadOnlyList<PaidStorageRecord>> GetPaidStorageAsync(string personalToken, int daysBack = 7, CancellationToken cancellationToken = default)
        {
            // The blank check runs on the extracted payload, not on the raw argument, so input
            // that extracts to nothing is rejected before any request is sent.
            personalToken = ExtractTokenPayload(personalToken);
            if (string.IsNullOrWhiteSpace(personalToken))
            {
                throw new InvalidOperationException("Токен Wildberries не указан.");
            }

            var now = DateTimeOffset.UtcNow;
            // The window is clamped to 1..31 days. For example, daysBack 0 gives one day, 7 stays
            // seven days, and 90 is cut to 31 days back from the current UTC time.
            var start = now.AddDays(-Math.Clamp(daysBack, 1, 31));
            List<PaidStorageDto> allDays;
            // Both bounds are UTC timestamps written without an offset and passed through
            // Uri.EscapeDataString, so their colons are percent-encoded in the query. The create
            // request is disposed when this block ends, and the download request is disposed
            // inside it.
            using (var createRequest = CreateAuthorizedRequest(
                HttpMethod.Get,
                "https://seller-analytics-api.wildberries.ru/api/v1/paid_storage" +
                $"?dateFrom={Uri.EscapeDataString(start.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture))}" +
                $"&dateTo={Uri.EscapeDataString(now.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture))}",
                personalToken))
            using (var createResponse = await _httpClient.SendAsync(createRequest, cancellationToken).ConfigureAwait(false))
            {
                // The body is read before the status check because on success
                // ReadPaidStorageTaskId needs this same text.
                var createRaw = await createResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                if (!createResponse.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException($"Создание отчета QC по платному хранению завершилось ошибкой {(int)createResponse.StatusCode}.");
                }

                // The download must wait for the task. WaitPaidStorageTaskAsync returns only on a
                // "done" status and throws on "canceled" or "error" or after its attempts run out,
                // so control reaches the download only for a finished task.
                var taskId = ReadPaidStorageTaskId(createRaw);
                await WaitPaidStorageTaskAsync(personalToken, taskId, cancellationToken).ConfigureAwait(false);
                using var downloadRequest = CreateAuthorizedRequest(
                    HttpMethod.Get,
                    "https://seller-analytics-api.wildberries.ru/api/v1/paid_storage/tasks/" +
                    $"{Uri.EscapeDataString(taskId)}/download",
                    personalToken);
                // ResponseHeadersRead lets the body be parsed as a stream by
                // JsonDocument.ParseAsync below instead of being buffered whole first.
                using var downloadResponse = await _httpClient.SendAsync(downloadRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                // 204 No Content is treated as a report with no rows, not as an error.
                if (downloadResponse.StatusCode == HttpStatusCode.NoContent)
                {
                    return Array.Empty<PaidStorageRecord>();
                }
                if (!downloadResponse.IsSuccessStatusCode)
                {
                    var downloadRaw = await downloadResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    throw new InvalidOperationException($"Скачивание QC по платному хранению завершилось ошибкой {(int)downloadResponse.StatusCode}.");
                }
                allDays = new List<PaidStorageDto>();
                using var stream = await downloadResponse.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
                // A body that is not an array is accepted only when PaidStorageReportIsEmpty finds
                // an empty array at its root or under a known wrapper. For example, {"data":[]}
                // returns an empty list, while {"data":[{...}]} throws the unknown-format error.
                if (document.RootElement.ValueKind != JsonValueKind.Array)
                {
                    if (PaidStorageReportIsEmpty(document.RootElement))
                    {
                        return Array.Empty<PaidStorageRecord>();
                    }
                    throw new InvalidOperationException("Сервер QC вернул неизвестный формат отчета по платному хранению.");
                }

                // Each array element becomes one PaidStorageDto. The ReadJson helpers read single
                // named properties, and a string date is kept as raw text for ParseDate later.
                foreach (var item in document.RootElement.EnumerateArray())
                {
                    allDays.Add(new PaidStorageDto
                    {
                        Date = item.TryGetProperty("date", out var date)
                            ? date.ValueKind == JsonValueKind.String ? date.GetString() : date.GetDateTimeOffset().ToString("O")
                            : null,
                        NmId = ReadJsonLong(item, "nmId"),
                        VendorCode = ReadJsonString(item, "vendorCode"),
                        Size = ReadJsonString(item, "size"),
                        Warehouse = ReadJsonString(item, "warehouse"),
                        WarehousePrice = ReadJsonDecimal(item, "warehousePrice"),
                        GiId = ReadJsonLong(item, "giId")
                    });
                }
            }
            // Dates go through a chain of ParseDate calls, and DateOnly.MinValue marks a record
            // where none yields a date. Null strings become "" so callers never see null text, and
            // the report's giId is exposed as SupplyId.
            return allDays
                .Select(x => new PaidStorageRecord
                {
                    Date = ParseDate(x.Date) ?? ParseDate(x.RrDt) ?? ParseDate(x.RrDtAlt) ?? DateOnly.MinValue,
                    SupplyId = x.GiId,
                    NmId = x.NmId,
                    VendorCode = x.VendorCode ?? "",
                    Size = x.Size ?? "",
                    Warehouse = x.Warehouse ?? "",
                    WarehousePrice = x.WarehousePrice
                })
                .ToArray();
        }

        /// <summary>
        /// Recursively checks whether a report body holds no rows. An array is empty when its
        /// length is zero. An object is empty when any of the wrapper properties "data", "items",
        /// "results" or "result" is itself empty by this same test. Any other value kind counts as
        /// not empty. For example, {"result":{"items":[]}} is empty through two levels of
        /// recursion, while a bare number is not.
        /// </summary>
        private static bool PaidStorageReportIsEmpty(JsonElement root)
        {
            if (root.ValueKind == JsonValueKind.Array) return root.GetArrayLength() == 0;
            if (root.ValueKind != JsonValueKind.Object) return false;
            // The wrappers are checked in this order, and the first empty one returns true. So
            // {"data":[],"items":[1]} counts as empty, because a non-empty sibling does not veto
            // an empty one.
            foreach (var name in new[] { "data", "items", "results", "result" })
            {
                if (root.TryGetProperty(name, out var value)
                    && PaidStorageReportIsEmpty(value)) return true;
            }
            return false;
        }

        /// <summary>
        /// Fetches daily sales-funnel history per product for a window kept in settings. It walks
        /// the nmIds from GetSalesFunnelProductNmIdsAsync, requests history for one nmId at a time
        /// with a 20-second pause before each request, and flattens every kept history into
        /// SalesFunnelDay values. Products are skipped unless the FunnelHistoryKey flag is "1" or
        /// IsSalesFunnelHistoryWindowDue reports them due.
        /// </summary>
        public async Task<IReadOnlyList<SalesFunnelDay>> GetSalesFunnelHistoryAsync(string personalToken, CancellationToken cancellationToken = default)
        {
            personalToken = ExtractTokenPayload(personalToken);
            if (string.IsNullOrWhiteSpace(personalToken))
            {
                throw new InvalidOperationException("Токен Wildberries не указан.");
            }

            var now = DateTimeOffset.UtcNow;
            // The stored window is normalised before use. A blank value or exactly "1" becomes 14.
            // Other text is parsed as an invariant integer and clamped to 1..365, and unparseable
            // text also becomes 14. For example, "30" stays 30, "500" becomes 365 and "abc"
            // becomes 14.
            var configuredHistoryDays = _settings.Get(SfhHistoryDaysKey).Trim();
            var historyDaysText = string.IsNullOrWhiteSpace(configuredHistoryDays) || configuredHistoryDays == "1"
                ? "14"
                : configuredHistoryDays;
            var historyDays = int.TryParse(historyDaysText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedHistoryDays)
                ? Math.Clamp(parsedHistoryDays, 1, 365)
                : 14;
            // The normalised value is written back, so a blank or out-of-range setting is replaced
            // in storage by the value that was actually used.
            _settings.Set(SfhHistoryDaysKey, historyDays.ToString(CultureInfo.InvariantCulture));
            var start = now.AddDays(-historyDays);

            // The nmIds come from a 24-hour cache when one exists. Otherwise they are built from
            // the stock list plus the paged sales-funnel report.
            var nmIds = await GetSalesFunnelProductNmIdsAsync(personalToken, cancellationToken).ConfigureAwait(false);
            // Keys are invariant nmId strings with ordinal comparison, so an nmId met twice
            // overwrites its earlier history instead of adding a second copy.
            var histories = new Dictionary<string, List<ProductHistoryDayDto>>(StringComparer.Ordinal);
            foreach (var nmId in nmIds)
            {
                // The check runs before the skip test, so cancellation takes effect between
                // products even while most of them are being skipped.
                cancellationToken.ThrowIfCancellationRequested();
                // A product is fetched when the global flag is "1" (a full refresh) or when
                // IsSalesFunnelHistoryWindowDue says its window is due. Otherwise it adds nothing
                // to the result.
                if (_settings.Get(FunnelHistoryKey) != "1" && !IsSalesFunnelHistoryWindowDue(nmId))
                {
                    continue;
                }

                // The pause comes before every fetched product, including the first. For example,
                // 30 due products take at least ten minutes, and cancellation cuts the wait short
                // with an OperationCanceledException.
                await Task.Delay(20_000, cancellationToken).ConfigureAwait(false);
                // One nmId per request, with daily period and aggregation in the "Europe/Moscow"
                // timezone. Start and end are UTC calendar dates, so with a 14-day window start is
                // the UTC date 14 days before now and end is today's UTC date.
                var query = new Dictionary<string, string?>
                {
                    ["nmIDs"] = nmId.ToString(CultureInfo.InvariantCulture),
                    ["period"] = "day",
                    ["timezone"] = "Europe/Moscow",
                    ["aggregationLevel"] = "day",
                    ["skipDeletedNm"] = "false",
                    ["start"] = start.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ["end"] = now.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                };
                ProductHistoryResponseDto? detailHistory = null;
                // Only the first entry of the parsed response is kept, and only when the response
                // has any. Its History list is stored under the nmId key.
                await using (var stream = await FetchStreamAsync(SalesFunnelHistoryUrl, personalToken, cancellationToken, query).ConfigureAwait(false))
                {
                    var responseHistory = await ReadProductHistoryAsync(stream).ConfigureAwait(false);
                    if (responseHistory.Count > 0)
                    {
                        detailHistory = responseHistory[0];
                        histories[nmId.ToString(CultureInfo.InvariantCulture)] = detailHistory.History;
                    }
                }
                // When a history came back but HasSalesFunnelHistoryData finds no data in it, the
                // loop moves on without clearing the flag. An empty response, where detailHistory
                // stays null, falls through and clears it.
                if (detailHistory is not null)
                {
                    if (!HasSalesFunnelHistoryData(histories[nmId.ToString(CultureInfo.InvariantCulture)]))
                    {
                        continue;
                    }
                }
                // Clearing the flag after the first product that reaches this point means later
                // products in the same run are fetched only if their window is due.
                _settings.Set(FunnelHistoryKey, "0");
            }
            // Every stored day goes through ConvertSalesFunnelDay, and days it turns into null are
            // dropped. The order follows dictionary enumeration, not the date.
            return histories.Values.SelectMany(x => x.Select(ConvertSalesFunnelDay)).Where(x => x is not null).Cast<SalesFunnelDay>().ToArray();
        }

        /// <summary>
        /// Loads the seller's own warehouses and returns those with a positive Id and a non-blank
        /// name. Warehouses that are not being deleted come first, then names sorted
        /// case-insensitively in the current culture. Names are trimmed, and invalid or null JSON
        /// throws.
        /// </summary>
        public async Task<IReadOnlyList<WbSellerWarehouse>> GetSellerWarehousesAsync(string personalToken, CancellationToken cancellationToken = default)
        {
            personalToken = ExtractTokenPayload(personalToken);
            if (string.IsNullOrWhiteSpace(personalToken))
            {
                throw new InvalidOperationException("Токен Wildberries не указан.");
            }

            await using var stream = await FetchStreamAsync(SellerWarehousesUrl, personalToken, cancellationToken).ConfigureAwait(false);
            // A body that is the JSON literal null deserializes to null and is reported as invalid
            // JSON, not returned as an empty list.
            var items = await JsonSerializer.DeserializeAsync<List<SellerWarehouseDto>>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
            if (items is null)
            {
                throw new Exception("Сервер QC вернул невалидный JSON списка складов Wildberries.");
            }

            // OrderBy on a bool puts false before true, so warehouses with IsDeletingForever false
            // lead the list.
            return items
                .Where(x => x.Id > 0 && !string.IsNullOrWhiteSpace(x.Name))
                .Select(x => new WbSellerWarehouse
                {
                    Id = x.Id,
                    Name = x.Name.Trim(),
                    IsDeletingForever = x.IsDeletingForever
                })
                .OrderBy(x => x.IsDeletingForever)
                .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Reads current prices for all goods and maps each nmId to one ProductPriceInfo built from
        /// its cheapest size. Up to two token formats are tried in turn. The first response that
        /// carries Data.Items wins, and the method throws an AggregateException only when some
        /// attempt threw and none succeeded.
        /// </summary>
        public async Task<IReadOnlyList<ProductPriceInfo>> GetCurrentPricesAsync(string personalToken, CancellationToken cancellationToken = default)
        {
            personalToken = ExtractTokenPayload(personalToken);
            if (string.IsNullOrWhiteSpace(personalToken))
            {
                throw new InvalidOperationException("Токен Wildberries не указан.");
            }

            // A "Bearer " prefix in any case is removed so both variants below can be built from
            // the bare token.
            var normalizedToken = personalToken.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? personalToken["Bearer ".Length..]
                : personalToken;

            var allItems = new List<PriceResponseItemDto>();
            // The raw token is tried when it matches the fixed pattern. The "Bearer " form is
            // added when the token has at least three characters and starts with a letter, or when
            // neither test holds. For example, a token matching the pattern starts with a letter
            // and so gets both forms, raw first, while "1abc…" gets only "Bearer 1abc…".
            var hasApiKey = Regex.IsMatch(normalizedToken, @"^evj[A-Z]{26}NvE");
            var hasBearer = normalizedToken.Length >= 3 && char.IsLetter(normalizedToken[0]);
            var inputs = new List<string>(2);
            if (hasApiKey) inputs.Add(normalizedToken);
            if (hasBearer && !inputs.Contains("Bearer " + normalizedToken, StringComparer.Ordinal)) inputs.Add("Bearer " + normalizedToken);
            if (!hasApiKey && !hasBearer) inputs.Add("Bearer " + normalizedToken);
            List<Exception>? priceErrors = null;
            // A response whose Data.Items is null is neither a success nor an error, so the loop
            // moves on to the next input without recording anything.
            foreach (var input in inputs)
            {
                try
                {
                    await using var stream = await FetchStreamAsync(GetPricesUrl, input, cancellationToken).ConfigureAwait(false);
                    var response = await JsonSerializer.DeserializeAsync<PriceResponseDto>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
                    if (response?.Data?.Items is not null)
                    {
                        allItems.AddRange(response.Data.Items);
                        // Success clears errors from earlier inputs, so one failed format does not
                        // fail the call once another format works.
                        priceErrors = null;
                        break;
                    }
                }
                catch (Exception exception)
                {
                    (priceErrors ??= new List<Exception>()).Add(exception);
                }
            }

            // This throws only when at least one attempt threw and none succeeded. If every
            // attempt returned without items and none threw, the method returns an empty list.
            if (priceErrors is not null)
            {
                throw new AggregateException("Не удалось получить цены товаров Wildberries ни одним поддерживаемым форматом" + (inputs.Any(input => input.StartsWith("Bearer ")) ? " JWT Bearer" : ""), priceErrors);
            }


            // Items without a positive nmId are dropped. Each of the rest yields exactly one row,
            // whatever number of sizes it has.
            return allItems
                .Where(item => item.NmId > 0)
                .Select(item =>
                {
                    // The size with the lowest DiscountedPrice represents the item. With no sizes,
                    // the prices are 0 and the size and barcode texts are "".
                    var size = item.Sizes?.OrderBy(x => x.DiscountedPrice).FirstOrDefault();
                    // The first non-blank SKU fills both Supplier and Barcodes.
                    var skus = size?.Skus?.FirstOrDefault(sku => !string.IsNullOrWhiteSpace(sku)) ?? "";
                    var regularPrice = (decimal)(size?.Price ?? 0);
                    var discountedPrice = (decimal)(size?.DiscountedPrice ?? 0);
                    // The club price falls back to the discounted price when absent, so a missing
                    // club price can never pass the strict less-than test below.
                    var discountedWithSpp = (decimal)(size?.ClubDiscountedPrice ?? size?.DiscountedPrice ?? 0);
                    return new ProductPriceInfo
                    {
                        NmId = item.NmId,
                        VendorCode = item.VendorCode ?? "",
                        Size = size?.TechSizeName ?? "",
                        Storage = item.PriceEditStatus ?? "",
                        Supplier = skus,
                        Barcodes = skus,
                        RegularPrice = regularPrice,
                        DiscountedPrice = discountedPrice,
                        SppPrice = discountedWithSpp > 0 && discountedWithSpp < discountedPrice ? discountedWithSpp : 0,
                        DiscountPercent = item.Discount
                    };
                })
                .OrderBy(item => item.VendorCode, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Size)
                .ToArray();
        }

        /// <summary>
        /// Sends regular and discounted prices for whole products in one POST to
        /// PriceAndDiscountUploadUrl. Nothing is returned on success, and a non-success status
        /// throws with the trimmed response body in the message.
        /// </summary>
        public async Task UpdatePricesAsync(
            string personalToken,
            IReadOnlyList<WbProductPriceUpdate> updates,
            CancellationToken cancellationToken = default)
        {
            personalToken = ExtractTokenPayload(personalToken);
            if (string.IsNullOrWhiteSpace(personalToken))
            {
                throw new InvalidOperationException("Токен Wildberries не указан.");
            }

            // Updates need a positive nmId and a positive DiscountedPrice. Duplicates of one nmId
            // collapse to the last one. For example, nmId 5 with prices 900 then 850 sends 850
            // only. An empty filtered list throws before any request is made.
            var normalizedUpdates = updates.Where(item => item.NmId > 0 && item.DiscountedPrice > 0)
                .GroupBy(item => item.NmId)
                .Select(group => group.Last())
                .ToArray();
            if (normalizedUpdates.Length == 0)
            {
                throw new InvalidOperationException("Нет валидных SPP-цен.");
            }

            // The body has two parallel arrays with the same nmIDs and discount. "data" carries
            // RegularPrice and "sppPrices" carries DiscountedPrice. Property names come from the
            // anonymous types as shaped by JsonOptions.
            var body = new MemoryStream();
            await JsonSerializer.SerializeAsync(body, new
            {
                data = normalizedUpdates.Select(item => new
                {
                    nmID = item.NmId,
                    discount = item.DiscountPercent,
                    price = item.RegularPrice
                }),
                sppPrices = normalizedUpdates.Select(item => new
                {
                    nmID = item.NmId,
                    discount = item.DiscountPercent,
                    price = item.DiscountedPrice
                })
            }, JsonOptions, cancellationToken).ConfigureAwait(false);
            using var request = CreateAuthorizedRequest(
                HttpMethod.Post,
                PriceAndDiscountUploadUrl,
                personalToken,
                new ByteArrayContent(body.ToArray()));
            using var response = await _httpClient.SendAsync(
                    request,
                    cancellationToken)
                .ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            // The error body is passed through TrimForError before it goes into the exception
            // message.
            var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new InvalidOperationException(
                $"WB API вернул ошибку {(int)response.StatusCode} при обновлении цен: {TrimForError(raw)}");
        }

        /// <summary>
        /// Sends per-size prices. Valid entries need a positive nmId, SizeId and Price, and the
        /// last entry for each (nmId, sizeId) pair wins. The request is built by
        /// CreateDiscountsPricesUploadRequest, and any non-success status throws with the trimmed
        /// response body.
        /// </summary>
        public async Task UpdateSizePricesAsync(
            string personalToken,
            IReadOnlyList<WbProductSizePriceUpdate> updates,
            CancellationToken cancellationToken = default)
        {
            personalToken = ExtractTokenPayload(personalToken);
            if (string.IsNullOrWhiteSpace(personalToken))
            {
                throw new InvalidOperationException("Токен Wildberries не указан.");
            }

            // Deduplication is by the pair, so nmId 5 with sizes 1 and 2 keeps both, while two
            // entries for (5, 1) keep only the later one.
            var normalizedUpdates = updates.Where(item => item.NmId > 0 && item.SizeId > 0 && item.Price > 0)
                .GroupBy(item => (item.NmId, item.SizeId))
                .Select(group => group.Last())
                .ToArray();
            if (normalizedUpdates.Length == 0)
            {
                throw new InvalidOperationException("Нет валидных цен размеров.");
            }

            var data = normalizedUpdates
                .Select(item => new
                {
                    nmID = item.NmId,
                    sizeID = item.SizeId,
                    price = item.Price
                })
                .ToArray();

            using var request = CreateDiscountsPricesUploadRequest(personalToken, data, cancellationToken);
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new InvalidOperationException(
                $"WB API вернул ошибку {(int)response.StatusCode} при обновлении цен размеров: {TrimForError(raw)}");
        }

        /// <summary>
        /// Asks the content API card limits for vendorCodeNextFreeDate and returns it as a
        /// DateOnly. It tries the plain URL and then the one with "?subjectID=0", each with every
        /// token variant from ContentTokenInputVariants. The first attempt that parses returns,
        /// even when its result is null.
        /// </summary>
        public async Task<DateOnly?> FindMinimumNewProductCreatedDateAsync(string personalToken, CancellationToken cancellationToken = default)
        {
            personalToken = ExtractTokenPayload(personalToken);
            if (string.IsNullOrWhiteSpace(personalToken)) throw new InvalidOperationException("Токен Wildberries не указан.");
            const string limitsUrl = "https://content-api.wildberries.ru/content/v2/cards/limits";
            List<Exception>? limitErrors = null;
            // Attempts run URL-major: every token variant for the first URL, then every token
            // variant for the second. Only an exception moves on to the next attempt.
            foreach (var limitUrl in new[] { limitsUrl, limitsUrl + "?subjectID=0" })
            {
                foreach (var tokenInput in ContentTokenInputVariants(personalToken))
                {
                    try {
                    await using var stream = await FetchStreamAsync(limitUrl, tokenInput, cancellationToken).ConfigureAwait(false);
                    using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
                    var limits = document.RootElement;
                    // The limits may sit at the root or under "data". Both layouts are handled by
                    // replacing the root with "data" when it is present.
                    if (limits.TryGetProperty("data", out var data)) limits = data;
                    DateOnly? minimum = null;
                    // A plain date is tried first, then a full timestamp, whose calendar date is
                    // taken as written in its own offset. A non-string value makes GetString
                    // throw, and that attempt is recorded as failed.
                    if (limits.TryGetProperty("vendorCodeNextFreeDate", out var date))
                    {
                        DateTimeOffset parsed;
                        if (DateOnly.TryParse(date.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate)) minimum = parsedDate;
                        else if (DateTimeOffset.TryParse(date.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) minimum = DateOnly.FromDateTime(parsed.Date);
                    }
                    // A parsed document without the property returns null at once, without trying
                    // the remaining variants.
                    return minimum;
                    } catch (Exception exception) { (limitErrors ??= new List<Exception>()).Add(exception); }
                }
            }
            // An AggregateException means every attempt threw. The null return after it is reached
            // only when no variants were produced, so no attempt ran.
            if (limitErrors is not null) throw new AggregateException("Не удалось получить ближайшую дату создания Wildberries ни одним поддерживаемым форматом.", limitErrors);
            return null;
        }
        /// <summary>
        /// Creates a batch of product cards in one POST, serialised by hand with Utf8JsonWriter
        /// into a single JSON array with one object per card. Token variants are tried in order. A
        /// 401 moves on to the next variant, any other failure throws at once, and an
        /// AggregateException follows only when every variant got 401.
        /// </summary>
        public async Task CreateProductCardsAsync(
            string personalToken,
            IReadOnlyList<SupplyProductCard> cards,
            CancellationToken cancellationToken = default)
        {
            // An empty batch is rejected before the token is even checked.
            if (cards.Count == 0)
            {
                throw new InvalidOperationException("Нет карточек WB для создания товаров.");
            }
            personalToken = ExtractTokenPayload(personalToken);
            if (string.IsNullOrWhiteSpace(personalToken))
            {
                throw new InvalidOperationException("Токен Wildberries не указан.");
            }

            var requestBody = new MemoryStream();
            await using (var writer = new Utf8JsonWriter(requestBody))
            {
                writer.WriteStartArray();
                foreach (var card in cards)
                {
                    // Status flags are cleared while the payload is being written, so after a
                    // failed upload, or a serialisation error partway through, the cards already
                    // processed show every step as not done.
                    card.LastCreationFailure = null;
                    card.SizesCreated = false;
                    card.Uploaded = false;
                    card.PriceUpdated = false;
                    card.InStock = false;
                    card.CardDetailsDraftWritten = false;
                    card.MediaDraftWritten = false;
                    writer.WriteStartObject();
                    writer.WriteNumber("subjectID", card.SubjectId);
                    // variants is written as one JSON string whose text is the bracketed
                    // JsonEncode of the vendor code, not as a JSON array. WriteString escapes that
                    // text once more.
                    writer.WriteString("variants", "[" + JsonEncode(card.VendorCode) + "]");
                    writer.WritePropertyName("characteristics");
                    writer.WriteStartArray();
                    // Fixed characteristics take one of three value shapes: id 14177451 gets a
                    // one-element string array, ids for which IsIntegerProperty is true get a JSON
                    // number, and all others get a plain string.
                    foreach (var fixedProperty in SupplyProductCardBuilder.FixedCharacteristics)
                    {
                        writer.WriteStartObject();
                        writer.WriteNumber("id", fixedProperty.Id);
                        if (fixedProperty.Id == 14177451)
                        {
                            writer.WritePropertyName("value");
                            writer.WriteStartArray();
                            writer.WriteStringValue(fixedProperty.Value);
                            writer.WriteEndArray();
                        }
                        else if (IsIntegerProperty(fixedProperty.Id))
                        {
                            // int.Parse throws FormatException when such a value is not an
                            // invariant integer, and that aborts the whole batch before anything
                            // is sent.
                            writer.WriteNumber("value", int.Parse(fixedProperty.Value, CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            writer.WriteString("value", fixedProperty.Value);
                        }
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                    writer.WritePropertyName("cc");
                    // The cc property is written by ApiCharacteristicJson from the
                    // characteristic's value bytes and its value kind.
                    await ApiCharacteristicJson.SerializeAsync(
                        card.CcCharacteristic.ToValueBytes(),
                        card.CcCharacteristic.ValueKind,
                        writer,
                        cancellationToken).ConfigureAwait(false);
                    // Optional properties are written only when set, under the keys exactly as
                    // given.
                    if (card.Description is not null) writer.WriteString("description", card.Description);
                    if (card.OtherSourceLabId is not null) writer.WriteNumber("749", card.OtherSourceLabId.Value);
                    // Each staged media entry becomes an object with its id, link, type id,
                    // subtype name and kind, in that order.
                    if (card.MediaStagedCharacteristicValue is not null)
                    {
                        writer.WritePropertyName("254");
                        writer.WriteStartArray();
                        foreach (var media in card.MediaStagedCharacteristicValue)
                        {
                            writer.WriteStartObject();
                            writer.WriteString("mediaId", media.MediaId);
                            writer.WriteString("mediaLink", media.MediaLink);
                            writer.WriteNumber("mediaTypeId", media.MediaTypeId);
                            writer.WriteString("mediaSubtypeName", media.MediaSubtypeName);
                            writer.WriteString("mediaKind", media.MediaKind);
                            writer.WriteEndObject();
                        }
                        writer.WriteEndArray();
                    }
                    if (card.MediaFiles is not null) WriteMediaFiles(writer, card.MediaFiles);
                    if (card.SalesConditionId is not null) writer.WriteNumber("15000298", card.SalesConditionId.Value);
                    // The legacy sales condition is serialised to JSON text first and then written
                    // as a string value, so it arrives as an escaped string, not as a nested
                    // object.
                    if (card.SalesConditionLegacy is not null) writer.WriteString("sales_condition", JsonSerializer.Serialize(card.SalesConditionLegacy, JsonOptions));
                    writer.WritePropertyName("sizes");
                    writer.WriteStartArray();
                    // When present, the complect section becomes an object of its own at the start
                    // of the sizes array, ahead of the real size objects.
                    if (card.ComplectSection is not null) { writer.WriteStartObject(); WriteComplectSection(writer, card.ComplectSection); writer.WriteEndObject(); }
                    foreach (var size in card.Sizes)
                    {
                        writer.WriteStartObject();
                        writer.WritePropertyName("techSize");
                        ApiCharacteristicJson.WriteScalar(writer, size.TechSize, true);
                        writer.WritePropertyName("wbSize");
                        ApiCharacteristicJson.WriteScalar(writer, size.WbSize, false);
                        // The price is written only for a positive size price, and its value comes
                        // from PriceForCard for this card.
                        if (size.Price > 0)
                        {
                            writer.WriteNumber("price", PriceForCard(card, size.Price));
                        }
                        writer.WritePropertyName("skus");
                        writer.WriteStartArray();
                        // Barcodes are trimmed and blank ones are dropped, so a size with only
                        // blank barcodes gets an empty skus array.
                        foreach (var barcode in size.Barcodes)
                        {
                            if (!string.IsNullOrWhiteSpace(barcode))
                            {
                                writer.WriteStringValue(barcode.Trim());
                            }
                        }
                        writer.WriteEndArray();
                        // WriteUnitSection receives the card, not the size, so every size object
                        // of one card gets the same unit data.
                        WriteUnitSection(writer, card);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }

            // The payload is fixed once as a string because each attempt needs fresh
            // StringContent. The content is disposed along with its request at the end of every
            // loop pass.
            var payload = Encoding.UTF8.GetString(requestBody.ToArray());
            var tokenInputs = ContentTokenInputVariants(personalToken);
            List<Exception>? lastErrors = null;
            foreach (var input in tokenInputs)
            {
                using var request = CreateAuthorizedRequest(
                    HttpMethod.Post,
                    ProductCardsUrl,
                    input,
                    new StringContent(payload, Encoding.UTF8, "application/json"));
                using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    return;
                }
                var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                // Only 401 Unauthorized moves on to the next token format. Any other error status
                // throws at once without trying the remaining formats.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    (lastErrors ??= new List<Exception>()).Add(new InvalidOperationException($"WB API вернул ошибку {(int)response.StatusCode} при создании карточек: {TrimForError(raw)}"));
                    continue;
                }
                throw new InvalidOperationException($"WB API вернул ошибку {(int)response.StatusCode} при создании карточек: {TrimForError(raw)}");
            }
            // When every variant got 401, their errors are combined here. If
            // ContentTokenInputVariants produced nothing, the method returns without sending
            // anything.
            if (lastErrors is not null) throw new AggregateException("Не удалось создать карточки Wildberries ни одним поддерживаемым форматом токена.", lastErrors);
        }

        /// <summary>
        /// Polls the paid-storage task status up to 30 times, the first at once and the rest 2
        /// seconds apart, which is about 58 seconds of waiting plus request time. It returns on
        /// "done", throws InvalidOperationException on "canceled" or "error", and throws
        /// TimeoutException when the attempts run out.
        /// </summary>
        private async Task WaitPaidStorageTaskAsync(
            string personalToken,
            string taskId,
            CancellationToken cancellationToken)
        {
            for (var attempt = 0; attempt < 30; attempt++)
            {
                if (attempt > 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
                }

                using var request = CreateAuthorizedRequest(
                    HttpMethod.Get,
                    "https://seller-analytics-api.wildberries.ru/api/v1/paid_storage/tasks?" +
                    $"taskId={Uri.EscapeDataString(taskId)}&page=1&limit=1",
                    personalToken);
                using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                // A non-success status, or a body without the data root that
                // TryGetGeneratedDataRoot looks for, uses up one attempt and polls again instead
                // of failing.
                if (!response.IsSuccessStatusCode)
                {
                    continue;
                }
                using var document = JsonDocument.Parse(raw);
                if (!TryGetGeneratedDataRoot(document.RootElement, out var data))
                {
                    continue;
                }
                // Statuses are compared case-insensitively. Any other value, including a missing
                // status, keeps polling.
                var status = ReadJsonString(data, "status");
                if (string.Equals(status, "done", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                if (string.Equals(status, "canceled", StringComparison.OrdinalIgnoreCase) || string.Equals(status, "error", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Отчет QC по платному хранению не был сформирован.");
                }
            }
            throw new TimeoutException("QC каталога не подготовил отчет по платному хранению в отведенное время.");
        }

        /// <summary>
        /// Parses the create response and returns the task id. When the root is an object with
        /// "data", the id is read from "data" instead. A body without an id makes
        /// TryReadGeneratedTaskId fail, and this throws InvalidOperationException.
        /// </summary>
        private static string ReadPaidStorageTaskId(string raw)
        {
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data)) root = data;
            if (TryReadGeneratedTaskId(root, out var taskId))
            {
                return taskId;
            }
            throw new InvalidOperationException("QC вернул отчет платного хранения без идентификатора задания.");
        }

        /// <summary>
        /// Returns the nmIds to query for funnel history. It uses a 24-hour cache entry when one
        /// exists and is non-empty. Otherwise it starts from GetWbStocksNmIdsAsync, appends nmIds
        /// from the sales-funnel report read in pages of 1000, sorts the result ascending and
        /// caches it.
        /// </summary>
        private async Task<IReadOnlyList<long>> GetSalesFunnelProductNmIdsAsync(string personalToken, CancellationToken cancellationToken)
        {
            // The cache key appends a scope that CreateNmIdsCacheTokenScope derives from the token
            // to the shared prefix.
            var cacheKey = SpfReportNmIdsCache + ":" + CreateNmIdsCacheTokenScope(personalToken);
            // A null cache store skips the read, because the null-conditional result is not true.
            // A cached empty list is ignored and rebuilt.
            if (_httpCacheStore?.TryRead(cacheKey, TimeSpan.FromHours(24), out var cacheBytes) == true)
            {
                var cached = JsonSerializer.Deserialize<List<long>>(cacheBytes);
                if (cached is { Count: > 0 })
                {
                    return cached;
                }
            }

            var uniqueNmIds = (await GetWbStocksNmIdsAsync(personalToken, cancellationToken).ConfigureAwait(false)).ToList();
            // The report start is 14 days back, written as UTC ISO text with milliseconds and a
            // literal Z.
            var start = DateTimeOffset.UtcNow.AddDays(-14).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
            const int limit = 1000;
            // Pages advance by the limit until a page has no products array or an empty one. For
            // example, 2500 report products are read at offsets 0, 1000 and 2000, and the empty
            // page at 3000 ends the loop.
            for (var offset = 0; ; offset += limit)
            {
                var url = SalesFunnelReportUrl + $"?start={Uri.EscapeDataString(start)}&limit={limit}&offset={offset}";
                using var request = CreateAuthorizedRequest(HttpMethod.Get, url, personalToken);
                using var httpResponse = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                await using var stream = await httpResponse.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                using var response = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
                // The body may wrap its content in "data" or put it at the root, and both layouts
                // are read the same way.
                var data = response.RootElement.TryGetProperty("data", out var wrapped) ? wrapped : response.RootElement;
                if (!data.TryGetProperty("products", out var products) || products.ValueKind != JsonValueKind.Array || products.GetArrayLength() == 0)
                {
                    break;
                }

                for (var i = 0; i < products.GetArrayLength(); i++)
                {
                    var product = products[i];
                    // nmId may be a JSON number or a numeric string. Entries without product.nmId,
                    // or with a value that does not parse as an integer, are skipped.
                    if (!product.TryGetProperty("product", out var detail) || !detail.TryGetProperty("nmId", out var nmIdValue) || !long.TryParse(nmIdValue.ValueKind == JsonValueKind.Number ? nmIdValue.GetRawText() : nmIdValue.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var nmId))
                    {
                        continue;
                    }

                    uniqueNmIds.Add(nmId);
                }
            }
            // The list is sorted ascending. It is cached only when it is non-empty and a cache
            // store exists, which matches the read side ignoring empty entries.
            var result = uniqueNmIds.Order().ToArray();
            if (result.Length > 0 && _httpCacheStore is not null)
            {
                await _httpCacheStore.WriteAsync(cacheKey, JsonSerializer.SerializeToUtf8Bytes(result), cancellationToken).ConfigureAwait(false);
            }
            return result;
        }

        /// <summary>
        /// Copies a stored JSON string into the writer as the "complectSection" property. The
        /// caller must already have opened the enclosing object, and invalid JSON in value throws
        /// JsonException.
        /// </summary>
        private static void WriteComplectSection(Utf8JsonWriter writer, string value)
        {
            using var doc = JsonDocument.Parse(value);
            writer.WritePropertyName("complectSection");
            doc.WriteTo(writer);
        }

        /// <summary>
        /// Creates a single product card. The payload has the same shape as one element of the
        /// batch payload, wrapped in a one-element array. Unlike the batch, this method clears only
        /// five status flags, leaving the two draft flags unchanged, sends with the extracted token
        /// once without trying variants, and throws on any non-success status.
        /// </summary>
        public async Task CreateProductCardAsync(
            string personalToken,
            Domain.SupplyExcel.SupplyProductCard card,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(card);
            personalToken = ExtractTokenPayload(personalToken);
            if (string.IsNullOrWhiteSpace(personalToken))
            {
                throw new InvalidOperationException("Токен Wildberries не указан.");
            }

            card.LastCreationFailure = null;
            card.SizesCreated = false;
            card.Uploaded = false;
            card.PriceUpdated = false;
            card.InStock = false;
            var body = new MemoryStream();
            await using (var writer = new Utf8JsonWriter(body))
            {
                writer.WriteStartArray();
                writer.WriteStartObject();
                writer.WriteNumber("subjectID", card.SubjectId);
                writer.WriteString("variants", "[" + JsonEncode(card.VendorCode) + "]");
                writer.WritePropertyName("characteristics");
                writer.WriteStartArray();
                foreach (var fixedProperty in SupplyProductCardBuilder.FixedCharacteristics)
                {
                    writer.WriteStartObject();
                    writer.WriteNumber("id", fixedProperty.Id);
                    if (fixedProperty.Id == 14177451)
                    {
                        writer.WritePropertyName("value");
                        writer.WriteStartArray();
                        writer.WriteStringValue(fixedProperty.Value);
                        writer.WriteEndArray();
                    }
                    else if (IsIntegerProperty(fixedProperty.Id))
                    {
                        writer.WriteNumber("value", int.Parse(fixedProperty.Value, CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        writer.WriteString("value", fixedProperty.Value);
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WritePropertyName("cc");
                await ApiCharacteristicJson.SerializeAsync(card.CcCharacteristic.ToValueBytes(), card.CcCharacteristic.ValueKind, writer, cancellationToken).ConfigureAwait(false);
                if (card.Description is not null) writer.WriteString("description", card.Description);
                if (card.OtherSourceLabId is not null) writer.WriteNumber("749", card.OtherSourceLabId.Value);
                if (card.MediaStagedCharacteristicValue is not null)
                {
                    writer.WritePropertyName("254");
                    writer.WriteStartArray();
                    foreach (var media in card.MediaStagedCharacteristicValue)
                    {
                        writer.WriteStartObject();
                        writer.WriteString("mediaId", media.MediaId);
                        writer.WriteString("mediaLink", media.MediaLink);
                        writer.WriteNumber("mediaTypeId", media.MediaTypeId);
                        writer.WriteString("mediaSubtypeName", media.MediaSubtypeName);
                        writer.WriteString("mediaKind", media.MediaKind);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                }
                if (card.MediaFiles is not null) WriteMediaFiles(writer, card.MediaFiles);
                if (card.SalesConditionId is not null) writer.WriteNumber("15000298", card.SalesConditionId.Value);
                if (card.SalesConditionLegacy is not null) writer.WriteString("sales_condition", JsonSerializer.Serialize(card.SalesConditionLegacy, JsonOptions));
                writer.WritePropertyName("sizes");
                writer.WriteStartArray();
                // This inline copy matches WriteComplectSection: the stored string is parsed and
                // written as the only property of a leading object in sizes.
                if (card.ComplectSection is not null) { writer.WriteStartObject(); writer.WritePropertyName("complectSection"); using (var complect = JsonDocument.Parse(card.ComplectSection)) complect.WriteTo(writer); writer.WriteEndObject(); }
                foreach (var size in card.Sizes)
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("techSize");
                    ApiCharacteristicJson.WriteScalar(writer, size.TechSize, true);
                    writer.WritePropertyName("wbSize");
                    ApiCharacteristicJson.WriteScalar(writer, size.WbSize, false);
                    if (size.Price > 0)
                    {
                        writer.WriteNumber("price", PriceForCard(card, size.Price));
                    }
                    writer.WritePropertyName("skus");
                    writer.WriteStartArray();
                    foreach (var barcode in size.Barcodes)
                    {
                        if (!string.IsNullOrWhiteSpace(barcode))
                        {
                            writer.WriteStringValue(barcode.Trim());
                        }
                    }
                    writer.WriteEndArray();
                    WriteUnitSection(writer, card);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
                writer.WriteEndArray();
            }
            // The payload text is decoded from the buffered UTF-8 bytes and sent as
            // application/json content.
            var payload = Encoding.UTF8.GetString(body.ToArray());
            using var request = CreateAuthorizedRequest(
                HttpMethod.Post,
                ProductCardsUrl,
                personalToken,
                new StringContent(payload, Encoding.UTF8, "application/json"));
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new InvalidOperationException(
                $"WB API вернул ошибку {(int)response.StatusCode} при создании карточки: {TrimForError(raw)}");
        }

        /// <summary>
        /// Builds the remaining-stock report in three steps: a POST that creates the report, up to
        /// 60 status polls one second apart, then a gzip CSV download. Rows of type "orderable"
        /// with a doc_guid are mapped to SellerStockDto. 429 and 5xx answers to the create or
        /// download request throw WbTransientApiException, and other failures throw
        /// InvalidOperationException or TimeoutException.
        /// </summary>
        private async Task<IReadOnlyList<SellerStockDto>> GetRemainSellerStocksAsync(
            string normalizedToken,
            CancellationToken cancellationToken)
        {
            const string stocksUrl =
                "https://seller-analytics-api.wildberries.ru/" +
                "api/v2/stocks-report/products/sizes";
            // The create call sends limit=0 in the query.
            var uri = stocksUrl + "?limit=0";
            long requestId;
            string status;
            using (var createResponse = await _httpClient.SendAsync(
                CreateAuthorizedRequest(HttpMethod.Post, uri, normalizedToken),
                cancellationToken).ConfigureAwait(false))
            {
                var raw = await createResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                // Rate limiting and server errors get WbTransientApiException, a type distinct
                // from the InvalidOperationException thrown for other failed statuses.
                if (createResponse.StatusCode == HttpStatusCode.TooManyRequests ||
                    (int)createResponse.StatusCode >= 500)
                {
                    throw new WbTransientApiException(
                        $"WB API временно недоступен при создании отчета остатков: {TrimForError(raw)}");
                }

                if (!createResponse.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(
                        $"{Math.Max(200, (int)createResponse.StatusCode)} WB API не подтвердил создание отчета остатков: {TrimForError(raw)}");
                }

                using var document = JsonDocument.Parse(raw);
                var root = document.RootElement;
                if (root.TryGetProperty("data", out var data))
                {
                    root = data;
                }

                // requestId may be a JSON number or a numeric string, and it is 0 when missing or
                // unparseable. For example, "123" gives 123.
                requestId = root.TryGetProperty("requestId", out var rid)
                    ? rid.ValueKind == JsonValueKind.Number
                        ? rid.GetInt64()
                        : long.TryParse(
                            rid.GetString(),
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out var parsed)
                            ? parsed
                            : 0
                    : 0;
                // The status from the create response is the starting value for the loop, so
                // "success" here skips polling entirely.
                status = root.TryGetProperty("status", out var st)
                    ? st.GetString() ?? ""
                    : "";
            }

            for (var attempt = 0; attempt < 60; attempt++)
            {
                if (attempt > 0)
                    await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
                // Polling stops at once when there is no usable requestId or the status is already
                // "success". With no requestId and no success, the check after the loop throws
                // TimeoutException.
                if (requestId <= 0 || status is "success")
                {
                    break;
                }

                using var statusResponse = await _httpClient.SendAsync(
                    CreateAuthorizedRequest(
                        HttpMethod.Get,
                        $"{stocksUrl}/status?requestId={requestId}",
                        normalizedToken),
                    cancellationToken).ConfigureAwait(false);
                var statusRaw = await statusResponse.Content
                    .ReadAsStringAsync(cancellationToken)
                    .ConfigureAwait(false);
                // 429 and 5xx during polling use up one attempt and retry after the next
                // one-second delay instead of failing.
                if (statusResponse.StatusCode == HttpStatusCode.TooManyRequests ||
                    (int)statusResponse.StatusCode >= 500)
                {
                    continue;
                }

                if (!statusResponse.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(
                        $"{Math.Max(200, (int)statusResponse.StatusCode)} WB API не подтвердил статус остатков: {TrimForError(statusRaw)}");
                }

                using var statusDocument = JsonDocument.Parse(statusRaw);
                var statusRoot = statusDocument.RootElement;
                if (statusRoot.TryGetProperty("data", out var statusData))
                {
                    statusRoot = statusData;
                }

                // Only a "task" object changes the status. Without one, the previous status
                // carries over to the checks below.
                if (statusRoot.TryGetProperty("task", out var task) &&
                    task.ValueKind == JsonValueKind.Object)
                {
                    var taskSnapshot = new
                    {
                        id = task.TryGetProperty("id", out var id) ? id.GetString() : null,
                        status = task.TryGetProperty("status", out var taskStatus) ? taskStatus.GetString() : null,
                        errorMessage = task.TryGetProperty("errorMessage", out var message) ? message.GetString() : null,
                        createdAt = task.TryGetProperty("createdAt", out var createdAt) ? createdAt.GetString() : null,
                        updatedAt = task.TryGetProperty("updatedAt", out var updatedAt) ? updatedAt.GetString() : null
                    };
                    // The snapshot goes to Debug.WriteLine, which only produces output in builds
                    // with DEBUG defined.
                    System.Diagnostics.Debug.WriteLine(
                        "WB stocks-report status: " +
                        System.Text.Json.JsonSerializer.Serialize(taskSnapshot));
                    // A "failed" status is never overwritten by the task's value. A task without a
                    // status field sets it to "failed".
                    if (!string.Equals(status, "failed", StringComparison.Ordinal))
                    {
                        status = task.TryGetProperty("status", out var nestedStatus)
                            ? nestedStatus.GetString() ?? ""
                            : "failed";
                    }
                }

                // These in-progress values keep polling. "success" leaves the loop, and any other
                // value, such as "failed", throws.
                if (status is "pending" or "processing" or "waiting" or "new" or "in_progress")
                {
                    continue;
                }

                if (status is not "success")
                {
                    throw new InvalidOperationException(
                        "WB remains StatusCode=200 отчет остатков завершился со статусом " + status);
                }

                break;
            }
            // Reaching here without "success" means all 60 attempts ran out while the report was
            // still pending or failing to answer.
            if (status is not "success")
            {
                throw new TimeoutException(
                    "WB remains StatusCode=200 отчет остатков не были созданы.");
            }

            using var downloadResponse = await _httpClient.SendAsync(
                CreateAuthorizedRequest(
                    HttpMethod.Get,
                    $"{stocksUrl}/download?requestId={requestId}",
                    normalizedToken),
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            if (downloadResponse.StatusCode == HttpStatusCode.TooManyRequests ||
                (int)downloadResponse.StatusCode >= 500)
            {
                var raw = await downloadResponse.Content
                    .ReadAsStringAsync(cancellationToken)
                    .ConfigureAwait(false);
                throw new WbTransientApiException(
                    $"WB API временно недоступен при скачивании отчета остатков: {TrimForError(raw)}");
            }

            if (!downloadResponse.IsSuccessStatusCode)
            {
                var raw = await downloadResponse.Content
                    .ReadAsStringAsync(cancellationToken)
                    .ConfigureAwait(false);
                throw new InvalidOperationException(
                    $"{Math.Max(200, (int)downloadResponse.StatusCode)} WB API не вернул файл отчета остатков: {TrimForError(raw)}");
            }

            // The download is a gzip-compressed CSV separated by semicolons and read as UTF-8.
            await using var stream = await downloadResponse.Content
                .ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false);
            var result = new List<SellerStockDto>();
            await using (var gzip = new System.IO.Compression.GZipStream(
                             stream,
                             System.IO.Compression.CompressionMode.Decompress))
            using (var csv = new StreamReader(gzip, new UTF8Encoding(false)))
            {
                // A byte-order mark left in the text is trimmed off the first column name before
                // the header is split, so "doc_guid" can still be found in the first position. A
                // body with no lines throws.
                var header = (await csv.ReadLineAsync().ConfigureAwait(false))?.TrimStart('\uFEFF').Split(';');
                if (header is null)
                {
                    throw new InvalidOperationException("Пустой CSV отчета остатков WB.");
                }
                // These seven columns are required. office_id is not among them, so a missing
                // office_id column gives an empty WarehouseId instead of an error.
                foreach (var required in new[] { "doc_guid", "type", "nm_id", "tech_size", "wb_size", "diff_initial_stock_and_latest_stock", "regional_name" })
                {
                    if (Array.IndexOf(header, required) < 0)
                    {
                        throw new InvalidOperationException("В CSV отчета остатков WB нет поля " + required + ".");
                    }
                }

                while (await csv.ReadLineAsync().ConfigureAwait(false) is { } line)
                {
                    var values = line.Split(';');
                    // Columns are looked up by header name for every value. A missing column, or a
                    // row shorter than the header, yields "".
                    string Value(string name) => Array.IndexOf(header, name) is var index && index >= 0 && index < values.Length ? values[index] : "";
                    // Only rows with a non-empty doc_guid and type exactly "orderable" are kept.
                    if (Value("doc_guid").Length == 0 || Value("type") != "orderable")
                    {
                        continue;
                    }

                    // MethodId is tech_size parsed as an integer and is 0 otherwise. For example,
                    // "42" gives 42 and "XL" gives 0.
                    _ = int.TryParse(Value("tech_size"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var methodId);
                    // Stock is the stock difference parsed as an invariant decimal and truncated
                    // toward zero, so "12.7" gives 12 and "-3.5" gives -3. Unparseable text gives
                    // 0.
                    result.Add(new SellerStockDto
                    {
                        MethodId = methodId,
                        TechSize = Value("tech_size"),
                        WbSize = Value("wb_size"),
                        NmId = Value("nm_id"),
                        Stock = decimal.TryParse(Value("diff_initial_stock_and_latest_stock"), NumberStyles.Number, CultureInfo.InvariantCulture, out var stockValue) ? (int)decimal.Truncate(stockValue) : 0,
                        Warehouse = Value("regional_name"),
                        WarehouseId = Value("office_id")
                    });
                }
            }

            return result;
        }
    }
}
