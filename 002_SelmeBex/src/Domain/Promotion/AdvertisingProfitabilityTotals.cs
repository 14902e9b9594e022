/*
 * Holds summed advertising counts and money totals along with derived ratios, and passes the
 * profit-related subset to AdvertisingEconomicsPolicy.Calculate to get break-even metrics.
 */
namespace SelmeBex.Domain.Promotion;

public sealed record AdvertisingProfitabilityTotals
{
    public int Views { get; init; }
    public int Clicks { get; init; }
    public int Baskets { get; init; }
    public int Orders { get; init; }
    public int OrdersWithProfitData { get; init; }
    public decimal Revenue { get; init; }
    public decimal Spend { get; init; }
    public decimal ProfitBeforeAds { get; init; }
    public decimal AdProfit { get; init; }
    public decimal Romi { get; init; }
    public decimal Drr { get; init; }
    public decimal Ctr { get; init; }
    public decimal Cpc { get; init; }
    public decimal Cpm { get; init; }
    public decimal ClickToBasketRate { get; init; }
    public decimal BasketToOrderRate { get; init; }
    public decimal Cr { get; init; }
    public decimal Cpl { get; init; }
    public decimal Cpo { get; init; }
    public decimal Cps { get; init; }
    public decimal ForecastSales { get; init; }
    public decimal ForecastBuyoutRevenue { get; init; }
    /// <summary>
    /// Defaults to 0.30 when an initializer leaves it out, and is passed as the last argument to
    /// the economics calculation.
    /// </summary>
    public decimal TargetProfitShare { get; init; } = 0.30m;
    public bool HasEconomics { get; init; }
    /// <summary>
    /// Returns 0 instead of dividing by zero when no buyout revenue is forecast; for example, Spend
    /// 300 over ForecastBuyoutRevenue 6000 gives 0.05.
    /// </summary>
    public decimal DrrBuyout => ForecastBuyoutRevenue == 0 ? 0 : Spend / ForecastBuyoutRevenue;

    /// <summary>
    /// This is expression-bodied, so it is recomputed on every access rather than stored.
    /// </summary>
    public AdvertisingBreakEvenMetrics Economics => AdvertisingEconomicsPolicy.Calculate(
        ProfitBeforeAds,
        Revenue,
        Spend,
        Orders,
        Clicks,
        Views,
        HasEconomics,
        TargetProfitShare);
}
