/*
 * Builds an operational product report for one store and date range from stored analytics, API
 * snapshots and a set of optional history stores, then optionally saves it as a snapshot.
 * LoadCoreAsync computes unit economics from the raw analytics and branches: Wildberries stores go
 * through BuildWildberriesAsync, and every other marketplace goes through BuildMarketplaceAsync.
 * The shared loop then adds the period, reference history, seller price observations and a
 * fallback unit cost to each row. Receipt and storage days are attached last. On Ozon, SKUs,
 * barcodes and offer codes are folded into one model key through the catalog map, so every lookup
 * into stocks, transit, advertising and sales uses that key.
 */
using SelmeBex.Domain.Integrations;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.Supplies;
using SelmeBex.Domain.SupplyExcel;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Persistence;
using SelmeBex.Services.Advertising;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.MarketplaceReferences;
using SelmeBex.Services.Supplies;
using SelmeBex.Services.Warehouse;
using System.Globalization;

namespace SelmeBex.Services.Operational;

/// <summary>
/// Holds three required stores and ten optional ones. When any optional store is null, the source
/// it feeds is skipped or replaced by an empty or fallback value, and the report is still built.
/// </summary>
public sealed class OperationalDatabaseReportService
{
    private readonly MarketplaceAnalyticsStore _analyticsStore;
    private readonly OperationalSnapshotService _snapshotStore;
    private readonly UserPreferencesService _preferencesService;
    /// <summary>
    /// The calculator is created per service instance and is not injected; it turns products,
    /// stocks, funnel data and economics into report rows.
    /// </summary>
    private readonly OperationalReportCalculator _calculator = new();
    private readonly MarketplaceDailyMetricsStore? _dailyMetricsStore;
    private readonly SupplyAcceptanceSqliteStore? _acceptanceStore;
    private readonly WbPaidStorageHistoryStore? _paidStorageStore;
    private readonly OzonAdvertisingDatabaseService? _ozonAdvertisingStore;
    private readonly MarketplaceProductCatalogService? _catalogService;
    private readonly MarketplaceReferenceDataStore? _referenceStore;
    private readonly WbDailyStockHistoryStore? _wbStockHistory;
    private readonly MarketplaceSellerPriceHistoryStore? _priceHistory;
    private readonly OzonSupplyCostContextService? _ozonSupplyCosts;
    private readonly OzonDeliveryStore? _ozonDeliveries;

    /// <summary>
    /// References are stored as given. No null checks are made here, so a null required store fails
    /// only when it is first used.
    /// </summary>
    public OperationalDatabaseReportService(
        MarketplaceAnalyticsStore analyticsStore,
        OperationalSnapshotService snapshotStore,
        UserPreferencesService preferencesService,
        MarketplaceDailyMetricsStore? dailyMetricsStore = null,
        SupplyAcceptanceSqliteStore? acceptanceStore = null,
        WbPaidStorageHistoryStore? paidStorageStore = null,
        OzonAdvertisingDatabaseService? advertisingDatabaseService = null,
        MarketplaceProductCatalogService? productCatalogService = null,
        MarketplaceReferenceDataStore? referenceStore = null,
        WbDailyStockHistoryStore? wbDailyStockHistoryStore = null,
        MarketplaceSellerPriceHistoryStore? sellerPriceHistoryStore = null,
        OzonSupplyCostContextService? supplyCostContextService = null,
        OzonDeliveryStore? deliveryEvidenceStore = null)
    {
        _analyticsStore = analyticsStore;
        _snapshotStore = snapshotStore;
        _preferencesService = preferencesService;
        _dailyMetricsStore = dailyMetricsStore;
        _acceptanceStore = acceptanceStore;
        _paidStorageStore = paidStorageStore;
        _ozonAdvertisingStore = advertisingDatabaseService;
        _catalogService = productCatalogService;
        _referenceStore = referenceStore;
        _wbStockHistory = wbDailyStockHistoryStore;
        _priceHistory = sellerPriceHistoryStore;
        _ozonSupplyCosts = supplyCostContextService;
        _ozonDeliveries = deliveryEvidenceStore;
    }

    /// <summary>
    /// Returns the last saved report for the store straight from the snapshot store, with no
    /// recalculation.
    /// </summary>
    public Task<OperationalStoredReport?> LoadLatestAsync(string storeId, CancellationToken cancellationToken = default)
        => _snapshotStore.LoadLatestReportAsync(storeId, cancellationToken);

    /// <summary>
    /// Runs the whole build on the thread pool. Because the token is also passed to Task.Run, a
    /// token that is already cancelled cancels the task before LoadCoreAsync starts.
    /// </summary>
    public Task<OperationalStoredReport> LoadAsync(
        StoreProfile store,
        DateOnly from,
        DateOnly to,
        bool persist = true,
        CancellationToken cancellationToken = default)
        => Task.Run(() => LoadCoreAsync(store, from, to, persist, cancellationToken), cancellationToken);

