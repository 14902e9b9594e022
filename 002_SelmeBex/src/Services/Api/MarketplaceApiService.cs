/*
 * Loads sales, finance and analytics data for one store from the Wildberries and Ozon seller APIs,
 * and turns it into per-product metrics, daily metrics or a raw snapshot for later calculation.
 * The public entry points check the API key, clamp the period with the store's history policy and
 * then pick a path by the store's marketplace. Every request goes through one HttpClient, which
 * the exchange-rate service also uses to turn foreign-currency amounts into rubles. Ozon finance
 * is read day by day from cursor-paged accrual pages, with an optional cache. Ozon analytics is
 * read in calendar-month segments with offset paging, and the two sources are joined on (SKU,
 * year, month) keys.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.SupplyExcel;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SelmeBex.Services.Api;

/// <summary>
/// Disposable because it always owns its exchange-rate service and sometimes owns its HttpClient;
/// callers dispose it when they are done, and the shared client must not be used through it after
/// that.
/// </summary>
public sealed class MarketplaceApiService : IDisposable
{
    private const string UnallocatedOzonSku = "__OZON_UNALLOCATED__";
    /// <summary>
    /// Ozon analytics is requested only for the three months before today. For any older part of a
    /// period, only accrual (finance) data is loaded.
    /// </summary>
    private const int OzonAnalyticsHistoryMonths = 3;
    /// <summary>
    /// The order of these names fixes where each value sits in an analytics row: index 0 is revenue
    /// and index 1 is ordered units. Both parsers read values by these positions and throw when a
    /// row's metric count differs from this array's length.
    /// </summary>
    private static readonly string[] OzonOrderMetrics = ["revenue", "ordered_units"];
    /// <summary>
    /// One client is shared by every request this instance makes, including the WbApiClient and
    /// catalog service objects created for each call.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor built the client itself, so Dispose never disposes a client
    /// that the caller passed in.
    /// </summary>
    private readonly bool _ownsClient;
    private readonly CbrExchangeRateService _currencyService;
    /// <summary>
    /// Provides WB promotion expense history and campaign statistics. It is created on demand when
    /// the caller passes none.
    /// </summary>
    private readonly SelmeBex.Services.Advertising.WbPromotionStatisticsGateway _wbPromotionStatistics;
    /// <summary>
    /// Optional store of accrual pages and the accrual type list. When it is null, both are fetched
    /// from Ozon on every load.
    /// </summary>
    private readonly OzonAccrualCache? _accrualCache;
    /// <summary>
    /// Case-insensitive binding lets the lower-case JSON names of the analytics response (result,
    /// data, dimensions, metrics, id, name) fill the PascalCase records at the end of the class.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

    public MarketplaceApiService(
        HttpClient? httpClient = null,
        SelmeBex.Services.Advertising.WbPromotionStatisticsGateway? wbPromotionStatistics = null,
        OzonAccrualCache? accrualCache = null)
    {
        // Ownership has to be recorded before the fallback is assigned, because after the next
        // line the field is never null.
        _ownsClient = httpClient is null;
        // The fallback client comes from OzonSellerApiHttp.Create with a three-minute timeout.
        _httpClient = httpClient ?? OzonSellerApiHttp.Create(TimeSpan.FromMinutes(3));
        // The rate service is built on the same client, so rate requests share its timeout and
        // handler, and Dispose releases both.
        _currencyService = new CbrExchangeRateService(_httpClient);
        _wbPromotionStatistics = wbPromotionStatistics ?? new SelmeBex.Services.Advertising.WbPromotionStatisticsGateway();
        _accrualCache = accrualCache;
    }

    /// <summary>
    /// Overload without a profitability context. Passing null means the raw load skips the WB
    /// finance report and WB advertising requests.
    /// </summary>
    public async Task<IReadOnlyList<MarketplaceProductMetric>> LoadAsync(
        StoreProfile store,
        string apiKey,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken)
        => await LoadAsync(store, apiKey, from, to, null, cancellationToken);

    public async Task<IReadOnlyList<MarketplaceProductMetric>> LoadAsync(
        StoreProfile store,
        string apiKey,
        DateOnly from,
        DateOnly to,
        MarketplaceProfitabilityContext? profitability,
        CancellationToken cancellationToken)
    {
        // Finance and advertising for Wildberries are fetched only when profitability figures are
        // wanted. Ozon accruals are always loaded, because the Ozon path needs them for its
        // monthly keys.
        var snapshot = await LoadRawCoreAsync(
            store,
            apiKey,
            from,
            to,
            includeWbFinance: profitability is not null,
            cancellationToken);
        // This method only fetches data; turning the snapshot into product metrics, with or
        // without profitability, is left to MarketplaceRawAnalyticsCalculator.
        return MarketplaceRawAnalyticsCalculator.Calculate(snapshot, profitability);
    }

    /// <summary>
    /// Builds WB product metrics directly from the sales funnel. When a profitability context is
    /// given and yields items, it builds them from the finance report instead, enriched with funnel
    /// counts.
    /// </summary>
    private async Task<IReadOnlyList<MarketplaceProductMetric>> LoadWildberriesAsync(
        StoreProfile store,
        string token,
        DateOnly from,
        DateOnly to,
        MarketplaceProfitabilityContext? profitability,
        CancellationToken cancellationToken)
    {
        // A WbApiClient is created for each call on top of the shared HttpClient and disposed when
        // the method returns.
        using var client = new WbApiClient(_httpClient);
        var funnel = await client.GetSalesFunnelHistoryRangeAsync(
            token,
            from,
            to,
            null,
            cancellationToken);
        // Stays empty unless profitability is requested, so currency detection then sees funnel
        // currencies only.
        IReadOnlyList<RealizationRecord> records = Array.Empty<RealizationRecord>();
        if (profitability is not null)
            records = await client.GetFinanceReportAsync(token, from, to, null, cancellationToken);
        // When a single currency is detected it is stored on the store catalog and used instead of
        // the store's effective currency for the conversions below.
        var detectedCurrency = StoreCurrencyPolicy.DetectSingle(
            funnel.Select(static item => item.CurrencyCode)
                .Concat(records.Select(static item => item.SourceCurrencyCode)));
        if (detectedCurrency is not null)
            StoreCatalogService.UpdateDetectedCurrency(store.Id, detectedCurrency);
        var currencyCode = detectedCurrency ?? store.EffectiveCurrencyCode;
        // Rates are keyed by funnel day. The dictionary stays empty for currencies that need no
        // conversion, so every lookup below falls back to 1 and amounts stay as returned.
        var rates = new Dictionary<DateOnly, decimal>();
        if (CbrExchangeRateService.RequiresConversion(currencyCode))
        {
            // Looks up one rate per distinct funnel date, one request after another. A 30-day
            // funnel in a foreign currency makes 30 rate lookups.
            foreach (var date in funnel.SelectMany(static x => x.Days).Select(static x => x.Date).Distinct())
                rates[date] = (await _currencyService.GetRateAsync(currencyCode, date, cancellationToken)).RublesPerUnit;
        }

        if (profitability is not null)
        {
            // Converting to rubles, with the period end passed along, must come before the
            // breakdown and profitability calculators so that all of their sums share one
            // currency.
            records = await _currencyService.ConvertFinanceToRublesAsync(records, currencyCode, to, cancellationToken);
            var breakdowns = WbMarketplaceMetricBreakdownCalculator.Calculate(records);
            var profitabilityReport = new ProfitabilityCalculator().Calculate(
                records,
                profitability.UnitCosts,
                profitability.ExternalExpenses,
                [],
                settings: profitability.SettingsFor(store.Id));
            // When the profitability report has no items, control falls through to the plain
            // funnel metrics at the end of the method.
            if (profitabilityReport.Items.Count > 0)
            {
                return profitabilityReport.Items.Select(item =>
                {
                    // NmIds can hold several ids split by commas, semicolons, spaces or line
                    // breaks; the first all-digit one is used to find the funnel product.
                    var productId = FirstProductId(item.NmIds);
                    // A funnel product matches by nmId text or by vendor code ignoring case.
                    // Because && binds tighter than ||, each side is guarded by its own non-blank
                    // check.
                    var product = funnel.FirstOrDefault(product => !string.IsNullOrWhiteSpace(productId) && product.NmId.ToString(CultureInfo.InvariantCulture) == productId || !string.IsNullOrWhiteSpace(item.VendorCode) && string.Equals(product.VendorCode, item.VendorCode, StringComparison.OrdinalIgnoreCase));
                    // Funnel counts are used when a product matched. Otherwise orders fall back to
                    // sold plus returned units, clamped at zero: 5 sold and 2 returned gives 7.
                    var orders = product is not null ? product.Days.Sum(day => day.OrderCount) : Convert.ToInt32(Math.Max(0m, item.SoldUnits + item.ReturnedUnits));
                    var buyouts = product is not null ? product.Days.Sum(day => day.BuyoutCount) : Convert.ToInt32(Math.Max(0m, item.SoldUnits));
                    // The order amount is the sum of funnel day order sums, each multiplied by
                    // that day's rate (1 when none). Without a matched product it is the finance
                    // sales amount.
                    var amount = product?.Days.Sum(day => day.OrderSum * rates.GetValueOrDefault(day.Date, 1m)) ?? item.SalesAmount;
                    // Advertising is reported net of bonus spend, with the bonus shown separately.
                    // OtherExpenses adds deductions, penalties, acceptance and cashback.
                    // HasUnitCost is true when no units were sold net or a cost of goods is
                    // present.
                    return new MarketplaceProductMetric
                    {
                        StoreId = store.Id,
                        StoreName = store.Name,
                        Marketplace = MarketplaceKind.Wildberries,
                        ProductId = string.IsNullOrWhiteSpace(productId) ? item.VendorCode : productId,
                    ProductName = !string.IsNullOrWhiteSpace(item.Title) ? item.Title : product?.Title ?? item.VendorCode,
                    Article = item.VendorCode,
                    Brand = item.BrandName,
                    Category = item.Category,
                    PhotoUrl = item.PhotoUrl,
                    Orders = orders,
                    Units = Convert.ToInt32(Math.Max(0m, item.SoldUnits + item.ReturnedUnits)),
                    Buyouts = buyouts,
                    Returns = Convert.ToInt32(Math.Max(0m, item.ReturnedUnits)),
                    Cancellations = Convert.ToInt32(Math.Max(0m, item.CancellationUnits)),
                    SalesUnits = item.NetUnits,
                    CompensationUnits = item.CompensationUnits,
                    OrderAmount = amount,
                    Revenue = item.Revenue,
                    SalesAmount = item.SalesAmount,
                    ReturnAmount = item.ReturnAmount,
                    RealizationAmount = item.RealizationAmount,
                    Commission = item.Commission,
                    FactCommission = item.FactCommission,
                    NominalCommission = item.NominalCommission,
                    WbReward = item.WbReward,
                    Acquiring = item.Acquiring,
                    Logistics = item.Logistics,
                    Storage = item.Storage,
                    Acceptance = item.Acceptance,
                    Advertising = item.AdvertisingExpenses - item.AdvertisingBonusExpenses,
                    AdvertisingBonus = item.AdvertisingBonusExpenses,
                    Deductions = item.Deductions,
                    Penalties = item.Penalties,
                    MarketplaceDiscount = item.SppAmount,
                    WbDeductions = item.WbDeductions,
                    LoyaltyParticipation = item.LoyaltyParticipation,
                    AccruedCashback = item.AccruedCashback,
                    BuyerCashback = item.BuyerCashback,
                    RewardCorrections = item.RewardCorrections,
                    PaymentSchedule = item.PaymentSchedule,
                    WbPromotion = item.WbPromotion,
                    Transit = item.Transit,
                    SupplyChange = item.SupplyChange,
                    Jam = item.Jam,
                    ReviewWriteoff = item.ReviewWriteoff,
                    UtilizationDeduction = item.UtilizationDeduction,
                    OtherWbDeductions = item.OtherWbDeductions,
                    OtherExpenses = item.Deductions + item.Penalties + item.Acceptance + item.Cashback,
                    CompensationWithPoints = item.CompensationWithPoints,
                    CompensationWithoutPoints = item.CompensationWithoutPoints,
                    DefectCompensation = item.DefectCompensation,
                    DamageCompensation = item.DamageCompensation,
                    Payout = item.PaymentToAccount,
                    CostOfGoods = item.CostOfGoods,
                    UnitCost = item.UnitCost,
                    ExternalExpenses = item.ExternalExpenses,
                    Vat = item.Vat,
                    Usn = item.Usn,
                    Tax = item.Tax,
                    TaxBase = item.TaxBase,
                    Profit = item.Profit,
                    ProfitPerUnit = item.ProfitPerUnit,
                    Margin = item.Margin,
                    Roi = item.Roi,
                    HasFinancialData = true,
                    HasProfitabilityData = true,
                    HasUnitCost = item.NetUnits == 0 || item.CostOfGoods != 0,
                    Breakdowns = breakdowns.GetForProduct(item.VendorCode, item.NmIds),
                };
                }).ToArray();
            }
        }

        // Path used when there is no finance data. Every amount comes from converted funnel order
        // sums, so revenue, sales and realization all equal the order amount. Returns are
        // estimated as orders minus buyouts, clamped at zero: 10 orders and 7 buyouts gives 3.
        return funnel.Select(product => new MarketplaceProductMetric
        {
            StoreId = store.Id,
            StoreName = store.Name,
            Marketplace = store.Marketplace,
            ProductId = product.NmId.ToString(CultureInfo.InvariantCulture),
            ProductName = product.Title,
            Orders = product.Days.Sum(day => day.OrderCount),
            Units = product.Days.Sum(day => day.OrderCount),
            Buyouts = product.Days.Sum(day => day.BuyoutCount),
            Returns = Math.Max(0, product.Days.Sum(day => day.OrderCount) - product.Days.Sum(day => day.BuyoutCount)),
            SalesUnits = product.Days.Sum(day => day.BuyoutCount),
            OrderAmount = product.Days.Sum(day => day.OrderSum * rates.GetValueOrDefault(day.Date, 1m)),
            Revenue = product.Days.Sum(day => day.OrderSum * rates.GetValueOrDefault(day.Date, 1m)),
            SalesAmount = product.Days.Sum(day => day.OrderSum * rates.GetValueOrDefault(day.Date, 1m)),
            RealizationAmount = product.Days.Sum(day => day.OrderSum * rates.GetValueOrDefault(day.Date, 1m)),
        }).ToArray();
    }

    /// <summary>
    /// Returns an empty string when no part is all digits. For "ABC, 12345;678" the parts are ABC,
    /// 12345 and 678, and the result is "12345".
    /// </summary>
    private static string FirstProductId(string value)
        => value.Split([',', ';', ' ', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(part => part.All(char.IsDigit)) ?? "";

    /// <summary>
    /// Builds Ozon product metrics. Monthly accrual aggregates and recent monthly analytics are
    /// joined per (SKU, month), then either passed to the profitability calculator or summed per
    /// product.
    /// </summary>
    private async Task<IReadOnlyList<MarketplaceProductMetric>> LoadOzonAsync(
        StoreProfile store,
        string apiKey,
        DateOnly from,
        DateOnly to,
        MarketplaceProfitabilityContext? profitability,
        CancellationToken cancellationToken)
    {
        // Every Ozon request sends the Client-Id header, so the load stops here before any network
        // call.
        if (string.IsNullOrWhiteSpace(store.ClientId))
        {
            throw new InvalidOperationException(
                $"Для Ozon-магазина «{store.Name}» не указан Client-Id.");
        }

        var financeResult = await LoadOzonFinanceAsync(
            store,
            apiKey,
            from,
            to,
            cancellationToken);
        // The detected accrual currency is saved on the store before analytics revenue is
        // converted.
        if (financeResult.CurrencyCode is not null)
            StoreCatalogService.UpdateDetectedCurrency(store.Id, financeResult.CurrencyCode);
        var finance = financeResult.Aggregates;
        // Analytics revenue is converted from the currency found in accruals, or from the store
        // setting when none was found.
        var analyticsCurrencyCode = financeResult.CurrencyCode
            ?? store.EffectiveCurrencyCode;
        var analytics = new Dictionary<OzonFinanceKey, OzonAnalyticsPeriodRow>();
        // The analytics window is based on the local date. If today is the 20th and from is five
        // months back, analytics starts on the 20th three months back.
        var today = DateOnly.FromDateTime(DateTime.Today);
        var analyticsFrom = today.AddMonths(-OzonAnalyticsHistoryMonths);
        var analyticsTo = to;
        var analyticsStart = from > analyticsFrom ? from : analyticsFrom;
        // Skips analytics entirely when the period ends before the three-month window begins.
        if (analyticsTo >= analyticsStart)
        {
            // Analytics is requested one calendar month at a time, so every row belongs to a
            // single month key whose PeriodStart is the first of that month.
            foreach (var (segmentFrom, segmentTo) in MonthSegments(analyticsStart, analyticsTo))
            {
                foreach (var row in await LoadOzonAnalyticsAsync(
                             store,
                             apiKey,
                             segmentFrom,
                             segmentTo,
                             cancellationToken))
                {
                    var revenue = row.Revenue;
                    if (CbrExchangeRateService.RequiresConversion(
                        analyticsCurrencyCode))
                    {
                        // The rate on the segment's last day is applied to that whole month's
                        // revenue. It is looked up again for each row of the segment.
                        var rate = await _currencyService.GetRateAsync(
                            analyticsCurrencyCode, segmentTo, cancellationToken);
                        revenue *= rate.RublesPerUnit;
                    }

                    // Rows are keyed by normalized SKU and month. A later row with the same key
                    // replaces an earlier one.
                    analytics[new OzonFinanceKey(
                        OzonAccrualIngest.NormalizeSku(row.ProductId),
                        row.PeriodStart.Year, row.PeriodStart.Month)] =
                        row with { Revenue = revenue };
                }
            }
        }
        // Builds the union of analytics and finance keys, ordered by year, month and then SKU
        // ignoring case. A key present in only one source still gets an input, with the other side
        // null.
        var inputs = analytics.Keys.Concat(finance.Keys)
            .Distinct()
            .OrderBy(key => key.Year)
            .ThenBy(key => key.Month)
            .ThenBy(key => key.Sku, StringComparer.OrdinalIgnoreCase)
            .Select(key =>
            {
                analytics.TryGetValue(key, out var analytic);
                finance.TryGetValue(key, out var financial);
                return BuildOzonInput(store, key, analytic, financial);
            })
            .ToArray();

        // With a profitability context, the monthly inputs go straight to the Excel-style
        // profitability calculator.
        if (profitability is not null)
            return OzonExcelProfitabilityCalculator.Calculate(inputs, profitability);

        // Without profitability, monthly inputs are summed per product id ignoring case. Store,
        // article, brand and category come from the earliest row, while the name is the first
        // non-blank one.
        return inputs
            .GroupBy(input => input.ProductId, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var rows = group.ToArray();
                var first = rows[0];
                // Several fields repeat another sum: sales equals revenue, fact commission equals
                // commission, deductions equal other expenses, WbPromotion equals advertising, and
                // damage compensation equals compensation. OtherWbDeductions is other expenses
                // minus utilization.
                return new MarketplaceProductMetric
                {
                    StoreId = first.StoreId,
                    StoreName = first.StoreName,
                    Marketplace = MarketplaceKind.Ozon,
                    ProductId = first.ProductId,
                    ProductName = rows.Select(row => row.ProductName)
                        .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "",
                    Article = first.Article,
                    Brand = first.Brand,
                    Category = first.Category,
                    Orders = rows.Sum(row => row.Orders),
                    Units = rows.Sum(row => row.Units),
                    Buyouts = rows.Sum(row => row.Buyouts),
                    Returns = rows.Sum(row => row.Returns),
                    Cancellations = rows.Sum(row => row.Cancellations),
                    SalesUnits = rows.Sum(row => row.Units - row.Returns),
                    OrderAmount = rows.Sum(row => row.OrderAmount),
                    Revenue = rows.Sum(row => row.Revenue),
                    SalesAmount = rows.Sum(row => row.Revenue),
                    ReturnAmount = rows.Sum(row => Math.Abs(row.ReturnRevenue)),
                    RealizationAmount = rows.Sum(row => row.RealizationAmount),
                    Commission = rows.Sum(row => row.Commission),
                    FactCommission = rows.Sum(row => row.Commission),
                    Acquiring = rows.Sum(row => row.Acquiring),
                    Logistics = rows.Sum(row => row.Logistics),
                    DeliveryLogistics = rows.Sum(row => row.DeliveryLogistics),
                    ReturnLogistics = rows.Sum(row => row.ReturnLogistics),
                    Storage = rows.Sum(row => row.Storage),
                    Advertising = rows.Sum(row => row.Advertising),
                    MarketplaceDiscount = rows.Sum(row => row.MarketplaceDiscount),
                    OtherExpenses = rows.Sum(row => row.OtherExpenses),
                    Deductions = rows.Sum(row => row.OtherExpenses),
                    WbPromotion = rows.Sum(row => row.Advertising),
                    UtilizationDeduction = rows.Sum(row => row.UtilizationDeduction),
                    OtherWbDeductions = rows.Sum(row => row.OtherExpenses - row.UtilizationDeduction),
                    DamageCompensation = rows.Sum(row => row.Compensation),
                    Compensation = rows.Sum(row => row.Compensation),
                    CompensationWithPoints = rows.Sum(row => row.CompensationWithPoints),
                    CompensationWithoutPoints = rows.Sum(row => row.CompensationWithoutPoints),
                    Payout = rows.Sum(row => row.Payout),
                    HasFinancialData = rows.Any(row => row.HasFinancialData),
                    Breakdowns = MarketplaceMetricBreakdowns.Merge(rows.SelectMany(row => row.Breakdowns)),
                };
            })
            .ToArray();
    }

    /// <summary>
    /// Copies the private analytics row into an OzonAnalyticsInput. A null row stays null, so the
    /// factory can tell finance-only keys apart.
    /// </summary>
    private static OzonProfitabilityInput BuildOzonInput(
        StoreProfile store,
        OzonFinanceKey key,
        OzonAnalyticsPeriodRow? analytic,
        OzonFinanceAggregate? financial)
        => OzonProfitabilityInputFactory.Build(
            store,
            key,
            analytic is null
                ? null
                : new OzonAnalyticsInput(
                    analytic.Orders,
                    analytic.Units,
                    analytic.Returns,
                    analytic.Cancellations,
                    analytic.Revenue,
                    analytic.ProductName),
            financial);

    /// <summary>
    /// Pages through analytics by SKU for one period in blocks of 1000, stopping at the first short
    /// page. Each raw page body is appended to rawPayloads when a collection is given.
    /// </summary>
    private async Task<IReadOnlyList<OzonAnalyticsPeriodRow>> LoadOzonAnalyticsAsync(
        StoreProfile store,
        string apiKey,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken,
        ICollection<string>? rawPayloads = null)
    {
        var result = new List<OzonAnalyticsPeriodRow>();
        // The bound allows at most 1001 requests, covering offsets 0 to 1,000,000, even if every
        // page comes back full.
        for (var offset = 0; offset <= 1_000_000; offset += 1000)
        {
            var request = new
            {
                date_from = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                date_to = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                metrics = OzonOrderMetrics,
                dimension = new[] { "sku" },
                filters = Array.Empty<object>(),
                sort = Array.Empty<object>(),
                limit = 1000,
                offset,
            };
            var json = JsonSerializer.Serialize(request);
            using var message = new HttpRequestMessage(HttpMethod.Post, "https://api-seller.ozon.ru/v1/analytics/data")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            message.Headers.TryAddWithoutValidation("Client-Id", store.ClientId);
            // The key is trimmed so that whitespace around the stored key is not sent in the
            // header.
            message.Headers.TryAddWithoutValidation("Api-Key", apiKey.Trim());
            using var response = await _httpClient.SendAsync(message, cancellationToken);
            // A non-success status throws before parsing, with at most 500 characters of the
            // response body in the message.
            await EnsureSuccessAsync(response, $"аналитики Ozon магазина «{store.Name}»", cancellationToken);
            var payload = await response.Content.ReadAsStringAsync(cancellationToken);
            rawPayloads?.Add(payload);
            // A JSON null body becomes an empty response, which yields no rows and ends the loop.
            var parsed = System.Text.Json.JsonSerializer.Deserialize<OzonAnalyticsResponse>(
                payload, _jsonOptions) ?? new OzonAnalyticsResponse();
            foreach (var row in parsed.Result.Data)
            {
                // Only the first dimension is read because the request asks for sku alone. A row
                // with no dimensions gets an empty id and name.
                var dimension = row.Dimensions.FirstOrDefault() ?? new OzonDimension();
                var values = row.Metrics.Select(ParseDecimal).ToArray();
                // Exactly two values are required, matching OzonOrderMetrics. Any other count
                // throws rather than mixing up positions.
                if (values.Length != OzonOrderMetrics.Length)
                    throw new InvalidOperationException("Ozon не вернул количество и сумму заказов.");
                // Math.Round on a decimal rounds halves to even here, so 2.5 ordered units become
                // 2 and 3.5 become 4.
                var orders = Convert.ToInt32(Math.Round(Get(values, 1)));
                // Rows with no orders and zero revenue are skipped.
                if (orders == 0 && Get(values, 0) == 0m)
                    continue;
                // Buyouts, returns and cancellations stay zero because the request carries only
                // revenue and ordered units.
                result.Add(new OzonAnalyticsPeriodRow
                {
                    ProductId = dimension.Id ?? "",
                    ProductName = dimension.Name ?? "",
                    PeriodStart = new DateOnly(from.Year, from.Month, 1),
                    Orders = orders,
                    Units = orders,
                    Revenue = Get(values, 0),
                });
            }

            // A page with fewer than 1000 rows is taken as the last one.
            if (parsed.Result.Data.Count < 1000)
                break;
        }

        return result;
    }

    /// <summary>
    /// Gathers accrual pages for every day from the start date to the end date inclusive, using the
    /// cache when one is present. It then loads rates for the currency and date pairs found in
    /// those pages and ingests everything into monthly aggregates. The result also carries the raw
    /// pages, the type list, storage rows and rate snapshots.
    /// </summary>
    private async Task<OzonFinanceLoadResult> LoadOzonFinanceAsync(
        StoreProfile store,
        string apiKey,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken)
    {
        var payloads = new List<OzonAccrualDayPayload>();
        // The accrual type list is loaded once, before the day loop. ParseTypes uses it to
        // classify accruals during ingestion.
        var accrualTypesPayload = await LoadOzonAccrualTypesAsync(
            store, apiKey, cancellationToken);
        // Runs once per calendar day, so a 31-day period means up to 31 cache reads or page
        // series.
        for (var date = from; date <= to; date = date.AddDays(1))
        {
            IReadOnlyList<string> pages;
            // The cache read receives the store, the day and the current time.
            var cached = _accrualCache is null ? null
                : await _accrualCache.TryReadAsync(
                    store.Id, date, DateTimeOffset.Now, cancellationToken);
            // On a cache hit the network is skipped for that day. Each page keeps its day so that
            // ingestion can date it.
            if (cached is not null)
            {
                payloads.AddRange(cached.Select(page =>
                    new OzonAccrualDayPayload(page, date)));
                continue;
            }
            // On a miss, all pages for the day are fetched and then saved together with the
            // current time.
            pages = await LoadOzonAccrualDayAsync(store, apiKey, date, cancellationToken);
            payloads.AddRange(pages.Select(page => new OzonAccrualDayPayload(page, date)));
            if (_accrualCache is not null)
                await _accrualCache.SaveAsync(
                    store.Id, date, pages, DateTimeOffset.Now, cancellationToken);
        }

        // Rates can only be loaded after every page is collected, because the currency and date
        // pairs are read from the pages themselves.
        var rates = await LoadOzonAccrualRatesAsync(store, payloads, cancellationToken);

        var ingest = OzonAccrualIngest.Ingest(
            payloads, OzonAccrualIngest.ParseTypes(accrualTypesPayload),
            (currency, date) => ResolveOzonRate(store, rates, currency, date));
        return new OzonFinanceLoadResult(
            ingest.Aggregates,
            ingest.CurrencyCode,
            payloads.Select(static item => item.Json).ToArray(),
            accrualTypesPayload,
            ingest.StorageRows,
            rates.Select(pair => new MarketplaceCurrencyRateSnapshot
            {
                CurrencyCode = pair.Key.CurrencyCode,
                Date = pair.Key.Date,
                RublesPerUnit = pair.Value,
            }).ToArray());
    }

    /// <summary>
    /// Follows the last_id cursor for one day and keeps every page body, including a final one with
    /// no rows. Paging ends on an empty page, an empty last_id, a repeated last_id, or after 10,000
    /// pages.
    /// </summary>
    private async Task<IReadOnlyList<string>> LoadOzonAccrualDayAsync(
        StoreProfile store,
        string apiKey,
        DateOnly date,
        CancellationToken cancellationToken)
    {
        var pages = new List<string>();
        var cursor = "";
        // Remembers cursors already used so that a last_id returned twice ends the loop instead of
        // requesting the same page up to the cap.
        var seenCursors = new HashSet<string>(StringComparer.Ordinal);
        for (var page = 1; page <= 10_000; page++)
        {
            // The first request sends an empty cursor, and later ones send the previous page's
            // last_id.
            var json = System.Text.Json.JsonSerializer.Serialize(new
            {
                date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                cursor,
            });
            using var message = new HttpRequestMessage(
                HttpMethod.Post,
                "https://api-seller.ozon.ru/v1/finance/accrual/by-day")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            message.Headers.TryAddWithoutValidation("Client-Id", store.ClientId);
            message.Headers.TryAddWithoutValidation("Api-Key", apiKey.Trim());
            using var response = await _httpClient.SendAsync(message, cancellationToken);
            await EnsureSuccessAsync(
                response,
                $"начислений Ozon магазина «{store.Name}» за {date:dd.MM.yyyy}",
                cancellationToken);
            var payload = await response.Content.ReadAsStringAsync(cancellationToken);
            pages.Add(payload);
            var (rowCount, lastId) = ReadOzonAccrualPage(payload);
            // If page 1 returns 50 rows with last_id X, page 2 is requested with cursor X. If page
            // 2 reports X again, the loop stops and both pages are kept.
            if (rowCount == 0 || lastId.Length == 0 || !seenCursors.Add(lastId))
                break;
            cursor = lastId;
        }

        return pages;
    }

    /// <summary>
    /// Reads only what the cursor loop needs: how many accruals the page holds, and last_id as
    /// trimmed text, with non-string values turned into text. Invalid JSON yields (0, ""), which
    /// ends paging while the page stays stored.
    /// </summary>
    private static (int RowCount, string LastId) ReadOzonAccrualPage(string payload)
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            var rowCount = root.TryGetProperty("accruals", out var accruals)
                && accruals.ValueKind == JsonValueKind.Array ? accruals.GetArrayLength() : 0;
            var lastId = root.TryGetProperty("last_id", out var value)
                && value.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined
                ? value.ToString().Trim() : "";
            return (rowCount, lastId);
        }
        catch (JsonException)
        {
            return (0, "");
        }
    }

    /// <summary>
    /// Requests one rate per distinct currency and date pair that needs conversion. Blank
    /// currencies count as the store currency, so the keys match what ResolveOzonRate looks up.
    /// </summary>
    private async Task<IReadOnlyDictionary<(string CurrencyCode, DateOnly Date), decimal>> LoadOzonAccrualRatesAsync(
        StoreProfile store,
        IReadOnlyList<OzonAccrualDayPayload> payloads,
        CancellationToken cancellationToken)
    {
        // Pairs that need no conversion never enter the dictionary, which is why ResolveOzonRate
        // falls back to 1.
        var rates = new Dictionary<(string, DateOnly), decimal>();
        foreach (var key in OzonAccrualIngest.CollectCurrencyDates(payloads))
        {
            var currency = string.IsNullOrWhiteSpace(key.CurrencyCode)
                ? store.EffectiveCurrencyCode : key.CurrencyCode;
            if (CbrExchangeRateService.RequiresConversion(currency)
                && !rates.ContainsKey((currency, key.Date)))
            {
                var rate = await _currencyService.GetRateAsync(currency, key.Date, cancellationToken);
                rates[(currency, key.Date)] = rate.RublesPerUnit;
            }
        }

        return rates;
    }

    /// <summary>
    /// A blank currency on a store whose effective currency needs conversion resolves to that
    /// currency's rate for the date. A code that needs no conversion, or a pair missing from the
    /// dictionary, gives 1.
    /// </summary>
    private static decimal ResolveOzonRate(
        StoreProfile store, IReadOnlyDictionary<(string, DateOnly), decimal> rates,
        string currency, DateOnly date)
    {
        var code = string.IsNullOrWhiteSpace(currency) ? store.EffectiveCurrencyCode : currency;
        return !CbrExchangeRateService.RequiresConversion(code) ? 1m
            : rates.GetValueOrDefault((code, date), 1m);
    }

    /// <summary>
    /// With a cache, the type list comes from the cache, which is handed a delegate that fetches it
    /// from Ozon. Without a cache, it is fetched directly every time.
    /// </summary>
    private Task<string> LoadOzonAccrualTypesAsync(
        StoreProfile store,
        string apiKey,
        CancellationToken cancellationToken)
        => _accrualCache != null
            ? _accrualCache.GetTypesAsync(
                store.Id, DateTimeOffset.Now,
                cancel => FetchOzonAccrualTypesAsync(
                    store, apiKey, cancel), cancellationToken)
            : FetchOzonAccrualTypesAsync(store, apiKey, cancellationToken);

    /// <summary>
    /// Posts an empty JSON object and returns the raw body. Parsing is done later by
    /// OzonAccrualIngest.ParseTypes.
    /// </summary>
    private async Task<string> FetchOzonAccrualTypesAsync(
        StoreProfile store,
        string apiKey,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            "https://api-seller.ozon.ru/v1/finance/accrual/types");
        request.Headers.TryAddWithoutValidation("Client-Id", store.ClientId);
        request.Headers.TryAddWithoutValidation("Api-Key", apiKey.Trim());
        request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(
            response,
            $"справочника начислений Ozon магазина «{store.Name}»",
            cancellationToken);
        return await response.Content.ReadAsStringAsync(cancellationToken);
    }

    /// <summary>
    /// Splits an inclusive period into calendar-month pieces, clipping the first and last. From the
    /// 15th of one month to the 10th two months later it yields three pieces: the 15th to month
    /// end, the whole middle month, and the 1st to the 10th. It yields nothing when from is after
    /// to.
    /// </summary>
    private static IEnumerable<(DateOnly From, DateOnly To)> MonthSegments(
        DateOnly from, DateOnly to)
    {
        // Declared outside the loop so the loop step can start the next piece on the day after the
        // previous piece's end.
        DateOnly segmentTo;
        for (var segmentFrom = from; segmentFrom <= to;
             segmentFrom = segmentTo.AddDays(1))
        {
            var monthEnd = new DateOnly(
                segmentFrom.Year,
                segmentFrom.Month,
                DateTime.DaysInMonth(segmentFrom.Year, segmentFrom.Month));
            segmentTo = monthEnd < to ? monthEnd : to;
            yield return (segmentFrom, segmentTo);
        }
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string when all values are blank.
    /// </summary>
    private static string FirstNotEmpty(params string[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";

    /// <summary>
    /// False for a blank value. Otherwise true when any fragment occurs in it, ignoring case.
    /// </summary>
    private static bool Contains(string value, params string[] fragments)
        => !string.IsNullOrWhiteSpace(value)
           && fragments.Any(fragment => value.Contains(fragment, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Turns a non-success response into an InvalidOperationException with the operation text, the
    /// numeric status and at most the first 500 characters of the body. A blank body makes the
    /// message end with a period.
    /// </summary>
    private static async Task EnsureSuccessAsync(
        HttpResponseMessage response,
        string operation,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (content.Length > 500) content = content[..500];
        throw new InvalidOperationException(
            $"Ошибка {operation}: HTTP {(int)response.StatusCode}" +
            (string.IsNullOrWhiteSpace(content) ? "." : $" — {content}"));
    }

    /// <summary>
    /// Numbers that fit a decimal are read directly. Anything else is parsed from its text with
    /// invariant culture and NumberStyles.Any, so a string such as "12.5" gives 12.5 and
    /// unparseable values give 0.
    /// </summary>
    private static decimal ParseDecimal(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number))
            return number;
        return decimal.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0m;
    }

    /// <summary>
    /// An index outside the list gives 0 instead of throwing.
    /// </summary>
    private static decimal Get(IReadOnlyList<decimal> metrics, int index)
        => index >= 0 && index < metrics.Count ? metrics[index] : 0m;

    /// <summary>
    /// The exchange-rate service is always disposed. The HttpClient is disposed only when this
    /// instance created it.
    /// </summary>
    public void Dispose()
    {
        _currencyService.Dispose();
        if (_ownsClient) _httpClient.Dispose();
    }

    /// <summary>
    /// Same as the batch call, but returns only the rows.
    /// </summary>
    public async Task<IReadOnlyList<MarketplaceDailyMetric>> LoadDailyMetricsAsync(
        StoreProfile store,
        string apiKey,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken = default)
        => (await LoadDailyMetricsBatchAsync(store, apiKey, from, to, cancellationToken)).Rows;

    /// <summary>
    /// Checks the store and key, then clamps the period. When clamping fails, it returns an empty
    /// batch holding the dates TryClamp wrote back. Marketplaces other than WB and Ozon also get an
    /// empty batch rather than an exception.
    /// </summary>
    public async Task<MarketplaceDailyMetricsBatch> LoadDailyMetricsBatchAsync(
        StoreProfile store,
        string apiKey,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken = default)
    {
        if (store is null) throw new ArgumentNullException(nameof(store));
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException($"Для магазина «{store.Name}» не сохранён API-ключ.");
        if (!MarketplaceHistoryPolicy.TryClamp(store, from, to, DateOnly.FromDateTime(DateTime.Today), out from, out to))
            return new MarketplaceDailyMetricsBatch { From = from, To = to };
        // WB rows come from the sales funnel, so orders, funnel and sales figures are all marked
        // as available.
        return store.Marketplace switch
        {
            MarketplaceKind.Wildberries => new MarketplaceDailyMetricsBatch
            {
                From = from,
                To = to,
                Availability = DailyMetricAvailability.Orders
                    | DailyMetricAvailability.Funnel
                    | DailyMetricAvailability.Sales,
                Rows = await LoadWbDailyMetricsAsync(
                    store, apiKey, from, to, cancellationToken),
            },
            MarketplaceKind.Ozon => await LoadOzonDailyMetricsAsync(
                store, apiKey, from, to, cancellationToken),
            _ => new MarketplaceDailyMetricsBatch { From = from, To = to },
        };
    }

    /// <summary>
    /// Produces one row per product per funnel day. Revenue is the funnel order sum as returned,
    /// with no currency conversion on this path.
    /// </summary>
    private async Task<IReadOnlyList<MarketplaceDailyMetric>> LoadWbDailyMetricsAsync(
        StoreProfile store,
        string apiKey,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken)
    {
        using var client = new WbApiClient(_httpClient);
        var funnel = await client.GetSalesFunnelHistoryRangeAsync(apiKey, from, to, null, cancellationToken);
        return funnel
            .SelectMany(product => product.Days.Select(day => new MarketplaceDailyMetric
            {
                StoreId = store.Id,
                Marketplace = MarketplaceKind.Wildberries,
                ProductId = product.NmId.ToString(CultureInfo.InvariantCulture),
                ProductName = product.Title,
                Date = day.Date,
                Opens = day.OpenCount,
                Carts = day.CartCount,
                Orders = day.OrderCount,
                Units = day.OrderCount,
                Buyouts = day.BuyoutCount,
                Revenue = day.OrderSum,
            }))
            .ToArray();
    }

    /// <summary>
    /// Requests Ozon analytics by SKU and day in pages of 1000, checks each page's shape, then
    /// merges rows that share a product and date. Only orders are marked as available.
    /// </summary>
    private async Task<MarketplaceDailyMetricsBatch> LoadOzonDailyMetricsAsync(
        StoreProfile store,
        string apiKey,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(store.ClientId))
        {
            throw new InvalidOperationException(
                $"Для Ozon-магазина «{store.Name}» не указан Client-Id.");
        }

        var result = new List<MarketplaceDailyMetric>();
        var metricNames = OzonOrderMetrics;
        const int limit = 1000;
        for (var offset = 0; offset <= 1_000_000; offset += limit)
        {
            using var document = JsonDocument.Parse(await RequestOzonDailyPageAsync(
                store,
                apiKey,
                from,
                to,
                metricNames,
                limit,
                offset,
                cancellationToken));
            // A page without a result.data array throws instead of being treated as empty.
            if (!document.RootElement.TryGetProperty("result", out var resultElement)
                || !resultElement.TryGetProperty("data", out var dataElement)
                || dataElement.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidOperationException("Ozon не вернул массив дневной аналитики.");
            }

            var rowCount = 0;
            foreach (var row in ReadDailyData(document.RootElement))
            {
                rowCount++;
                var dimensions = ReadDailyArray(row, "dimensions").ToArray();
                // The day dimension is found by parsing each dimension's id, or its name, as
                // yyyy-MM-dd or dd.MM.yyyy. A row where no dimension parses as a date throws.
                var datedDimension = dimensions
                    .Select(dimension => new
                    {
                        Element = dimension,
                        Date = ParseDailyDate(FirstDailyNotEmpty(ReadDailyText(dimension, "id"), ReadDailyText(dimension, "name"))),
                    })
                    .FirstOrDefault(candidate => candidate.Date is not null)
                    ?? throw new InvalidOperationException("Ozon вернул строку дневной аналитики без даты.");
                var date = datedDimension.Date!.Value;
                // The SKU dimension is the first one other than the dated element. When the row
                // has only the date dimension, this gives a default element, whose text reads
                // empty, so the SKU check below throws.
                var dimension = dimensions.FirstOrDefault(
                    candidate => !candidate.Equals(datedDimension.Element));
                var productId = FirstDailyNotEmpty(ReadDailyText(dimension, "id"), ReadDailyText(dimension, "name"));
                if (productId.Length == 0)
                    throw new InvalidOperationException("Ozon вернул строку дневной аналитики без SKU.");
                // Values are read by position as in OzonOrderMetrics, and numeric strings are
                // accepted as well as numbers.
                var values = ReadDailyArray(row, "metrics").Select(ReadDailyDecimal).ToArray();
                if (values.Length != metricNames.Length)
                    throw new InvalidOperationException("Ozon не вернул количество и сумму заказов.");
                // Whole rounds halves away from zero, so 2.5 ordered units count as 3.
                var orders = Whole(values.ElementAtOrDefault(1));
                // Rows with no orders and zero revenue are skipped, but they still count toward
                // rowCount.
                if (orders == 0 && values.ElementAtOrDefault(0) == 0m) continue;
                result.Add(new MarketplaceDailyMetric
                {
                    StoreId = store.Id,
                    Marketplace = MarketplaceKind.Ozon,
                    ProductId = productId,
                    ProductName = ReadDailyText(dimension, "name"),
                    Date = date,
                    Orders = orders,
                    Units = orders,
                    Availability = DailyMetricAvailability.Orders,
                    Revenue = values.ElementAtOrDefault(0),
                });
            }

            // rowCount includes skipped rows, so a full page of 1000 still leads to the next
            // request even when every row was dropped.
            if (rowCount < limit) break;
        }

        // Rows with the same SKU, ignoring case, and the same date are summed. Availability flags
        // are combined with bitwise AND, so only flags set on every row remain. Output is ordered
        // by date and then by SKU.
        return new MarketplaceDailyMetricsBatch
        {
            From = from,
            To = to,
            Availability = DailyMetricAvailability.Orders,
            Rows = result
                .GroupBy(row => (row.ProductId, row.Date), ProductDateComparer.Instance)
                .Select(group => new MarketplaceDailyMetric
                {
                    StoreId = store.Id,
                    Marketplace = MarketplaceKind.Ozon,
                    ProductId = group.Key.ProductId,
                    ProductName = group.Select(row => row.ProductName)
                        .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "",
                    Date = group.Key.Date,
                    Orders = group.Sum(row => row.Orders),
                    Units = group.Sum(row => row.Units),
                    Buyouts = group.Sum(row => row.Buyouts),
                    Availability = group.Select(row => row.Availability).Aggregate(
                        (left, right) => left & right),
                    Returns = group.Sum(row => row.Returns),
                    Cancellations = group.Sum(row => row.Cancellations),
                    Revenue = group.Sum(row => row.Revenue),
                    Opens = group.Sum(row => row.Opens),
                    Carts = group.Sum(row => row.Carts),
                })
                .OrderBy(row => row.Date)
                .ThenBy(row => row.ProductId, StringComparer.OrdinalIgnoreCase)
                .ToArray(),
        };
    }

    /// <summary>
    /// Builds and sends one analytics page request with sku and day dimensions. Unlike the monthly
    /// request, the Client-Id header is trimmed here.
    /// </summary>
    private async Task<string> RequestOzonDailyPageAsync(
        StoreProfile store,
        string apiKey,
        DateOnly from,
        DateOnly to,
        string[] metricNames,
        int limit,
        int offset,
        CancellationToken cancellationToken)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(new
        {
            date_from = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            date_to = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            metrics = metricNames,
            dimension = new[] { "sku", "day" },
            filters = Array.Empty<object>(),
            sort = Array.Empty<object>(),
            limit,
            offset,
        });
        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api-seller.ozon.ru/v1/analytics/data");
        request.Headers.TryAddWithoutValidation("Client-Id", store.ClientId.Trim());
        request.Headers.TryAddWithoutValidation("Api-Key", apiKey.Trim());
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, $"дневной аналитики Ozon магазина «{store.Name}»", cancellationToken);
        return await response.Content.ReadAsStringAsync(cancellationToken);
    }

    /// <summary>
    /// A root without result yields no rows. LoadOzonDailyMetricsAsync checks the shape itself
    /// before calling this.
    /// </summary>
    private static IEnumerable<JsonElement> ReadDailyData(JsonElement root)
        => root.TryGetProperty("result", out var result)
            ? ReadDailyArray(result, "data")
            : [];

    /// <summary>
    /// Gives an empty sequence when the value is not an object or the property is missing or not an
    /// array.
    /// </summary>
    private static IEnumerable<JsonElement> ReadDailyArray(JsonElement value, string propertyName)
        => value.ValueKind == JsonValueKind.Object
            && value.TryGetProperty(propertyName, out var array)
            && array.ValueKind == JsonValueKind.Array
                ? array.EnumerateArray()
                : [];

    /// <summary>
    /// Gives an empty string for non-objects and for missing, null or undefined properties. Strings
    /// are trimmed, and other kinds are turned into their trimmed JSON text.
    /// </summary>
    private static string ReadDailyText(JsonElement value, string propertyName)
    {
        if (value.ValueKind != JsonValueKind.Object
            || !value.TryGetProperty(propertyName, out var property)
            || property.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return "";
        return property.ValueKind == JsonValueKind.String
            ? property.GetString()?.Trim() ?? ""
            : property.ToString().Trim();
    }

    /// <summary>
    /// Same rules as ParseDecimal: direct numbers first, then invariant parsing of the text, with 0
    /// for anything unparseable.
    /// </summary>
    private static decimal ReadDailyDecimal(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number))
            return number;
        return decimal.TryParse(
            value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString(),
            NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0m;
    }

    /// <summary>
    /// Converting a value beyond the int range throws OverflowException.
    /// </summary>
    private static int Whole(decimal value) => Convert.ToInt32(
        Math.Round(value, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Accepts only the two exact formats, so a text such as an SKU gives null and is passed over
    /// as a date.
    /// </summary>
    private static DateOnly? ParseDailyDate(string value)
        => DateOnly.TryParseExact(
            value,
            ["yyyy-MM-dd", "dd.MM.yyyy"],
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var result) ? result : null;

    /// <summary>
    /// Trims the chosen value. The caller treats an empty result as a missing SKU.
    /// </summary>
    private static string FirstDailyNotEmpty(params string[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";

    /// <summary>
    /// Delegates to a catalog service built on the shared client and disposed after the load.
    /// </summary>
    public async Task<IReadOnlyList<OzonProductCatalogItem>> LoadOzonCatalogAsync(
        StoreProfile store,
        string apiKey,
        CancellationToken cancellationToken = default)
    {
        using var catalogApi = new OzonProductCatalogApiService(_httpClient);
        return await catalogApi.LoadAsync(store, apiKey, cancellationToken);
    }

    /// <summary>
    /// The raw load always asks for WB finance and advertising, unlike LoadAsync without a
    /// profitability context.
    /// </summary>
    public Task<MarketplaceRawAnalyticsSnapshot> LoadRawAsync(
        StoreProfile store,
        string apiKey,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken)
        => LoadRawCoreAsync(store, apiKey, from, to, true, cancellationToken);

    /// <summary>
    /// Loads only WB advertising expenses. The marketplace and key are checked first, and an empty
    /// list comes back when the period cannot be clamped.
    /// </summary>
    public async Task<IReadOnlyList<MarketplaceAdvertisingExpenseSnapshot>>
        LoadWildberriesAdvertisingAsync(
            StoreProfile store,
            string apiKey,
            DateOnly from,
            DateOnly to,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (store.Marketplace != MarketplaceKind.Wildberries)
            throw new NotSupportedException(
                "Дозагрузка рекламы поддерживается только для Wildberries.");
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException(
                $"Для магазина «{store.Name}» не сохранён API-ключ.");
        if (!MarketplaceHistoryPolicy.TryClamp(
                store, from, to,
                DateOnly.FromDateTime(DateTime.Today), out from, out to))
        {
            return [];
        }

        using var client = new WbApiClient(_httpClient);
        // The same advertising routine is used inside the full WB raw load.
        return await LoadWildberriesAdvertisingCoreAsync(
            client, store.Id, apiKey, from, to, cancellationToken);
    }

    /// <summary>
    /// Loads WB warehouse orders for the clamped period and maps them to snapshots. Other
    /// marketplaces get NotSupportedException.
    /// </summary>
    public async Task<IReadOnlyList<MarketplaceWarehouseOrderSnapshot>>
        LoadWildberriesWarehouseOrdersAsync(
            StoreProfile store,
            string apiKey,
            DateOnly from,
            DateOnly to,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (store.Marketplace != MarketplaceKind.Wildberries)
            throw new NotSupportedException(
                "Дозагрузка складских заказов поддерживается только для Wildberries.");
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException(
                $"Для магазина «{store.Name}» не сохранён API-ключ.");
        if (!MarketplaceHistoryPolicy.TryClamp(
                store, from, to,
                DateOnly.FromDateTime(DateTime.Today), out from, out to))
        {
            return [];
        }

        using var client = new WbApiClient(_httpClient);
        var orders = await client.GetSupplyOrdersRangeAsync(
            apiKey, from, to, cancellationToken: cancellationToken);
        return orders.Select(MapWarehouseOrder).ToArray();
    }

    /// <summary>
    /// Loads WB warehouse sales for the clamped period and maps them to snapshots, with returns
    /// given negative revenue.
    /// </summary>
    public async Task<IReadOnlyList<MarketplaceWarehouseSaleSnapshot>>
        LoadWildberriesWarehouseSalesAsync(
            StoreProfile store,
            string apiKey,
            DateOnly from,
            DateOnly to,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (store.Marketplace != MarketplaceKind.Wildberries)
            throw new NotSupportedException(
                "Дозагрузка складских продаж поддерживается только для Wildberries.");
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException(
                $"Для магазина «{store.Name}» не сохранён API-ключ.");
        if (!MarketplaceHistoryPolicy.TryClamp(
                store, from, to,
                DateOnly.FromDateTime(DateTime.Today), out from, out to))
        {
            return [];
        }

        using var client = new WbApiClient(_httpClient);
        var sales = await client.GetSupplySalesRangeAsync(
            apiKey, from, to, cancellationToken: cancellationToken);
        return sales.Select(MapWarehouseSale).ToArray();
    }

    /// <summary>
    /// Keeps the requested dates so that the returned snapshot reports them as From and To. The
    /// clamped dates actually loaded stay in SourceFrom and SourceTo, which the marketplace loaders
    /// fill.
    /// </summary>
    private async Task<MarketplaceRawAnalyticsSnapshot> LoadRawCoreAsync(
        StoreProfile store,
        string apiKey,
        DateOnly from,
        DateOnly to,
        bool includeWbFinance,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(store);
        var requestedFrom = from;
        var requestedTo = to;
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException(
                $"Для магазина «{store.Name}» не сохранён API-ключ.");
        if (!MarketplaceHistoryPolicy.TryClamp(
                store, from, to, DateOnly.FromDateTime(DateTime.Today),
                out from, out to))
        {
            // An empty snapshot is returned instead of an exception when the history policy leaves
            // no period to load.
            return EmptyRawSnapshot(store, requestedFrom, requestedTo);
        }

        var snapshot = store.Marketplace switch
        {
            MarketplaceKind.Wildberries => await LoadWildberriesRawAsync(
                store, apiKey, from, to, includeWbFinance, cancellationToken),
            MarketplaceKind.Ozon => await LoadOzonRawAsync(
                store, apiKey, from, to, cancellationToken),
            _ => throw new NotSupportedException(
                $"Маркетплейс {store.Marketplace} пока не поддерживается."),
        };
        // Overwrites only From and To. Every other field, including the source dates, stays as the
        // loader built it.
        return snapshot with
        {
            From = requestedFrom,
            To = requestedTo,
        };
    }

    private async Task<MarketplaceRawAnalyticsSnapshot> LoadWildberriesRawAsync(
        StoreProfile store,
        string token,
        DateOnly from,
        DateOnly to,
        bool includeFinance,
        CancellationToken cancellationToken)
    {
        using var client = new WbApiClient(_httpClient);
        // All five requests are started before any await so they run at the same time over the
        // same client.
        var funnelTask = client.GetSalesFunnelHistoryRangeAsync(token, from, to, null, cancellationToken);
        var warehouseOrdersTask = client.GetSupplyOrdersRangeAsync(token, from, to, null, cancellationToken);
        var warehouseSalesTask = client.GetSupplySalesRangeAsync(token, from, to, null, cancellationToken);
        // When finance is not wanted, completed empty tasks stand in so Task.WhenAll stays
        // uniform.
        var financeTask = includeFinance
            ? client.GetFinanceReportAsync(token, from, to, null, cancellationToken)
            : Task.FromResult<IReadOnlyList<RealizationRecord>>([]);
        var advertisingTask = includeFinance
            ? LoadWildberriesAdvertisingCoreAsync(client, store.Id, token, from, to, cancellationToken)
            : Task.FromResult<IReadOnlyList<MarketplaceAdvertisingExpenseSnapshot>>([]);
        // If any request fails, WhenAll rethrows and the awaits below are never reached. After it
        // succeeds, each await just reads a finished result.
        await Task.WhenAll(funnelTask, warehouseOrdersTask, warehouseSalesTask, financeTask, advertisingTask);
        var funnel = await funnelTask;
        var warehouseOrders = await warehouseOrdersTask;
        var warehouseSales = await warehouseSalesTask;
        var finance = await financeTask;
        var advertising = await advertisingTask;
        // Currency is detected from both funnel and finance codes. A single result is saved on the
        // store and becomes the fallback for blank codes.
        var detectedCurrency = StoreCurrencyPolicy.DetectSingle(
            funnel.Select(static item => item.CurrencyCode)
                .Concat(finance.Select(static item => item.SourceCurrencyCode)));
        if (detectedCurrency is not null)
            StoreCatalogService.UpdateDetectedCurrency(store.Id, detectedCurrency);
        var fallbackCurrencyCode = detectedCurrency ?? store.EffectiveCurrencyCode;
        // Collects the rate keys. Funnel days use the product currency or the fallback. Finance
        // rows use CurrencyCode, then SourceCurrencyCode, then the fallback, dated by
        // ResolveOperationDate with the period end. Only codes that need conversion remain,
        // without duplicates.
        var keys = funnel.SelectMany(product => product.Days.Select(day =>
                (CurrencyCode: StoreCurrencyPolicy.NormalizeOrDefault(
                    string.IsNullOrWhiteSpace(product.CurrencyCode)
                        ? fallbackCurrencyCode
                        : product.CurrencyCode),
                Date: day.Date)))
            .Concat(finance.Select(row =>
                (CurrencyCode: StoreCurrencyPolicy.NormalizeOrDefault(
                    string.IsNullOrWhiteSpace(row.CurrencyCode)
                        ? string.IsNullOrWhiteSpace(row.SourceCurrencyCode)
                            ? fallbackCurrencyCode
                            : row.SourceCurrencyCode
                        : row.CurrencyCode),
                    Date: WbCurrencyConverter.ResolveOperationDate(row, to))))
            .Where(key => CbrExchangeRateService.RequiresConversion(key.CurrencyCode))
            .Distinct()
            .ToArray();
        var rates = new List<MarketplaceCurrencyRateSnapshot>(keys.Length);
        // Rates are requested one after another, one per distinct key.
        foreach (var key in keys)
        {
            var rate = await _currencyService.GetRateAsync(
                key.CurrencyCode, key.Date, cancellationToken);
            // The stored currency code is the one the rate service returned, while the date is
            // taken from the key.
            rates.Add(new MarketplaceCurrencyRateSnapshot
            {
                CurrencyCode = rate.CurrencyCode,
                Date = key.Date,
                RublesPerUnit = rate.RublesPerUnit,
            });
        }

        // From and To here are the clamped dates; LoadRawCoreAsync later replaces them with the
        // requested ones.
        return new MarketplaceRawAnalyticsSnapshot
        {
            StoreId = store.Id,
            StoreName = store.Name,
            Marketplace = MarketplaceKind.Wildberries,
            From = from,
            To = to,
            SourceFrom = from,
            SourceTo = to,
            WbSalesFunnel = funnel,
            WbFinanceRows = finance,
            WbWarehouseOrders = warehouseOrders.Select(MapWarehouseOrder).ToArray(),
            WbWarehouseSales = warehouseSales.Select(MapWarehouseSale).ToArray(),
            WbAdvertisingExpenses = advertising,
            CurrencyRates = rates,
        };
    }

    /// <summary>
    /// Sale ids starting with R, in either case, are returns. Revenue is the absolute discounted
    /// price, made negative for returns: a price of 1,200 gives -1,200 for an R id and +1,200
    /// otherwise, whatever its sign in the source.
    /// </summary>
    private static MarketplaceWarehouseSaleSnapshot MapWarehouseSale(
        SupplySaleRecord sale)
    {
        var isReturn = sale.SaleId.StartsWith("R", StringComparison.OrdinalIgnoreCase);
        return new MarketplaceWarehouseSaleSnapshot
        {
            SaleId = sale.SaleId,
            Srid = sale.Srid,
            OccurredAt = sale.OccurredAt,
            ProductId = sale.NmId > 0
                ? sale.NmId.ToString(CultureInfo.InvariantCulture)
                : "",
            VendorCode = sale.VendorCode,
            Barcode = sale.Barcode,
            TechSize = sale.TechSize,
            WarehouseName = sale.WarehouseName,
            IsReturn = isReturn,
            Revenue = (isReturn ? -1m : 1m) * Math.Abs(sale.PriceWithDiscount),
        };
    }

    /// <summary>
    /// Copies the order fields one to one. Only the product id is derived, and it is left empty
    /// when nmId is not positive.
    /// </summary>
    private static MarketplaceWarehouseOrderSnapshot MapWarehouseOrder(
        SupplyOrderRecord order)
    {
        return new MarketplaceWarehouseOrderSnapshot
        {
            Srid = order.Srid,
            OrderedAt = order.OrderedAt,
            ProductId = order.NmId > 0 ? order.NmId.ToString(CultureInfo.InvariantCulture) : "",
            VendorCode = order.VendorCode,
            Barcode = order.Barcode,
            TechSize = order.TechSize,
            WarehouseName = order.WarehouseName,
            CountryName = order.CountryName,
            FederalDistrictName = order.FederalDistrictName,
            RegionName = order.RegionName,
            IsCancelled = order.IsCancelled,
            PriceWithDiscount = order.PriceWithDiscount,
            SppPercent = order.SppPercent,
        };
    }

    /// <summary>
    /// Loads the campaign list and the expense history at the same time. Statistics are then
    /// requested only for campaigns whose status is 7, 9 or 11 and whose id is positive, with
    /// duplicates removed.
    /// </summary>
    private async Task<IReadOnlyList<MarketplaceAdvertisingExpenseSnapshot>>
        LoadWildberriesAdvertisingCoreAsync(
        WbApiClient client,
        string storeId,
        string token,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken)
    {
        var campaignsTask = client.GetPromotionCampaignsAsync(token, cancellationToken);
        var expensesTask = _wbPromotionStatistics.GetExpensesRangeAsync(
            client, storeId, token, from, to, cancellationToken);
        await Task.WhenAll(campaignsTask, expensesTask);
        var campaigns = await campaignsTask;
        var expenses = await expensesTask;
        var ids = campaigns
            .Where(campaign => campaign.Status is 7 or 9 or 11)
            .Select(campaign => campaign.Id)
            .Where(id => id > 0)
            .Distinct()
            .ToArray();
        // When no campaign qualifies, the statistics request is skipped and an empty list is used.
        var statistics = ids.Length == 0
            ? []
            : await _wbPromotionStatistics.GetRangeAsync(
                client, storeId, token, ids, from, to, DateTimeOffset.Now, cancellationToken);
        // Statistics and expenses are combined into snapshots for the period by
        // MarketplaceAdvertisingExpenseSnapshotBuilder.
        return MarketplaceAdvertisingExpenseSnapshotBuilder.Build(
            statistics, expenses, from, to);
    }

    /// <summary>
    /// Runs the same accrual and monthly analytics steps as the Ozon metrics load, but stops at the
    /// per-key inputs. It also keeps the raw analytics pages, accrual pages, type list, paid
    /// storage rows and rates in the snapshot.
    /// </summary>
    private async Task<MarketplaceRawAnalyticsSnapshot> LoadOzonRawAsync(
        StoreProfile store,
        string apiKey,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(store.ClientId))
        {
            throw new InvalidOperationException(
                $"Для Ozon-магазина «{store.Name}» не указан Client-Id.");
        }

        var financeResult = await LoadOzonFinanceAsync(
            store, apiKey, from, to, cancellationToken);
        if (financeResult.CurrencyCode is not null)
            StoreCatalogService.UpdateDetectedCurrency(store.Id, financeResult.CurrencyCode);
        var finance = financeResult.Aggregates;
        var analyticsCurrencyCode = financeResult.CurrencyCode
            ?? store.EffectiveCurrencyCode;
        var analytics = new Dictionary<OzonFinanceKey, OzonAnalyticsPeriodRow>();
        // Collects the body of every analytics page across all month segments, in request order.
        var analyticsPayloads = new List<string>();
        var today = DateOnly.FromDateTime(DateTime.Today);
        var analyticsFrom = today.AddMonths(-OzonAnalyticsHistoryMonths);
        var analyticsStart = from > analyticsFrom ? from : analyticsFrom;
        // Analytics is skipped when the period ends before the three-month window starts, leaving
        // only finance-driven inputs.
        if (to >= analyticsStart)
        {
            foreach (var (segmentFrom, segmentTo) in MonthSegments(analyticsStart, to))
            {
                foreach (var row in await LoadOzonAnalyticsAsync(
                             store, apiKey, segmentFrom, segmentTo,
                             cancellationToken, analyticsPayloads))
                {
                    var revenue = row.Revenue;
                    if (CbrExchangeRateService.RequiresConversion(
                        analyticsCurrencyCode))
                    {
                        var rate = await _currencyService.GetRateAsync(
                            analyticsCurrencyCode, segmentTo, cancellationToken);
                        revenue *= rate.RublesPerUnit;
                    }

                    analytics[new OzonFinanceKey(
                        OzonAccrualIngest.NormalizeSku(row.ProductId),
                        row.PeriodStart.Year, row.PeriodStart.Month)] =
                        row with { Revenue = revenue };
                }
            }
        }
        // Same key union and ordering as the metrics path, so both produce inputs in the same
        // order.
        var inputs = analytics.Keys.Concat(finance.Keys)
            .Distinct()
            .OrderBy(key => key.Year)
            .ThenBy(key => key.Month)
            .ThenBy(key => key.Sku, StringComparer.OrdinalIgnoreCase)
            .Select(key => BuildOzonRawInput(store, key, analytics, finance))
            .ToArray();
        return new MarketplaceRawAnalyticsSnapshot
        {
            StoreId = store.Id,
            StoreName = store.Name,
            Marketplace = MarketplaceKind.Ozon,
            From = from,
            To = to,
            SourceFrom = from,
            SourceTo = to,
            CurrencyRates = financeResult.CurrencyRates,
            OzonInputs = inputs,
            OzonPaidStorage = financeResult.StorageRows,
            OzonAnalyticsPayloads = analyticsPayloads,
            OzonFinancePayloads = financeResult.RawPayloads,
            OzonAccrualTypesPayload = financeResult.AccrualTypesPayload,
        };
    }

    /// <summary>
    /// Looks up a key in both dictionaries and passes whatever is found, or null, to
    /// BuildOzonInput.
    /// </summary>
    private static OzonProfitabilityInput BuildOzonRawInput(
        StoreProfile store,
        OzonFinanceKey key,
        IReadOnlyDictionary<OzonFinanceKey, OzonAnalyticsPeriodRow> analytics,
        IReadOnlyDictionary<OzonFinanceKey, OzonFinanceAggregate> finance)
    {
        analytics.TryGetValue(key, out var analytic);
        finance.TryGetValue(key, out var financial);
        return BuildOzonInput(store, key, analytic, financial);
    }

    /// <summary>
    /// Uses the requested dates for both the reported and the source period, since nothing was
    /// loaded.
    /// </summary>
    private static MarketplaceRawAnalyticsSnapshot EmptyRawSnapshot(
        StoreProfile store,
        DateOnly from,
        DateOnly to) => new()
    {
        StoreId = store.Id,
        StoreName = store.Name,
        Marketplace = store.Marketplace,
        From = from,
        To = to,
        SourceFrom = from,
        SourceTo = to,
    };

    /// <summary>
    /// Shape of the analytics response. The defaults leave Result and Data non-null when those
    /// properties are absent from the JSON.
    /// </summary>
    private sealed record OzonAnalyticsResponse
    {
        public OzonAnalyticsResult Result { get; init; } = new();
    }

    private sealed record OzonAnalyticsResult
    {
        public List<OzonAnalyticsRow> Data { get; init; } = [];
    }

    private sealed record OzonAnalyticsRow
    {
        public List<OzonDimension> Dimensions { get; init; } = [];
        /// <summary>
        /// Metrics are kept as raw JSON elements so ParseDecimal can accept both numbers and
        /// numeric strings.
        /// </summary>
        public List<JsonElement> Metrics { get; init; } = [];
    }

    private sealed record OzonDimension
    {
        public string? Id { get; init; }
        public string? Name { get; init; }
    }

    /// <summary>
    /// Everything one accrual load produces: monthly aggregates, the detected currency, raw pages,
    /// the type list, paid storage rows and the rates used for conversion.
    /// </summary>
    private sealed record OzonFinanceLoadResult(
        IReadOnlyDictionary<OzonFinanceKey, OzonFinanceAggregate> Aggregates,
        string? CurrencyCode,
        IReadOnlyList<string>? RawPayloads,
        string? AccrualTypesPayload,
        IReadOnlyList<OzonPaidStorageRecord>? StorageRows,
        IReadOnlyList<MarketplaceCurrencyRateSnapshot>? CurrencyRates);

    /// <summary>
    /// One SKU's analytics for one month segment, with PeriodStart on the first of that month. Only
    /// Orders, Units and Revenue are filled when rows are parsed.
    /// </summary>
    private sealed record OzonAnalyticsPeriodRow
    {
        public string ProductId { get; init; } = "";
        public string ProductName { get; init; } = "";
        public DateOnly PeriodStart { get; init; }
        public int Orders { get; init; }
        public int Units { get; init; }
        public int Buyouts { get; init; }
        public int Returns { get; init; }
        public int Cancellations { get; init; }
        public decimal Revenue { get; init; }
    }

    /// <summary>
    /// Treats product ids as equal regardless of case and dates as equal by value. The hash uses
    /// the case-insensitive string hash so it agrees with Equals.
    /// </summary>
    private sealed class ProductDateComparer : IEqualityComparer<(string ProductId, DateOnly Date)>
    {
        public static ProductDateComparer Instance { get; } = new();
        public bool Equals((string ProductId, DateOnly Date) x, (string ProductId, DateOnly Date) y)
            => x.Date == y.Date
                && string.Equals(x.ProductId, y.ProductId, StringComparison.OrdinalIgnoreCase);
        public int GetHashCode((string ProductId, DateOnly Date) value)
            => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(value.ProductId), value.Date);
    }
}
