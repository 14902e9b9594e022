/*
 * Builds external-expense allocation-basis rows across stores for every calendar month in the
 * range that has at least one external expense. Wildberries stores are handled through their
 * financial history, cached in a dictionary that the caller can pass in and reuse. Other stores
 * use the stored raw snapshot for the month.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;
namespace SelmeBex.Services.Analytics;
public static class MarketplaceExternalExpenseBasisReader
{
    public static async Task<IReadOnlyList<ExternalExpenseAllocationBasisRow>> ReadAsync(
        MarketplaceAnalyticsStore analyticsStore, IReadOnlyCollection<StoreProfile> stores, DateOnly from, DateOnly to,
        MarketplaceProfitabilityContext profitability, CancellationToken cancellationToken = default,
        IDictionary<string, MarketplaceRawAnalyticsSnapshot>? wbHistory = null)
    {
        var result = new List<ExternalExpenseAllocationBasisRow>();
        // With no external expenses it returns an empty list without reading any store.
        if (profitability.ExternalExpenses.Count == 0) return result;
        // A caller-supplied dictionary is filled in place, so histories loaded here are reused by
        // later calls.
        wbHistory ??= new Dictionary<string, MarketplaceRawAnalyticsSnapshot>();
        // Starts at the first day of from's month and continues while that start is not after to,
        // so partial first and last months are read as whole months.
        for (var month = new DateOnly(from.Year, from.Month, 1); month <= to; month = month.AddMonths(1))
        {
            if (!profitability.ExternalExpenses.Any(expense => expense.Year == month.Year && expense.Month == month.Month)) continue;
            // Duplicate store ids are processed once.
            foreach (var store in stores.DistinctBy(store => store.Id))
            {
                if (store.Marketplace == MarketplaceKind.Wildberries)
                {
                    if (!wbHistory.TryGetValue(store.Id, out var history))
                    {
                        wbHistory[store.Id] = history = await analyticsStore.ReadWbFinancialHistoryAsync(store, cancellationToken);
                    }
                    // The history is narrowed to the month, from its first day to its last.
                    var footprint = WbFinancialHistory.Select(history, history with {From = month, To = month.AddMonths(1).AddDays(-1)}, false);
                    result.AddRange(MarketplaceRawAnalyticsCalculator.BuildExternalExpenseAllocationBasis(
                        footprint, WbSelfBuyoutContext.WithHistory(profitability, history) with {UseWbWorkbookRules = true}));
                    continue;
                }
                var snapshot = (await analyticsStore.ReadAsync(store, month, month.AddMonths(1).AddDays(-1),
                    cancellationToken)).RawSnapshot;
                // Stores without a stored snapshot for the month add no rows.
                if (snapshot is not null)
                    result.AddRange(MarketplaceRawAnalyticsCalculator.BuildExternalExpenseAllocationBasis(snapshot, profitability));
            }
        }
        return result;
    }
}
