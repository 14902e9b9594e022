/*
 * Builds a profitability report for one store and date range from data already saved locally for
 * Wildberries or Ozon. CalculateAsync sends Ozon stores to CalculateOzonAsync, handles Wildberries
 * itself and throws for any other marketplace. Both paths put the dates in order, call
 * RequestAsync on the analytics store for the period, and then read whatever snapshot it holds.
 * The Wildberries path can fall back to the operational snapshot, converts amounts to rubles from
 * snapshot rates and calls ProfitabilityCalculator. The Ozon path runs
 * OzonExcelProfitabilityCalculator and maps its metrics into the same row and totals shapes, and
 * both attach a status message.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Profitability;

/// <summary>
/// Keeps no per-request state; the one calculator instance is reused for every call.
/// </summary>
public sealed class ProfitabilityDatabaseService
{
    private readonly MarketplaceAnalyticsStore _analyticsStore;
    private readonly WbPaidStorageHistoryStore _paidStorageStore;
    private readonly OperationalSnapshotService _operationalStore;
    /// <summary>
    /// Optional; when it is null, the Ozon context is used as built, with no supply-cost step.
    /// </summary>
    private readonly OzonSupplyCostContextService? _ozonSupplyCosts;
    private readonly ProfitabilityCalculator _calculator = new();

    public ProfitabilityDatabaseService(
        MarketplaceAnalyticsStore analyticsStore,
        WbPaidStorageHistoryStore paidStorageStore,
        OperationalSnapshotService operationalStore,
        OzonSupplyCostContextService? ozonSupplyCosts = null)
    {
        _analyticsStore = analyticsStore;
        _paidStorageStore = paidStorageStore;
        _operationalStore = operationalStore;
        _ozonSupplyCosts = ozonSupplyCosts;
    }

    /// <summary>
    /// Throws ArgumentNullException for a null request and InvalidOperationException for a
    /// marketplace other than Ozon or Wildberries; every later step uses the ordered from/to pair,
    /// not the raw request dates.
    /// </summary>
    public async Task<ProfitabilityDatabaseResult> CalculateAsync(ProfitabilityDatabaseRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Store.Marketplace == MarketplaceKind.Ozon)
            return await CalculateOzonAsync(request, cancellationToken).ConfigureAwait(false);
        if (request.Store.Marketplace != MarketplaceKind.Wildberries)
            throw new InvalidOperationException("Раздел прибыльности поддерживает данные Wildberries и Ozon.");
        var from = request.From;
        var to = request.To;
        // A reversed range is swapped, so a request from the 10th to the 3rd is read as the 3rd to
        // the 10th.
        if (from > to)
            (from, to) = (to, from);
        // Awaited before any read, so the reads below run only after the period has been requested
        // with the current UTC time.
        await _analyticsStore.RequestAsync(
                request.Store,
                from,
                to,
                DateTimeOffset.UtcNow,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        var analyticsTask = _analyticsStore.ReadAsync(request.Store, from, to, cancellationToken);
        var operationalTask = _operationalStore.LoadWildberriesSourceAsync<WbApiRefreshSnapshot>(request.Store.Id, cancellationToken);
        // When paid storage is excluded, an already completed empty history stands in, so the
        // WhenAll below still waits on three tasks.
        var paidStorageTask = request.IncludePaidStorage
            ? _paidStorageStore.LoadAsync(request.Store.Id, from, to, cancellationToken)
            : Task.FromResult(new WbPaidStorageHistory());
        // All three loads run at once; the awaits that follow only unwrap tasks that have already
        // finished.
        await Task.WhenAll(analyticsTask, operationalTask, paidStorageTask).ConfigureAwait(false);
        var analytics = await analyticsTask.ConfigureAwait(false);
        var raw = analytics.RawSnapshot;
        var operational = await operationalTask.ConfigureAwait(false);
        // A missing raw snapshot yields an empty finance list rather than null.
        var finance = raw?.WbFinanceRows ?? Array.Empty<RealizationRecord>();
        // The operational snapshot is used only when its finance range equals the requested range
        // exactly; a snapshot covering a wider or shifted range is ignored, and a null snapshot
        // makes the check false.
        if (finance.Count == 0 &&
            operational?.FinanceFrom == from &&
            operational.FinanceTo == to)
        {
            finance = operational.Finance ?? Array.Empty<RealizationRecord>();
        }

        // The range end is the fallback date for rows whose own operation date cannot be resolved.
        var convertedFinance = ConvertFinanceToRubles(finance, raw, request.Store, to);
        IReadOnlyList<PaidStorageRecord> paidStorage = Array.Empty<PaidStorageRecord>();
        // Paid storage is read only when there are finance rows, so a period without finance gets
        // no storage even if it was requested; the same exact-range fallback applies.
        if (request.IncludePaidStorage && convertedFinance.Count > 0)
        {
            paidStorage = (await paidStorageTask.ConfigureAwait(false)).Rows;
            if (paidStorage.Count == 0 &&
                operational?.PaidStorageFrom == from &&
                operational.PaidStorageTo == to)
            {
                paidStorage = operational.PaidStorage ?? Array.Empty<PaidStorageRecord>();
            }
            paidStorage = ConvertStorageToRubles(paidStorage, raw, request.Store);
        }

        // Products come from the operational snapshot; with no snapshot the catalog is empty.
        var catalog = MapCatalog(operational?.Products ?? Array.Empty<Domain.SupplyExcel.SupplyProductCard>());
        var report = _calculator.Calculate(
            convertedFinance,
            request.UnitCosts,
            ExternalExpenseAllocationPolicy.ForStore(request.ExternalExpenses, request.Store.Id),
            paidStorage,
            request.Settings,
            catalog);
        // Prefers the analytics completion time, then the latest operational refresh, otherwise
        // null.
        var updatedAt = analytics.CompletedAt ?? LatestRefresh(operational);
        // HasFinanceData counts finance rows before conversion, including rows taken from the
        // operational fallback.
        return new ProfitabilityDatabaseResult
        {
            Report = report,
            HasFinanceData = finance.Count > 0,
            UpdatedAt = updatedAt,
            Message = BuildMessage(analytics, finance.Count > 0)
        };
    }

    /// <summary>
    /// Unlike the Wildberries path, Ozon reads only the analytics snapshot, with no operational
    /// fallback and no currency conversion.
    /// </summary>
    private async Task<ProfitabilityDatabaseResult> CalculateOzonAsync(ProfitabilityDatabaseRequest request, CancellationToken cancellationToken)
    {
        var from = request.From;
        var to = request.To;
        if (from > to)
            (from, to) = (to, from);
        await _analyticsStore.RequestAsync(
                request.Store,
                from,
                to,
                DateTimeOffset.UtcNow,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        var analytics = await _analyticsStore.ReadAsync(request.Store, from, to, cancellationToken).ConfigureAwait(false);
        var inputs = analytics.RawSnapshot?.OzonInputs ?? Array.Empty<OzonProfitabilityInput>();
        // The external-expense allocation basis is derived from the same inputs that are
        // calculated below.
        var context = new MarketplaceProfitabilityContext
        {
            UnitCosts = request.UnitCosts,
            ExternalExpenses = ExternalExpenseAllocationPolicy.ForStore(request.ExternalExpenses, request.Store.Id),
            Settings = request.Settings,
            ExternalExpenseAllocationBasis = OzonExcelProfitabilityCalculator.BuildExternalExpenseAllocationBasis(inputs)
        };
        // The supply-cost service returns the context to use, which replaces the one built above.
        if (_ozonSupplyCosts is not null)
            context = await _ozonSupplyCosts.ApplyAsync(request.Store, context, cancellationToken).ConfigureAwait(false);
        var metrics = OzonExcelProfitabilityCalculator.Calculate(inputs, context);
        var rows = metrics.Select(MapOzonRow).ToArray();
        var report = new ProfitabilityReport
        {
            Items = rows,
            Totals = BuildOzonTotals(metrics),
            SourceRows = inputs.Count,
            MissingCostRows = metrics.Count(metric => !metric.HasUnitCost)
        };
        return new ProfitabilityDatabaseResult
        {
            Report = report,
            HasFinanceData = inputs.Count > 0,
            UpdatedAt = analytics.CompletedAt,
            Message = BuildMessage(analytics, inputs.Count > 0)
        };
    }

    /// <summary>
    /// Vendor code falls back to the product id when the article is blank. Average price and cost
    /// rate return zero instead of dividing by zero, and buyout rate is buyouts over units, so 8
    /// buyouts of 10 units gives 0.8.
    /// </summary>
    private static ProfitabilityResultRow MapOzonRow(MarketplaceProductMetric metric)
    {
        return new ProfitabilityResultRow
        {
            VendorCode = FirstNotEmpty(metric.Article, metric.ProductId),
            Title = metric.ProductName,
            BrandName = metric.Brand,
            Category = metric.Category,
            NmIds = metric.ProductId,
            PhotoUrl = metric.PhotoUrl,
            SoldUnits = metric.Buyouts,
            ReturnedUnits = metric.Returns,
            CancellationUnits = metric.Cancellations,
            NetUnits = metric.SalesUnits,
            Revenue = metric.Revenue,
            SalesAmount = metric.SalesAmount,
            ReturnAmount = metric.ReturnAmount,
            RealizationAmount = metric.RealizationAmount,
            AverageSalePrice = metric.SalesUnits == decimal.Zero ? decimal.Zero : metric.Revenue / metric.SalesUnits,
            BuyoutRate = metric.Units > 0 ? (decimal)metric.Buyouts / metric.Units : decimal.Zero,
            PaymentToAccount = metric.Payout,
            Commission = metric.Commission,
            FactCommission = metric.FactCommission,
            Acquiring = metric.Acquiring,
            Logistics = metric.Logistics,
            Storage = metric.Storage,
            Deductions = metric.Deductions,
            AdvertisingExpenses = metric.Advertising,
            UtilizationDeduction = metric.UtilizationDeduction,
            CompensationWithPoints = metric.CompensationWithPoints,
            CompensationWithoutPoints = metric.CompensationWithoutPoints,
            CostOfGoods = metric.CostOfGoods,
            UnitCost = metric.UnitCost,
            CostRate = metric.Revenue == decimal.Zero ? decimal.Zero : metric.CostOfGoods / metric.Revenue,
            ExternalExpenses = metric.ExternalExpenses,
            Vat = metric.Vat,
            Usn = metric.Usn,
            Tax = metric.Tax,
            TaxBase = metric.TaxBase,
            Profit = metric.Profit,
            ProfitPerUnit = metric.ProfitPerUnit,
            Margin = metric.Margin,
            Roi = metric.Roi
        };
    }

    /// <summary>
    /// Margin is profit over revenue, and ROI is profit over cost of goods plus external expenses
    /// minus self-buyout expenses; with cost 1000, external 200, self-buyout 100 and profit 330,
    /// the base is 1100 and ROI is 0.3. Zero denominators give zero.
    /// </summary>
    private static ProfitabilityTotals BuildOzonTotals(IReadOnlyList<MarketplaceProductMetric> metrics)
    {
        var revenue = metrics.Sum(metric => metric.Revenue);
        var cost = metrics.Sum(metric => metric.CostOfGoods);
        var external = metrics.Sum(metric => metric.ExternalExpenses);
        var profit = metrics.Sum(metric => metric.Profit);
        var net = metrics.Sum(metric => metric.SalesUnits);
        var advertising = metrics.Sum(metric => metric.Advertising);
        var selfBuyoutExpenses = metrics.Sum(metric => metric.SelfBuyoutExpenses);
        var cogsBase = cost + external - selfBuyoutExpenses;
        return new ProfitabilityTotals
        {
            SoldUnits = metrics.Sum(metric => (decimal)metric.Buyouts),
            ReturnedUnits = metrics.Sum(metric => (decimal)metric.Returns),
            Revenue = revenue,
            AverageCheck = net == decimal.Zero ? decimal.Zero : revenue / net,
            PaymentToAccount = metrics.Sum(metric => metric.Payout),
            Commission = metrics.Sum(metric => metric.Commission),
            Acquiring = metrics.Sum(metric => metric.Acquiring),
            Logistics = metrics.Sum(metric => metric.Logistics),
            Storage = metrics.Sum(metric => metric.Storage),
            Deductions = metrics.Sum(metric => metric.Deductions),
            CostOfGoods = cost,
            ExternalExpenses = external,
            AdvertisingExpenses = advertising,
            Vat = metrics.Sum(metric => metric.Vat),
            Usn = metrics.Sum(metric => metric.Usn),
            Tax = metrics.Sum(metric => metric.Tax),
            Profit = profit,
            Margin = revenue == decimal.Zero ? decimal.Zero : profit / revenue,
            Roi = cogsBase == decimal.Zero ? decimal.Zero : profit / cogsBase,
            NetUnits = net
        };
    }

    /// <summary>
    /// Each row's currency is its CurrencyCode, else its SourceCurrencyCode, else the store's
    /// effective currency, normalized with RUB as the default.
    /// </summary>
    private static IReadOnlyList<RealizationRecord> ConvertFinanceToRubles(
        IReadOnlyCollection<RealizationRecord> rows,
        MarketplaceRawAnalyticsSnapshot? raw,
        StoreProfile store,
        DateOnly fallbackDate)
    {
        return rows.Select(row =>
        {
            var source = StoreCurrencyPolicy.NormalizeOrDefault(
                string.IsNullOrWhiteSpace(row.CurrencyCode)
                    ? string.IsNullOrWhiteSpace(row.SourceCurrencyCode)
                        ? store.EffectiveCurrencyCode
                        : row.SourceCurrencyCode
                    : row.CurrencyCode,
                "RUB");
            // Rows that need no conversion keep their amounts but are marked RUB, with the source
            // currency recorded and rate 1.
            if (!CbrExchangeRateService.RequiresConversion(source))
            {
                return row with
                {
                    CurrencyCode = "RUB",
                    SourceCurrencyCode = source,
                    CurrencyRate = decimal.One
                };
            }

            // The rate is looked up for the row's operation date, falling back to the row's own
            // CurrencyRate and then to 1.
            var date = WbCurrencyConverter.ResolveOperationDate(row, fallbackDate);
            var rate = ResolveRate(raw, source, date, row.CurrencyRate);
            return WbCurrencyConverter.ToRubles(row, new CurrencyRate(source, date, date, rate));
        }).ToArray();
    }

    /// <summary>
    /// Uses the store currency for every row and converts only WarehousePrice, with rate 1 as the
    /// fallback when no snapshot rate is found.
    /// </summary>
    private static IReadOnlyList<PaidStorageRecord> ConvertStorageToRubles(
        IReadOnlyCollection<PaidStorageRecord> rows,
        MarketplaceRawAnalyticsSnapshot? raw,
        StoreProfile store)
    {
        var code = StoreCurrencyPolicy.NormalizeOrDefault(store.EffectiveCurrencyCode, "RUB");
        if (!CbrExchangeRateService.RequiresConversion(code))
            return rows.ToArray();
        return rows.Select(row => row with
        {
            WarehousePrice = row.WarehousePrice * ResolveRate(raw, code, row.Date, decimal.One)
        }).ToArray();
    }

    /// <summary>
    /// Picks the snapshot rate for the currency whose date is nearest in days; with rates on day 1
    /// and day 5 and a target of day 4, day 5 wins, and ties keep snapshot order. A null snapshot
    /// or a non-positive rate gives the fallback, and a non-positive fallback gives 1.
    /// </summary>
    private static decimal ResolveRate(
        MarketplaceRawAnalyticsSnapshot? raw,
        string currencyCode,
        DateOnly date,
        decimal fallback)
    {
        if (raw is null)
            return fallback > 0m ? fallback : decimal.One;
        var rate = raw.CurrencyRates
            .Where(item => string.Equals(StoreCurrencyPolicy.NormalizeOrDefault(item.CurrencyCode, "RUB"), currencyCode, StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => Math.Abs(item.Date.DayNumber - date.DayNumber))
            .FirstOrDefault();
        return rate is { RublesPerUnit: > 0m } ? rate.RublesPerUnit : fallback > 0m ? fallback : decimal.One;
    }

    /// <summary>
    /// Skips products with a non-positive NmId; each size uses TechSize when present, otherwise
    /// WbSize.
    /// </summary>
    private static IReadOnlyList<ProfitabilityCatalogProduct> MapCatalog(IReadOnlyCollection<Domain.SupplyExcel.SupplyProductCard> products) =>
        products
            .Where(product => product.NmId > 0)
            .Select(product => new ProfitabilityCatalogProduct
            {
                NmId = product.NmId,
                PhotoUrl = product.PhotoUrl,
                Variants = product.Sizes.Select(size => new ProfitabilityCatalogVariant
                {
                    Size = FirstNotEmpty(size.TechSize, size.WbSize),
                    Barcodes = size.Barcodes
                }).ToArray()
            })
            .ToArray();

    /// <summary>
    /// Returns null when there is no snapshot or its refresh map is empty, otherwise the latest
    /// refresh time in it.
    /// </summary>
    private static DateTimeOffset? LatestRefresh(WbApiRefreshSnapshot? source)
    {
        if (source?.RefreshedAt.Count > 0 != true)
            return null;
        return source.RefreshedAt.Values.Max();
    }

    /// <summary>
    /// With finance data the message adds the completion time in local time when there is one;
    /// without it, the text depends on the sync state, and Failed includes the stored error.
    /// </summary>
    private static string BuildMessage(MarketplaceAnalyticsPeriod analytics, bool hasFinance)
    {
        if (hasFinance)
            return "Расчёт выполнен по данным SQLite." +
                   (analytics.CompletedAt is null ? "" : $" База обновлена {analytics.CompletedAt.Value.ToLocalTime():dd.MM.yyyy HH:mm}.");
        return analytics.State switch
        {
            MarketplaceAnalyticsSyncState.Pending or MarketplaceAnalyticsSyncState.Running =>
                "В SQLite пока нет финансов за выбранный период. Фоновая синхронизация уже поставила период в очередь.",
            MarketplaceAnalyticsSyncState.Failed =>
                "В SQLite нет финансов за выбранный период. Последняя ошибка фоновой синхронизации: " + analytics.Error,
            _ => "В SQLite пока нет финансов за выбранный период. Дождитесь фоновой синхронизации."
        };
    }

    /// <summary>
    /// Returns the first value that is not blank, trimmed, or an empty string when all are blank.
    /// </summary>
    private static string FirstNotEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
}
