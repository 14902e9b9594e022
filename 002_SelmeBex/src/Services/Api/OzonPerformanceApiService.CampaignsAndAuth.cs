/*
 * Talks to the Ozon Performance API for part of a partial class: it obtains bearer tokens through
 * a client-credentials POST, lists, creates and toggles campaigns, and turns semicolon-separated
 * daily statistics CSV into campaign-day and product records. Each public instance method
 * validates the credentials, trims the client id and secret, and gets a token from GetTokenAsync
 * before doing its work. The trimmed client id is the key for the token cache, the per-client
 * token gate and the request limiter. All CSV parsing goes through DailyCsv, which finds the
 * header row by an identity column, and callers then look up columns by their normalized header
 * text.
 */
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Advertising;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelmeBex.Services.Api;

/// <summary>
/// Performance API Ozon. Авторизация выполняется запросом POST /api/client/token
/// с ключами клиента в теле запроса.
/// </summary>
public sealed partial class OzonPerformanceApiService : IDisposable
{
    /// <summary>
    /// One SemaphoreSlim(1, 1) per client id, so concurrent callers for the same client send only
    /// one token request. Keys compare ordinally, so ids that differ only in letter case get
    /// separate gates.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _tokenGates = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _reportGates = new(StringComparer.Ordinal);
    /// <summary>
    /// Cached access token and expiry per client id. An entry is replaced when a new token is
    /// fetched.
    /// </summary>
    private readonly ConcurrentDictionary<string, OzonCachedToken> _tokenCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Case-insensitive binding lets the token response fields deserialize whatever casing the API
    /// uses.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// An HttpClient or limiter that is not supplied is created here and flagged as owned by this
    /// instance. A created client gets a five-minute timeout. The report queue may stay null.
    /// </summary>
    public OzonPerformanceApiService(HttpClient? httpClient = null, OzonPerformanceRequestLimiter? requestLimiter = null,
        OzonAdvertisingReportQueue? reportQueue = null)
    {
        _ownsClient = httpClient is null;
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        _ownsRequestLimiter = requestLimiter is null;
        _requestLimiter = requestLimiter ?? new();
        _reportQueue = reportQueue;
    }

    /// <summary>
    /// Splits the range by passing 31 to SplitPeriods and downloads the daily statistics CSV for
    /// each period. Only rows whose id matches a supplied campaign are kept, and their dates are
    /// checked against the period. Rows from all periods are appended to one list in request order.
    /// </summary>
    public async Task<IReadOnlyList<OzonAdCampaignDay>> LoadCampaignDaysAsync(
        string clientId,
        string secret,
        IReadOnlyList<OzonAdCampaign> campaigns,
        DateOnly from,
        DateOnly to,
        CancellationToken ct)
    {
        ValidateCredentials(clientId, secret);
        var rows = new List<OzonAdCampaignDay>();
        foreach (var period in SplitPeriods(from, to, 31))
        {
            // The token is fetched per period, so a long multi-period load picks up a new token if
            // the cached one expires partway through. Otherwise it is a cache hit.
            var token = await GetTokenAsync(clientId.Trim(), secret.Trim(), ct);
            var path = $"api/client/statistics/daily?dateFrom={period.Item1:yyyy-MM-dd}&dateTo={period.Item2:yyyy-MM-dd}";
            var grid = DailyCsv(await DownloadCsvAsync(clientId.Trim(), token, path, ct), "id");
            var headers = grid.Headers;
            // Only views, clicks and spend are required. The two order and revenue columns are
            // looked up below without a presence check.
            if (Index(headers, x => x == "показы") < 0 || Index(headers, x => x == "клики") < 0
                || Index(headers, x => x.StartsWith("расход")) < 0)
                throw new OzonAdvertisingReportFailedException("В общем отчёте Ozon отсутствуют обязательные метрики.");
            foreach (var values in grid.Rows)
            {
                var id = Value(values, Index(headers, x => x == "id"));
                // Linear search with ordinal string equality. Rows for campaigns not in the
                // supplied list are skipped silently instead of failing the report.
                var campaign = campaigns.FirstOrDefault(row => row.Id == id);
                if (campaign is null) continue;
                var date = RequireReportDate(values, headers);
                // A date outside the requested period fails the whole load rather than being
                // dropped or clipped.
                if (date < period.Item1 || date > period.Item2)
                    throw new OzonAdvertisingReportFailedException("Ozon вернул дату за пределами запрошенного периода.");
                // HasTraffic is always true because this report carries views and clicks.
                // HasConversions comes from OzonAdvertisingReportPolicy.IsCpc for the matched
                // campaign.
                rows.Add(new()
                {
                    CampaignId = id,
                    Date = date,
                    Views = Integer(values, Index(headers, x => x == "показы")),
                    Clicks = Integer(values, Index(headers, x => x == "клики")),
                    Spend = Decimal(values, Index(headers, x => x.StartsWith("расход"))),
                    Orders = Integer(values, Index(headers, x => x.StartsWith("заказы, шт"))),
                    Revenue = Decimal(values, Index(headers, x => x.StartsWith("заказы, ₽"))),
                    HasTraffic = true,
                    HasConversions = OzonAdvertisingReportPolicy.IsCpc(campaign)
                });
            }
        }
        return rows;
    }

