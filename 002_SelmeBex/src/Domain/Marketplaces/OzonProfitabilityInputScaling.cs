/*
 * Adjusts Ozon profitability inputs in two ways. Scale shrinks counts and money amounts to the
 * share of a snapshot period that is actually covered. Merge adds two inputs together and keeps
 * the first non-blank descriptive text. Both return copies built with record `with` expressions,
 * so the inputs they receive are not modified.
 */
namespace SelmeBex.Domain.Marketplaces;

public static class OzonProfitabilityInputScaling
{
    public static OzonProfitabilityInput Scale(OzonProfitabilityInput input, int coveredDays, int snapshotDays)
    {
        // A snapshot length of zero or less is treated as one day, so the later divisions never
        // divide by zero.
        var days = Math.Max(1, snapshotDays);
        // Coverage is clamped to 0..days, so a result is never negative and never larger than the
        // input. For example, coveredDays 10 with days 7 becomes 7 and hits the early return
        // below.
        var covered = Math.Clamp(coveredDays, 0, days);
        if (covered == days)
        {
            return input;
        }

        // Money amounts are scaled proportionally without rounding, multiplying before dividing.
        // For example, 1000 over 3 of 7 days gives 428.571…
        decimal Money(decimal value) => value * covered / days;
        return input with
        {
            Orders = Whole(input.Orders, covered, days),
            Units = Whole(input.Units, covered, days),
            Buyouts = Whole(input.Buyouts, covered, days),
            Returns = Whole(input.Returns, covered, days),
            Cancellations = Whole(input.Cancellations, covered, days),
            UtilizationUnits = Money(input.UtilizationUnits),
            UtilizationDeduction = Money(input.UtilizationDeduction),
            OrderAmount = Money(input.OrderAmount),
            OrderRevenue = Money(input.OrderRevenue),
            ReturnRevenue = Money(input.ReturnRevenue),
            RealizationAmount = Money(input.RealizationAmount),
            Commission = Money(input.Commission),
            Acquiring = Money(input.Acquiring),
            Logistics = Money(input.Logistics),
            DeliveryLogistics = Money(input.DeliveryLogistics),
            ReturnLogistics = Money(input.ReturnLogistics),
            Storage = Money(input.Storage),
            Advertising = Money(input.Advertising),
            OtherExpenses = Money(input.OtherExpenses),
            Compensation = Money(input.Compensation),
            CompensationWithPoints = Money(input.CompensationWithPoints),
            CompensationWithoutPoints = Money(input.CompensationWithoutPoints),
            MarketplaceDiscount = Money(input.MarketplaceDiscount),
            Coinvestment = Money(input.Coinvestment),
            Breakdowns = input.Breakdowns
                .Select(item => item with { Amount = Money(item.Amount) })
                .ToArray(),
            Payout = Money(input.Payout)
        };
    }

    /// <summary>
    /// Any fields not listed here keep the values from left. Text fields prefer left unless it is
    /// blank, HasFinancialData is true if either side has it, and breakdowns from both sides are
    /// passed together to MarketplaceMetricBreakdowns.Merge.
    /// </summary>
    public static OzonProfitabilityInput Merge(OzonProfitabilityInput left, OzonProfitabilityInput right)
        => left with
        {
            ProductName = FirstNotEmpty(left.ProductName, right.ProductName),
            Article = FirstNotEmpty(left.Article, right.Article),
            Brand = FirstNotEmpty(left.Brand, right.Brand),
            Category = FirstNotEmpty(left.Category, right.Category),
            PhotoUrl = FirstNotEmpty(left.PhotoUrl, right.PhotoUrl),
            Orders = left.Orders + right.Orders,
            Units = left.Units + right.Units,
            Buyouts = left.Buyouts + right.Buyouts,
            Returns = left.Returns + right.Returns,
            Cancellations = left.Cancellations + right.Cancellations,
            UtilizationUnits = left.UtilizationUnits + right.UtilizationUnits,
            UtilizationDeduction = left.UtilizationDeduction + right.UtilizationDeduction,
            OrderAmount = left.OrderAmount + right.OrderAmount,
            OrderRevenue = left.OrderRevenue + right.OrderRevenue,
            ReturnRevenue = left.ReturnRevenue + right.ReturnRevenue,
            RealizationAmount = left.RealizationAmount + right.RealizationAmount,
            Commission = left.Commission + right.Commission,
            Acquiring = left.Acquiring + right.Acquiring,
            Logistics = left.Logistics + right.Logistics,
            DeliveryLogistics = left.DeliveryLogistics + right.DeliveryLogistics,
            ReturnLogistics = left.ReturnLogistics + right.ReturnLogistics,
            Storage = left.Storage + right.Storage,
            Advertising = left.Advertising + right.Advertising,
            OtherExpenses = left.OtherExpenses + right.OtherExpenses,
            Compensation = left.Compensation + right.Compensation,
            CompensationWithPoints = left.CompensationWithPoints + right.CompensationWithPoints,
            CompensationWithoutPoints = left.CompensationWithoutPoints + right.CompensationWithoutPoints,
            MarketplaceDiscount = left.MarketplaceDiscount + right.MarketplaceDiscount,
            Coinvestment = left.Coinvestment + right.Coinvestment,
            Payout = left.Payout + right.Payout,
            HasFinancialData = left.HasFinancialData || right.HasFinancialData,
            Breakdowns = MarketplaceMetricBreakdowns.Merge(left.Breakdowns.Concat(right.Breakdowns))
        };

    /// <summary>
    /// Counts are rounded half away from zero. For example, 5 orders over 3 of 7 days gives 2.14,
    /// which becomes 2, and 7 units over 1 of 2 days gives 3.5, which becomes 4. Scale always
    /// passes a snapshot length of at least 1.
    /// </summary>
    private static int Whole(int value, int coveredDays, int snapshotDays)
        => (int)Math.Round((decimal)value * coveredDays / snapshotDays, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Returns the first value that has non-whitespace content, trimmed, or an empty string if none
    /// does. Null entries are skipped, so ("  ", " Nike ") yields "Nike".
    /// </summary>
    private static string FirstNotEmpty(params string[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
}
