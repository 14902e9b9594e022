/*
 * Rebuilds external expense allocation rows per store and calendar month, and prepares contexts
 * carrying WB self-buyout totals. RefreshAllocationBasis keeps existing rows only for stores
 * absent from the histories. For each history it derives a context through WithHistory with
 * workbook rules enabled. It then slices the finance rows month by month and appends the rows
 * built from each slice.
 */
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Domain.Marketplaces;

public static class WbSelfBuyoutContext
{
    public static IReadOnlyCollection<ExternalExpenseAllocationBasisRow> RefreshAllocationBasis(
        MarketplaceProfitabilityContext context,
        IReadOnlyCollection<MarketplaceRawAnalyticsSnapshot> histories,
        DateOnly from,
        DateOnly to)
    {
        // Store ids compare case-insensitively, and a null existing basis counts as empty.
        var storeIds = histories
            .Select(static history => history.StoreId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var rows = (context.ExternalExpenseAllocationBasis ?? [])
            .Where(row => !storeIds.Contains(row.StoreId))
            .ToList();

        foreach (var history in histories)
        {
            var historyContext = WithHistory(context, history) with
            {
                UseWbWorkbookRules = true
            };
            // The loop starts on day 1 of the month of `from` and runs while that month start is
            // not after `to`. The final slice still spans its whole month, even when `to` falls
            // earlier.
            var month = new DateOnly(from.Year, from.Month, 1);
            while (month <= to)
            {
                var end = month.AddMonths(1).AddDays(-1);
                // The `with` copy keeps the rest of the history and replaces only the period and
                // finance rows. Rows whose resolved report date lies outside the month are
                // excluded.
                var monthSnapshot = history with
                {
                    From = month,
                    To = end,
                    WbFinanceRows = history.WbFinanceRows
                        .Where(row => WbWorkbookDate.Resolve(row, history.To) is var reportDate
                                      && reportDate >= month
                                      && reportDate <= end)
                        .ToArray()
                };
                rows.AddRange(MarketplaceRawAnalyticsCalculator
                    .BuildExternalExpenseAllocationBasis(monthSnapshot, historyContext));
                month = month.AddMonths(1);
            }
        }
        return rows;
    }

    public static MarketplaceProfitabilityContext WithHistory(
        MarketplaceProfitabilityContext context,
        MarketplaceRawAnalyticsSnapshot history)
    {
        var expenses = ExternalExpenseAllocationPolicy.ForStore(context.ExternalExpenses, history.StoreId);
        // With no self-buyout expense for this store, empty totals and quantities replace any
        // values carried in the incoming context.
        if (!expenses.Any(expense => expense.IsWbSelfBuyout || expense.IsConfiguredSelfBuyout))
        {
            return context with
            {
                WbSelfBuyoutTotals = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase),
                WbSelfBuyoutQuantities = []
            };
        }

        // The finance rows are converted once and feed both the totals and the quantity breakdown.
        var rows = history.WbFinanceRows
            .Select(row => MarketplaceRawAnalyticsCalculator.ConvertFinanceRow(history, row))
            .ToArray();
        var totals = WbSelfBuyoutCalculator.Totals(rows, expenses);
        return context with
        {
            WbSelfBuyoutTotals = totals,
            WbSelfBuyoutQuantities = ProfitabilityCalculator.BuildWbSelfBuyoutQuantities(rows, expenses, totals, true)
        };
    }
}
