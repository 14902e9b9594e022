/*
 * Splits a product's advertising spend across its sizes in proportion to absolute revenue. It also
 * gives each size one ABC letter by profit and another by revenue. Calculate merges the size rows
 * first, then passes the merged totals to ProductAnalyticsWorkbookPolicy.ClassifyAbc with "—" as
 * its second argument. It returns a case-insensitive dictionary keyed by size. CanExpandSizes
 * allows a per-size breakdown only for two or more sizes.
 */
namespace SelmeBex.Domain.Insights;

/// <summary>
/// Общие расчётные основания расширенной страницы «Аналитика товаров»:
/// отдельный расход на размер и отдельная ABC-буква.
/// </summary>
public sealed record ProductAnalyticsSizeMetric(string Key, decimal Revenue, decimal Profit);

/// <summary>Расчётная дополнительная колонка одного размера в Excel.</summary>
public sealed record ProductAnalyticsSizeClassification(
    string Key,
    decimal Advertising,
    string AbcClass,
    string RevenueAbcClass);

public static class ProductAnalyticsSizePolicy
{
    public static bool CanExpandSizes(int sizeCount) => sizeCount > 1;

    public static IReadOnlyDictionary<string, ProductAnalyticsSizeClassification> Calculate(
        IReadOnlyCollection<ProductAnalyticsSizeMetric> sizes,
        decimal advertising)
    {
        // Sizes whose keys differ only in case are summed into one row, keeping the key spelling
        // of the first one met. This keeps the case-insensitive ToDictionary below from meeting
        // duplicate keys.
        var rows = sizes
            .GroupBy(size => size.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new ProductAnalyticsSizeMetric(
                group.Key,
                Revenue: group.Sum(size => size.Revenue),
                Profit: group.Sum(size => size.Profit)))
            .ToArray();
        // Absolute revenue keeps negative sizes in the split, and the shares still add up to the
        // whole budget. For example, revenues 300 and −100 with advertising 80 give a base of 400
        // and shares of 60 and 20.
        var allocationBase = rows.Sum(row => Math.Abs(row.Revenue));
        var abcByKey = ProductAnalyticsWorkbookPolicy.ClassifyAbc(
            rows.Select(row => new ProductAnalyticsAbcMetric(row.Key, row.Profit)).ToArray(), "—");
        var revenueAbcByKey = ProductAnalyticsWorkbookPolicy.ClassifyAbc(
            rows.Select(row => new ProductAnalyticsAbcMetric(row.Key, row.Revenue)).ToArray(), "—");

        return rows.ToDictionary(row => row.Key,
            row => new ProductAnalyticsSizeClassification(
                row.Key,
                allocationBase == 0m
                    ? 0m
                    : Math.Abs(row.Revenue) / allocationBase * advertising,
                abcByKey[row.Key],
                revenueAbcByKey[row.Key]),
            StringComparer.OrdinalIgnoreCase);
    }
}
