/*
 * Computes per-SKU average purchase and fulfillment costs across Ozon supplies, weighting each
 * supply by its accepted quantity. CalculateComponents keeps only lines from accepted supplies and
 * runs Calculate twice: once on unit costs, and once with each line's fulfillment cost copied into
 * UnitCost. Calculate averages per SKU and falls back to equal weights when no supply has a
 * positive accepted quantity.
 */
namespace SelmeBex.Domain.Profitability;

public sealed record OzonSupplyAverageCost
{
    public required long Sku { get; init; }

    public required decimal UnitCost { get; init; }

    public decimal? FulfillmentCost { get; init; }

    public required int SupplyCount { get; init; }

    /// <summary>
    /// Sum of accepted quantities over the weighted supplies, or 0 when equal weights were used.
    /// </summary>
    public required int Quantity { get; init; }

    /// <summary>
    /// True when at least one supply of the SKU had a positive accepted quantity.
    /// </summary>
    public required bool IsWeighted { get; init; }
}

public sealed record OzonSupplyCostAverages(
    IReadOnlyDictionary<long, OzonSupplyAverageCost> Purchase,
    IReadOnlyDictionary<long, OzonSupplyAverageCost> Fulfillment);

public static class OzonSupplyAverageCostCalculator
{
    public static OzonSupplyCostAverages CalculateComponents(
        IEnumerable<OzonSupplyCostLine> lines,
        IReadOnlySet<long> acceptedSupplyIds,
        IReadOnlyDictionary<(long SupplyId, long Sku), int> acceptedQuantities)
    {
        var accepted = lines
            .Where(line => acceptedSupplyIds.Contains(line.SupplyId))
            .ToArray();
        return new OzonSupplyCostAverages(
            Calculate(accepted, acceptedQuantities),
            Calculate(
                accepted.Select(line => line with { UnitCost = line.FulfillmentCost }),
                acceptedQuantities));
    }

    public static IReadOnlyDictionary<long, OzonSupplyAverageCost> Calculate(
        IEnumerable<OzonSupplyCostLine> lines,
        IReadOnlyDictionary<(long SupplyId, long Sku), int> acceptedQuantities)
    {
        var deduplicated = new Dictionary<(long SupplyId, long Sku), OzonSupplyCostLine>();
        foreach (var line in lines)
        {
            if (line.SupplyId <= 0 || line.Sku <= 0)
                continue;
            // Lines with non-positive ids are skipped; a later line for the same supply and SKU
            // replaces an earlier one.
            deduplicated[(line.SupplyId, line.Sku)] = line;
        }

        var result = new Dictionary<long, OzonSupplyAverageCost>();
        foreach (var group in deduplicated.Values
                     .Where(line => line.UnitCost > 0)
                     .GroupBy(line => line.Sku))
        {
            var weighted = group
                .Select(line => (line, Weight: WeightOf(line, acceptedQuantities)))
                .Where(item => item.Weight > 0)
                .ToArray();
            // Fallback example: two supplies missing from acceptedQuantities each get weight 1,
            // giving a plain mean with Quantity 0.
            var usable = weighted.Length != 0
                ? weighted
                : group.Select(line => (line, Weight: 1)).ToArray();
            var totalWeight = usable.Sum(item => item.Weight);
            // Fulfillment is averaged only over supplies with a positive fulfillment cost, using
            // their own weight total; it is null when none qualify.
            var withFulfillment = usable
                .Where(item => item.line.FulfillmentCost > 0)
                .ToArray();
            // Example: cost 10 with quantity 3 and cost 20 with quantity 1 gives (30 + 20) / 4 =
            // 12.5.
            result[group.Key] = new OzonSupplyAverageCost
            {
                Sku = group.Key,
                UnitCost = usable.Sum(item => item.line.UnitCost * item.Weight) / totalWeight,
                FulfillmentCost = withFulfillment.Length == 0
                    ? null
                    : withFulfillment.Sum(item => item.line.FulfillmentCost * item.Weight)
                        / withFulfillment.Sum(item => item.Weight),
                SupplyCount = usable.Length,
                Quantity = weighted.Length == 0 ? 0 : totalWeight,
                IsWeighted = weighted.Length != 0,
            };
        }

        return result;
    }

    private static int WeightOf(
        OzonSupplyCostLine line,
        IReadOnlyDictionary<(long SupplyId, long Sku), int> acceptedQuantities)
    {
        // A missing or non-positive quantity yields 0, which keeps the line out of the weighted
        // set.
        return acceptedQuantities.TryGetValue((line.SupplyId, line.Sku), out var quantity) && quantity > 0
            ? quantity
            : 0;
    }
}
