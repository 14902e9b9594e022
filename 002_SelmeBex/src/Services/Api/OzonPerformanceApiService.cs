/*
 * Wraps an Ozon Performance HTTP API for campaign budgets, campaign state, order-payment bids,
 * search-promotion products and statistics reports. Each public method checks the credentials
 * first, then gets an access value from GetTokenAsync with the trimmed client id and secret. It
 * builds a request relative to BaseUri through Authorized, sends it with the shared _httpClient
 * through _requestLimiter keyed by the trimmed client id, and passes the response to
 * EnsureSuccessAsync. JSON replies are then checked for the expected confirmation, and
 * InvalidOperationException is thrown when it is missing. Reports follow a fixed order: generate
 * to get a UUID, wait for a link, check that link with ReportUri, download the CSV text, then
 * parse it.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Advertising;

namespace SelmeBex.Services.Api;

public sealed partial class OzonPerformanceApiService : IDisposable
{
    /// <summary>
    /// Every request in the methods shown goes out through this one client.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly bool _ownsClient;
    /// <summary>
    /// Every request is sent through this limiter, with the trimmed client id as the account key.
    /// </summary>
    private readonly OzonPerformanceRequestLimiter _requestLimiter;
    private readonly bool _ownsRequestLimiter;
    private readonly OzonAdvertisingReportQueue _reportQueue;

    public async Task<decimal> UpdateWeeklyBudgetAsync(string clientId, string secret, string campaignId, int rubles, CancellationToken token)
    {
        // All argument checks run before any token or network call, so a zero or negative limit
        // fails without touching the API.
        ValidateCredentials(clientId, secret); ValidateCampaignId(campaignId); if (rubles <= 0) throw new InvalidOperationException("Недельный лимит должен быть больше нуля.");
        var access = await GetTokenAsync(clientId.Trim(), secret.Trim(), token);
        using var request = Authorized(HttpMethod.Patch, new Uri(BaseUri, "api/client/campaign/" + Uri.EscapeDataString(campaignId.Trim())), access);
        // The body carries only weeklyBudget, converted from whole rubles by ToMicroRubles.
        request.Content = Json(JsonSerializer.Serialize(new { weeklyBudget = ToMicroRubles(rubles) }));
        using var response = await _requestLimiter.SendAsync(_httpClient, clientId.Trim(), request, token);
        await EnsureSuccessAsync(response, "изменения недельного лимита Ozon", token);
        // An empty reply body counts as success and echoes back the requested amount.
        var text = await response.Content.ReadAsStringAsync(token); if (text.Length == 0) return rubles;
        using var document = JsonDocument.Parse(text);
        var value = MicroRubles(document.RootElement, "weeklyBudget");
        // A parsed value of zero or less also falls back to the requested rubles, so the caller
        // always gets a positive number.
        return value > 0 ? value : rubles;
    }

    public async Task<decimal?> ReadAllSkuPromoBidAsync(string clientId, string secret, DateOnly from, DateOnly to, CancellationToken token)
    {
        ValidateCredentials(clientId, secret);
        // Reversed bounds are swapped rather than rejected: a range from the 10th back to the 3rd
        // becomes the 3rd to the 10th.
        if (from > to) (from, to) = (to, from);
        var account = clientId.Trim();
        var access = await GetTokenAsync(account, secret.Trim(), token);
        // The bounds cover whole days at a fixed +03:00 offset, from 00:00:00 on the first day to
        // 23:59:59 on the last.
        var uri = "api/client/statistics/all_sku_promo/orders/generate?timeBounds.from="
            + Uri.EscapeDataString(from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T00:00:00+03:00")
            + "&timeBounds.to=" + Uri.EscapeDataString(to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T23:59:59+03:00");
        using var request = Authorized(HttpMethod.Get, new Uri(BaseUri, uri), access);
        using var response = await _requestLimiter.SendAsync(_httpClient, account, request, token);
        await EnsureSuccessAsync(response, "чтения процента оплаты за заказ", token);
        var text = await response.Content.ReadAsStringAsync(token);
        using var generated = JsonDocument.Parse(text);
        // Both spellings of the id are passed to PropertyText.
        var uuid = PropertyText(generated.RootElement, "UUID", "uuid");
        // A reply without a report id gives null rather than an exception.
        if (string.IsNullOrWhiteSpace(uuid)) return null;
        var link = await WaitForReportAsync(account, access, uuid, token, true);
        // The access value is requested again after the wait instead of reusing the one used to
        // generate the report.
        access = await GetTokenAsync(account, secret.Trim(), token);
        return ParseAllSkuBid(await DownloadCsvAsync(account, access, link, token));
    }

    public async Task SetAllSkuPromoBidAsync(string clientId, string secret, int percent, CancellationToken token)
    {
        ValidateCredentials(clientId, secret);
        // The percent goes through the policy check as an invariant string, and the value that
        // check returns, not the raw argument, is what gets sent.
        var allowed = OzonCampaignBudgetPolicy.RequireAllSkuPercent(percent.ToString(CultureInfo.InvariantCulture));
        var access = await GetTokenAsync(clientId.Trim(), secret.Trim(), token);
        var value = allowed.ToString(CultureInfo.InvariantCulture);
        // The new bid is sent as a query parameter on a GET request.
        using var request = Authorized(HttpMethod.Get, new Uri(BaseUri, "api/client/campaign/all_sku_promo/set_bid?bid=" + Uri.EscapeDataString(value)), access);
        using var response = await _requestLimiter.SendAsync(_httpClient, clientId.Trim(), request, token);
        await EnsureSuccessAsync(response, "изменения процента оплаты за заказ", token);
    }

    public async Task SetSearchPromoBidsAsync(string clientId, string secret, IReadOnlyCollection<string> skus, int percent, CancellationToken token)
    {
        ValidateCredentials(clientId, secret);
        if (percent < 1) throw new InvalidOperationException("Процент от продаж должен быть больше нуля.");
        // Blank SKUs are dropped and duplicates removed by ordinal comparison, so "A" and "a" both
        // stay.
        var ids = skus.Where(sku => !string.IsNullOrWhiteSpace(sku)).Distinct(StringComparer.Ordinal).ToArray();
        if (ids.Length == 0) throw new InvalidOperationException("Нет товаров, для которых можно задать процент.");
        var access = await GetTokenAsync(clientId.Trim(), secret.Trim(), token);
        // Batches of at most 1000 SKUs: 2500 SKUs make three requests of 1000, 1000 and 500. A
        // failure in a later batch leaves the earlier batches already changed.
        foreach (var batch in ids.Chunk(1000))
        {
            using var request = Authorized(HttpMethod.Post, new Uri(BaseUri, "api/client/campaign/search_promo/v2/bids/set"), access);
            request.Content = Json(JsonSerializer.Serialize(new { bids = batch.Select(sku => new { sku, bid = percent }).ToArray() }));
            using var response = await _requestLimiter.SendAsync(_httpClient, clientId.Trim(), request, token);
            await EnsureSuccessAsync(response, "изменения процента оплаты за заказ", token);
            using var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            // The reply must hold a "response" array; anything else is treated as unconfirmed.
            if (!TryProperty(result.RootElement, "response", out var rows) || rows.ValueKind != JsonValueKind.Array)
                throw new InvalidOperationException("Ozon не подтвердил новый процент. Повторите изменение.");
            // Only the first three row errors are reported, each formatted as "sku: error".
            var errors = rows.EnumerateArray().Where(row => PropertyText(row, "error").Length > 0).Select(row => PropertyText(row, "sku") + ": " + PropertyText(row, "error")).Take(3).ToArray();
            if (errors.Length > 0) throw new InvalidOperationException("Ozon не обновил процент. " + string.Join("; ", errors));
        }
    }

    public async Task<IReadOnlyList<decimal>> GetCpoMinBidsAsync(
        string clientId, string secret, IReadOnlyCollection<string> skus, CancellationToken token)
    {
        ValidateCredentials(clientId, secret);
        var ids = skus.Where(sku => !string.IsNullOrWhiteSpace(sku)).Distinct(StringComparer.Ordinal).ToArray();
        if (ids.Length == 0) throw new InvalidOperationException("Нет товаров, для которых можно узнать допустимый процент.");
        var access = await GetTokenAsync(clientId.Trim(), secret.Trim(), token);
        var found = new Dictionary<string, decimal>(StringComparer.Ordinal);
        // The minimum-bid lookup uses smaller batches of 200 SKUs.
        foreach (var batch in ids.Chunk(200))
        {
            using var request = Authorized(HttpMethod.Post,
                new Uri(BaseUri, "api/client/search_promo/get_cpo_min_bids"), access);
            request.Content = Json(JsonSerializer.Serialize(new { skus = batch }));
            using var response = await _requestLimiter.SendAsync(_httpClient, clientId.Trim(), request, token);
            await EnsureSuccessAsync(response, "чтения допустимого процента оплаты за заказ", token);
            using var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            if (!TryProperty(result.RootElement, "bids", out var rows) || rows.ValueKind != JsonValueKind.Array)
                throw new InvalidOperationException("Ozon не вернул допустимые проценты для выбранных товаров.");
            foreach (var row in rows.EnumerateArray())
            {
                var sku = PropertyText(row, "sku");
                // Every returned row must have a SKU and a bid, or the whole call fails.
                if (sku.Length == 0 || !TryProperty(row, "bid", out var bid))
                    throw new InvalidOperationException("Ozon вернул ставку без SKU.");
                // A SKU that appears twice in the replies keeps the last bid read.
                found[sku] = BidNumber(bid);
            }
        }
        // Every requested SKU must be answered; one missing SKU fails the whole call.
        if (ids.Any(sku => !found.ContainsKey(sku)))
            throw new InvalidOperationException("Ozon вернул допустимый процент не для всех выбранных товаров.");
        // Values follow the filtered, deduplicated order, not the input: for ["1", "", "1", "2"]
        // the result has two values, for "1" then "2".
        return ids.Select(sku => found[sku]).ToArray();
    }

    private static decimal BidNumber(JsonElement bid)
    {
        // A JSON number is read directly. A string is parsed with invariant culture, so "12.5"
        // gives 12.5. Any other kind, or an unparsable string, throws.
        if (bid.ValueKind == JsonValueKind.Number) return bid.GetDecimal();
        if (bid.ValueKind == JsonValueKind.String
            && decimal.TryParse(bid.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)) return parsed;
        throw new InvalidOperationException("Ozon вернул ставку без числа.");
    }

    private static decimal? ParseAllSkuBid(string text)
    {
        try
        {
            // DailyCsv is given the report text and the "sku" header name.
            var csv = DailyCsv(text, "sku");
            // The rate column is the first header that starts with "ставка" (ordinal match) and
            // contains a percent sign.
            var rate = Index(csv.Headers, header => header.StartsWith("ставка", StringComparison.Ordinal) && header.Contains('%'));
            // A report without such a column gives null.
            if (rate < 0) return null;
            // Each row is paired with its required report date and its rate value, and the pairs
            // are handed to OzonOrderBidPercent.Latest.
            return OzonOrderBidPercent.Latest(csv.Rows
                .Select(values => (RequireReportDate(values, csv.Headers), Decimal(values, rate))).ToArray());
        }
        catch (OzonAdvertisingReportFailedException)
        {
            // Only a report-failed exception becomes null; any other exception still propagates.
            return null;
        }
    }

    public async Task<string> ChangeCampaignStateAsync(string clientId, string secret, string campaignId, bool active, CancellationToken token)
    {
        ValidateCredentials(clientId, secret); ValidateCampaignId(campaignId);
        var access = await GetTokenAsync(clientId.Trim(), secret.Trim(), token);
        // The flag picks the path segment, so true posts to ".../activate" and false to
        // ".../deactivate".
        var action = active ? "activate" : "deactivate";
        using var request = Authorized(HttpMethod.Post, new Uri(BaseUri, "api/client/campaign/" + Uri.EscapeDataString(campaignId) + "/" + action), access);
        // An empty JSON object is sent as the body of the POST.
        request.Content = Json("{}");
        using var response = await _requestLimiter.SendAsync(_httpClient, clientId.Trim(), request, token);
        await EnsureSuccessAsync(response, "изменения статуса кампании Ozon", token);
        using var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        var state = PropertyText(result.RootElement, "state");
        // Even after a successful response, a reply without a state is reported as an error
        // instead of returning an empty string.
        if (state.Length == 0) throw new InvalidOperationException("Ozon принял команду, но не вернул статус. Дождитесь фонового обновления.");
        return state;
    }

    public async Task SetAllOrderProductsActiveAsync(string clientId, string secret, bool active, CancellationToken token)
    {
        ValidateCredentials(clientId, secret);
        var access = await GetTokenAsync(clientId.Trim(), secret.Trim(), token);
        var action = active ? "activate" : "deactivate";
        // The on/off switch for all products is a GET whose action sits in the path.
        using var request = Authorized(HttpMethod.Get, new Uri(BaseUri, "api/client/campaign/all_sku_promo/" + action), access);
        using var response = await _requestLimiter.SendAsync(_httpClient, clientId.Trim(), request, token);
        await EnsureSuccessAsync(response, "управления оплатой за заказ — все товары", token);
    }

    public async Task<IReadOnlyList<OzonOrderPromotionProduct>> GetOrderPromotionProductsAsync(
        string clientId, string secret, CancellationToken token)
    {
        ValidateCredentials(clientId, secret);
        var access = await GetTokenAsync(clientId.Trim(), secret.Trim(), token);
        var result = new List<OzonOrderPromotionProduct>();
        // Pages start at 1 with 1000 items each, capped at 10,000 pages.
        for (var page = 1; page <= 10_000; page++)
        {
            using var request = Authorized(HttpMethod.Post,
                new Uri(BaseUri, "api/client/campaign/search_promo/v2/products"), access);
            request.Content = Json(JsonSerializer.Serialize(new { page, pageSize = 1000 }));
            using var response = await _requestLimiter.SendAsync(_httpClient, clientId.Trim(), request, token);
            await EnsureSuccessAsync(response, "получения товаров в оплате за заказ", token);
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            if (!TryProperty(document.RootElement, "products", out var products) || products.ValueKind != JsonValueKind.Array)
                throw new InvalidOperationException("Ozon не вернул полный список товаров в оплате за заказ.");
            var batch = products.EnumerateArray().ToArray();
            foreach (var product in batch)
            {
                var sku = PropertyText(product, "sku");
                // Each product must carry a SKU and a boolean searchPromoStatus; a missing field
                // or any other JSON kind fails the whole listing.
                if (sku.Length == 0 || !TryProperty(product, "searchPromoStatus", out var active)
                    || active.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    throw new InvalidOperationException("Ozon вернул товар без SKU или статуса продвижения.");
                result.Add(new OzonOrderPromotionProduct(
                    sku, active.GetBoolean(), BidPercent(product), HintCampaignId(product)));
            }
            // A short page ends the loop: 2300 products give pages of 1000, 1000 and 300, so the
            // loop stops on page 3. When the total is an exact multiple of 1000, one more request
            // returns an empty page. DistinctBy keeps the first product seen for each SKU.
            if (batch.Length < 1000) return [.. result.DistinctBy(x => x.Sku)];
        }
        // Reached only if all 10,000 pages came back full.
        throw new InvalidOperationException("Не удалось получить полный список товаров в оплате за заказ.");
    }

    public async Task SetOrderProductsActiveAsync(
        string clientId, string secret, IReadOnlyCollection<string> skus, bool active, CancellationToken token)
    {
        ValidateCredentials(clientId, secret);
        var access = await GetTokenAsync(clientId.Trim(), secret.Trim(), token);
        // SKUs are deduplicated ordinally but blanks are not filtered here, and batches are at
        // most 1000 SKUs.
        foreach (var batch in skus.Distinct(StringComparer.Ordinal).Chunk(1000))
        {
            var action = active ? "enable" : "disable";
            using var request = Authorized(HttpMethod.Post,
                new Uri(BaseUri, "api/client/search_promo/product/" + action), access);
            request.Content = Json(JsonSerializer.Serialize(new { skus = batch }));
            using var response = await _requestLimiter.SendAsync(_httpClient, clientId.Trim(), request, token);
            await EnsureSuccessAsync(response, "изменения продвижения товаров Ozon", token);
            // Replies to disabling are not parsed; only enabling is checked row by row.
            if (!active) continue;
            using var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            if (!TryProperty(result.RootElement, "response", out var rows) || rows.ValueKind != JsonValueKind.Array)
                throw new InvalidOperationException("Ozon не подтвердил включение товаров. Повторите запуск.");
            // A SKU counts as confirmed only when its row has update set to true and an empty or
            // whitespace error.
            var confirmed = rows.EnumerateArray()
                .Where(row => TryProperty(row, "update", out var update) && update.ValueKind == JsonValueKind.True
                    && string.IsNullOrWhiteSpace(PropertyText(row, "error")))
                .Select(row => PropertyText(row, "sku"))
                .ToHashSet(StringComparer.Ordinal);
            // Any SKU in the batch without a confirmed row fails the call, after the earlier
            // batches have already been applied.
            if (batch.Any(sku => !confirmed.Contains(sku)))
                throw new InvalidOperationException("Ozon включил не все товары. Проверьте доступность продвижения и повторите запуск.");
        }
    }

    private static decimal BidPercent(JsonElement row)
        => TryProperty(row, "bid", out var bid) ? ParseNumber(bid.ToString()) : 0m;

    private static string HintCampaignId(JsonElement row)
        => TryProperty(row, "hint", out var hint) && hint.ValueKind == JsonValueKind.Object
            ? PropertyText(hint, "campaignId") : "";

    private async Task<string> GenerateConversionReportAsync(
        string account, string token, OzonPendingAdvertisingReport report, CancellationToken ct)
    {
        // Both bounds use the same whole-day +03:00 window as the direct all-SKU read.
        var from = report.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T00:00:00+03:00";
        var to = report.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T23:59:59+03:00";
        // AllSku and AllSkuOrders kinds use a GET with the bounds in the query, to the "orders" or
        // "products" report. Every other kind POSTs {from, to} as JSON to the orders report.
        var allSku = report.Kind is OzonAdvertisingReportKind.AllSku or OzonAdvertisingReportKind.AllSkuOrders;
        var uri = allSku
            ? "api/client/statistics/all_sku_promo/" + (report.Kind == OzonAdvertisingReportKind.AllSkuOrders ? "orders" : "products") + "/generate?timeBounds.from=" + Uri.EscapeDataString(from) + "&timeBounds.to=" + Uri.EscapeDataString(to)
            : "api/client/statistic/orders/generate";
        using var request = Authorized(allSku ? HttpMethod.Get : HttpMethod.Post, new Uri(BaseUri, uri), token);
        if (!allSku) request.Content = new StringContent(JsonSerializer.Serialize(new { from, to }), Encoding.UTF8, "application/json");
        using var response = await _requestLimiter.SendAsync(_httpClient, account, request, ct);
        await EnsureSuccessAsync(response, "формирования отчёта Ozon об оплате за заказ", ct);
        using var generated = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        var uuid = PropertyText(generated.RootElement, "UUID", "uuid");
        // A missing UUID raises the report-failed exception, which ParseAllSkuBid-style callers
        // catch, rather than InvalidOperationException.
        if (string.IsNullOrWhiteSpace(uuid)) throw new OzonAdvertisingReportFailedException("Ozon не вернул UUID отчёта.");
        return uuid;
    }

    private static Uri ReportUri(string link)
    {
        // An absolute link is used as given. Otherwise leading slashes are trimmed and the link is
        // resolved against BaseUri, so "/api/x" becomes BaseUri plus "api/x".
        var uri = Uri.TryCreate(link, UriKind.Absolute, out var absolute) ? absolute : new Uri(BaseUri, link.TrimStart('/'));
        // The link must be HTTPS on BaseUri's host (compared case-insensitively), on the default
        // port and without user info. The request built from it carries the access value, so this
        // check bounds where that request can go.
        if (uri.Scheme != Uri.UriSchemeHttps || !string.Equals(uri.Host, BaseUri.Host, StringComparison.OrdinalIgnoreCase)
            || !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo))
            throw new OzonAdvertisingReportFailedException("Ozon вернул неподдерживаемый адрес отчёта.");
        return uri;
    }

    private async Task<string> DownloadCsvAsync(string account, string token, string link, CancellationToken ct)
    {
        // The link is checked before the authorized request is built, so a rejected link throws
        // before anything is sent.
        using var request = Authorized(HttpMethod.Get, ReportUri(link), token);
        using var response = await _requestLimiter.SendAsync(_httpClient, account, request, ct);
        await EnsureSuccessAsync(response, "чтения рекламной статистики Ozon", ct);
        // The body is returned as raw text; CSV parsing is left to the caller.
        return await response.Content.ReadAsStringAsync(ct);
    }
}
