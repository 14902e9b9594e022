namespace SelmeBex.Domain.Operational;

/// <summary>
/// Merges delivery schemes into trading days: when exactly two schemes both cover a day,
/// that day's sales and sales amount are taken from the delivered sales; other days stay as they are.
/// </summary>
public static class OzonDeliveredSales
{
    public static IReadOnlyList<OperationalTradingDay> Apply(
        string productId,
        IReadOnlyList<OperationalTradingDay> days,
        IReadOnlyList<OzonDeliverySnapshot> schemes,
        Func<string, string> mapProductId)
    {
        var sales = schemes
            .SelectMany(scheme => scheme.Sales)
            .Where(sale => mapProductId(sale.Sku).Equals(productId, StringComparison.OrdinalIgnoreCase))
            .GroupBy(sale => sale.DeliveredOn)
            .ToDictionary(group => group.Key, group => group.ToArray());

        return days.Select(day =>
        {
            // Unless there are exactly two schemes and the day lies within both ranges, the day
            // keeps its original figures.
            if (schemes.Count != 2 || schemes.Any(s => day.Date < s.From || day.Date > s.To))
            {
                return day;
            }

            // A covered day with no delivered rows gets zero sales and a zero amount; one row
            // without an amount makes the amount null.
            var rows = sales.GetValueOrDefault(day.Date, Array.Empty<OzonDeliveredSale>());
            return day with
            {
                Sales = rows.Sum(row => row.Quantity),
                SalesAmount = rows.All(row => row.Amount.HasValue)
                    ? rows.Sum(row => row.Amount!.Value)
                    : null,
            };
        }).ToArray();
    }
}