    private async Task<OperationalStoredReport> LoadCoreAsync(
        StoreProfile store,
        DateOnly from,
        DateOnly to,
        bool persist,
        CancellationToken cancellationToken)
    {
        // A null store throws here, before any store is read.
        ArgumentNullException.ThrowIfNull(store);
        // A reversed range is swapped so that all later code can rely on from <= to; for example,
        // 10 to 3 becomes 3 to 10. HasReconciledAllSkuSpend depends on this to walk the days.
        if (from > to)
        {
            (from, to) = (to, from);
        }

        // The saved report for this exact range is read up front. Its only later use is as a
        // fallback capture time at the end.
        OperationalStoredReport? stored = await _snapshotStore.LoadReportAsync(store.Id, from, to, cancellationToken).ConfigureAwait(false);
        MarketplaceAnalyticsPeriod period = await _analyticsStore.ReadAsync(store, from, to, cancellationToken).ConfigureAwait(false);
        // When the analytics period has no raw snapshot, a snapshot carrying only the store
        // identity and the range is used, so the calculator below still gets an object to work on.
        MarketplaceRawAnalyticsSnapshot raw = period.RawSnapshot ?? new MarketplaceRawAnalyticsSnapshot
        {
            StoreId = store.Id,
            StoreName = store.Name,
            Marketplace = store.Marketplace,
            From = from,
            To = to
        };
        UserPreferences preferences = await _preferencesService.LoadAsync().ConfigureAwait(false);
        // The profitability context is built for a one-store list, so SettingsFor(store.Id) below
        // finds this store's settings, including the tax rate.
        MarketplaceProfitabilityContext context = await MarketplaceProfitabilityContextFactory.CreateAsync(preferences, [store]).ConfigureAwait(false);
        // Only Ozon stores get the supply cost context applied. It returns a replacement context,
        // which every later step then uses.
        if (_ozonSupplyCosts is not null && store.Marketplace == MarketplaceKind.Ozon)
        {
            context = await _ozonSupplyCosts.ApplyAsync(store, context, cancellationToken).ConfigureAwait(false);
        }

        // Economics are computed once, before the branch, so both builders get the same metrics.
        // The Ozon builder remaps them to model keys itself.
        IReadOnlyList<MarketplaceProductMetric> economics = MarketplaceRawAnalyticsCalculator.Calculate(raw, context);
        // Reference economics are passed to both builders and to Enrich as an empty collection.
        IReadOnlyCollection<MarketplaceProductMetric> referenceEconomics = [];
        // The newest saved report for the store, whatever its range, becomes the previous
        // snapshot, using its own capture time. It is also passed on as the stock fallback for the
        // non-Wildberries path.
        OperationalStoredReport? latest = await _snapshotStore.LoadLatestReportAsync(store.Id, cancellationToken).ConfigureAwait(false);
        OperationalSnapshot? previous = latest is null ? null : OperationalReportCalculator.CreateSnapshot(latest.Report, latest.CapturedAt);

        // Wildberries is the only marketplace with its own builder. Every other kind, Ozon
        // included, uses BuildMarketplaceAsync. Both receive the tax rate from this store's
        // settings.
        OperationalReport report = store.Marketplace == MarketplaceKind.Wildberries
            ? await BuildWildberriesAsync(
                store,
                from,
                to,
                raw,
                period.CompletedAt,
                economics,
                referenceEconomics,
                previous,
                context.SettingsFor(store.Id).TaxRate,
                latest,
                cancellationToken).ConfigureAwait(false)
            : await BuildMarketplaceAsync(
                store,
                from,
                to,
                economics,
                referenceEconomics,
                previous,
                context.SettingsFor(store.Id).TaxRate,
                latest,
                cancellationToken).ConfigureAwait(false);

        // The model map is rebuilt here because the reference reader needs its metrics remapped
        // the same way as the rows. For non-Ozon stores it is null, and RemapToModels returns the
        // metrics unchanged.
        IReadOnlyDictionary<string, OzonModelRef>? models = OzonModelMap(store);
        IReadOnlyDictionary<string, IReadOnlyList<OperationalEconomicsReference>> references =
            await OperationalReferenceHistoryReader.ReadAsync(
                _analyticsStore,
                store,
                from,
                to,
                context,
                report.Rows,
                metrics => RemapToModels(metrics, models),
                cancellationToken).ConfigureAwait(false);
        // Seller price observations are per product. Without the history store every row gets an
        // empty list below.
        IReadOnlyDictionary<string, IReadOnlyList<OperationalSellerPriceObservation>>? sellerObservations =
            _priceHistory is null ? null : await _priceHistory.LoadAsync(store.Id, from, to, cancellationToken).ConfigureAwait(false);
        // This loop sets the fields shared by both builder paths, after the builder has created
        // the rows.
        foreach (OperationalProductRow row in report.Rows)
        {
            if (string.IsNullOrWhiteSpace(row.StoreName))
            {
                row.StoreName = store.Name;
            }
            // The period is inclusive of both ends: 1 to 7 gives 7 - 1 + 1 = 7 days.
            row.PeriodDays = to.DayNumber - from.DayNumber + 1;
            // The with expression keeps the fields the builders already set, such as stock dates
            // and advertising flags, and overwrites only the range, store, references and price
            // observations. A row with no context starts from a new one.
            row.CalculationContext = (row.CalculationContext ?? new()) with
            {
                StoreId = store.Id,
                From = from,
                To = to,
                RequireHistoricalEconomics = true,
                SellerPriceObservations = sellerObservations?.GetValueOrDefault(row.ProductId) ?? [],
                References = references.GetValueOrDefault(row.ProductId, [])
            };
            // This runs only after References has been assigned above, so the references just
            // attached are in place when they are applied for the last day of the range.
            OperationalEconomicsReference.ApplyForDate(row, to);
            // A unit cost that is still zero or negative after the references are applied falls
            // back to the context's unit costs.
            if (row.UnitCost <= 0)
            {
                // Only costs not tied to a supply are considered. A cost matches when its NmId,
                // written in invariant culture, equals ProductId (NmId 12345 matches "12345") or
                // its non-blank barcode equals ProductId. The last match in list order wins, and
                // with no match the cost is 0.
                row.UnitCost = context.UnitCosts
                    .Where(cost => !cost.SupplyId.HasValue
                        && ((cost.NmId > 0 && cost.NmId.ToString(CultureInfo.InvariantCulture) == row.ProductId)
                            || (!string.IsNullOrWhiteSpace(cost.Barcode) && cost.Barcode == row.ProductId)))
                    .LastOrDefault()?.AppliedUnitCost ?? 0m;
            }
        }

        // The three enrichments run in this order. The two Wildberries ones return at once for
        // other marketplaces, and the Ozon one returns at once for Wildberries, so at most one
        // storage source writes StorageDays.
        await ApplyReceiptDaysAsync(store, report, from, to, cancellationToken).ConfigureAwait(false);
        await ApplyStorageDaysAsync(store, report, from, to, cancellationToken).ConfigureAwait(false);
        // The Ozon paid storage comes from the raw snapshot rather than a store, and its SKUs are
        // mapped to model keys with a freshly built map.
        ApplyOzonStorageDays(store, report, raw, from, to, OzonModelMap(store));

        // The capture time prefers the trading data's time and falls back to the analytics
        // period's completion time.
        DateTimeOffset? capturedAt = report.TradingCapturedAt ?? period.CompletedAt;
        // With no capture time and no rows, null is returned and nothing is saved.
        if (capturedAt is null && report.Rows.Count == 0)
        {
            return null!;
        }
        // The remaining fallbacks are the saved report for this exact range, then
        // DateTimeOffset.MinValue, so a value always exists from here on.
        capturedAt ??= stored?.CapturedAt ?? DateTimeOffset.MinValue;
        // With persist false, the report is built and returned but the snapshot store is not
        // written.
        if (persist)
        {
            await _snapshotStore.SaveReportAsync(
                store.Id,
                store.MarketplaceText,
                from,
                to,
                report,
                capturedAt.Value,
                cancellationToken).ConfigureAwait(false);
        }

        // The returned object carries the same range, capture time and report that were saved.
        return new OperationalStoredReport
        {
            StoreId = store.Id,
            Marketplace = store.MarketplaceText,
            From = from,
            To = to,
            CapturedAt = capturedAt.Value,
            Report = report
        };
    }

