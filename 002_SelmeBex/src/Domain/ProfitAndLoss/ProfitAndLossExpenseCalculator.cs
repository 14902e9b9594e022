/*
 * Spreads external monthly expenses across the stores they match, prorates each share to the
 * requested date range, and rolls store expenses up into category totals. Calculate skips
 * self-buyout, malformed, zero and out-of-range entries, and finds owner stores through
 * ExternalExpenseAllocationPolicy. It weights each owner's share by that month's revenue using
 * Weights and returns one row per store with a nonzero amount. Breakdown groups those rows by
 * trimmed category, ignoring case, optionally adding product self-buyout expenses first.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Domain.ProfitAndLoss;

public static class ProfitAndLossExpenseCalculator
{
    public static IReadOnlyList<ProfitAndLossStoreExpense> Calculate(
        IReadOnlyCollection<ExternalExpenseEntry> expenses,
        IReadOnlyCollection<ExternalExpenseAllocationBasisRow> monthRevenue,
        IReadOnlyCollection<StoreProfile> stores,
        DateOnly from,
        DateOnly to,
        IReadOnlyCollection<ExternalExpenseAllocationBasisRow>? periodRevenue = null)
    {
        var result = new List<ProfitAndLossStoreExpense>();
        // When store ids repeat (compared case-insensitively), only the first profile is kept, so
        // a store cannot take two shares.
        var knownStores = stores.DistinctBy(store => store.Id, StringComparer.OrdinalIgnoreCase).ToArray();
        foreach (var expense in expenses)
        {
            // Year and Month are range-checked so the DateOnly constructor below cannot throw.
            if (expense.IsWbSelfBuyout
                || expense.IsConfiguredSelfBuyout
                || expense.Year is < 1 or > 9999
                || expense.Month is < 1 or > 12
                || expense.Amount == 0)
            {
                continue;
            }

            var monthStart = new DateOnly(expense.Year, expense.Month, 1);
            var daysInMonth = DateTime.DaysInMonth(expense.Year, expense.Month);
            var monthEnd = monthStart.AddDays(daysInMonth - 1);
            // Clamps to the intersection of [from, to] and the expense month; a month wholly
            // outside the range makes overlapStart pass overlapEnd and is skipped.
            var overlapStart = from > monthStart ? from : monthStart;
            var overlapEnd = to < monthEnd ? to : monthEnd;
            if (overlapStart > overlapEnd)
            {
                continue;
            }

            var owners = knownStores
                .Where(store => ExternalExpenseAllocationPolicy.MatchesStore(store.Id, expense))
                .OrderBy(store => store.Id, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (owners.Length == 0)
            {
                continue;
            }

            var overlapDays = overlapEnd.DayNumber - overlapStart.DayNumber + 1;
            var storeRevenue = monthRevenue
                .Where(row => row.Year == expense.Year && row.Month == expense.Month)
                .ToArray();
            // With vendor codes, only matching revenue rows count; if those give every owner zero
            // weight, all of the month's rows are used instead.
            var weights = Weights(owners, storeRevenue
                .Where(row => expense.VendorCodes.Count == 0 || ExternalExpenseAllocationPolicy.Matches(row, expense)));
            if (expense.VendorCodes.Count > 0 && weights.Sum() == 0)
            {
                weights = Weights(owners, storeRevenue);
            }

            var totalWeight = weights.Sum();
            var remaining = expense.Amount;
            for (var index = 0; index < owners.Length; index++)
            {
                // Every owner but the last gets a weighted share, or an equal share when all
                // weights are zero; the last takes the remainder, so shares sum exactly to Amount.
                // For example, 1000 with weights 300 and 100 gives 750 then 250.
                var ownerAmount = index == owners.Length - 1
                    ? remaining
                    : totalWeight == 0
                        ? expense.Amount / owners.Length
                        : expense.Amount * weights[index] / totalWeight;
                remaining -= ownerAmount;
                // Day proration: a 750 share with 10 of 30 days in range gives 250.
                var amount = ownerAmount * overlapDays / daysInMonth;
                // Ozon stores scale by period revenue against month revenue instead of by
                // days.
                if (owners[index].Marketplace is MarketplaceKind.Ozon
                    && periodRevenue is not null
                    && !ExternalExpenseCategories.IsSelfBuyout(expense.Category))
                {
                    var monthlyRevenue = storeRevenue
                        .Where(row => string.Equals(row.StoreId, owners[index].Id, StringComparison.OrdinalIgnoreCase)
                                      && ExternalExpenseAllocationPolicy.Matches(row, expense))
                        .Sum(row => row.Revenue);
                    var rows = periodRevenue
                        ?? (overlapStart == monthStart && overlapEnd == monthEnd
                            ? storeRevenue
                            : Array.Empty<ExternalExpenseAllocationBasisRow>());
                    var periodStoreRevenue = rows
                        .Where(row => row.Year == expense.Year
                            && row.Month == expense.Month
                            && string.Equals(row.StoreId, owners[index].Id, StringComparison.OrdinalIgnoreCase)
                            && ExternalExpenseAllocationPolicy.Matches(row, expense))
                        .Sum(row => row.Revenue);
                    // Zero monthly revenue for the store yields zero instead of dividing by zero.
                    amount = monthlyRevenue == 0 ? 0 : ownerAmount * periodStoreRevenue / monthlyRevenue;
                }

                if (amount != 0)
                {
                    result.Add(new ProfitAndLossStoreExpense(owners[index].Id, owners[index].Marketplace, expense.Category, amount));
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Returns one weight per owner, in owner order: that store's revenue summed over the rows,
    /// matching ids case-insensitively and flooring negatives at 0. Rows are materialised once
    /// because each owner scans them.
    /// </summary>
    private static decimal[] Weights(IReadOnlyCollection<StoreProfile> owners, IEnumerable<ExternalExpenseAllocationBasisRow> rows)
    {
        var source = rows.ToArray();
        return owners.Select(store => Math.Max(0, source
                .Where(row => string.Equals(row.StoreId, store.Id, StringComparison.OrdinalIgnoreCase))
                .Sum(row => row.Revenue)))
            .ToArray();
    }

    public static IReadOnlyList<ExternalExpenseCategoryTotal> Breakdown(
        IEnumerable<ProfitAndLossStoreExpense> expenses,
        IEnumerable<MarketplaceProductMetric>? products = null) =>
        expenses.Concat((products ?? [])
                .Where(product => product.SelfBuyoutExpenses + product.WbSelfBuyoutExpenses != 0)
                .Select(product => new ProfitAndLossStoreExpense(
                    product.StoreId,
                    product.Marketplace,
                    "Самовыкупы",
                    product.SelfBuyoutExpenses + product.WbSelfBuyoutExpenses)))
            .GroupBy(expense => string.IsNullOrWhiteSpace(expense.Category) ? "Без статьи" : expense.Category.Trim(), StringComparer.CurrentCultureIgnoreCase)
            .Select(group => new ExternalExpenseCategoryTotal(group.Key, group.Sum(expense => expense.Amount)))
            .Where(total => total.Amount != 0)
            .OrderByDescending(total => total.Amount)
            .ToArray();
}
