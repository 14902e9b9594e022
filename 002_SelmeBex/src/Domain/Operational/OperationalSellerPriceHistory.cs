/*
 * Picks the seller price on the period's last day. An observation dated that day wins, taking the
 * latest captured one. Otherwise the result is the average order price of that day's trading
 * records, marked FromOrders, and with neither it is null.
 */
namespace SelmeBex.Domain.Operational;

/// <summary>Склейка истории цен продавца: явный журнал, цена заказов и осознанно пустое состояние.</summary>
public sealed record OperationalSellerPriceObservation(DateOnly Date, DateTimeOffset CapturedAt, decimal Price);

public readonly record struct OperationalSellerPriceValue(decimal Price, bool FromOrders);

public static class OperationalSellerPriceHistory
{
    public static OperationalSellerPriceValue? AtEndOfPeriod(
        IReadOnlyList<OperationalSellerPriceObservation> observations,
        IReadOnlyList<OperationalTradingDay> orders,
        DateOnly? to)
    {
        if (to == null) return null;
        // Non-positive prices are skipped. The decimal? cast makes FirstOrDefault yield null, not
        // 0, when nothing matches.
        var exact = observations.Where(item => item.Date == to && item.Price > 0).OrderByDescending(item => item.CapturedAt).Select(item => (decimal?)item.Price).FirstOrDefault();
        if (exact is { } price) return new OperationalSellerPriceValue(price, false);
        var latestSnapshots = orders
            .Where(day => day.Date == to && day.HasOrderPrices && day.Orders > 0 && day.OrderAmount > 0).ToArray();
        var orderCount = latestSnapshots.Sum(day => day.Orders);
        // Weighted average: 2 orders for 1000 plus 3 for 2000 give 3000 / 5 = 600.
        return orderCount <= 0 ? null : new OperationalSellerPriceValue(latestSnapshots.Sum(day => day.OrderAmount) / orderCount, true);
    }
}
