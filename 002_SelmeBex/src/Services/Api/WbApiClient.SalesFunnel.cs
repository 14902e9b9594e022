/*
 * Loads daily sales-funnel history for products from the Wildberries API, uploads product and size
 * price changes, and lists promotion subjects, all through the class's shared authorized-request
 * and retry helpers. Funnel data comes in through one of two routes. The range method clamps dates
 * to the last seven Moscow days, while the strict overload rejects them. Both lead to the id-based
 * overload, which batches ids, posts each batch, maps the rows and merges rows per product. Price
 * uploads dedupe input, keeping the last entry per key, cap it at 1000 entries and return an
 * upload id parsed from the reply.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Promotion;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient
{
    /// <summary>
    /// Loads the funnel for every product returned by GetSupplyProductsAsync. The period is
    /// validated before that product request, so a bad window fails without any network call. The
    /// overload it calls validates again.
    /// </summary>
    public async Task<IReadOnlyList<SalesFunnelProductHistory>> GetSalesFunnelHistoryAsync(
        string personalToken,
        DateOnly dateFrom,
        DateOnly dateTo,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ValidateSalesFunnelPeriod(personalToken, dateFrom, dateTo);

        var products = await GetSupplyProductsAsync(personalToken, progress, cancellationToken);
        return await GetSalesFunnelHistoryAsync(
            personalToken,
            dateFrom,
            dateTo,
            products.Select(product => product.NmId).ToArray(),
            progress,
            cancellationToken);
    }

    public async Task<IReadOnlyList<SalesFunnelProductHistory>> GetSalesFunnelHistoryAsync(
        string personalToken,
        DateOnly dateFrom,
        DateOnly dateTo,
        IReadOnlyCollection<int> nmIds,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(nmIds);
        ValidateSalesFunnelPeriod(personalToken, dateFrom, dateTo);

        // Ids of zero or below are dropped, duplicates are removed and the rest is sorted, so
        // batches and progress ranges follow a fixed order; for example [5, 3, 5, 0] becomes [3,
        // 5].
        var productIds = nmIds
            .Where(nmId => nmId > 0)
            .Distinct()
            .OrderBy(nmId => nmId)
            .ToArray();

        // An empty id list sends no request and returns an empty result after reporting.
        if (productIds.Length == 0)
        {
            progress?.Report("Воронка WB: в кабинете нет товаров для загрузки.");
            return Array.Empty<SalesFunnelProductHistory>();
        }

        var result = new List<SalesFunnelProductHistory>();
        // Chunk yields arrays of at most SalesFunnelHistoryProductLimit ids, and only the last one
        // may be shorter.
        var batches = productIds
            .Chunk(SalesFunnelHistoryProductLimit)
            .ToArray();

        for (var batchIndex = 0; batchIndex < batches.Length; batchIndex++)
        {
            // Первые три пакета уходят сразу, перед каждым следующим
            // выдерживаем паузу по лимиту API.
            if (batchIndex >= 3)
            {
                progress?.Report("Воронка WB: жду 20 секунд по лимиту API перед следующим пакетом…");
                await Task.Delay(SalesFunnelHistoryRequestInterval, cancellationToken);
            }

            var batch = batches[batchIndex];
            // The reported range is derived from the batch index. If the limit were 20 and there
            // were 30 ids, batch 1 would report 21–30, because Math.Min caps the upper end at the
            // total.
            progress?.Report(
                $"Воронка WB: {dateFrom:dd.MM.yyyy}–{dateTo:dd.MM.yyyy}, " +
                $"товары {batchIndex * SalesFunnelHistoryProductLimit + 1}–" +
                $"{Math.Min(productIds.Length, (batchIndex + 1) * SalesFunnelHistoryProductLimit)} " +
                $"из {productIds.Length:N0}…");

            // Dates are formatted with the invariant culture so the request reads yyyy-MM-dd on
            // any machine; rows are asked for per day and deleted products are skipped.
            var payload = JsonSerializer.Serialize(new SalesFunnelHistoryRequest
            {
                SelectedPeriod = new SalesFunnelHistoryPeriod
                {
                    Start = dateFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    End = dateTo.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                },
                NmIds = batch,
                SkipDeletedNm = true,
                AggregationLevel = "day",
            });

            // The request is built by a factory because an HttpRequestMessage cannot be sent
            // twice, so each attempt gets a fresh message and content from the same payload
            // string.
            using var response = await SendWithRetryAsync(
                () => CreateAuthorizedRequest(
                    HttpMethod.Post,
                    SalesFunnelHistoryUrl,
                    personalToken,
                    new StringContent(payload, Encoding.UTF8, "application/json")),
                progress,
                cancellationToken);

            // A 204 reply means this batch has no rows; the body is not read and the loop moves on
            // to the next batch.
            if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
                continue;

            await EnsureSuccessAsync(response, "оперативной воронки продаж", cancellationToken);

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // A JSON body of null deserializes to null, which is replaced by an empty list, so the
            // batch adds nothing.
            var rows = await JsonSerializer.DeserializeAsync<List<SalesFunnelHistoryDto>>(
                stream,
                _jsonOptions,
                cancellationToken) ?? new List<SalesFunnelHistoryDto>();

            result.AddRange(rows.Select(MapSalesFunnelHistory));
        }

        // One product can come back in more than one row, so rows are grouped by NmId, merged into
        // one entry each and returned sorted by id.
        var merged = result
            .GroupBy(product => product.NmId)
            .Select(MergeSalesFunnelHistory)
            .OrderBy(product => product.NmId)
            .ToArray();

        progress?.Report($"Воронка WB: загружено товаров {merged.Length:N0}.");
        return merged;
    }

    /// <summary>
    /// The span limit is inclusive. From the 1st to the 7th gives a DayNumber difference of 6 and
    /// passes, while the 1st to the 8th gives 7 and throws. The window must also lie between today
    /// minus 6 days and today, both by the Moscow date.
    /// </summary>
    private static void ValidateSalesFunnelPeriod(string personalToken, DateOnly dateFrom, DateOnly dateTo)
    {
        ValidateToken(personalToken);
        if (dateFrom > dateTo)
            throw new ArgumentException("Начало периода воронки не может быть позже конца.");

        if (dateTo.DayNumber - dateFrom.DayNumber > 6)
            throw new ArgumentOutOfRangeException(nameof(dateFrom), "WB отдаёт оперативную воронку максимум за 7 дней.");

        var today = MoscowToday();
        if (dateFrom < today.AddDays(-6) || dateTo > today)
            throw new ArgumentOutOfRangeException(nameof(dateFrom), "WB отдаёт оперативную воронку только за последние 7 дней.");
    }

    /// <summary>
    /// Unlike the strict overload, this one trims the request to the available window instead of
    /// throwing. With today on the 10th, a request for the 1st to the 15th loads the 4th to the
    /// 10th and reports the change. After clamping, the span is at most seven days, so the
    /// validation inside the strict overload passes.
    /// </summary>
    public async Task<IReadOnlyList<SalesFunnelProductHistory>> GetSalesFunnelHistoryRangeAsync(
        string personalToken,
        DateOnly dateFrom,
        DateOnly dateTo,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);
        if (dateFrom > dateTo)
            throw new ArgumentException("Начало периода воронки не может быть позже конца.");

        var today = MoscowToday();
        var availableFrom = today.AddDays(-6);
        // A period that lies wholly outside the window has nothing left after clamping, so it
        // reports the available dates and returns an empty list.
        if (dateTo < availableFrom || dateFrom > today)
        {
            progress?.Report($"Воронка WB доступна только за {availableFrom:dd.MM.yyyy}–{today:dd.MM.yyyy}.");
            return Array.Empty<SalesFunnelProductHistory>();
        }

        var loadFrom = dateFrom < availableFrom ? availableFrom : dateFrom;
        var loadTo = dateTo > today ? today : dateTo;
        if (loadFrom != dateFrom || loadTo != dateTo)
        {
            progress?.Report($"Воронка WB: API хранит только последние 7 дней, загружаю {loadFrom:dd.MM.yyyy}–{loadTo:dd.MM.yyyy}.");
        }

        return await GetSalesFunnelHistoryAsync(
            personalToken,
            loadFrom,
            loadTo,
            progress,
            cancellationToken);
    }

    private static DateOnly MoscowToday()
    {
        // The current UTC instant is shifted by MoscowOffset before its calendar date is taken, so
        // the result does not depend on the machine's time zone.
        return DateOnly.FromDateTime(DateTimeOffset.UtcNow.ToOffset(MoscowOffset).Date);
    }

    /// <summary>
    /// Null text fields become empty strings and a null history becomes an empty day list. A
    /// missing or unparsable date becomes default, and MergeSalesFunnelHistory later drops such
    /// days.
    /// </summary>
    private static SalesFunnelProductHistory MapSalesFunnelHistory(SalesFunnelHistoryDto row)
    {
        return new SalesFunnelProductHistory
        {
            NmId = row.Product.NmId,
            Title = row.Product.Title ?? "",
            VendorCode = row.Product.VendorCode ?? "",
            BrandName = row.Product.BrandName ?? "",
            CurrencyCode = StoreCurrencyPolicy.Normalize(row.Currency),
            Days = (row.History ?? new List<SalesFunnelDayDto>())
                .Select(day => new SalesFunnelDay
                {
                    Date = ParseDate(day.Date ?? "") ?? default,
                    OpenCount = day.OpenCount,
                    CartCount = day.CartCount,
                    OrderCount = day.OrderCount,
                    OrderSum = day.OrderSum,
                    BuyoutCount = day.BuyoutCount,
                    BuyoutSum = day.BuyoutSum,
                    AddToWishlistCount = day.AddToWishlistCount,
                })
                .ToArray(),
        };
    }

    /// <summary>
    /// Each text field takes the first non-blank value in group order. Currency falls back to the
    /// first row's value even if that value is blank. Days with a default date are dropped, and
    /// counters and sums are added per date. For example, two rows that both hold the 3rd, with 4
    /// and 6 opens, give one day with 10.
    /// </summary>
    private static SalesFunnelProductHistory MergeSalesFunnelHistory(
        IGrouping<int, SalesFunnelProductHistory> group)
    {
        var first = group.First();
        return new SalesFunnelProductHistory
        {
            NmId = group.Key,
            Title = group
                .Select(product => product.Title)
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                ?? "",
            VendorCode = group
                .Select(product => product.VendorCode)
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                ?? "",
            BrandName = group
                .Select(product => product.BrandName)
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                ?? "",
            CurrencyCode = group
                .Select(product => product.CurrencyCode)
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                ?? first.CurrencyCode,
            Days = group
                .SelectMany(product => product.Days ?? Array.Empty<SalesFunnelDay>())
                .Where(day => day.Date != default)
                .GroupBy(day => day.Date)
                .Select(days => new SalesFunnelDay
                {
                    Date = days.Key,
                    OpenCount = days.Sum(day => day.OpenCount),
                    CartCount = days.Sum(day => day.CartCount),
                    OrderCount = days.Sum(day => day.OrderCount),
                    OrderSum = days.Sum(day => day.OrderSum),
                    BuyoutCount = days.Sum(day => day.BuyoutCount),
                    BuyoutSum = days.Sum(day => day.BuyoutSum),
                    AddToWishlistCount = days.Sum(day => day.AddToWishlistCount),
                })
                .OrderBy(day => day.Date)
                .ToArray(),
        };
    }

    /// <summary>
    /// Only items with a positive id and a price or discount are kept. The last item per NmId wins,
    /// and at most 1000 products are sent while the rest are ignored. With nothing to send, the
    /// method returns null and makes no request.
    /// </summary>
    public async Task<long?> UpdateProductPricesAsync(
        string personalToken,
        IReadOnlyCollection<WbProductPriceUpdate> source,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);

        var updates = source
            .Where(item => item.NmId > 0 && (item.BasePrice.HasValue || item.DiscountPercent.HasValue))
            .GroupBy(item => item.NmId)
            .Select(group => group.Last())
            .Take(1000)
            .ToArray();

        if (updates.Length == 0)
            return null;

        var products = new JsonArray();
        foreach (var item in updates)
        {
            // Each product object carries only the fields that were given, so a discount-only
            // update sends no price.
            var product = new JsonObject
            {
                ["nmID"] = item.NmId,
            };

            if (item.BasePrice is decimal basePrice)
                product["price"] = RoundPrice(basePrice);

            if (item.DiscountPercent is decimal discountPercent)
            {
                // The discount is clamped to 0–99 and then rounded half away from zero, so 12.5
                // becomes 13, 150 becomes 99 and -3 becomes 0.
                var discount = Math.Clamp(discountPercent, 0M, 99M);
                product["discount"] = Convert.ToInt32(
                    decimal.Round(discount, 0, MidpointRounding.AwayFromZero));
            }

            products.Add(product);
        }

        var request = new JsonObject
        {
            ["data"] = products,
        };

        return await SendPriceUploadAsync(
            personalToken,
            UpdateProductPricesUrl,
            request.ToJsonString(),
            "обновления цен WB",
            cancellationToken);
    }

    public async Task<long?> UpdateProductSizePricesAsync(
        string personalToken,
        IReadOnlyCollection<WbProductSizePriceUpdate> source,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);

        // The last entry for each (NmId, SizeId) pair wins. Entries without a positive price are
        // dropped, as are entries beyond the first 1000 pairs.
        var updates = source
            .Where(item => item.NmId > 0 && item.SizeId > 0 && item.BasePrice > 0)
            .GroupBy(item => (item.NmId, item.SizeId))
            .Select(group => group.Last())
            .Take(1000)
            .ToArray();

        if (updates.Length == 0)
            return null;

        // The anonymous type is serialized without options, so the JSON names are nmID, sizeID and
        // price, exactly as written.
        var request = new
        {
            data = updates
                .Select(item => new
                {
                    nmID = item.NmId,
                    sizeID = item.SizeId,
                    price = RoundPrice(item.BasePrice),
                }),
        };

        var payload = JsonSerializer.Serialize(request);
        return await SendPriceUploadAsync(
            personalToken,
            UpdateProductSizePricesUrl,
            payload,
            "обновления цен размеров WB",
            cancellationToken);
    }

    private async Task<long?> SendPriceUploadAsync(
        string personalToken,
        string url,
        string payload,
        string operationName,
        CancellationToken cancellationToken)
    {
        // The response is disposed in the finally block, so it is released whether
        // EnsureSuccessAsync throws, JSON parsing fails or an id is returned.
        var response = await SendWithRetryAsync(
            () => CreateAuthorizedRequest(
                HttpMethod.Post,
                url,
                personalToken,
                new StringContent(payload, Encoding.UTF8, "application/json")),
            progress: null,
            cancellationToken);

        try
        {
            await EnsureSuccessAsync(response, operationName, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            // A successful reply with a blank body is treated as having no upload id.
            if (string.IsNullOrWhiteSpace(text))
                return null;

            using var document = JsonDocument.Parse(text);
            return ReadUploadId(document.RootElement);
        }
        finally
        {
            response.Dispose();
        }
    }

    private static long RoundPrice(decimal price)
    {
        // Rounds half away from zero, so 99.5 becomes 100 and 99.49 becomes 99.
        return Convert.ToInt64(decimal.Round(price, 0, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Looks inside a data object if one exists, otherwise at the root. It tries id, uploadID and
    /// uploadId in that order and accepts a number or a numeric string; {"data":{"id":"42"}} yields
    /// 42. It returns null when no name matches with a usable value.
    /// </summary>
    private static long? ReadUploadId(JsonElement root)
    {
        if (root.TryGetProperty("data", out var data))
            root = data;

        foreach (var propertyName in new[] { "id", "uploadID", "uploadId" })
        {
            if (!root.TryGetProperty(propertyName, out var value))
                continue;

            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number))
                return number;

            if (value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out var parsed))
                return parsed;
        }

        return null;
    }

    public async Task<IReadOnlyList<PromotionSubject>> GetPromotionSubjectsAsync(
        string personalToken,
        string paymentType,
        CancellationToken cancellationToken)
    {
        ValidateToken(personalToken);
        // The payment type is normalized before it is put into the query string.
        paymentType = NormalizePaymentType(paymentType);

        var url = $"https://advert-api.wildberries.ru/adv/v1/supplier/subjects?payment_type={paymentType}";

        using var response = await SendWithRetryAsync(
            () => CreateAuthorizedRequest(
                HttpMethod.Get,
                url,
                personalToken,
                null),
            progress: null,
            cancellationToken);

        await EnsureSuccessAsync(response, "предметов для рекламной кампании", cancellationToken);

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var subjects = await JsonSerializer.DeserializeAsync<List<PromotionSubjectDto>>(
            stream,
            _jsonOptions,
            cancellationToken) ?? new List<PromotionSubjectDto>();

        // Subjects with an id of zero or below are dropped. A blank name is replaced with a label
        // built from the id, other names are trimmed, and negative counts become 0. The list is
        // sorted by name, ignoring case, using the current culture.
        return subjects
            .Where(subject => subject.Id > 0)
            .Select(subject => new PromotionSubject
            {
                Id = subject.Id,
                Name = string.IsNullOrWhiteSpace(subject.Name)
                    ? $"Предмет {subject.Id}"
                    : subject.Name.Trim(),
                AvailableProducts = Math.Max(0, subject.Count),
            })
            .OrderBy(subject => subject.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }
}
