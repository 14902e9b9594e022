/*
 * Records a per-article unit cost, with an optional supply and a fulfillment cost.
 */
namespace SelmeBex.Domain.Profitability;

public sealed record UnitCostEntry
{
    public long? SupplyId { get; init; }

    public long NmId { get; init; }

    public string Barcode { get; init; } = "";

    public decimal UnitCost { get; init; }

    public decimal FulfillmentCost { get; init; }

    /// <summary>
    /// Negative parts count as zero, so 100 and -5 give 100.
    /// </summary>
    public decimal AppliedUnitCost => Math.Max(0m, UnitCost) + Math.Max(0m, FulfillmentCost);
}