    /// <summary>
    /// Parses one of three report shapes chosen by kind. The header row is found by the
    /// "продвижение" column for AllSku and by "sku" otherwise. AllSku yields per-day campaign
    /// totals, AllSkuOrders is handed to ParseAllSkuBid and ParseAllSkuOrderProducts, and any other
    /// kind yields per-SKU order rows.
    /// </summary>
    public static OzonAdvertisingDailyReport ParseConversionReport(
        string text,
        string campaignId,
        OzonAdvertisingReportKind kind)
    {
        var grid = DailyCsv(text, kind == OzonAdvertisingReportKind.AllSku ? "продвижение" : "sku");
        var headers = grid.Headers;
        var spend = Index(headers, x => x.StartsWith("расход"));
        // Spend is checked before branching, so a report of any kind, AllSkuOrders included, fails
        // without a spend column.
        if (spend < 0) throw new OzonAdvertisingReportFailedException("В отчёте Ozon отсутствует расход.");
        if (kind == OzonAdvertisingReportKind.AllSku)
        {
            var searchOrders = Index(headers, x => x == "заказы из поиска");
            var recommendationOrders = Index(headers, x => x == "заказы из рекомендаций");
            var searchSales = Index(headers, x => x.StartsWith("продажи из поиска"));
            var recommendationSales = Index(headers, x => x.StartsWith("продажи из рекомендаций"));
            if (new[] { searchOrders, recommendationOrders, searchSales, recommendationSales }.Any(x => x < 0))
                throw new OzonAdvertisingReportFailedException("В отчёте продвижения всех товаров Ozon отсутствуют конверсии.");
            // Orders and revenue add the search and recommendation columns. Rows sharing a date
            // are then merged: two rows for the same day with spend 10 and 5 become one row with
            // spend 15, keeping the first row's other fields.
            return new()
            {
                CampaignDays = grid.Rows.Select(v => new OzonAdCampaignDay
                {
                    CampaignId = campaignId,
                    Date = RequireReportDate(v, headers),
                    Spend = Decimal(v, spend),
                    Orders = Integer(v, searchOrders) + Integer(v, recommendationOrders),
                    Revenue = Decimal(v, searchSales) + Decimal(v, recommendationSales),
                    HasConversions = true
                }).GroupBy(row => row.Date).Select(g => g.First() with
                {
                    Spend = g.Sum(x => x.Spend),
                    Orders = g.Sum(x => x.Orders),
                    Revenue = g.Sum(x => x.Revenue)
                }).ToArray()
            };
        }
        // The raw text goes to ParseAllSkuBid, and the parsed headers and rows go to
        // ParseAllSkuOrderProducts.
        if (kind == OzonAdvertisingReportKind.AllSkuOrders)
            return new()
            {
                AllSkuBidPercent = ParseAllSkuBid(text),
                Products = ParseAllSkuOrderProducts(campaignId, headers, grid.Rows)
            };
        var sku = Index(headers, x => x == "sku");
        var promotedSku = Index(headers, x => x == "sku продвигаемого товара");
        var quantity = Index(headers, x => x == "количество");
        var revenue = Index(headers, x => x == "стоимость, ₽");
        if (new[] { sku, promotedSku, quantity, revenue }.Any(x => x < 0))
            throw new OzonAdvertisingReportFailedException("В отчёте оплаты за заказ Ozon отсутствуют обязательные столбцы.");
        // A row is direct when its SKU equals the promoted SKU. For example, SKU 111 promoted as
        // 111 with quantity 2 gives DirectOrders 2, while SKU 222 under promoted 111 gives
        // AssociatedOrders 2. Rows are then merged per date and SKU, summing the orders, revenue
        // and spend and keeping the first row's name.
        var products = grid.Rows.Select(v =>
        {
            var direct = Value(v, sku) == Value(v, promotedSku);
            return new OzonAdProductStatistics
            {
                CampaignId = campaignId,
                Date = RequireReportDate(v, headers),
                Sku = Value(v, sku),
                Name = Value(v, Index(headers, x => x == "название товара")),
                DirectOrders = direct ? Integer(v, quantity) : 0,
                AssociatedOrders = direct ? 0 : Integer(v, quantity),
                DirectRevenue = direct ? Decimal(v, revenue) : 0,
                AssociatedRevenue = direct ? 0 : Decimal(v, revenue),
                Spend = Decimal(v, spend),
                HasTraffic = false,
                HasBaskets = false
            };
        }).GroupBy(row => new { row.Date, row.Sku }).Select(g => g.First() with
        {
            DirectOrders = g.Sum(x => x.DirectOrders),
            AssociatedOrders = g.Sum(x => x.AssociatedOrders),
            DirectRevenue = g.Sum(x => x.DirectRevenue),
            AssociatedRevenue = g.Sum(x => x.AssociatedRevenue),
            Spend = g.Sum(x => x.Spend)
        }).ToArray();
        return new() { Products = products };
    }

