/*
 * Builds a total per SRID for expenses flagged as WB self-buyouts. Realization rows are netted per
 * trimmed SRID, and each expense group adds its first entry's amount to that net. All keys match
 * case-insensitively.
 */
namespace SelmeBex.Domain.Profitability;

public static class WbSelfBuyoutCalculator
{
    public static IReadOnlyDictionary<string, decimal> Totals(
        IEnumerable<RealizationRecord> records,
        IEnumerable<ExternalExpenseEntry> expenses)
    {
        var realized = records.Where(row => !string.IsNullOrWhiteSpace(row.Srid))
            .GroupBy(row => row.Srid.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Sum(row =>
                (row.DocTypeName.Trim().Equals("Продажа", StringComparison.OrdinalIgnoreCase) ? 1m
                    : row.DocTypeName.Trim().Equals("Возврат", StringComparison.OrdinalIgnoreCase) ? -1m : 0m)
                * Math.Abs(row.RetailAmount)), StringComparer.OrdinalIgnoreCase);
        return expenses.Where(expense => expense.IsWbSelfBuyout)
            .GroupBy(expense => expense.WbSelfBuyoutSrid.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key,
                group => realized.GetValueOrDefault(group.Key) + group.First().Amount,
                StringComparer.OrdinalIgnoreCase);
    }
}
