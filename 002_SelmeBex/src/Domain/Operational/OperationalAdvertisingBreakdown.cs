/*
 * Holds one advertising segment's counters and money totals; each rate is computed on read from
 * them through a zero-guarded division.
 */
namespace SelmeBex.Domain.Operational;

public sealed record OperationalAdvertisingBreakdown
{
    public OperationalAdvertisingSegment Segment { get; init; }
    public int Impressions { get; init; }
    public int Clicks { get; init; }
    public int Baskets { get; init; }
    public int DirectOrders { get; init; }
    public int AssociatedOrders { get; init; }
    public decimal Revenue { get; init; }
    public decimal OrderedAmount { get; init; }
    public decimal Spend { get; init; }
    public int Orders => DirectOrders + AssociatedOrders;
    public decimal Ctr => Divide(Clicks, Impressions);
    public decimal Cr => Divide(Orders, Clicks);
    public decimal Cpc => Divide(Spend, Clicks);
    /// <summary>
    /// Example: spend 500 and 20000 impressions give 500000 / 20000 = 25 per thousand.
    /// </summary>
    public decimal Cpm => Divide(Spend * 1000m, Impressions);
    public decimal Cpo => Divide(Spend, Orders);
    /// <summary>
    /// Uses Revenue only when OrderedAmount is exactly zero; if both are zero, Divide yields 0.
    /// </summary>
    public decimal AverageBidRate => Divide(Spend, OrderedAmount == 0m ? Revenue : OrderedAmount);

    private static decimal Divide(decimal numerator, decimal denominator) => denominator == 0m ? 0m : numerator / denominator;
}
