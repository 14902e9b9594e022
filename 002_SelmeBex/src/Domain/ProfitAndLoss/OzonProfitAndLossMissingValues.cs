/*
 * Marks profit-and-loss values as missing for the current and previous periods when that period
 * reports an Ozon cost or tax error. Apply rebuilds the statement with each value's flags
 * recomputed by Missing, so the input statement is left as it is.
 */
namespace SelmeBex.Domain.ProfitAndLoss;

internal static class OzonProfitAndLossMissingValues
{
    public static ProfitAndLossStatement Apply(
        ProfitAndLossStatement statement,
        ProfitAndLossPeriod current,
        ProfitAndLossPeriod previous)
    {
        return statement with
        {
            Values = statement.Values.Select(value => value with
            {
                CurrentMissing = value.CurrentMissing || Missing(value.Metric, current),
                PreviousMissing = value.PreviousMissing || Missing(value.Metric, previous)
            }).ToArray()
        };
    }

    private static bool Missing(ProfitAndLossMetric metric, ProfitAndLossPeriod period)
    {
        // A cost error hides cost and every profit, margin and return figure. A tax error hides
        // only the tax base, tax and rate lines. Each period is checked on its own.
        return period.HasOzonCostError && metric is
                ProfitAndLossMetric.CostOfGoods
                    or ProfitAndLossMetric.CostRate
                    or ProfitAndLossMetric.GrossProfit
                    or ProfitAndLossMetric.ProfitWithoutOperatingExpenses
                    or ProfitAndLossMetric.MarginWithoutOperatingExpenses
                    or ProfitAndLossMetric.ProfitBeforeTax
                    or ProfitAndLossMetric.NetProfit
                    or ProfitAndLossMetric.Margin
                    or ProfitAndLossMetric.Roi
                    or ProfitAndLossMetric.AverageProfitPerUnit
            || period.HasOzonTaxError && metric is
                ProfitAndLossMetric.TaxBase
                    or ProfitAndLossMetric.Usn
                    or ProfitAndLossMetric.Vat
                    or ProfitAndLossMetric.TaxRate;
    }
}