    /// <summary>
    /// Removes rows whose ProductId is synthetic. Every remaining row gets a default calculation
    /// context if it has none, and its references are reapplied for the report's last day.
    /// </summary>
    private static OperationalStoredReport? WithoutSyntheticRows(OperationalStoredReport? stored)
    {
        if (stored is null)
        {
            return null;
        }

        // The filtered array holds the same row objects, so the context changes below also affect
        // the rows of the report that was passed in.
        OperationalProductRow[] rows = stored.Report.Rows
            .Where(row => !MarketplaceSyntheticProducts.IsSynthetic(row.ProductId))
            .ToArray();
        foreach (OperationalProductRow row in rows)
        {
            row.CalculationContext ??= new OperationalCalculationContext
            {
                StoreId = stored.StoreId,
                From = stored.From,
                To = stored.To,
                RequireHistoricalEconomics = true
            };
            OperationalEconomicsReference.ApplyForDate(row, stored.To);
        }

        // When nothing was filtered, the original stored report is returned. Otherwise a copy is
        // returned with only the report's rows replaced.
        return rows.Length == stored.Report.Rows.Count
            ? stored
            : stored with { Report = stored.Report with { Rows = rows } };
    }

    /// <summary>
    /// Builds the Wildberries report from the saved API refresh snapshot. It first merges stored
    /// funnel history into the raw funnel, then picks official daily stock history or API stocks.
    /// It calculates and enriches the rows, and stamps each row's context with stock, transit and
    /// advertising data.
    /// </summary>
    private async Task<OperationalReport> BuildWildberriesAsync(
        StoreProfile store,
        DateOnly from,
        DateOnly to,
        MarketplaceRawAnalyticsSnapshot raw,
        DateTimeOffset? rawAt,
        IReadOnlyCollection<MarketplaceProductMetric> economics,
        IReadOnlyCollection<MarketplaceProductMetric> referenceEconomics,
        OperationalSnapshot? previous,
        decimal configuredTaxRate,
        OperationalStoredReport? latest,
        CancellationToken cancellationToken)
    {
        // The source may be null, so every use below goes through source?. Products, stocks and
        // prices then default to empty.
        WbApiRefreshSnapshot source = await _snapshotStore.LoadWildberriesSourceAsync<WbApiRefreshSnapshot>(store.Id, cancellationToken).ConfigureAwait(false);
        // Campaign statistics are used only when they cover the whole range. Otherwise spend falls
        // back to the advertising totals in the economics.
        IReadOnlyCollection<OperationalAdvertisingMetric> advertising =
            BuildWildberriesAdvertising(source, economics, from, to);
        bool hasAdvertisingStatistics = HasWildberriesAdvertisingStatistics(source, from, to);
        // Finalized funnel history from the store is placed ahead of the raw snapshot's funnel
        // entries. Both are kept in the combined array.
        WbSalesFunnelHistoryStore? funnelStore = _analyticsStore.SalesFunnelHistory;
        if (funnelStore is not null)
        {
            IReadOnlyList<SalesFunnelProductHistory> finalized = await funnelStore
                .LoadAsync(store.Id, from, to, cancellationToken)
                .ConfigureAwait(false);
            raw = raw with { WbSalesFunnel = finalized.Concat(raw.WbSalesFunnel).ToArray() };
        }
        // The trading source supplies the funnel used by the calculator, the per-product facts
        // attached below, and the capture time returned at the end.
        OperationalTradingSource tradingSnapshot = OperationalTradingSourceBuilder.Wildberries(raw, source, rawAt, from, to);

        WbDailyStockHistory? stockHistory = _wbStockHistory is null
            ? null
            : await _wbStockHistory.LoadAsync(store.Id, from, to, cancellationToken).ConfigureAwait(false);
        // Official history counts only when the last day of the range is among its covered dates.
        // A history that stops a day early uses the API stocks instead.
        bool hasOfficialHistory = stockHistory?.CoveredDates.Contains(to) == true;
        // With official history, one record is made per product for the last day, all under one
        // fixed warehouse name. Product ids that do not parse as plain digits are skipped, because
        // NumberStyles.None allows no sign or whitespace; "123" is kept, while "-5" or " 12" is
        // dropped.
        IReadOnlyList<SupplyStockRecord> stockRecords = hasOfficialHistory
            ? stockHistory!.Quantities
                .Where(pair => pair.Key.Day == to && int.TryParse(pair.Key.ProductId, NumberStyles.None, CultureInfo.InvariantCulture, out _))
                .Select(pair => new SupplyStockRecord
                {
                    NmId = int.Parse(pair.Key.ProductId, CultureInfo.InvariantCulture),
                    WarehouseName = "Склад WB",
                    Quantity = pair.Value
                })
                .ToArray()
            : SupplyStockEnricher.Enrich(
                (source?.Stocks ?? []).Concat(source?.SellerStocks ?? []).ToArray(),
                source?.Products ?? []);

        // The previous snapshot from the newest saved report is passed so the calculator can
        // compare against it.
        OperationalReport report = _calculator.Calculate(
            source?.Products ?? [],
            stockRecords,
            source?.Prices ?? [],
            tradingSnapshot.Funnel,
            previous);
        // Enrich runs after Calculate because it works on the rows Calculate produced, adding
        // economics, advertising and tax.
        report = _calculator.Enrich(report, economics, advertising, referenceEconomics, configuredTaxRate);
        ApplyAdvertisingDays(report, source, from, to);

        foreach (OperationalProductRow row in report.Rows)
        {
            // Facts for products missing from the trading source are attached as an empty list
            // with the same capture time and range.
            OperationalTradingFacts.Attach(
                row,
                tradingSnapshot.Facts.GetValueOrDefault(row.ProductId, []),
                tradingSnapshot.CapturedAt,
                from,
                to);
            // StockAsOfDate is set only with official history. StockCapturedAt is set only when
            // there is no official history, the seller stocks are complete and a stocks refresh
            // time exists. TransitCapturedAt uses that refresh time in every case. Both
            // advertising flags take the same value on Wildberries.
            row.CalculationContext = (row.CalculationContext ?? new()) with
            {
                StockAsOfDate = hasOfficialHistory ? to : null,
                StockDailyQuantities = stockHistory?.CoveredDates.ToDictionary(day => day, day => stockHistory.Quantity(day, row.ProductId)),
                StockCapturedAt = !hasOfficialHistory && source?.SellerStocksComplete == true && source.RefreshedAt.TryGetValue(WbApiDataSource.Stocks, out DateTimeOffset refreshed) ? refreshed : null,
                HasTransitSource = !hasOfficialHistory,
                TransitCapturedAt = source is not null && source.RefreshedAt.TryGetValue(WbApiDataSource.Stocks, out DateTimeOffset refreshedAt) ? refreshedAt : null,
                HasAdvertisingStatistics = hasAdvertisingStatistics,
                HasAdvertisingTrafficStatistics = hasAdvertisingStatistics
            };
        }

        // This capture time is the first choice for the report's capture time in LoadCoreAsync.
        return report with
        {
            TradingCapturedAt = tradingSnapshot.CapturedAt
        };
    }

