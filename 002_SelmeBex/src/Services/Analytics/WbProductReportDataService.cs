/*
 * Builds Wildberries product report periods from snapshot requests, loading and reusing per-store
 * financial history, per-month external expense allocation bases, storage-week snapshots and
 * history-adjusted profitability plans. Requests for the same store and date range are processed
 * once, and requests for stores on other marketplaces produce no period. Each kept request's
 * snapshot is narrowed through the financial history, paired with a storage context widened to
 * whole Monday-based weeks, and passed to the product calculator and then the summary trading
 * attachment. After the loop, every period receives the same array of all loaded financial
 * histories.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Services.Analytics;

public static class WbProductReportDataService
{
    /// <summary>
    /// Runs the whole read on the thread pool; a token already cancelled before the work starts
    /// cancels the returned task.
    /// </summary>
    public static Task<IReadOnlyList<WbProductReportPeriod>> ReadAsync(
        MarketplaceAnalyticsStore analyticsStore,
        IReadOnlyCollection<StoreProfile> stores,
        IReadOnlyCollection<WbProductReportRequest> requests,
        CancellationToken cancellationToken = default) => Task
            .Run(() => ReadCoreAsync(
                analyticsStore,
                stores,
                requests,
                cancellationToken), cancellationToken);

    private static async Task<IReadOnlyList<WbProductReportPeriod>> ReadCoreAsync(
        MarketplaceAnalyticsStore analyticsStore,
        IReadOnlyCollection<StoreProfile> stores,
        IReadOnlyCollection<WbProductReportRequest> requests,
        CancellationToken cancellationToken)
    {
        // Caches shared across requests: allocation bases by month start, storage snapshots by
        // store and week range, and financial histories by store id.
        var allocationHistories = new Dictionary<DateOnly,
            IReadOnlyList<ExternalExpenseAllocationBasisRow>>();
        var wbStorageSnapshots =
            new Dictionary<(string StoreId, DateOnly From, DateOnly To),
                MarketplaceRawAnalyticsSnapshot>();
        var periods = new List<WbProductReportPeriod>();
        var wbFinancialHistories = new Dictionary<string,
            MarketplaceRawAnalyticsSnapshot>();
        // Keyed by object identity, so two equal but separate profitability contexts each get
        // their own per-store adjusted plans.
        var adjustedPlans = new Dictionary<MarketplaceProfitabilityContext,
            Dictionary<string, MarketplaceProfitabilityContext>>(
            ReferenceEqualityComparer.Instance);

        foreach (var request in requests.DistinctBy(request =>
            (request.Snapshot.StoreId, request.Snapshot.From, request.Snapshot.To)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var raw = request.Snapshot;
            // Single throws when no store, or more than one store, matches the snapshot's store
            // id.
            var store = stores.Single(store => store.Id == raw.StoreId);
            if (store.Marketplace == MarketplaceKind.Wildberries)
            {
                if (!wbFinancialHistories.TryGetValue(store.Id,
                    out var financialHistory))
                {
                    wbFinancialHistories[store.Id] = financialHistory =
                        await analyticsStore.ReadWbFinancialHistoryAsync(store, cancellationToken);
                }

                raw = WbFinancialHistory.Select(financialHistory, raw, false);
                var ownAllocationBasis = new List<ExternalExpenseAllocationBasisRow>();
                // Covers every calendar month the period touches; for example, 15 January to 3
                // February reads January 1–31 and February 1–28 or 29, and joins both bases.
                var month = new DateOnly(raw.From.Year, raw.From.Month, 1);
                while (month <= raw.To)
                {
                    if (!allocationHistories.TryGetValue(month,
                        out var monthBasis))
                    {
                        monthBasis = await MarketplaceExternalExpenseBasisReader.ReadAsync(
                            analyticsStore,
                            stores,
                            month,
                            month.AddMonths(1).AddDays(-1),
                            request.Profitability,
                            cancellationToken,
                            wbFinancialHistories);
                        allocationHistories[month] = monthBasis;
                    }

                    ownAllocationBasis.AddRange(monthBasis);
                    month = month.AddMonths(1);
                }

                var dataWeeks = raw.WbFinanceRows.Select(row =>
                        WbWorkbookDate.Week(row, raw.To))
                    .ToArray();
                // Appending the week starts of From and To keeps Min and Max from failing when
                // there are no finance rows, and widens the range to any earlier or later row
                // week.
                var storageContextFrom = dataWeeks.Append(StartOfWeek(raw.From)).Min();
                // Adding six days to the latest Monday ends the range on a Sunday.
                var storageContextTo = dataWeeks.Append(StartOfWeek(raw.To)).Max()
                    .AddDays(6);
                var storageContextKey = (raw.StoreId, storageContextFrom, storageContextTo);
                if (!wbStorageSnapshots.TryGetValue(storageContextKey,
                    out var fullStorageWeeks))
                {
                    var storagePeriod = await analyticsStore.ReadAsync(store,
                        storageContextFrom, storageContextTo, cancellationToken);
                    // Without a stored raw snapshot, the request's snapshot is reused over the
                    // widened range with its finance and paid-storage rows emptied.
                    fullStorageWeeks = storagePeriod.RawSnapshot ?? raw with
                    {
                        From = storageContextFrom,
                        To = storageContextTo,
                        WbFinanceRows = [],
                        WbPaidStorage = []
                    };
                    fullStorageWeeks = WbFinancialHistory.Select(financialHistory,
                        fullStorageWeeks, true);
                    wbStorageSnapshots[storageContextKey] = fullStorageWeeks;
                }

                if (!adjustedPlans.TryGetValue(request.Profitability,
                    out var storePlans))
                {
                    adjustedPlans[request.Profitability] = storePlans = [];
                }

                if (!storePlans.TryGetValue(store.Id, out var profitability))
                {
                    // The history-adjusted plan is built once per profitability context and store,
                    // then reused.
                    storePlans[store.Id] = profitability =
                        WbSelfBuyoutContext.WithHistory(request.Profitability,
                            financialHistory);
                }

                // The record copy carries this request's own allocation basis, leaving the cached
                // plan unchanged for later requests.
                profitability = profitability with
                {
                    ExternalExpenseAllocationBasis = ownAllocationBasis
                };

                var products = await Task.Run(() =>
                    WbSummaryTradingCalculator.Attach(
                        WbProductReportCalculator.Calculate(raw, profitability,
                            fullStorageWeeks),
                        raw,
                        financialHistory),
                    cancellationToken);
                periods.Add(new WbProductReportPeriod(raw.StoreId, raw.From, raw.To,
                        products)
                    { FinancialSnapshot = raw, StorageContext = fullStorageWeeks,
                        AllocationBasis = ownAllocationBasis,
                        FinancialHistory = financialHistory });
            }
        }

        var allocationHistoriesWithFinancialHistory = wbFinancialHistories.Values
            .ToArray();
        // Assigned after the loop so that every period sees the histories of all stores read
        // during the call.
        return periods.Select(period => period with
        {
            AllocationHistories = allocationHistoriesWithFinancialHistory
        }).ToArray();
    }

    /// <summary>
    /// Moves back to Monday: Wednesday gives (3 + 6) % 7 = 2 days back, and Sunday gives (0 + 6) %
    /// 7 = 6 days back.
    /// </summary>
    private static DateOnly StartOfWeek(DateOnly date) =>
        date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
}