    /// <summary>
    /// Strips a leading BOM and splits on CR and LF, dropping empty lines. The first line whose
    /// normalized semicolon cells contain the identity column is taken as the header, so any title
    /// lines above it are ignored. The header must also include a daily date column.
    /// </summary>
    private static (string[] Headers, IReadOnlyList<string[]> Rows) DailyCsv(string text, string identity)
    {
        var lines = text.TrimStart('\uFEFF').Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        var headerIndex = Array.FindIndex(lines, line => SplitSemicolon(TrimOuterQuotes(line)).Select(NormalizeHeader).Contains(identity));
        if (headerIndex < 0)
            throw new OzonAdvertisingReportFailedException("Не найден заголовок дневного отчёта Ozon.");
        var headers = SplitSemicolon(TrimOuterQuotes(lines[headerIndex])).Select(NormalizeHeader).ToArray();
        if (!headers.Any(IsDailyDateHeader))
            throw new OzonAdvertisingReportFailedException("В отчёте Ozon отсутствует день статистики.");
        // The blank-row filter runs first, so every row reaching the totals check has at least one
        // cell and row[0] is available. Rows starting with "Итого" or "Всего" are totals lines and
        // are removed.
        var rows = lines.Skip(headerIndex + 1)
            .Select(line => SplitSemicolon(TrimOuterQuotes(line)))
            .Where(row => row.Any(value => !string.IsNullOrWhiteSpace(value)))
            .Where(row => !row[0].StartsWith("Итого", StringComparison.OrdinalIgnoreCase)
                          && !row[0].StartsWith("Всего", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        return (headers, rows);
    }

    /// <summary>
    /// Finds the date column on each call and parses that cell. A missing or unparsable value, or
    /// default(DateOnly), throws, so one bad date fails the whole report.
    /// </summary>
    private static DateOnly RequireReportDate(IReadOnlyList<string> values, string[] headers)
    {
        var parsed = ParseDate(Value(values, Index(headers, IsDailyDateHeader)));
        if (parsed is not { } date || date == default)
            throw new OzonAdvertisingReportFailedException("В дневном отчёте Ozon неверная дата.");
        return date;
    }

    /// <summary>Возвращает рекламные кампании кабинета.</summary>
    public async Task<IReadOnlyList<OzonAdCampaign>> GetCampaignsAsync(string clientId, string clientSecret, CancellationToken cancellationToken)
    {
        ValidateCredentials(clientId, clientSecret);
        // The trimmed id is used for both the token and the campaign request, so ids differing
        // only by surrounding spaces share a cached token.
        var token = await GetTokenAsync(clientId.Trim(), clientSecret.Trim(), cancellationToken);
        return await GetCampaignsWithTokenAsync(clientId.Trim(), token, cancellationToken);
    }

    /// <summary>Возвращает товары кампании.</summary>
    public async Task<IReadOnlyList<OzonCampaignProduct>> GetCampaignProductsAsync(
        string clientId,
        string clientSecret,
        string campaignId,
        CancellationToken cancellationToken,
        bool requireCompleteResponse = false)
    {
        ValidateCredentials(clientId, clientSecret);
        ValidateCampaignId(campaignId);
        var token = await GetTokenAsync(clientId.Trim(), clientSecret.Trim(), cancellationToken);
        return await GetCampaignProductsWithTokenAsync(
            clientId.Trim(),
            token,
            campaignId.Trim(),
            cancellationToken,
            requireCompleteResponse);
    }

    /// <summary>Создаёт товарную CPC-кампанию Ozon для выбранных SKU.</summary>
    public async Task<string> CreateProductCampaignAsync(
        string clientId,
        string clientSecret,
        CreateOzonCampaignRequest value,
        CancellationToken cancellationToken)
    {
        ValidateCredentials(clientId, clientSecret);
        // ValidateCreationRequest returns the request object used for everything below, rather
        // than the raw argument.
        var request = ValidateCreationRequest(value);
        var token = await GetTokenAsync(clientId.Trim(), clientSecret.Trim(), cancellationToken);
        // The daily budget is the weekly budget divided by 7 and passed to ToMicroRubles. For
        // example, a weekly budget of 700 gives 100.
        var body = JsonSerializer.Serialize(new
        {
            title = request.Title.Trim(),
            dailyBudget = ToMicroRubles(request.WeeklyBudgetRubles / 7),
            placement = request.Placement,
            productAutopilotStrategy = request.ProductAutopilotStrategy
        });
        using var createRequest = Authorized(HttpMethod.Post, new(BaseUri, "api/client/campaign/cpc/v2/product"), token);
        createRequest.Content = Json(body);
        using var createResponse = await _requestLimiter.SendAsync(
            _httpClient,
            clientId.Trim(),
            createRequest,
            cancellationToken);
        await EnsureSuccessAsync(createResponse, "создания рекламной кампании Ozon", cancellationToken);
        await using var stream = await createResponse.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        var campaignId = PropertyText(document.RootElement, "campaignId");
        if (string.IsNullOrWhiteSpace(campaignId))
            throw new InvalidOperationException("Performance API Ozon создал кампанию, но не вернул её идентификатор.");
        // Once the campaign exists, a failure while adding products or activating it is rethrown
        // with the new campaign id, so the caller knows a partly configured campaign was left
        // behind. Cancellation passes through unwrapped.
        try
        {
            await AddProductsAsync(clientId.Trim(), token, campaignId, request.Skus, cancellationToken);
            if (request.ActivateAfterCreation)
                await SetCampaignActiveWithTokenAsync(clientId.Trim(), token, campaignId, true, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw new InvalidOperationException(
                $"Кампания Ozon {campaignId} создана, но не полностью настроена: {exception.Message}",
                exception);
        }
        return campaignId;
    }

    /// <summary>Включает или выключает CPC-кампанию Ozon.</summary>
    public async Task SetCampaignActiveAsync(string clientId, string clientSecret, string campaignId, bool active, CancellationToken cancellationToken)
    {
        ValidateCredentials(clientId, clientSecret);
        ValidateCampaignId(campaignId);
        var token = await GetTokenAsync(clientId.Trim(), clientSecret.Trim(), cancellationToken);
        await SetCampaignActiveWithTokenAsync(clientId.Trim(), token, campaignId.Trim(), active, cancellationToken);
    }

    /// <summary>
    /// Uses a double-checked cache. A lock-free lookup comes first, then the per-client gate, then
    /// a second lookup, so callers that waited behind a refresh reuse its token. The gate is
    /// released in finally even when the request fails, and nothing is cached on failure, so the
    /// next call retries.
    /// </summary>
    private async Task<string> GetTokenAsync(string clientId, string clientSecret, CancellationToken cancellationToken)
    {
        if (TryGetCachedToken(clientId, out var cached))
            return cached;
        var gate = _tokenGates.GetOrAdd(clientId, _ => new(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            if (TryGetCachedToken(clientId, out cached))
                return cached;
            // The secret goes in the JSON body with grant_type client_credentials, not in a
            // header.
            var body = JsonSerializer.Serialize(new { client_id = clientId, client_secret = clientSecret, grant_type = "client_credentials" });
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(BaseUri, "api/client/token"));
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await _requestLimiter.SendAsync(_httpClient, clientId.Trim(), request, cancellationToken);
            await EnsureSuccessAsync(response, "авторизации Performance API Ozon", cancellationToken);
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            // A null deserialization result becomes an empty response, so a missing token always
            // produces the specific error below.
            var tokenResponse = await JsonSerializer.DeserializeAsync<OzonTokenResponse>(stream, _jsonOptions, cancellationToken)
                                ?? new OzonTokenResponse();
            if (string.IsNullOrWhiteSpace(tokenResponse.AccessToken))
                throw new InvalidOperationException("Performance API Ozon не вернул авторизационный токен.");
            // expires_in is clamped to 60..86400 seconds, and the cache keeps the token for
            // expiresIn minus 60 seconds, but at least 30. For example, 3600 is cached for 3540
            // seconds, 0 becomes 60 and is cached for 30, and 100000 becomes 86400 and is cached
            // for 86340.
            var expiresIn = Math.Clamp(tokenResponse.ExpiresIn, 60, 24 * 60 * 60);
            _tokenCache[clientId] = new()
            {
                AccessToken = tokenResponse.AccessToken,
                ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(Math.Max(30, expiresIn - 60))
            };
            return tokenResponse.AccessToken;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// An expired entry counts as a miss but stays in the dictionary until a refresh overwrites it.
    /// On a miss the out value is an empty string.
    /// </summary>
    private bool TryGetCachedToken(string clientId, out string accessToken)
    {
        if (_tokenCache.TryGetValue(clientId, out var cached) && cached.ExpiresAt > DateTimeOffset.UtcNow)
        {
            accessToken = cached.AccessToken;
            return true;
        }
        accessToken = "";
        return false;
    }
}
