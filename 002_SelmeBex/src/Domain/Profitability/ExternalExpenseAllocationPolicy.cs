/*
 * Spreads external expenses over revenue rows that share the expense's month, store and articles.
 * The expense's matching revenue for the whole month is the denominator. The part of that revenue
 * that falls in the reported period receives the same share of the amount. Matches decides which
 * basis rows an expense covers, and Denominator sums their revenue. Allocated and Breakdown build
 * on that sum, while CalculateUnallocated totals the expenses that find no month revenue at all.
 */
namespace SelmeBex.Domain.Profitability;

public static class ExternalExpenseAllocationPolicy
{
    public static decimal Denominator(
        ExternalExpenseEntry expense,
        IReadOnlyCollection<ExternalExpenseAllocationBasisRow> basis) => basis
            .Where(row => Matches(row, expense))
            .Sum(row => row.Revenue);

    public static decimal Allocated(
        ExternalExpenseEntry expense,
        IReadOnlyCollection<ExternalExpenseAllocationBasisRow> monthBasis,
        IReadOnlyCollection<ExternalExpenseAllocationBasisRow> periodBasis)
    {
        // Example: an amount of 1000 with matching month revenue 500 and matching period revenue
        // 200 gives 1000 * 200 / 500 = 400. Zero month revenue yields 0 instead of dividing.
        decimal denominator = Denominator(expense, monthBasis);
        return denominator == 0
            ? 0m
            : expense.Amount * Denominator(expense, periodBasis) / denominator;
    }

    public static IReadOnlyList<ExternalExpenseCategoryTotal> Breakdown(
        IReadOnlyCollection<ExternalExpenseEntry> expenses,
        IReadOnlyCollection<ExternalExpenseAllocationBasisRow> monthBasis,
        IReadOnlyCollection<ExternalExpenseAllocationBasisRow> periodBasis) => expenses
            .Select(expense => new
            {
                Category = expense.Category.Trim(),
                Amount = Allocated(expense, monthBasis, periodBasis)
            })
            .Where(item => item.Amount != 0)
            .GroupBy(item => item.Category.Length == 0 ? "Без статьи" : item.Category, StringComparer.CurrentCultureIgnoreCase)
            .Select(group => new ExternalExpenseCategoryTotal(group.Key, group.Sum(item => item.Amount)))
            .OrderByDescending(item => item.Amount)
            .ToArray();

    public static decimal CalculateUnallocated(
        IReadOnlyCollection<ExternalExpenseEntry> expenses,
        IReadOnlyCollection<ExternalExpenseAllocationBasisRow> basis) => expenses
            .Where(expense => Denominator(expense, basis) == 0)
            .Sum(expense => expense.Amount);

    public static bool Matches(
        ExternalExpenseAllocationBasisRow row,
        ExternalExpenseEntry expense)
    {
        if (row.Year != expense.Year || row.Month != expense.Month) return false;
        if (!MatchesStore(row.StoreId, expense)) return false;
        // An expense without vendor codes covers every article in its month and store.
        return expense.VendorCodes.Count == 0
            || expense.VendorCodes.Any(code => MatchesArticle(row, code));
    }

    public static IReadOnlyList<ExternalExpenseEntry> ForStore(
        IEnumerable<ExternalExpenseEntry> expenses,
        string storeId) => expenses.Where(expense => MatchesStore(storeId, expense)).ToArray();

    /// <summary>
    /// An expense that lists no stores applies to all stores, and a blank store id accepts any
    /// expense.
    /// </summary>
    public static bool MatchesStore(string storeId, ExternalExpenseEntry expense) =>
        expense.StoreIds.Count == 0
        || string.IsNullOrWhiteSpace(storeId)
        || expense.StoreIds.Contains(storeId, StringComparer.OrdinalIgnoreCase);

    private static bool MatchesArticle(
        ExternalExpenseAllocationBasisRow row,
        string code)
    {
        // Codes are compared trimmed and upper-cased. Product id and name count as aliases only
        // when the row enables them.
        string normalized = Normalize(code);
        return Normalize(row.VendorCode) == normalized
            || row.MatchProductAliases && (Normalize(row.ProductId) == normalized
                || Normalize(row.ProductName) == normalized);
    }

    private static string Normalize(string? value) => value?.Trim().ToUpperInvariant() ?? "";
}
