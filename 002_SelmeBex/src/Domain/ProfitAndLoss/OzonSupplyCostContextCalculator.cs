/*
 * Adds Ozon unit-cost entries built from per-supply costs to a profitability context. Eligible
 * supply-linked cost lines go to OzonSupplyAverageCostCalculator, together with the accepted
 * supply ids and the per-supply quantities. For each product that gets a purchase or fulfillment
 * figure back, one entry keyed by its NmId is appended. Any component without a figure falls back
 * to the cost resolved from the context's existing entries, and then to zero.
 */
using System.Globalization;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Domain.ProfitAndLoss;

public static class OzonSupplyCostContextCalculator
{
    public static MarketplaceProfitabilityContext Apply(
        MarketplaceProfitabilityContext context,
        string storeId,
        IReadOnlySet<long> acceptedSupplyIds,
        IReadOnlyDictionary<(long SupplyId, long NmId), int> quantities)
    {
        var supplyCosts = OzonSupplyAverageCostCalculator.CalculateComponents(context.UnitCosts
            .Where(cost => cost.SupplyId.HasValue)
            .Where(cost => string.IsNullOrWhiteSpace(cost.Barcode) || cost.Barcode.Trim() == cost.NmId.ToString(CultureInfo.InvariantCulture))
            .Select(cost => new OzonSupplyCostLine(
                cost.SupplyId!.Value,
                cost.NmId,
                cost.UnitCost,
                cost.FulfillmentCost))
            .ToArray(), acceptedSupplyIds, quantities);
        var purchaseCosts = supplyCosts.Purchase;
        var fulfillmentCosts = supplyCosts.Fulfillment;
        var models = OzonProductModelIndex.Build(context.OzonModels);
        // The entries are copied, so the original entries stay and the new ones are appended after
        // them.
        var unitCosts = context.UnitCosts.ToList();
        foreach (var nmId in purchaseCosts.Keys.Concat(fulfillmentCosts.Keys).Distinct())
        {
            var productId = nmId.ToString(CultureInfo.InvariantCulture);
            var input = new OzonProfitabilityInput { StoreId = storeId, ProductId = productId };
            // The fallback is resolved against the context's original cost list, not against the
            // entries added in this loop.
            var fallback = OzonExcelProfitabilityCalculator.ResolveUnitCost(input, context.UnitCosts, models.ModelFor(input));
            unitCosts.Add(new UnitCostEntry
            {
                NmId = nmId,
                Barcode = productId,
                UnitCost = purchaseCosts.TryGetValue(nmId, out var purchase) ? purchase.UnitCost : fallback?.UnitCost ?? 0m,
                FulfillmentCost = fulfillmentCosts.TryGetValue(nmId, out var fulfillment) ? fulfillment.UnitCost : fallback?.FulfillmentCost ?? 0m
            });
        }

        return context with { UnitCosts = unitCosts };
    }
}