    /// <summary>
    /// Uses the same coverage test as the advertising metrics, so per-day data is attached only
    /// when the totals also came from statistics. Rows with no entry keep their existing
    /// AdvertisingDays.
    /// </summary>
    private static void ApplyAdvertisingDays(OperationalReport report, WbApiRefreshSnapshot? source, DateOnly from, DateOnly to)
    {
        if (!HasWildberriesAdvertisingStatistics(source, from, to))
        {
            return;
        }

        // The days are built from the same statistics, expenses, campaigns and membership history
        // as the totals, limited to the report range.
        IReadOnlyDictionary<string, IReadOnlyList<OperationalAdvertisingDay>> byProduct =
            OperationalAdvertisingMetricFactory.BuildWildberriesByDay(
                source.AdvertisingStatistics,
                source.AdvertisingExpenses ?? [],
                source.AdvertisingCampaigns,
                from,
                to,
                source.AdvertisingMembershipHistory);
        foreach (OperationalProductRow row in report.Rows)
        {
            if (byProduct.TryGetValue(row.ProductId, out IReadOnlyList<OperationalAdvertisingDay>? days))
            {
                row.AdvertisingDays = days;
            }
        }
    }

    /// <summary>
    /// Attaches the accepted supply quantities of a Wildberries store to rows, one receipt per
    /// supply per product, dated by the supply's actual date. Any exception, cancellation included,
    /// is swallowed. Because rows are assigned only after all supplies are read, a failure part way
    /// through leaves every row without receipts.
    /// </summary>
    private async Task ApplyReceiptDaysAsync(
        StoreProfile store,
        OperationalReport report,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken)
    {
        if (_acceptanceStore is null || store.Marketplace != MarketplaceKind.Wildberries)
        {
            return;
        }

        try
        {
            // Supplies without an actual date, or with a date outside the range, are dropped.
            AcceptedSupply[] supplies = (await _acceptanceStore
                    .LoadSuppliesAsync(store.Id, cancellationToken)
                    .ConfigureAwait(false))
                .Where(supply => supply.FactDate is { } fact && fact >= from && fact <= to)
                .ToArray();
            // With no supply in range, the rows are left untouched.
            if (supplies.Length == 0)
            {
                return;
            }

            var byProduct = new Dictionary<string, List<OperationalReceiptDay>>(StringComparer.Ordinal);
            foreach (AcceptedSupply supply in supplies)
            {
                // Goods are loaded one supply at a time, in sequence. Goods with NmId 0 or below
                // are ignored, and the rest are grouped by NmId.
                foreach (IGrouping<long, AcceptedSupplyGood> nmGroup in (await _acceptanceStore
                             .LoadGoodsAsync(store.Id, supply.SupplyId, cancellationToken)
                             .ConfigureAwait(false))
                         .Where(good => good.NmId > 0)
                         .GroupBy(good => good.NmId))
                {
                    string productId = nmGroup.Key.ToString(CultureInfo.InvariantCulture);
                    if (!byProduct.TryGetValue(productId, out List<OperationalReceiptDay>? days))
                    {
                        days = [];
                        byProduct[productId] = days;
                    }
                    // Two supplies accepted on the same day give two separate entries with the
                    // same date; they are not merged. Within one supply the quantity is the sum
                    // across its goods lines, so lines of 4 and 6 give 10.
                    days.Add(new OperationalReceiptDay
                    {
                        Date = supply.FactDate!.Value,
                        Quantity = nmGroup.Sum(good => good.AcceptedQuantity)
                    });
                }
            }

            foreach (OperationalProductRow row in report.Rows)
            {
                if (byProduct.TryGetValue(row.ProductId, out List<OperationalReceiptDay>? days))
                {
                    row.Receipts = days;
                }
            }
        }
        catch
        {
            // Every failure, cancellation included, ends the step without changing the report.
            return;
        }
    }

    /// <summary>
    /// Turns the stored Wildberries paid storage history into per-product, per-day storage costs.
    /// Rows are keyed by NmId as an invariant string, and the warehouse prices of one day are
    /// summed. Days are ordered by date. Failures are swallowed like the receipt step.
    /// </summary>
    private async Task ApplyStorageDaysAsync(
        StoreProfile store,
        OperationalReport report,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken)
    {
        if (_paidStorageStore is null || store.Marketplace != MarketplaceKind.Wildberries)
        {
            return;
        }

        try
        {
            WbPaidStorageHistory history = await _paidStorageStore
                .LoadAsync(store.Id, from, to, cancellationToken)
                .ConfigureAwait(false);
            // An empty history leaves every row's StorageDays as it was.
            if (history.Rows.Count == 0)
            {
                return;
            }

            // Rows with NmId 0 or below or dated outside the range are skipped. Two rows for the
            // same product and day, priced 1.5 and 2.0, become one day of 3.5.
            IReadOnlyDictionary<string, IReadOnlyList<OperationalStorageDay>> byProduct = history.Rows
                .Where(row => row.NmId > 0 && row.Date >= from && row.Date <= to)
                .GroupBy(row => row.NmId.ToString(CultureInfo.InvariantCulture), StringComparer.Ordinal)
                .ToDictionary(
                    group => group.Key,
                    group => (IReadOnlyList<OperationalStorageDay>)group.GroupBy(row => row.Date)
                        .Select(day => new OperationalStorageDay
                        {
                            Date = day.Key,
                            Amount = day.Sum(row => row.WarehousePrice)
                        })
                        .OrderBy(day => day.Date)
                        .ToArray(),
                    StringComparer.Ordinal);

            foreach (OperationalProductRow row in report.Rows)
            {
                if (byProduct.TryGetValue(row.ProductId, out IReadOnlyList<OperationalStorageDay>? days))
                {
                    row.StorageDays = days;
                }
            }
        }
        catch
        {
            return;
        }
    }

    /// <summary>
    /// Builds per-day storage costs for non-Wildberries stores from the raw snapshot's paid storage
    /// rows. Each SKU is mapped to its model key, so several SKUs of one model are summed into one
    /// amount per day.
    /// </summary>
    private static void ApplyOzonStorageDays(
        StoreProfile store,
        OperationalReport report,
        MarketplaceRawAnalyticsSnapshot? raw,
        DateOnly from,
        DateOnly to,
        IReadOnlyDictionary<string, OzonModelRef>? models)
    {
        if (store.Marketplace == MarketplaceKind.Wildberries || raw is null || raw.OzonPaidStorage.Count == 0)
        {
            return;
        }

        // Keys are compared case-insensitively, matching the model map and the Ozon stock
        // dictionaries. Rows with a blank SKU or dated outside the range are skipped.
        IReadOnlyDictionary<string, IReadOnlyList<OperationalStorageDay>> byProduct = raw.OzonPaidStorage
            .Where(row => !string.IsNullOrWhiteSpace(row.Sku) && row.Date >= from && row.Date <= to)
            .GroupBy(row => MapOzonId(models, row.Sku), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<OperationalStorageDay>)group.GroupBy(row => row.Date)
                    .Select(day => new OperationalStorageDay
                    {
                        Date = day.Key,
                        Amount = day.Sum(row => row.Amount)
                    })
                    .OrderBy(day => day.Date)
                    .ToArray(),
                StringComparer.OrdinalIgnoreCase);

