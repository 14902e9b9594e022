using SelmeBex.Domain.Integrations;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Operational;

namespace SelmeBex.Services.Operational;

internal static class OperationalTradingSourceBuilder
{
    public static IReadOnlyList<OperationalTradingDay> OzonDays(
        string productId,
        IReadOnlyCollection<MarketplaceDailyMetric> daily,
        IReadOnlyList<MarketplaceDailyCoverage> coverage,
        DateOnly from,
        DateOnly to)
    {
        var metrics = daily.Where(day => day.ProductId.Equals(productId, StringComparison.OrdinalIgnoreCase)).GroupBy(day => day.Date).ToDictionary(group => group.Key, group => group.ToArray());
        // Two coverage entries for one date throw here.
        var flags = coverage.ToDictionary(day => day.Date);
        var days = new List<OperationalTradingDay>();
        // Both ends are inclusive; from after to yields no days.
        for (var day = from; day <= to; day = day.AddDays(1))
        {
            var rows = metrics.GetValueOrDefault(day, []);
            var availability = flags.GetValueOrDefault(day)?.Availability ?? DailyMetricAvailability.None;
            // A metric counts as known when the day's coverage flags it or every row of that day
            // carries the flag; a day with no rows and no coverage stays unknown.
            bool Known(DailyMetricAvailability flag) => availability.HasFlag(flag) || rows.Length != 0 && rows.All(row => row.Availability.HasFlag(flag));
            // Any stored row marks the day as having orders, even without the Orders flag.
            days.Add(new() { Date = day, HasOrders = Known(DailyMetricAvailability.Orders) || rows.Length != 0, Orders = rows.Sum(row => row.Units), OrderAmount = rows.Sum(row => row.Revenue), Sales = null, SalesAmount = null, Returns = Known(DailyMetricAvailability.Returns) ? rows.Sum(row => row.Returns) : null, Cancellations = Known(DailyMetricAvailability.Cancellations) ? rows.Sum(row => row.Cancellations) : null });
        }
        return days;
    }

    static DateOnly Date(DateTimeOffset value) => DateOnly.FromDateTime(value.Date);

    static DateTimeOffset? Timestamp(WbApiRefreshSnapshot? source, WbApiDataSource kind)
        => source?.RefreshedAt.TryGetValue(kind, out var value) == true ? value : null;
}
