/*
 * Fetches supply contents, sales, orders and warehouse stock rows from the statistics and supplies
 * endpoints, and maps product cards into domain records. Every request goes through
 * SendWithRetryAsync with a factory that calls CreateAuthorizedRequest, and EnsureSuccessAsync
 * runs before any body is read. Sales and orders share one shape. The requested range is clamped
 * to the last 90 days ending today at UTC+3, then pages are walked with a dateFrom cursor that
 * moves to the last row's LastChangeDate whenever a page holds 80,000 rows. Stocks are paged by
 * offset instead. Timestamps without an offset are read as UTC+3 wall-clock time by
 * TryParseWbMoscowDateTime.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient : IDisposable
{
    private static readonly TimeSpan SalesFunnelHistoryRequestInterval = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Fixed three-hour offset with no daylight-saving rules. Every "today" and every offset-less
    /// timestamp below is anchored to it, so 21:30 UTC already counts as the next calendar day.
    /// </summary>
    private static readonly TimeSpan MoscowOffset = TimeSpan.FromHours(3);

    /// <summary>
    /// Returns the goods of one supply. Text fields are trimmed and nulls become empty strings.
    /// Every row is stamped with the requested supplyId so callers can group results from several
    /// supplies.
    /// </summary>
    public async Task<IReadOnlyList<Domain.Supplies.AcceptedSupplyGood>> GetSupplyGoodsAsync(
        string personalToken,
        long supplyId,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);

        // A factory is passed instead of a ready request because an HttpRequestMessage cannot be
        // sent twice, so each retry needs a fresh one.
        using var response = await SendWithRetryAsync(
            () => CreateAuthorizedRequest(
                HttpMethod.Get,
                $"{SuppliesBaseUrl}/{supplyId}/goods",
                personalToken),
            progress,
            cancellationToken);

        // The Russian text names the operation and is only used when the status is not successful.
        // It must run before the body is read.
        await EnsureSuccessAsync(response, "состава поставки", cancellationToken);
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        return ParseSupplyGoods(content)
            .Select(good => new Domain.Supplies.AcceptedSupplyGood
            {
                SupplyId = supplyId,
                NmId = good.NmId,
                Barcode = good.Barcode?.Trim() ?? "",
                VendorCode = good.VendorCode?.Trim() ?? "",
                TechSize = good.TechSize?.Trim() ?? "",
                AcceptedQuantity = good.AcceptedQuantity
            })
            .ToArray();
    }

    /// <summary>
    /// Accepts either a bare JSON array or an object envelope. A bare array gives Next 0 and a
    /// false flag. An envelope gives its own Next, or 0 if absent, and a true flag.
    /// </summary>
    private SupplyPage ParseSupplyPage(string body)
    {
        if (body.TrimStart().StartsWith('['))
            return new SupplyPage(JsonSerializer.Deserialize<List<SupplyListItemDto>>(body, _jsonOptions) ?? [], 0, false);

        var envelope = JsonSerializer.Deserialize<SupplyListEnvelopeDto>(body, _jsonOptions);
        return new SupplyPage(envelope?.Supplies ?? [], envelope?.Next ?? 0, true);
    }

    /// <summary>
    /// Same tolerance as ParseSupplyPage: a body starting with '[' after leading whitespace is read
    /// as a list, anything else as an envelope whose missing Goods gives an empty list.
    /// </summary>
    private IReadOnlyList<SupplyGoodDto> ParseSupplyGoods(string body)
    {
        if (body.TrimStart().StartsWith('['))
            return JsonSerializer.Deserialize<List<SupplyGoodDto>>(body, _jsonOptions) ?? [];

        return JsonSerializer.Deserialize<SupplyGoodsEnvelopeDto>(body, _jsonOptions)?.Goods ?? [];
    }

    /// <summary>
    /// Text without an offset is assumed to be UTC, and everything is converted to UTC before the
    /// date is taken. A value at 22:00+00:00 therefore yields that same day, not the following
    /// UTC+3 day. Blank or unparseable text gives null.
    /// </summary>
    private static DateOnly? ParseSupplyDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        return DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var result)
            ? DateOnly.FromDateTime(result.DateTime)
            : null;
    }

    /// <summary>
    /// Returns left trimmed if it has any non-whitespace character, otherwise right trimmed, and an
    /// empty string when right is null.
    /// </summary>
    private static string FirstNotEmptyText(string left, string? right)
    {
        if (!string.IsNullOrWhiteSpace(left))
            return left.Trim();

        return right?.Trim() ?? "";
    }

    /// <summary>
    /// Turns a day count into an inclusive window ending today at UTC+3. For example, 7 days gives
    /// dateFrom = today − 6. Values outside 1..90 throw before any request is made.
    /// </summary>
    public Task<IReadOnlyList<Domain.SupplyExcel.SupplySaleRecord>> GetSupplySalesAsync(
        string personalToken,
        int analysisDays,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        if (analysisDays is < 1 or > 90)
            throw new ArgumentOutOfRangeException(nameof(analysisDays), "Период анализа продаж должен быть от 1 до 90 дней.");

        var now = DateTimeOffset.UtcNow.ToOffset(MoscowOffset);
        var dateTo = DateOnly.FromDateTime(now.Date);
        var dateFrom = dateTo.AddDays(-analysisDays + 1);
        return GetSupplySalesRangeAsync(personalToken, dateFrom, dateTo, progress, cancellationToken);
    }

    /// <summary>
    /// Loads sales for an inclusive date range, trimmed to what the endpoint can serve, and returns
    /// them deduplicated by SaleId in page order. Progress is reported once per page and once at
    /// the end.
    /// </summary>
    public async Task<IReadOnlyList<Domain.SupplyExcel.SupplySaleRecord>> GetSupplySalesRangeAsync(
        string personalToken,
        DateOnly requestedFrom,
        DateOnly requestedTo,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ValidateToken(personalToken);
        if (requestedFrom > requestedTo)
            throw new ArgumentOutOfRangeException(nameof(requestedFrom), "Начало периода продаж не может быть позже конца.");

        // The window is today at UTC+3 back 89 more days, 90 days inclusive. Requested bounds
        // outside it are pulled in rather than rejected.
        var now = DateTimeOffset.UtcNow.ToOffset(MoscowOffset);
        var latestDate = DateOnly.FromDateTime(now.Date);
        var earliestDate = latestDate.AddDays(-89);
        var periodFrom = requestedFrom < earliestDate ? earliestDate : requestedFrom;
        var periodTo = requestedTo > latestDate ? latestDate : requestedTo;
        // A range lying entirely before the window or after today ends up inverted after clamping,
        // and returns empty without calling the API.
        if (periodFrom > periodTo)
            return [];
        // Inclusive day count, used only in the progress text. For example, periodFrom = periodTo
        // gives 1.
        var analysisDays = periodTo.DayNumber - periodFrom.DayNumber + 1;
        // The first cursor is midnight UTC+3 of the first clamped day.
        var cursor = new DateTimeOffset(periodFrom.ToDateTime(TimeOnly.MinValue), MoscowOffset);
        var result = new List<Domain.SupplyExcel.SupplySaleRecord>();
        // Ids are remembered across pages because the next page starts at the last row's change
        // time, so rows at that instant can come back again.
        var seenSaleIds = new HashSet<string>(StringComparer.Ordinal);
        // Hard cap on pages. With the one-minute pause this bounds a call to roughly ten requests
        // plus nine minutes of waiting.
        const int maxPages = 10;

        for (var page = 1; page <= maxPages; page++)
        {
            progress?.Report($"Продажи WB: загрузка за {analysisDays} дней…");
            // The format drops the offset, so the clock time of the cursor's own offset is sent.
            // That is UTC+3 for the initial cursor and for any value parsed without an offset.
            var requestUrl =
                "https://statistics-api.wildberries.ru/api/v1/supplier/sales?" +
                "dateFrom=" + Uri.EscapeDataString(cursor.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)) +
                "&flag=0";

            using var response = await SendWithRetryAsync(
                () => CreateAuthorizedRequest(HttpMethod.Get, requestUrl, personalToken),
                progress,
                cancellationToken);
            await EnsureSuccessAsync(response, "продаж", cancellationToken);

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var dtos = await JsonSerializer.DeserializeAsync<List<SupplySaleDto>>(stream, _jsonOptions, cancellationToken)
                       ?? [];
            // An empty page ends paging immediately, including on the first request.
            if (dtos.Count == 0)
                break;

            foreach (var dto in dtos)
            {
                // Rows with a blank SaleId, an id already seen, or an unreadable Date are skipped.
                // The id is added to the set before the date is checked, so a later row with the
                // same id is skipped even if this one had a bad date.
                if (string.IsNullOrWhiteSpace(dto.SaleId)
                    || !seenSaleIds.Add(dto.SaleId)
                    || !TryParseWbMoscowDateTime(dto.Date, out var occurredAt))
                {
                    continue;
                }

                // The request bounds only the start, so each row is filtered by its own sale date
                // at UTC+3 against the clamped period.
                var occurredDate = DateOnly.FromDateTime(occurredAt.ToOffset(MoscowOffset).Date);
                if (occurredDate < periodFrom || occurredDate > periodTo)
                    continue;

                result.Add(new Domain.SupplyExcel.SupplySaleRecord
                {
                    SaleId = dto.SaleId,
                    Srid = dto.Srid ?? "",
                    OccurredAt = occurredAt,
                    NmId = dto.NmId,
                    VendorCode = dto.SupplierArticle ?? "",
                    TechSize = dto.TechSize ?? "",
                    Barcode = dto.Barcode ?? "",
                    WarehouseName = dto.WarehouseName ?? "",
                    PriceWithDiscount = dto.PriceWithDisc
                });
            }

            // Only a page of exactly 80,000 rows or more leads to another request. The next cursor
            // comes from the last row's LastChangeDate, and an unreadable value stops paging.
            if (dtos.Count < 80_000 || !TryParseWbMoscowDateTime(dtos[^1].LastChangeDate, out var nextCursor))
                break;
            // Guards against a cursor that does not move forward, which would otherwise request
            // the same page until maxPages.
            if (nextCursor <= cursor)
                break;

            cursor = nextCursor;
            progress?.Report("Продаж больше 80 000. Следующая страница будет запрошена после лимита WB…");
            // Waits one minute before the next page. Cancellation ends the wait with an exception
            // rather than returning partial results.
            await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken);
        }

        progress?.Report($"Продажи WB: загружено операций {result.Count:N0}.");
        return result;
    }

    /// <summary>
    /// Same day-window calculation as GetSupplySalesAsync, delegating to the range variant for
    /// orders.
    /// </summary>
    public Task<IReadOnlyList<Domain.SupplyExcel.SupplyOrderRecord>> GetSupplyOrdersAsync(
        string personalToken,
        int analysisDays,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        if (analysisDays is < 1 or > 90)
            throw new ArgumentOutOfRangeException(nameof(analysisDays), "Период анализа заказов должен быть от 1 до 90 дней.");

        var now = DateTimeOffset.UtcNow.ToOffset(MoscowOffset);
        var dateTo = DateOnly.FromDateTime(now.Date);
        var dateFrom = dateTo.AddDays(-analysisDays + 1);
        return GetSupplyOrdersRangeAsync(personalToken, dateFrom, dateTo, progress, cancellationToken);
    }

    /// <summary>
    /// Order counterpart of GetSupplySalesRangeAsync with the same clamping, cursor and paging
    /// rules. It differs in deduplication and in the extra order fields it maps.
    /// </summary>
    public async Task<IReadOnlyList<Domain.SupplyExcel.SupplyOrderRecord>> GetSupplyOrdersRangeAsync(
        string personalToken,
        DateOnly requestedFrom,
        DateOnly requestedTo,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ValidateToken(personalToken);
        if (requestedFrom > requestedTo)
            throw new ArgumentOutOfRangeException(nameof(requestedFrom), "Начало периода заказов не может быть позже конца.");

        var now = DateTimeOffset.UtcNow.ToOffset(MoscowOffset);
        var latestDate = DateOnly.FromDateTime(now.Date);
        var earliestDate = latestDate.AddDays(-89);
        var periodFrom = requestedFrom < earliestDate ? earliestDate : requestedFrom;
        var periodTo = requestedTo > latestDate ? latestDate : requestedTo;
        if (periodFrom > periodTo)
            return [];
        var analysisDays = periodTo.DayNumber - periodFrom.DayNumber + 1;
        var cursor = new DateTimeOffset(periodFrom.ToDateTime(TimeOnly.MinValue), MoscowOffset);
        var result = new List<Domain.SupplyExcel.SupplyOrderRecord>();
        var seenOrders = new HashSet<string>(StringComparer.Ordinal);
        const int maxPages = 10;

        for (var page = 1; page <= maxPages; page++)
        {
            progress?.Report($"Заказы WB: загрузка за {analysisDays} дней…");
            var requestUrl =
                "https://statistics-api.wildberries.ru/api/v1/supplier/orders?" +
                "dateFrom=" + Uri.EscapeDataString(cursor.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)) +
                "&flag=0";

            using var response = await SendWithRetryAsync(
                () => CreateAuthorizedRequest(HttpMethod.Get, requestUrl, personalToken),
                progress,
                cancellationToken);
            await EnsureSuccessAsync(response, "заказов", cancellationToken);

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var dtos = await JsonSerializer.DeserializeAsync<List<SupplyOrderDto>>(stream, _jsonOptions, cancellationToken)
                       ?? [];
            if (dtos.Count == 0)
                break;

            foreach (var dto in dtos)
            {
                // Unlike sales, deduplication happens after the date filter, so a row outside the
                // period never claims a key.
                if (!TryParseWbMoscowDateTime(dto.Date, out var orderedAt))
                    continue;
                var orderedDate = DateOnly.FromDateTime(orderedAt.ToOffset(MoscowOffset).Date);
                if (orderedDate < periodFrom || orderedDate > periodTo)
                    continue;

                // Srid is the identity when present. Otherwise the key joins GNumber, Sticker,
                // NmId and Barcode with newlines. For example, "g1\ns2\n123\nb4" keeps a row
                // distinct from another that differs only in barcode.
                var key = !string.IsNullOrWhiteSpace(dto.Srid)
                    ? dto.Srid
                    : $"{dto.GNumber}\n{dto.Sticker}\n{dto.NmId}\n{dto.Barcode}";
                if (!seenOrders.Add(key))
                    continue;

                result.Add(new Domain.SupplyExcel.SupplyOrderRecord
                {
                    Srid = dto.Srid ?? "",
                    OrderedAt = orderedAt,
                    NmId = dto.NmId,
                    VendorCode = dto.SupplierArticle ?? "",
                    TechSize = dto.TechSize ?? "",
                    Barcode = dto.Barcode ?? "",
                    WarehouseName = dto.WarehouseName ?? "",
                    CountryName = dto.CountryName ?? "",
                    FederalDistrictName = dto.OblastOkrugName ?? "",
                    RegionName = dto.RegionName ?? "",
                    IsCancelled = dto.IsCancel,
                    PriceWithDiscount = dto.PriceWithDisc,
                    SppPercent = dto.Spp
                });
            }

            // Same 80,000-row continuation rule and cursor source as sales.
            if (dtos.Count < 80_000 || !TryParseWbMoscowDateTime(dtos[^1].LastChangeDate, out var nextCursor))
                break;
            if (nextCursor <= cursor)
                break;

            cursor = nextCursor;
            progress?.Report("Заказов больше 80 000. Следующая страница будет запрошена после лимита WB…");
            await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken);
        }

        progress?.Report($"Заказы WB: загружено {result.Count:N0}.");
        return result;
    }

    /// <summary>
    /// Loads the full stock report by offset paging, with empty nmIds and chrtIds filters, until a
    /// short page or a 204 response. Rows are accumulated in page order.
    /// </summary>
    public async Task<IReadOnlyList<Domain.SupplyExcel.SupplyStockRecord>> GetSupplyStocksAsync(
        string personalToken,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);

        var result = new List<Domain.SupplyExcel.SupplyStockRecord>();
        var offset = 0;
        while (true)
        {
            progress?.Report($"Остатки WB: загружено строк {result.Count:N0}…");
            // Anonymous request body. The offset property takes its name from the local variable
            // and advances by StocksReportPageSize each round.
            var request = new
            {
                nmIds = Array.Empty<int>(),
                chrtIds = Array.Empty<int>(),
                limit = StocksReportPageSize,
                offset
            };

            var payload = JsonSerializer.Serialize(request, _jsonOptions);
            using var response = await SendWithRetryAsync(
                () => CreateAuthorizedRequest(
                    HttpMethod.Post,
                    StocksReportUrl,
                    personalToken,
                    new StringContent(payload, Encoding.UTF8, "application/json")),
                progress,
                cancellationToken);

            // A 204 response ends paging before EnsureSuccessAsync and before any attempt to
            // deserialize a body that is not there.
            if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
                break;
            await EnsureSuccessAsync(response, "остатков на складах WB", cancellationToken);
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var envelope = await JsonSerializer.DeserializeAsync<StocksReportResponse>(stream, _jsonOptions, cancellationToken)
                           ?? new StocksReportResponse();
            var items = envelope.Data.Items;
            // Rows where both NmId and ChrtId are zero or negative are dropped. A row with either
            // one positive is kept.
            result.AddRange(items.Where(item => item.NmId > 0 || item.ChrtId > 0).Select(item => new Domain.SupplyExcel.SupplyStockRecord
            {
                NmId = item.NmId,
                ChrtId = item.ChrtId,
                WarehouseId = item.WarehouseId,
                WarehouseName = item.WarehouseName ?? "",
                RegionName = item.RegionName ?? "",
                Quantity = item.Quantity,
                InWayToClient = item.InWayToClient,
                InWayFromClient = item.InWayFromClient
            }));
            // The page-size check uses the unfiltered item count, so dropped rows do not end
            // paging early.
            if (items.Count < StocksReportPageSize)
                break;
            // Pause between stock pages. The checked addition makes the offset throw
            // OverflowException rather than wrap to a negative value.
            await Task.Delay(TimeSpan.FromSeconds(20), cancellationToken);
            offset = checked(offset + StocksReportPageSize);
        }

        progress?.Report($"Остатки WB: загружено строк {result.Count:N0}.");
        return result;
    }

    /// <summary>
    /// Builds a domain card from a content-API card. Color and TNVED come from characteristics by
    /// name. Missing text fields become empty strings, and each size carries its Skus as barcodes.
    /// </summary>
    private static Domain.SupplyExcel.SupplyProductCard MapProductCard(ProductCardDto card)
    {
        var color = GetCharacteristic(card.Characteristics, "Цвет");
        var tnved = GetCharacteristic(card.Characteristics, "ТНВЭД");
        return new Domain.SupplyExcel.SupplyProductCard
        {
            NmId = card.NmId,
            VendorCode = card.VendorCode ?? "",
            Title = card.Title ?? "",
            Brand = card.Brand ?? "",
            Subject = card.SubjectName ?? "",
            NeedsMarking = card.NeedKiz,
            Color = color,
            Tnved = tnved,
            PhotoUrl = card.Photos.FirstOrDefault()?.C246x328
                ?? card.Photos.FirstOrDefault()?.C516x688
                ?? card.Photos.FirstOrDefault()?.Square
                ?? card.Photos.FirstOrDefault()?.Big
                ?? card.Photos.FirstOrDefault()?.Tm
                ?? "",
            PhotoUrls = card.Photos
                .Select(photo => photo.Big ?? photo.C516x688 ?? photo.C246x328 ?? photo.Square ?? photo.Tm ?? "")
                .Where(url => url.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            Sizes = card.Sizes.Select(size => new Domain.SupplyExcel.SupplyProductSize
            {
                ChrtId = size.ChrtId,
                TechSize = size.TechSize ?? "",
                WbSize = size.WbSize ?? "",
                Barcodes = size.Skus
            }).ToArray()
        };
    }

    /// <summary>
    /// Returns the value of the first characteristic whose name matches ignoring case. Arrays are
    /// joined with ", " after dropping blank items, strings are returned as is, and other JSON
    /// kinds use their raw text. A missing characteristic or null value gives an empty string.
    /// </summary>
    private static string GetCharacteristic(IReadOnlyList<ProductCharacteristicDto> characteristics, string name)
    {
        var value = characteristics
            .FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
            ?.Value;
        if (value is not { } element)
            return "";

        return element.ValueKind switch
        {
            JsonValueKind.Array => string.Join(", ",
                element.EnumerateArray()
                    .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : x.ToString())
                    .Where(x => !string.IsNullOrWhiteSpace(x))),
            JsonValueKind.String => element.GetString() ?? "",
            _ => element.ToString()
        };
    }

    /// <summary>
    /// An offset counts as present when the text ends in Z, or when its last '+' or '-' comes after
    /// the first 'T', as in ...T10:00:00+03:00. Such a value keeps its own offset. Any other
    /// readable value is pinned to UTC+3.
    /// </summary>
    private static bool TryParseWbMoscowDateTime(string value, out DateTimeOffset result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var hasOffset = value.EndsWith("Z", StringComparison.OrdinalIgnoreCase)
                        || value.LastIndexOf('+') > value.IndexOf('T')
                        || value.LastIndexOf('-') > value.IndexOf('T');
        // If parsing with an offset fails, the method falls through to the plain DateTime attempt
        // instead of returning false.
        if (hasOffset && DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out result))
        {
            return true;
        }

        if (!DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out var localDateTime))
        {
            return false;
        }

        // Setting the kind to Unspecified is needed because the DateTimeOffset constructor throws
        // when a Utc or Local kind disagrees with the +3 offset.
        result = new DateTimeOffset(
            DateTime.SpecifyKind(localDateTime, DateTimeKind.Unspecified),
            MoscowOffset);
        return true;
    }

    /// <summary>
    /// A missing property gives an empty string, and so does a JSON null. A property of another
    /// kind, such as a number, makes GetString throw InvalidOperationException.
    /// </summary>
    internal static string GetStringProperty(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var property))
            return "";

        return property.GetString() ?? "";
    }

    private sealed partial record FinanceDetailedRequest
    {
        /// <summary>
        /// The explicit JSON names make serialization independent of _jsonOptions naming rules.
        /// Period is nullable.
        /// </summary>
        [JsonPropertyName("dateFrom")]
        public required string DateFrom { get; init; }

        [JsonPropertyName("dateTo")]
        public required string DateTo { get; init; }

        [JsonPropertyName("limit")]
        public int Limit { get; init; }

        [JsonPropertyName("rrdId")]
        public long RrdId { get; init; }

        [JsonPropertyName("period")]
        public string? Period { get; init; }
    }
}
