/*
 * Dates workbook rows and spreads paid-storage costs over them. WbWorkbookDate uses a row's sale
 * date if it has one, or else the Monday of the week of its period start, its report date or a
 * fallback. The calculator groups basis rows and storage lines by year, ISO week and upper-cased
 * trimmed article. Storage on an article with positive revenue that week goes to that article's
 * rows by revenue share. The rest of the week's storage is spread over all rows by their share of
 * financial storage. If the storage lines sum to zero, the rows keep their own financial storage.
 */
using System.Globalization;

namespace SelmeBex.Domain.Profitability;

public static class WbWorkbookDate
{
    public static DateOnly Resolve(RealizationRecord row, DateOnly fallback) =>
        Parse(row.SaleDate) ?? Week(row, fallback);

    public static DateOnly Week(RealizationRecord row, DateOnly fallback)
    {
        var date = Parse(row.DateFrom) ?? Parse(row.ReportDate) ?? fallback;
        // DayOfWeek counts Sunday as 0, so (d+6)%7 gives the days since Monday: a Wednesday (3)
        // gives 2 and steps back to Monday, and a Sunday (0) gives 6.
        return date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
    }

    private static DateOnly? Parse(string value) => DateTime.TryParse(value, CultureInfo.InvariantCulture,
        DateTimeStyles.AllowWhiteSpaces, out var date) ? DateOnly.FromDateTime(date) : null;
}

public sealed record WbWorkbookStorageBasis(int Year, DateOnly ReportWeek, string VendorCode, decimal Revenue, decimal FinancialStorage)
{
}

public static class WbWorkbookStorageCalculator
{
    public static IReadOnlyList<decimal> Allocate(
        IReadOnlyList<WbWorkbookStorageBasis> rows,
        IReadOnlyCollection<PaidStorageRecord> storage)
    {
        if (storage.Sum(row => row.WarehousePrice) == 0m)
        {
            return rows.Select(row => row.FinancialStorage).ToArray();
        }

        var revenue = rows.GroupBy(row => (row.Year, Week(row.ReportWeek), Article(row.VendorCode)))
            .ToDictionary(group => group.Key, group => group.Sum(row => row.Revenue));
        var financialStorage = rows.GroupBy(row => (row.Year, Week(row.ReportWeek)))
            .ToDictionary(group => group.Key, group => group.Sum(row => row.FinancialStorage));
            var matched = new Dictionary<(int Year, int Week, string Article), decimal>();
        var unmatched = new Dictionary<(int Year, int Week), decimal>();
        foreach (var line in storage)
        {
            var week = (line.Date.Year, Week(line.Date));
            var article = (week.Year, week.Item2, Article(line.VendorCode));
            if (revenue.GetValueOrDefault(article) > 0m) { matched[article] = matched.GetValueOrDefault(article) + line.WarehousePrice; }
            else { unmatched[week] = unmatched.GetValueOrDefault(week) + line.WarehousePrice; }
        }

        return rows.Select(row =>
        {
            var week = (row.Year, Week(row.ReportWeek));
            var article = (row.Year, week.Item2, Article(row.VendorCode));
            var total = financialStorage.GetValueOrDefault(week);
            // A week with zero financial storage gives 0 for each of its rows, even when matched
            // storage exists, which also avoids dividing by zero.
            if (total == 0m)
            {
                return 0m;
            }
            return (revenue.GetValueOrDefault(article) == 0m ? 0m : matched.GetValueOrDefault(article) * row.Revenue / revenue.GetValueOrDefault(article))
                + unmatched.GetValueOrDefault(week) * row.FinancialStorage / total;
        }).ToArray();
    }

    // ISO calendar week number 1…53.
    private static int Week(DateOnly date) => ISOWeek.GetWeekOfYear(date.ToDateTime(TimeOnly.MinValue));

    private static string Article(string value) => value.Trim().ToUpperInvariant();
}
