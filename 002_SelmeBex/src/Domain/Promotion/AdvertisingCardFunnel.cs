/*
 * Describes one card's advertising funnel from clicks through baskets and orders to buyouts. Stage
 * rates use a divide that returns 0 on a zero denominator, while the rate texts show a dash in
 * that case instead of "0%". All numbers are formatted in the current culture.
 */
using System.Globalization;

namespace SelmeBex.Domain.Promotion;

public sealed record AdvertisingCardFunnel
{
    public long NmId { get; init; }
    public int Clicks { get; init; }
    public int Baskets { get; init; }
    public int Orders { get; init; }
    public decimal Revenue { get; init; }
    public int BuyoutUnits { get; init; }
    public decimal BuyoutRevenue { get; init; }

    public decimal ClickToBasketRate => Divide(Baskets, Clicks);
    public decimal BasketToOrderRate => Divide(Orders, Baskets);
    public decimal BuyoutRate => Divide(BuyoutUnits, Orders);
    /// <summary>
    /// Baskets and buyouts are ignored here, so a card with only baskets reports no data.
    /// </summary>
    public bool HasData => Clicks > 0 || Orders > 0 || Revenue > 0m;
    public string ClicksText => Count(Clicks);
    public string BasketsText => Count(Baskets);
    public string OrdersText => Count(Orders);
    public string RevenueText => Money(Revenue);
    public string BuyoutUnitsText => Count(BuyoutUnits);
    public string BuyoutRevenueText => Money(BuyoutRevenue);
    public string ClickToBasketText => Clicks == 0 ? "—" : Percent(ClickToBasketRate);
    public string BasketToOrderText => Baskets == 0 ? "—" : Percent(BasketToOrderRate);
    /// <summary>
    /// For example, 50 orders and 40 buyout units give 0.8, shown with one decimal as a
    /// culture-formatted percentage.
    /// </summary>
    public string BuyoutRateText => Orders == 0 ? "—" : Percent(BuyoutRate);

    /// <summary>
    /// Every count is zero, so HasData is false and each rate text is a dash.
    /// </summary>
    public static AdvertisingCardFunnel Empty(long nmId) => new() { NmId = nmId };

    private static decimal Divide(decimal numerator, decimal denominator)
        => denominator == 0m ? 0m : numerator / denominator;

    private static string Count(int value)
        => value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Two decimals with group separators, followed by the ruble sign.
    /// </summary>
    private static string Money(decimal value)
        => value.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " ₽";

    private static string Percent(decimal value)
        => value.ToString("P1", System.Globalization.CultureInfo.CurrentCulture);
}
