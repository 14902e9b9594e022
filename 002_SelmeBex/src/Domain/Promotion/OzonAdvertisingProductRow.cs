/*
 * Holds one product's advertising counters and money amounts, and computes every ratio and display
 * string from them on each read. Orders and Revenue add the direct and associated parts. Each rate
 * goes through Divide, so zero counters give zero metrics instead of an exception. Text properties
 * use the current culture, and profit and ROMI show a dash unless HasEconomics is set.
 */
using System.Globalization;

namespace SelmeBex.Domain.Promotion;

public sealed record OzonAdvertisingProductRow
{
    public string Sku { get; init; } = "";

    public string Name { get; init; } = "";

    public decimal ProductPrice { get; init; }

    public int Impressions { get; init; }

    public int Clicks { get; init; }

    public int Baskets { get; init; }

    public int DirectOrders { get; init; }

    public int AssociatedOrders { get; init; }

    public decimal DirectRevenue { get; init; }

    public decimal AssociatedRevenue { get; init; }

    public decimal Spend { get; init; }

    public decimal ProfitBeforeAds { get; init; }

    public decimal ProfitAfterAds { get; init; }

    public bool HasEconomics { get; init; }

    public int Orders => DirectOrders + AssociatedOrders;

    public decimal Revenue => DirectRevenue + AssociatedRevenue;

    public decimal Ctr => Divide(Clicks, Impressions);

    public decimal Cpc => Divide(Spend, Clicks);

    /// <summary>
    /// Spend per thousand impressions, e.g. spend 50 over 20000 impressions gives 50*1000/20000 =
    /// 2.5.
    /// </summary>
    public decimal Cpm => Divide(Spend * 1000m, Impressions);

    public decimal ClickToBasketRate => Divide(Baskets, Clicks);

    public decimal BasketToOrderRate => Divide(Orders, Baskets);

    public decimal Cr => Divide(Orders, Clicks);

    public decimal Cpl => Divide(Spend, Baskets);

    public decimal Cpo => Divide(Spend, Orders);

    /// <summary>
    /// Uses total revenue including associated sales, e.g. spend 300 against revenue 1500 gives
    /// 0.2, which DrrText shows as a percentage.
    /// </summary>
    public decimal Drr => Divide(Spend, Revenue);

    public decimal Romi => Divide(ProfitAfterAds, Spend);

    /// <summary>
    /// Falls back to Sku when Name is empty or only whitespace.
    /// </summary>
    public string DisplayName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Name))
            {
                return Name;
            }

            return Sku;
        }
    }

    public string OrdersText => Orders.ToString("N0", CultureInfo.CurrentCulture);

    public string AssociatedOrdersText => $"связанных {AssociatedOrders:N0}";

    public string RevenueText => Money(Revenue);

    public string SpendText => Money(Spend);

    public string ProfitText => HasEconomics ? Money(ProfitAfterAds) : "—";

    public string PriceText => Money(ProductPrice);

    public string ImpressionsText => Impressions.ToString("N0", CultureInfo.CurrentCulture);

    public string ClicksText => Clicks.ToString("N0", CultureInfo.CurrentCulture);

    public string BasketsText => Baskets.ToString("N0", CultureInfo.CurrentCulture);

    public string CtrText => Percent(Ctr);

    public string CpcText => Money(Cpc);

    public string CpoText => Money(Cpo);

    public string DrrText => Percent(Drr);

    public string RomiText => HasEconomics ? Percent(Romi) : "—";

    /// <summary>
    /// A zero denominator yields 0, so a real zero rate and a missing base look the same.
    /// </summary>
    private static decimal Divide(decimal numerator, decimal denominator)
    {
        if (denominator == 0m)
        {
            return 0m;
        }

        return numerator / denominator;
    }

    private static string Money(decimal value)
    {
        return value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";
    }

    private static string Percent(decimal value)
    {
        // P1 scales by 100 with one decimal, e.g. 0.034 becomes 3.4% in the current culture's
        // format.
        return value.ToString("P1", CultureInfo.CurrentCulture);
    }
}