        foreach (OperationalProductRow row in report.Rows)
        {
            if (byProduct.TryGetValue(row.ProductId, out IReadOnlyList<OperationalStorageDay>? days))
            {
                row.StorageDays = days;
            }
        }
    }

    /// <summary>
    /// Builds the report for a non-Wildberries store, mainly Ozon. It remaps every source to model
    /// keys, picks a stock snapshot, and works out transit and advertising. It calculates rows from
    /// daily metrics, then attaches trading facts, delivered sales and a detailed calculation
    /// context to each row.
    /// </summary>
    private async Task<OperationalReport> BuildMarketplaceAsync(
        StoreProfile store,
        DateOnly from,
        DateOnly to,
        IReadOnlyCollection<MarketplaceProductMetric> economics,
        IReadOnlyCollection<MarketplaceProductMetric> referenceEconomics,
        OperationalSnapshot? previous,
        decimal configuredTaxRate,
        OperationalStoredReport? latest,
        CancellationToken cancellationToken)
    {
        IReadOnlyDictionary<string, OzonModelRef>? models = OzonModelMap(store);
        // Remapping runs before anything else, so every later lookup by row ProductId uses model
        // keys.
        economics = RemapToModels(economics, models);
        referenceEconomics = RemapToModels(referenceEconomics, models);
        // Daily metrics that fail to load become an empty list rather than an error.
        IReadOnlyCollection<MarketplaceDailyMetric> rawDays = await LoadDailyMetricsAsync(store, from, to, cancellationToken).ConfigureAwait(false);
        IReadOnlyCollection<MarketplaceDailyMetric> days = RemapDailyToModels(rawDays, models);
        IReadOnlyList<MarketplaceDailyCoverage> coverage = _dailyMetricsStore is null
            ? []
            : await _dailyMetricsStore.ReadCoverageAsync(store.Id, store.Marketplace, from, to, cancellationToken).ConfigureAwait(false);
        IReadOnlyDictionary<DateOnly, OzonOperationalStockSnapshot> ozonStockSnapshots =
            await _snapshotStore.LoadOzonStockSnapshotsAsync(store.Id, from, to, cancellationToken)
                .ConfigureAwait(false);
        // The stock snapshot for the last day of the range is preferred. Without one, stocks come
        // from the newest saved report's rows, and so does the stock capture time.
        ozonStockSnapshots.TryGetValue(to, out OzonOperationalStockSnapshot? stockSnapshot);
        IReadOnlyDictionary<string, int> rawStocks = stockSnapshot?.Stocks ?? LatestStocks(latest);
        DateTimeOffset? resolvedStockCapturedAt = stockSnapshot?.CapturedAt ?? latest?.Report.StockCapturedAt;
        // Quantities of SKUs belonging to one model are summed under the model key.
        IReadOnlyDictionary<string, int> stocks = RemapStocksToModels(rawStocks, models);
        // Each day's snapshot is remapped the same way, so the per-row daily quantities below use
        // model keys.
        IReadOnlyDictionary<DateOnly, IReadOnlyDictionary<string, int>> stockHistory =
            ozonStockSnapshots.ToDictionary(
                snapshot => snapshot.Key,
                snapshot => RemapStocksToModels(snapshot.Value.Stocks, models));
        IReadOnlyDictionary<DateOnly, DateTimeOffset> stockCapturedAt =
            ozonStockSnapshots.ToDictionary(
                snapshot => snapshot.Key,
                snapshot => snapshot.Value.CapturedAt);
        MarketplaceAnalyticsCatalogSnapshot? productCatalog = await _analyticsStore.ReadCatalogAsync(store.Id, cancellationToken).ConfigureAwait(false);
        MarketplaceReferenceSnapshot<OzonSupplySnapshot>? supplySnapshot = _referenceStore is null
            ? null
            : await _referenceStore.LoadOzonSupplyAsync(store.Id, cancellationToken).ConfigureAwait(false);
        // Transit is trusted only when the supply snapshot is the current version, includes seller
        // returns, and was updated on the report's last day by local date. A snapshot updated the
        // day before makes this false, and every row then gets the default transit value.
        bool hasCurrentTransitHoldSalesBasis = supplySnapshot is
        {
            Data:
            {
                IsCurrentVersion: true,
                HasSellerReturns: true
            }
        }
        && DateOnly.FromDateTime(supplySnapshot.UpdatedAt.LocalDateTime) == to;
        IReadOnlyDictionary<string, OzonTransitStock> transitStock = hasCurrentTransitHoldSalesBasis
            ? RemapTransitToModels(OzonTransitStockCalculator.Calculate(supplySnapshot!.Data), models)
            : new Dictionary<string, OzonTransitStock>(StringComparer.OrdinalIgnoreCase);
        // Only the SKUs the supply snapshot requested, mapped to model keys, count as having an
        // authoritative transit source.
        HashSet<string> transitAuthoritativeSkus = hasCurrentTransitHoldSalesBasis
            ? supplySnapshot!.Data.RequestedSkus
                .Select(sku => MapOzonId(models, sku))
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new(StringComparer.OrdinalIgnoreCase);
        OzonAdvertisingSourceSnapshot? performance = _ozonAdvertisingStore is null
            ? null
            : await _ozonAdvertisingStore.ReadAsync(store, from, to, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<OzonDeliverySnapshot> deliverySnapshots = _ozonDeliveries is null
            ? []
            : await _ozonDeliveries.ReadSnapshotsAsync(store.Id, cancellationToken).ConfigureAwait(false);
        bool hasAdvertisingStatistics = HasOzonAdvertisingStatistics(performance, from, to);
        bool hasTrafficAdvertisingStatistics = HasOzonAdvertisingTrafficStatistics(performance, from, to);
        // Without advertising data, spend comes from the economics. Otherwise the Ozon metrics are
        // built, told whether the advertising snapshot's range lies inside the report range, and
        // given a SKU mapper to model keys.
        IReadOnlyCollection<OperationalAdvertisingMetric> advertising = performance is null
            ? BuildAdvertisingFallback(economics)
            : OperationalAdvertisingMetricFactory.BuildOzon(
                performance.Campaigns,
                performance.Products,
                from,
                to,
                performance.From >= from && performance.To <= to,
                sku => MapOzonId(models, sku));
        // Tracked products are assembled from daily metrics, stocks, advertising and the delivered
        // sales in the range. SKUs are mapped first, and the result is remapped again to catch any
        // ids still unmapped.
        IReadOnlyCollection<MarketplaceProductMetric> trackedEconomics = RemapToModels(
            OperationalTradingFacts.OzonProducts(
                days,
                stocks,
                advertising,
                deliverySnapshots.SelectMany(snapshot => snapshot.Sales)
                    .Where(sale => sale.DeliveredOn >= from && sale.DeliveredOn <= to)
                    .Select(sale => sale with { Sku = MapOzonId(models, sale.Sku) })
                    .ToArray()),
            models);

        // Each day's Units are passed as Orders with Buyouts zeroed, and ordersAreOperational is
        // set, so the calculator counts orders from daily units.
        OperationalReport report = _calculator.CalculateMarketplace(
            store.MarketplaceText,
            trackedEconomics,
            stocks,
            advertising,
            previous,
            days.Select(day => day with { Orders = day.Units, Buyouts = 0 }).ToArray(),
            referenceEconomics,
            configuredTaxRate,
            ordersAreOperational: true);
        // Size stocks come from the snapshot's own per-model sizes when a snapshot exists.
        // Otherwise they come from catalog grouping with the stocks before remapping, because that
        // grouping works from the original SKUs.
        if (stockSnapshot is not null)
        {
            OperationalOzonSizeStocks.Apply(report.Rows, stockSnapshot.SizesByModel);
        }
        else
        {
            OperationalOzonSizeStocks.Apply(
                report.Rows,
                OzonProductModelGrouping.Build(productCatalog?.Products ?? []),
                rawStocks);
        }
        // Enrich runs after the size stocks so it works on rows that already carry them.
        report = _calculator.Enrich(report, economics, advertising, referenceEconomics, configuredTaxRate);
        foreach (OperationalProductRow row in report.Rows)
        {
            // Products without transit get the default transit value.
            OzonTransitStock rowTransit = transitStock.GetValueOrDefault(row.ProductId);
            row.InWayToClient = rowTransit.ToCustomer;
            row.InWayFromClient = rowTransit.FromCustomer;
        }
        // The report totals are the sums over rows, so they match the per-row values set just
        // above.
        report = report with
        {
            StockCapturedAt = resolvedStockCapturedAt,
            InWayToClient = report.Rows.Sum(row => row.InWayToClient),
            InWayFromClient = report.Rows.Sum(row => row.InWayFromClient)
        };
        // The trading capture time is the newest coverage update. Without coverage it is the
        // newest saved report's capture time.
        DateTimeOffset? productCapturedAt =
            coverage.Count > 0 ? coverage.Max(day => day.UpdatedAt) : latest?.CapturedAt;
        IReadOnlyList<OzonOrderPriceDay> orderPrices = _referenceStore is null
            ? []
            : await _referenceStore
                .ReadOzonOrderPricesAsync(store.Id, from, to, cancellationToken)
                .ConfigureAwait(false);
        IReadOnlyDictionary<string, IReadOnlyDictionary<DateOnly, OzonOrderPriceDay>> orderPricesByProduct =
            OzonOrderPriceCalculator.ByProduct(orderPrices, sku => MapOzonId(models, sku));
        foreach (OperationalProductRow row in report.Rows)
        {
            // Trading days are built per row from the remapped daily metrics and the coverage,
            // then priced with that product's daily order prices when any exist.
            IReadOnlyList<OperationalTradingDay> pricedDays = OzonOrderPriceCalculator.Apply(
                OperationalTradingSourceBuilder.OzonDays(
                    row.ProductId,
                    days,
                    coverage,
                    from,
                    to),
                orderPricesByProduct.GetValueOrDefault(row.ProductId));
            // Delivered sales from the snapshots are merged into the priced days before the facts
            // are attached, with SKUs mapped to model keys.
            OperationalTradingFacts.Attach(row, OzonDeliveredSales.Apply(
                row.ProductId,
                pricedDays,
                deliverySnapshots,
                sku => MapOzonId(models, sku)), productCapturedAt, from, to);
            // HasAdvertisingAttribution stays false once a row has it false. Otherwise it needs
            // advertising data in which every all-SKU order product inside the period has
            // attribution, so an empty list gives true and no data gives false. SalesCapturedAt is
            // the earliest snapshot time, set only when exactly two delivery snapshots are
            // present.
            row.CalculationContext = (row.CalculationContext ?? new()) with
            {
                StockCapturedAt = resolvedStockCapturedAt,
                StockDailyQuantities = stockHistory.ToDictionary(
                    stock => stock.Key,
                    stock => stock.Value.GetValueOrDefault(row.ProductId)),
                StockDailyCapturedAt = stockCapturedAt,
                HasTransitSource = hasCurrentTransitHoldSalesBasis
                    && transitAuthoritativeSkus.Contains(row.ProductId),
                TransitCapturedAt = hasCurrentTransitHoldSalesBasis
                    && transitAuthoritativeSkus.Contains(row.ProductId)
                    ? supplySnapshot!.UpdatedAt
                    : null,
                HasAdvertisingStatistics = hasAdvertisingStatistics,
                HasAdvertisingTrafficStatistics = hasTrafficAdvertisingStatistics,
                SalesCapturedAt = deliverySnapshots.Count == 2
                    ? deliverySnapshots.Min(snapshot => snapshot.CapturedAt)
                    : null,
                HasAdvertisingAttribution = row.CalculationContext?.HasAdvertisingAttribution != false
                    && performance?.AllSkuOrderProducts.All(product =>
                        product.HasOrderAttribution
                        || !InOzonAdvertisingPeriod(performance, product, from, to)) == true
            };
        }
        // Per-day advertising is attached only when advertising data exists. Rows with no entry
        // keep whatever days they already had.
        if (performance is not null)
        {
            IReadOnlyDictionary<string, IReadOnlyList<OperationalAdvertisingDay>> byProduct =
                OperationalAdvertisingMetricFactory.BuildOzonByDay(
                    performance.Campaigns,
                    performance.Products,
                    from,
                    to,
                    sku => MapOzonId(models, sku));
            foreach (OperationalProductRow row in report.Rows)
            {
                if (byProduct.TryGetValue(row.ProductId, out IReadOnlyList<OperationalAdvertisingDay>? advertisingDays))
                {
                    row.AdvertisingDays = advertisingDays;
                }
            }
        }

        return report with
        {
            TradingCapturedAt = productCapturedAt
        };
    }

    /// <summary>
    /// True only when three things hold over the range. Every reporting campaign of a known kind
    /// must be covered, and all-SKU promo campaigns also need product spend coverage and reconciled
    /// spend. No campaign of unknown kind may have nonzero spend on any day in range. Some
    /// coverage, totals coverage or product row must overlap the range. Null data gives false.
    /// </summary>
    internal static bool HasOzonAdvertisingStatistics(
        OzonAdvertisingSourceSnapshot? performance,
        DateOnly from,
        DateOnly to)
    {
        return performance is not null
            && OzonOrganizationAdvertising.ReportingCampaigns(performance.Campaigns)
                .Where(campaign => OzonAdvertisingReportPolicy.Kind(campaign).HasValue)
                .All(campaign => OzonAdvertisingHistory.Covers(
                        performance.Coverage,
                        campaign.Id,
                        from,
                        to)
                    && (campaign.AdvObjectType != "ALL_SKU_PROMO"
                        || OzonAdvertisingHistory.Covers(
                               performance.ProductSpendCoverage,
                               campaign.Id,
                               from,
                               to)
                           && HasReconciledAllSkuSpend(performance, campaign.Id, from, to)))
            && performance.Campaigns
                .Where(campaign => !OzonAdvertisingReportPolicy.Kind(campaign).HasValue)
                .All(campaign => !performance.CampaignDays.Any(day =>
                    day.CampaignId == campaign.Id
                    && day.Date >= from
                    && day.Date <= to
                    && day.Spend != 0m))
            && (performance.Coverage.Any(item => item.From <= to && item.To >= from)
                || performance.TotalsCoverage.Any(item => item.From <= to && item.To >= from)
                || performance.Products.Any(item => InOzonAdvertisingPeriod(performance, item, from, to)));
    }

    /// <summary>
    /// For each day in the range, the campaign's daily spend must match the sum of its all-SKU
    /// order rows within 0.01. Totals of 100.00 and 100.005 pass, while 100.00 and 99.98 fail. A
    /// day with no rows on either side sums to 0 and 0, which passes.
    /// </summary>
    private static bool HasReconciledAllSkuSpend(
        OzonAdvertisingSourceSnapshot performance,
        string campaignId,
        DateOnly from,
        DateOnly to)
    {
        for (DateOnly date = from; date <= to; date = date.AddDays(1))
        {
            decimal total = performance.CampaignDays
                .Where(day => day.CampaignId == campaignId && day.Date == date)
                .Sum(day => day.Spend);
            decimal hourSpend = performance.AllSkuOrderProducts
                .Where(row => row.CampaignId == campaignId && row.Date == date)
                .Sum(row => row.Spend);
            if (Math.Abs(total - hourSpend) > .01m)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Traffic statistics require the full statistics test first, and are ruled out by any search
    /// promo or all-SKU promo campaign. With no product rows in the period, they count only if
    /// there is at least one campaign and every campaign is CPC. Otherwise every product row in the
    /// period must have traffic.
    /// </summary>
    internal static bool HasOzonAdvertisingTrafficStatistics(
        OzonAdvertisingSourceSnapshot? performance,
        DateOnly from,
        DateOnly to)
    {
        if (performance is null || !HasOzonAdvertisingStatistics(performance, from, to))
        {
            return false;
        }

        if (performance.Campaigns.Any(campaign => campaign.AdvObjectType
            is "SEARCH_PROMO"
            or "ALL_SKU_PROMO"))
        {
            return false;
        }

        OzonAdProductStatistics[] periodRows = performance.Products
            .Where(item => InOzonAdvertisingPeriod(performance, item, from, to))
            .ToArray();
        if (periodRows.Length == 0)
        {
            return performance.Campaigns.Count > 0
                && performance.Campaigns.All(OzonAdvertisingReportPolicy.IsCpc);
        }

        return periodRows.All(item => item.HasTraffic);
    }

    /// <summary>
    /// A dated product row is tested by its own date. An undated row uses the snapshot's range
    /// instead, so it counts only when the whole snapshot range lies inside from to to.
    /// </summary>
    private static bool InOzonAdvertisingPeriod(
        OzonAdvertisingSourceSnapshot performance,
        OzonAdProductStatistics product,
        DateOnly from,
        DateOnly to)
    {
        return (product.Date is { } date ? date : performance.From) >= from
            && (product.Date is { } observed ? observed : performance.To) <= to;
    }

    /// <summary>
    /// Maps every known identifier of each catalog product to one model reference: variant
    /// barcodes, variant ids, variant vendor codes, the platform product id, the product id and the
    /// vendor code. Identifiers are trimmed and compared case-insensitively, and the first product
    /// to claim an identifier keeps it. Only Ozon stores with a catalog service get a map, and an
    /// empty map is returned as null.
    /// </summary>
    private IReadOnlyDictionary<string, OzonModelRef>? OzonModelMap(StoreProfile store)
    {
        if (store.Marketplace != MarketplaceKind.Ozon || _catalogService is null)
        {
            return null;
        }

        var result = new Dictionary<string, OzonModelRef>(StringComparer.OrdinalIgnoreCase);
        foreach (MarketplaceCatalogProduct product in _catalogService.GetAnalyticsCached(store.Id))
        {
            var model = new OzonModelRef(product.ProductId, product.Name, product.VendorCode, product.Brand, product.Category);
            foreach (string identifier in product.Variants.SelectMany(variant => variant.Barcodes.Append(variant.Id).Append(variant.VendorCode))
                         .Append(product.PlatformProductId)
                         .Append(product.ProductId)
                         .Append(product.VendorCode))
            {
                if (!string.IsNullOrWhiteSpace(identifier))
                {
                    result.TryAdd(identifier.Trim(), model);
                }
            }
        }

        return result.Count > 0 ? result : null;
    }

    /// <summary>
    /// The identifier is looked up as given, case-insensitively. Unknown identifiers and a null map
    /// return it unchanged.
    /// </summary>
    private static string MapOzonId(IReadOnlyDictionary<string, OzonModelRef>? models, string identifier)
        => models?.TryGetValue(identifier, out OzonModelRef? model) == true ? model.Key : identifier;

    /// <summary>
    /// Rewrites each metric's ProductId to its model key and takes the name, article, brand and
    /// category from the model when the model's value is not blank. Metrics are not merged, so two
    /// SKUs of one model give two metrics with the same key. Without a map the input collection
    /// itself is returned.
    /// </summary>
    private static IReadOnlyCollection<MarketplaceProductMetric> RemapToModels(
        IReadOnlyCollection<MarketplaceProductMetric> metrics,
        IReadOnlyDictionary<string, OzonModelRef>? models)
    {
        if (models is null)
        {
            return metrics;
        }

        var remapped = metrics
            .Select(metric => models.TryGetValue(metric.ProductId, out OzonModelRef? model)
                ? metric with
                {
                    ProductId = model.Key,
                    ProductName = string.IsNullOrWhiteSpace(model.Name) ? metric.ProductName : model.Name,
                    Article = string.IsNullOrWhiteSpace(model.OfferId) ? metric.Article : model.OfferId,
                    Brand = string.IsNullOrWhiteSpace(model.Brand) ? metric.Brand : model.Brand,
                    Category = string.IsNullOrWhiteSpace(model.Category) ? metric.Category : model.Category
                }
                : metric)
            .ToArray();

        return remapped;
    }

    /// <summary>
    /// Sums quantities per model key. SKUs A with 3 and B with 5 of the same model give 8, and
    /// unknown SKUs keep their own key.
    /// </summary>
    private static IReadOnlyDictionary<string, int> RemapStocksToModels(
        IReadOnlyDictionary<string, int> stocks,
        IReadOnlyDictionary<string, OzonModelRef>? models)
    {
        if (models is null)
        {
            return stocks;
        }

        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach ((string sku, int quantity) in stocks)
        {
            string productId = MapOzonId(models, sku);
            result[productId] = result.GetValueOrDefault(productId) + quantity;
        }

        return result;
    }

    /// <summary>
    /// Always returns a new case-insensitive dictionary, even without a map, because MapOzonId then
    /// passes SKUs through. The checked additions throw OverflowException instead of wrapping when
    /// two SKUs of one model sum past int range.
    /// </summary>
    private static IReadOnlyDictionary<string, OzonTransitStock> RemapTransitToModels(
        IReadOnlyDictionary<string, OzonTransitStock> stocks,
        IReadOnlyDictionary<string, OzonModelRef>? models)
    {
        var result = new Dictionary<string, OzonTransitStock>(StringComparer.OrdinalIgnoreCase);
        foreach ((string sku, OzonTransitStock quantities) in stocks)
        {
            string productId = MapOzonId(models, sku);
            OzonTransitStock current = result.GetValueOrDefault(productId);
            result[productId] = new OzonTransitStock(
                checked(current.ToCustomer + quantities.ToCustomer),
                checked(current.FromCustomer + quantities.FromCustomer));
        }

        return result;
    }

    /// <summary>
    /// Only ProductId is rewritten on daily metrics. Without a map the input collection is returned
    /// as is.
    /// </summary>
    private static IReadOnlyCollection<MarketplaceDailyMetric> RemapDailyToModels(
        IReadOnlyCollection<MarketplaceDailyMetric> metrics,
        IReadOnlyDictionary<string, OzonModelRef>? models)
    {
        if (models is null)
        {
            return metrics;
        }

        var remapped = metrics
            .Select(metric => models.TryGetValue(metric.ProductId, out OzonModelRef? model)
                ? metric with { ProductId = model.Key }
                : metric)
            .ToArray();

        return remapped;
    }

    /// <summary>
    /// Cancellation is rethrown so the caller's token still stops the build. Any other failure
    /// yields an empty list, and the report is built without daily metrics.
    /// </summary>
    private async Task<IReadOnlyCollection<MarketplaceDailyMetric>> LoadDailyMetricsAsync(
        StoreProfile store,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken)
    {
        if (_dailyMetricsStore is null)
        {
            return [];
        }

        try
        {
            return await _dailyMetricsStore.LoadAsync(store.Id, store.Marketplace, from, to, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Returns the source's sales analytics trimmed to the range. It is empty when either end of
    /// the analytics range is missing or the two ranges do not overlap. Products left with no days
    /// are dropped; analytics for 1 to 31 and a range of 25 to 40 keep only days 25 to 31.
    /// </summary>
    private static IReadOnlyCollection<SalesFunnelProductHistory> SourceFunnelForPeriod(
        WbApiRefreshSnapshot source,
        DateOnly from,
        DateOnly to)
    {
        if (source.SalesAnalyticsFrom is not { } historyStart
            || source.SalesAnalyticsTo is not { } historyEnd
            || historyStart > to
            || historyEnd < from)
        {
            return [];
        }

        return (source.SalesAnalytics ?? [])
            .Select(product => product with
            {
                Days = product.Days.Where(day => day.Date >= from && day.Date <= to).ToArray()
            })
            .Where(product => product.Days.Count > 0)
            .ToArray();
    }

    /// <summary>
    /// Statistics are used only when the coverage test passes, and that test guarantees the
    /// statistics and campaigns are not null. Otherwise spend comes from the economics.
    /// </summary>
    private static IReadOnlyCollection<OperationalAdvertisingMetric> BuildWildberriesAdvertising(
        WbApiRefreshSnapshot? source,
        IReadOnlyCollection<MarketplaceProductMetric> economics,
        DateOnly from,
        DateOnly to)
    {
        return HasWildberriesAdvertisingStatistics(source, from, to)
            ? OperationalAdvertisingMetricFactory.BuildWildberries(
                source!.AdvertisingStatistics!,
                source.AdvertisingExpenses ?? [],
                source.AdvertisingCampaigns!,
                from,
                to,
                source.AdvertisingMembershipHistory)
            : BuildAdvertisingFallback(economics);
    }

    /// <summary>
    /// Statistics and campaigns must both exist, and the advertising range must cover the whole
    /// report range. Coverage of 1 to 31 passes for 5 to 10, but fails for 25 to 35.
    /// </summary>
    private static bool HasWildberriesAdvertisingStatistics(
        WbApiRefreshSnapshot? source,
        DateOnly from,
        DateOnly to)
    {
        return source?.AdvertisingStatistics is not null
            && source.AdvertisingCampaigns is not null
            && source.AdvertisingFrom is { } coverageFrom
            && source.AdvertisingTo is { } coverageTo
            && coverageFrom <= from
            && coverageTo >= to;
    }

    /// <summary>
    /// Makes one metric per economics row with positive advertising spend, carrying only id, name
    /// and spend.
    /// </summary>
    private static IReadOnlyCollection<OperationalAdvertisingMetric> BuildAdvertisingFallback(
        IReadOnlyCollection<MarketplaceProductMetric> economics)
    {
        return economics
            .Where(metric => metric.AdvertisingTotal > 0m)
            .Select(metric => new OperationalAdvertisingMetric
            {
                ProductId = metric.ProductId,
                ProductName = metric.ProductName,
                Spend = metric.AdvertisingTotal
            })
            .ToArray();
    }

    /// <summary>
    /// Makes one daily metric per funnel day, taking opens, carts, orders, buyouts and order sum
    /// from the funnel and tagging each with the raw snapshot's store id.
    /// </summary>
    private static IReadOnlyCollection<MarketplaceDailyMetric> BuildWildberriesDaily(
        MarketplaceRawAnalyticsSnapshot raw,
        IReadOnlyCollection<SalesFunnelProductHistory> funnel)
    {
        return funnel
            .SelectMany(product => product.Days.Select(day => new MarketplaceDailyMetric
            {
                StoreId = raw.StoreId,
                Marketplace = MarketplaceKind.Wildberries,
                ProductId = product.NmId.ToString(),
                ProductName = product.Title,
                Date = day.Date,
                Opens = day.OpenCount,
                Carts = day.CartCount,
                Orders = day.OrderCount,
                Buyouts = day.BuyoutCount,
                Revenue = day.OrderSum
            }))
            .ToArray();
    }

    /// <summary>
    /// Takes each product's stock from the last of its rows in the saved report, comparing ids
    /// case-insensitively and skipping blank ids. With no saved report it returns an empty
    /// dictionary.
    /// </summary>
    private static IReadOnlyDictionary<string, int> LatestStocks(OperationalStoredReport? latest)
    {
        return latest?.Report.Rows
            .Where(row => !string.IsNullOrWhiteSpace(row.ProductId))
            .GroupBy(row => row.ProductId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last().StockQuantity, StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Key is the catalog product id that every mapped identifier resolves to. The other fields
    /// replace blank-free values in RemapToModels.
    /// </summary>
    private sealed record OzonModelRef(string Key, string Name, string OfferId, string Brand, string Category);
}
