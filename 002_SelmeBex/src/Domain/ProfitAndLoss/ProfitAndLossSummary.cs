/*
 * Holds per-metric profit and loss figures for a current and a previous period, each with its own
 * missing flag and optional share of sales, and groups them into a statement with one
 * reconciliation difference per period.
 */
namespace SelmeBex.Domain.ProfitAndLoss;

public sealed record ProfitAndLossValue
{
    public required ProfitAndLossMetric Metric { get; init; }

    public required ProfitAndLossUnit Unit { get; init; }

    public decimal Current { get; init; }

    public decimal Previous { get; init; }

    public bool CurrentMissing { get; init; }

    public bool PreviousMissing { get; init; }

    public decimal? CurrentShareOfSales { get; init; }

    public decimal? PreviousShareOfSales { get; init; }
}

public sealed record ProfitAndLossStatement
{
    public IReadOnlyList<ProfitAndLossValue> Values { get; init; } = [];

    public decimal CurrentReconciliationDifference { get; init; }

    public decimal PreviousReconciliationDifference { get; init; }

    /// <summary>
    /// Uses First, so a metric absent from Values throws InvalidOperationException, and with
    /// duplicates the earliest entry wins.
    /// </summary>
    public ProfitAndLossValue this[ProfitAndLossMetric metric] =>
        Values.First(value => value.Metric == metric);
}
