/*
 * Computes advertising break-even limits and a sample-reliability grade from period totals for
 * profit before ads, revenue, orders, clicks and views. Calculate derives per-order, per-click and
 * per-thousand-view cost ceilings, then calls Reliability, which calls RequiredClicks to find how
 * many clicks a conversion estimate needs. Every ratio goes through Divide, so zero counts give
 * zero metrics instead of exceptions.
 */
namespace SelmeBex.Domain.Promotion;

public static class AdvertisingEconomicsPolicy
{
    public const int IndicativeOrders = 3;
    public const int ReliableOrders = 10;
    public const int MaximumRequiredClicks = 5000;
    public const decimal DefaultTargetProfitShare = .30m;
    public const decimal RelativeMarginOfError = .30m;
    public const decimal FallbackConversionRate = .03m;
    const decimal ZScore = 1.96m;

    public static AdvertisingBreakEvenMetrics Calculate(
        decimal profitBeforeAds,
        decimal revenue,
        decimal spend,
        int orders,
        int clicks,
        int views,
        bool hasEconomics,
        decimal targetProfitShare = 0.30m,
        decimal baselineConversionRate = 0m)
    {
        var share = ClampShare(targetProfitShare);
        var cr = Divide(orders, clicks);
        var ctr = Divide(clicks, views);
        var ppo = Divide(profitBeforeAds, orders);
        // A loss-making order gives a zero cost ceiling, not a negative one. Example: profit 3000
        // over 10 orders, 500 clicks and 20000 views gives ppo 300, cr 0.02, maxCpc 6, ctr 0.025
        // and MaxCpm 6 × 0.025 × 1000 = 150.
        var cpo = Math.Max(0, ppo);
        var maxCpc = cpo * cr;
        return new AdvertisingBreakEvenMetrics
        {
            HasEconomics = hasEconomics,
            TargetProfitShare = share,
            ProfitBeforeAds = profitBeforeAds,
            Revenue = revenue,
            Spend = spend,
            Orders = orders,
            ProfitPerOrder = ppo,
            BreakEvenDrr = Divide(profitBeforeAds, revenue),
            MaxCpo = cpo,
            MaxCpc = maxCpc,
            MaxCpm = maxCpc * ctr * 1000,
            Cr = cr,
            Ctr = ctr,
            Reliability = Reliability(clicks, orders, baselineConversionRate <= 0 ? cr : baselineConversionRate)
        };
    }

    /// <summary>
    /// Returns the click count needed to estimate a conversion rate within ±30% relative error at
    /// 95% confidence, capped at 5000. Example: cr 0.03 gives 3.8416 × 0.97 / (0.03 × 0.09) ≈
    /// 1380.1, rounded up to 1381.
    /// </summary>
    public static int RequiredClicks(decimal conversionRate)
    {
        var cr = conversionRate <= 0 ? FallbackConversionRate : conversionRate;
        cr = Math.Clamp(cr, .001m, .9m);
        var numerator = ZScore * ZScore * (1 - cr);
        var denominator = cr * RelativeMarginOfError * RelativeMarginOfError;
        return (int)Math.Clamp(Math.Ceiling(denominator == 0 ? MaximumRequiredClicks : numerator / denominator), 1, MaximumRequiredClicks);
    }

    public static AdvertisingSampleReliability Reliability(int clicks, int orders, decimal conversionRate)
    {
        var required = RequiredClicks(conversionRate);
        // Checks run in order, so Reliable needs both ten orders and enough clicks, while
        // Indicative needs only three orders.
        var grade = clicks == 0 ? AdvertisingSampleGrade.Empty
            : orders >= ReliableOrders && clicks >= required ? AdvertisingSampleGrade.Reliable
            : orders >= IndicativeOrders ? AdvertisingSampleGrade.Indicative
            : AdvertisingSampleGrade.Insufficient;
        return new AdvertisingSampleReliability
        {
            Grade = grade,
            Clicks = clicks,
            Orders = orders,
            RequiredClicks = required
        };
    }

    /// <summary>
    /// A zero or negative share falls back to the 30% default; any other value is clamped to
    /// 1%–100%.
    /// </summary>
    public static decimal ClampShare(decimal share)
        => share <= 0 ? DefaultTargetProfitShare : Math.Clamp(share, .01m, 1m);

    static decimal Divide(decimal numerator, decimal denominator)
        => denominator == 0 ? 0 : numerator / denominator;
}
