/*
 * Builds marketplace summary reports for a set of stores over a date range, split into one or more
 * period groupings. LoadGroupsCoreAsync splits the range for each grouping and merges sub-periods
 * with the same bounds so each is read once. It can request synchronization, then reads stored
 * analytics per store and overlays Wildberries or Ozon trading data before building one row per
 * period. Wildberries products come from PopulateWbAsync, and other snapshots are calculated with
 * an Ozon context read once for the whole range. RecalculateAsync and Recalculate rebuild products
 * from stored snapshots when the profitability context changes.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Analytics;

public sealed class MarketplaceSummaryReportService
{
    /// <summary>
    /// Passed with every synchronization request, together with forceRefresh; RequestAsync decides
    /// how it is used.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(1);
    private readonly MarketplaceAnalyticsStore _analyticsStore;
    private readonly OzonReportContextReader _contextReader;
    private readonly OperationalSnapshotService _operationalSnapshots;
    private readonly OzonSummaryTradingSource _ozonTrading;

    public MarketplaceSummaryReportService(
        MarketplaceAnalyticsStore analyticsStore,
        OzonReportContextReader contextReader,
        OperationalSnapshotService? operationalSnapshots = null,
        MarketplaceDailyMetricsStore? dailyMetrics = null)
    {
        _analyticsStore = analyticsStore;
        _contextReader = contextReader;
        // Stored as given; in this class it is only passed on to
        // WbSummaryTradingSource.ReadContextAsync.
        _operationalSnapshots = operationalSnapshots!;
        // Ozon trading reads share the analytics store. When no daily metrics store is supplied,
        // one is created on the same database path.
        _ozonTrading = new OzonSummaryTradingSource(analyticsStore,
            dailyMetrics ?? new MarketplaceDailyMetricsStore(analyticsStore.DatabasePath));
    }

    /// <summary>
    /// Runs the context reader on the thread pool. The token goes both to Task.Run and into the
    /// reader.
    /// </summary>
    public Task<MarketplaceProfitabilityContext> ReadOzonContextAsync(
        IReadOnlyCollection<StoreProfile> stores,
        DateOnly from,
        DateOnly to,
        MarketplaceProfitabilityContext profitability,
        CancellationToken cancellationToken) =>
        Task.Run(
            () => _contextReader.ReadAsync(stores, from, to, profitability, cancellationToken),
            cancellationToken);

    /// <summary>
    /// Always passes null trading, so the private overload reads the Wildberries trading context
    /// itself.
    /// </summary>
    public Task<MarketplaceAnalyticsPeriod> ReadPeriodAsync(
        StoreProfile store,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken) =>
        Task.Run(
            () => ReadPeriodAsync(store, from, to, cancellationToken, null),
            cancellationToken);

    /// <summary>
    /// Reads the stored period, then overlays trading data. Every store that isn't Wildberries
    /// takes the Ozon path here. LoadGroupsCoreAsync differs: it leaves marketplaces other than
    /// Wildberries and Ozon unchanged.
    /// </summary>
    private async Task<MarketplaceAnalyticsPeriod> ReadPeriodAsync(
        StoreProfile store,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken,
        WbSummaryTradingContext? trading)
    {
        var period = await _analyticsStore.ReadAsync(store, from, to, cancellationToken)
            .ConfigureAwait(false);
        if (store.Marketplace == MarketplaceKind.Wildberries)
        {
            // A caller-supplied context is reused as is. Null makes this method read a fresh one
            // for the store.
            var wbTrading = trading ?? await WbSummaryTradingSource
                .ReadContextAsync(_analyticsStore, _operationalSnapshots, store, cancellationToken)
                .ConfigureAwait(false);
            return WbSummaryTradingSource.Apply(period, wbTrading);
        }

        var ozonTrading = await _ozonTrading.ReadAsync(store, from, to, cancellationToken)
            .ConfigureAwait(false);
        return OzonSummaryTradingSource.Apply(period, ozonTrading);
    }

    /// <summary>
    /// Wraps the single grouping in a one-element collection and returns the entry for it.
    /// </summary>
    public async Task<MarketplaceSummaryReportData> LoadAsync(
        IReadOnlyCollection<StoreProfile> stores,
        DateOnly from,
        DateOnly to,
        MarketplaceSummaryGrouping grouping,
        MarketplaceProfitabilityContext profitability,
        bool requestSynchronization,
        bool forceRefresh,
        DateTimeOffset requestedAt,
        CancellationToken cancellationToken)
    {
        var groups = await LoadGroupsAsync(
                stores,
                from,
                to,
                [grouping],
                profitability,
                requestSynchronization,
                forceRefresh,
                requestedAt,
                cancellationToken)
            .ConfigureAwait(false);
        // The key is always present, because a one-element grouping list yields exactly one
        // dictionary entry.
        return groups[grouping];
    }

    public Task<IReadOnlyDictionary<MarketplaceSummaryGrouping, MarketplaceSummaryReportData>>
        LoadGroupsAsync(
            IReadOnlyCollection<StoreProfile> stores,
            DateOnly from,
            DateOnly to,
            IReadOnlyCollection<MarketplaceSummaryGrouping> groupings,
            MarketplaceProfitabilityContext profitability,
            bool requestSynchronization,
            bool forceRefresh,
            DateTimeOffset requestedAt,
            CancellationToken cancellationToken) =>
        Task.Run(
            () => LoadGroupsCoreAsync(
                stores,
                from,
                to,
                groupings,
                profitability,
                requestSynchronization,
                forceRefresh,
                requestedAt,
                cancellationToken),
            cancellationToken);

    private async Task<IReadOnlyDictionary<MarketplaceSummaryGrouping,
        MarketplaceSummaryReportData>> LoadGroupsCoreAsync(
        IReadOnlyCollection<StoreProfile> stores,
        DateOnly from,
        DateOnly to,
        IReadOnlyCollection<MarketplaceSummaryGrouping> groupings,
        MarketplaceProfitabilityContext profitability,
        bool requestSynchronization,
        bool forceRefresh,
        DateTimeOffset requestedAt,
        CancellationToken cancellationToken)
    {
        // Distinct collapses repeated groupings, so ToDictionary doesn't throw on duplicate keys.
        // Each grouping maps to the sub-periods that the splitter produces for from..to.
        var groups = groupings
            .Distinct()
            .ToDictionary(group => group, group => MarketplaceSummaryPeriodSplitter.Split(
                from, to, group));
        // With no groupings, nothing is requested or read and an empty result is returned.
        if (groups.Count == 0)
            return new Dictionary<MarketplaceSummaryGrouping, MarketplaceSummaryReportData>();
        // Two groupings can produce a sub-period with the same From and To. It appears here once,
        // so it is requested, read and calculated only once.
        var periods = groups.Values
            .SelectMany(static value => value)
            .DistinctBy(static period => (period.From, period.To))
            .ToArray();
        // Holds the same bounds in the same order as periods, in the form the batch read takes.
        var ranges = periods.Select(
                static period => new MarketplaceHistoryPeriod(period.From, period.To))
            .ToArray();
        // Read once for the full from..to range, not per sub-period, and shared by every store and
        // row below.
        var ozonContext = await ReadOzonContextAsync(stores, from, to, profitability,
                cancellationToken)
            .ConfigureAwait(false);
        var rows = new List<MarketplaceSummaryPeriodData>();
        // The row loop looks up every store and period here. It therefore needs ReadPeriodsAsync
        // to return a period for each requested range, or the indexer throws KeyNotFoundException.
        // A repeated store id overwrites the earlier entry.
        var storePeriods =
            new Dictionary<(string StoreId, DateOnly From, DateOnly To),
                MarketplaceAnalyticsPeriod>();
        foreach (var store in stores)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Requests are awaited one at a time for each distinct period, and always before that
            // store's data is read.
            if (requestSynchronization)
            {
                foreach (var period in periods)
                    await _analyticsStore.RequestAsync(store, period.From, period.To,
                            requestedAt, forceRefresh, RefreshInterval, cancellationToken)
                        .ConfigureAwait(false);
            }

            // Wildberries trading context and Ozon trading data are each read once per store and
            // reused for all its periods. Stores on other marketplaces get neither.
            var trading = store.Marketplace == MarketplaceKind.Wildberries
                ? await WbSummaryTradingSource.ReadContextAsync(
                        _analyticsStore, _operationalSnapshots, store, cancellationToken)
                    .ConfigureAwait(false)
                : null;
            var ozonTrading = store.Marketplace == MarketplaceKind.Ozon
                ? await _ozonTrading.ReadAsync(store, from, to, cancellationToken)
                    .ConfigureAwait(false)
                : null;
            // Wildberries periods get the Wildberries overlay and Ozon periods the Ozon overlay.
            // Any other period is stored unchanged.
            foreach (var period in await _analyticsStore.ReadPeriodsAsync(
                         store, ranges, cancellationToken).ConfigureAwait(false))
                storePeriods[(store.Id, period.From, period.To)] = trading is null
                    ? ozonTrading is null
                        ? period
                        : OzonSummaryTradingSource.Apply(period, ozonTrading)
                    : WbSummaryTradingSource.Apply(period, trading);
        }

        // Builds one row per distinct period, in the order of periods, combining every store.
        foreach (var period in periods)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var products = new List<MarketplaceProductMetric>();
            var snapshots = new List<MarketplaceRawAnalyticsSnapshot>();
            var pending = 0;
            var failed = 0;
            foreach (var store in stores)
            {
                var read = storePeriods[(store.Id, period.From, period.To)];
                // A store with no raw snapshot adds no products or snapshots, but its sync state
                // is still counted.
                if (read.RawSnapshot is not null)
                {
                    snapshots.Add(read.RawSnapshot);
                    // Wildberries products are left out here, because PopulateWbAsync adds them
                    // from product report data. Other snapshots are calculated with their own
                    // store's slice of the Ozon context.
                    if (read.RawSnapshot.Marketplace != MarketplaceKind.Wildberries)
                        products.AddRange(MarketplaceRawAnalyticsCalculator.Calculate(
                            read.RawSnapshot,
                            OzonReportContextReader.ForStore(ozonContext,
                                read.RawSnapshot.StoreId)));
                }

                // Pending and Running count as pending, and Failed counts as failed. Any other
                // state counts as neither.
                if (read.State is MarketplaceAnalyticsSyncState.Pending
                    or MarketplaceAnalyticsSyncState.Running)
                    pending++;
                else if (read.State == MarketplaceAnalyticsSyncState.Failed)
                    failed++;
            }

            // With three stores, where one is Running, one is Failed and one is in another state,
            // the row gets PendingStoreCount 1 and FailedStoreCount 1.
            rows.Add(new MarketplaceSummaryPeriodData
            {
                Period = period,
                Products = products,
                Snapshots = snapshots,
                PendingStoreCount = pending,
                FailedStoreCount = failed
            });
        }

        // These totals sum over distinct periods, so a period shared by groupings counts once
        // here.
        var combined = await PopulateWbAsync(new MarketplaceSummaryReportData
        {
            Stores = stores,
            OzonContext = ozonContext,
            Periods = rows,
            PendingStoreCount = rows.Sum(static row => row.PendingStoreCount),
            FailedStoreCount = rows.Sum(static row => row.FailedStoreCount)
        }, profitability, cancellationToken).ConfigureAwait(false);

        // Keys are unique because periods were deduplicated by the same bounds, so ToDictionary
        // cannot throw.
        var byRange = combined.Periods.ToDictionary(
            static row => (row.Period.From, row.Period.To));
        return groups.ToDictionary(
            static group => group.Key,
            group =>
            {
                // Rows follow the grouping's own order. The with expression puts back the
                // grouping's own period object, because a shared row carries the instance first
                // kept by DistinctBy.
                var rows = group.Value
                    .Select(period => byRange[(period.From, period.To)] with { Period = period })
                    .ToArray();
                // Totals are recomputed over this grouping's rows only. A period shared by two
                // groupings therefore counts in each grouping.
                return combined with
                {
                    Periods = rows,
                    PendingStoreCount = rows.Sum(static row => row.PendingStoreCount),
                    FailedStoreCount = rows.Sum(static row => row.FailedStoreCount)
                };
            });
    }

    /// <summary>
    /// Refreshes the Ozon context over the span from the earliest row From to the latest row To,
    /// then re-reads Wildberries reports, then recalculates on the thread pool.
    /// </summary>
    public async Task<MarketplaceSummaryReportData> RecalculateAsync(
        MarketplaceSummaryReportData data,
        MarketplaceProfitabilityContext profitability,
        CancellationToken cancellationToken)
    {
        // Without rows there are no bounds for Min and Max, so the data is returned unchanged and
        // nothing is read.
        if (data.Periods.Count == 0) return data;
        var ozonContext = await ReadOzonContextAsync(
                data.Stores,
                data.Periods.Min(static period => period.Period.From),
                data.Periods.Max(static period => period.Period.To),
                profitability,
                cancellationToken)
            .ConfigureAwait(false);
        data = await PopulateWbAsync(data with { OzonContext = ozonContext }, profitability,
                cancellationToken)
            .ConfigureAwait(false);
        return await Task.Run(
                () => Recalculate(data, profitability),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Rebuilds every row's products from its snapshots and discards the products set earlier.
    /// Wildberries snapshots go through RecalculateWb, which uses the row's WbReports. Ozon
    /// snapshots use the profitability context with its Ozon models, unit costs and allocation
    /// basis replaced by the stored OzonContext where it has them. Other marketplaces use the
    /// profitability context unchanged.
    /// </summary>
    public static MarketplaceSummaryReportData Recalculate(
        MarketplaceSummaryReportData data,
        MarketplaceProfitabilityContext profitability) =>
        data with
        {
            Periods = data.Periods.Select(period => period with
                {
                    Products = period.Snapshots.SelectMany(snapshot =>
                        snapshot.Marketplace == MarketplaceKind.Wildberries
                            ? RecalculateWb(period, snapshot, profitability)
                            : MarketplaceRawAnalyticsCalculator.Calculate(
                                snapshot,
                                snapshot.Marketplace == MarketplaceKind.Ozon
                                    ? OzonReportContextReader.ForStore(
                                        profitability with
                                        {
                                            OzonModels = data.OzonContext?.OzonModels
                                                ?? profitability.OzonModels,
                                            UnitCosts = data.OzonContext?.UnitCosts
                                                ?? profitability.UnitCosts,
                                            ExternalExpenseAllocationBasis =
                                                data.OzonContext
                                                    ?.ExternalExpenseAllocationBasis
                                                ?? profitability.ExternalExpenseAllocationBasis
                                        },
                                        snapshot.StoreId)
                                    : profitability))
                        .ToArray()
                })
                .ToArray()
        };

    /// <summary>
    /// Sends one request per Wildberries snapshot in all rows as a single batch read. Each row then
    /// keeps its non-Wildberries products, adds the products of reports with exactly its bounds,
    /// and gets those reports as WbReports.
    /// </summary>
    private async Task<MarketplaceSummaryReportData> PopulateWbAsync(
        MarketplaceSummaryReportData data,
        MarketplaceProfitabilityContext profitability,
        CancellationToken cancellationToken)
    {
        var requests = data.Periods
            .SelectMany(static period => period.Snapshots)
            .Where(static raw => raw.Marketplace == MarketplaceKind.Wildberries)
            .Select(raw => new WbProductReportRequest(raw, profitability))
            .ToArray();
        var financial = await WbProductReportDataService.ReadAsync(_analyticsStore, data.Stores,
                requests, cancellationToken)
            .ConfigureAwait(false);
        return data with
        {
            Periods = data.Periods.Select(period =>
            {
                // Matches on bounds alone, so reports from all Wildberries stores for the same
                // period attach to the same row. A report whose bounds match no row is dropped.
                var reports = financial.Where(report =>
                        report.From == period.Period.From && report.To == period.Period.To)
                    .ToArray();
                return period with
                {
                    WbReports = reports,
                    Products = period.Products
                        .Where(product => product.Marketplace != MarketplaceKind.Wildberries)
                        .Concat(reports.SelectMany(static report => report.Products))
                        .ToArray()
                };
            }).ToArray()
        };
    }

    /// <summary>
    /// Takes the first report in the row with the snapshot's store id. Its history, allocation
    /// data, financial snapshot and storage context adjust the calculation, and each step falls
    /// back to the plain inputs when the report or that part is missing.
    /// </summary>
    private static IReadOnlyList<MarketplaceProductMetric> RecalculateWb(
        MarketplaceSummaryPeriodData period,
        MarketplaceRawAnalyticsSnapshot snapshot,
        MarketplaceProfitabilityContext profitability)
    {
        var report = period.WbReports.FirstOrDefault(value => value.StoreId == snapshot.StoreId);
        var historical = report?.FinancialHistory;
        if (historical is not null)
        {
            profitability = WbSelfBuyoutContext.WithHistory(profitability, historical);
        }
        // The cast gives both sides of ?? the same type. The report's basis wins over the
        // context's basis.
        var allocationBasis = (IReadOnlyCollection<ExternalExpenseAllocationBasisRow>?)
            report?.AllocationBasis ?? profitability.ExternalExpenseAllocationBasis;
        // When allocation histories exist, the chosen basis is refreshed from them over the
        // snapshot's From..To.
        if (report is not null && report.AllocationHistories is
            { Count: > 0 } allocationHistories)
        {
            allocationBasis = WbSelfBuyoutContext.RefreshAllocationBasis(profitability with
            {
                ExternalExpenseAllocationBasis = allocationBasis
            }, allocationHistories, snapshot.From, snapshot.To).ToArray();
        }
        // Falls back to the raw snapshot when there is no report or no financial snapshot. The
        // same snapshot feeds both the calculation and Attach.
        var calculationSnapshot = report?.FinancialSnapshot ?? snapshot;
        var products = WbProductReportCalculator.Calculate(
            calculationSnapshot,
            profitability with
            {
                ExternalExpenseAllocationBasis = allocationBasis
            },
            report?.StorageContext);
        return WbSummaryTradingCalculator.Attach(products, calculationSnapshot,
            report?.FinancialHistory);
    }

    /// <summary>
    /// Loads without synchronization. requestedAt is only used for synchronization requests in this
    /// class, so DateTimeOffset.Now has no effect here. Each grouping's result is then compacted
    /// for display.
    /// </summary>
    public async Task<IReadOnlyDictionary<MarketplaceSummaryGrouping, MarketplaceSummaryReportData>>
        LoadDisplayGroupsAsync(
            IReadOnlyCollection<StoreProfile> stores,
            DateOnly from,
            DateOnly to,
            IReadOnlyCollection<MarketplaceSummaryGrouping> groupings,
            MarketplaceProfitabilityContext profitability,
            CancellationToken cancellationToken)
    {
        var groups = await LoadGroupsAsync(
                stores,
                from,
                to,
                groupings,
                profitability,
                requestSynchronization: false,
                forceRefresh: false,
                DateTimeOffset.Now,
                cancellationToken)
            .ConfigureAwait(false);
        // Checks cancellation once more after loading completes, before compacting.
        cancellationToken.ThrowIfCancellationRequested();
        return groups.ToDictionary(
            static pair => pair.Key,
            static pair => MarketplaceReportDisplayData.Compact(pair.Value));
    }
}
