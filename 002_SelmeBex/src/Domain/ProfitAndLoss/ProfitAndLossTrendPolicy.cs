/*
 * Classifies how one metric moved between the previous and current period. Assess first sets aside
 * cases with no usable comparison. It then asks Direction whether a rise in that metric is good,
 * bad or neither, and maps the sign of the change through that answer. The missing flags and
 * shares of sales are never read, so only Current and Previous decide the result.
 */
namespace SelmeBex.Domain.ProfitAndLoss;

public static class ProfitAndLossTrendPolicy
{
    public static ProfitAndLossTrend Assess(ProfitAndLossValue value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // A zero base always yields Neutral, so Sales going from 0 to 50 reports no trend even
        // though it rose.
        if (value.Previous == 0 || value.Current == value.Previous)
        {
            return ProfitAndLossTrend.Neutral;
        }

        // Example: Current 120, Previous 100 gives Improved for NetProfit but Worsened for any
        // metric in the default branch.
        var increased = value.Current > value.Previous;
        // The discard arm catches TrendDirection.Neutral, so TaxBase rising from 80 to 100 still
        // comes out Neutral.
        return Direction(value.Metric) switch
        {
            TrendDirection.HigherIsBetter => increased
                ? ProfitAndLossTrend.Improved
                : ProfitAndLossTrend.Worsened,
            TrendDirection.LowerIsBetter => increased
                ? ProfitAndLossTrend.Worsened
                : ProfitAndLossTrend.Improved,
            _ => ProfitAndLossTrend.Neutral
        };
    }

    /// <summary>
    /// The default arm makes every metric not named below, including any other enum value, count as
    /// lower-is-better.
    /// </summary>
    private static TrendDirection Direction(ProfitAndLossMetric metric) => metric switch
    {
        ProfitAndLossMetric.Sales
            or ProfitAndLossMetric.Returns
            or ProfitAndLossMetric.Revenue
            or ProfitAndLossMetric.AverageCheck
            or ProfitAndLossMetric.BuyoutRate
            or ProfitAndLossMetric.CompensationWithPoints
            or ProfitAndLossMetric.CompensationWithoutPoints
            or ProfitAndLossMetric.Payout
            or ProfitAndLossMetric.GrossProfit
            or ProfitAndLossMetric.ProfitWithoutOperatingExpenses
            or ProfitAndLossMetric.MarginWithoutOperatingExpenses
            or ProfitAndLossMetric.ProfitBeforeTax
            or ProfitAndLossMetric.NetProfit
            or ProfitAndLossMetric.Margin
            or ProfitAndLossMetric.Roi
            or ProfitAndLossMetric.AverageProfitPerUnit => TrendDirection.HigherIsBetter,

        ProfitAndLossMetric.MarketplaceDiscount
            or ProfitAndLossMetric.MarketplaceDiscountRate
            or ProfitAndLossMetric.TaxBase
            or ProfitAndLossMetric.BuyerCashback
            or ProfitAndLossMetric.CashbackRate
            or ProfitAndLossMetric.UnreconciledDeductions => TrendDirection.Neutral,

        _ => TrendDirection.LowerIsBetter
    };

    private enum TrendDirection
    {
        Neutral,
        HigherIsBetter,
        LowerIsBetter
    }
}
