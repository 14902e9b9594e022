/*
 * Moves storage cost held on synthetic, unallocated Ozon rows onto real per-SKU rows, split in
 * proportion to each SKU's placement cost for the same month. Costs are first grouped by month and
 * by normalized SKU into weights. Each synthetic row's storage is then divided among that month's
 * weights. Each share is added to the existing row for that store, SKU and month, or to a new row
 * if there is none. The synthetic row ends with zero storage, and its payout gets the original
 * amount back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelmeBex.Domain.Marketplaces;

public static class OzonPlacementStorageAllocator
{
    /// <summary>
    /// Breakdown name used when the synthetic row has no storage breakdown items to scale.
    /// </summary>
    private const string FallbackBreakdownName = "Размещение товаров на складах Ozon";

    public static IReadOnlyList<OzonProfitabilityInput> Allocate(
        IReadOnlyList<OzonProfitabilityInput> inputs,
        IReadOnlyCollection<OzonPlacementSkuCost> costs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(costs);

        // Only positive amounts with a non-blank SKU count, so every month group has at least one
        // weight and a positive total. Weights are ordered by descending amount with ties broken
        // by SKU, so the last, remainder-taking weight is the smallest.
        var placementByMonth = costs
            .Where(cost => cost.Amount > 0m && !string.IsNullOrWhiteSpace(cost.Sku))
            .GroupBy(cost => cost.Month)
            .ToDictionary(
                month => month.Key,
                month => month
                    .GroupBy(cost => Normalize(cost.Sku), StringComparer.Ordinal)
                    .Select(sku => new Weight(
                        sku.Key,
                        sku.Select(cost => cost.OfferId).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "",
                        sku.Sum(cost => cost.Amount)))
                    .OrderByDescending(weight => weight.Amount)
                    .ThenBy(weight => weight.Sku, StringComparer.Ordinal)
                    .ToArray());

        // Returns the same list instance untouched when there is nothing to redistribute.
        if (placementByMonth.Count == 0 || !inputs.Any(input => IsUnallocated(input) && input.Storage != 0m))
        {
            return inputs;
        }

        var result = inputs.ToList();
        var rowByKey = new Dictionary<(string StoreId, string Sku, DateOnly Month), int>();
        for (var index = 0; index < result.Count; index++)
        {
            // TryAdd keeps the first row for a duplicate store/SKU/month key, so later duplicates
            // never receive shares.
            rowByKey.TryAdd(KeyOf(result[index]), index);
        }

        for (var rowIndex = 0; rowIndex < result.Count; rowIndex++)
        {
            var row = result[rowIndex];
            if (!IsUnallocated(row) || row.Storage == 0m || !placementByMonth.TryGetValue(row.PeriodStart, out var weights))
            {
                continue;
            }

            var weightTotal = weights.Sum(weight => weight.Amount);
            var original = row.Storage;
            var storageItems = row.Breakdowns.Where(item => item.Kind == MarketplaceMetricBreakdownKind.Storage).ToArray();
            var itemsTotal = storageItems.Sum(item => item.Amount);
            var remaining = original;

            for (var weightIndex = 0; weightIndex < weights.Length; weightIndex++)
            {
                var weight = weights[weightIndex];
                // The last weight takes what is left so the shares sum exactly to the original.
                // For example, 100 split over weights 2 and 1 gives 66.666… and then a remainder
                // of 33.333….
                var share = weightIndex == weights.Length - 1
                    ? remaining
                    : original * weight.Amount / weightTotal;
                remaining -= share;
                // Existing storage items are scaled by share/itemsTotal, which keeps their
                // relative split, and their operation counts are cleared.
                var shareBreakdowns = itemsTotal == 0m
                    ? [new MarketplaceMetricBreakdownItem
                    {
                        Kind = MarketplaceMetricBreakdownKind.Storage,
                        Name = FallbackBreakdownName,
                        Amount = share
                    }]
                    : storageItems.Select(item => item with
                    {
                        Amount = item.Amount * share / itemsTotal,
                        Operations = 0
                    }).ToArray();

                // weight.Sku is already normalized, matching KeyOf, which normalizes ProductId.
                var key = (row.StoreId, weight.Sku, row.PeriodStart);
                if (rowByKey.TryGetValue(key, out var placementRowIndex))
                {
                    var placementRow = result[placementRowIndex];
                    result[placementRowIndex] = placementRow with
                    {
                        Storage = placementRow.Storage + share,
                        Payout = placementRow.Payout - share,
                        Breakdowns = MarketplaceMetricBreakdowns.Merge([
                            .. placementRow.Breakdowns,
                            .. shareBreakdowns
                        ])
                    };
                    continue;
                }

                // The new row is registered so later synthetic rows in the same month add to it
                // instead of creating a duplicate.
                rowByKey[key] = result.Count;
                result.Add(new OzonProfitabilityInput
                {
                    StoreId = row.StoreId,
                    StoreName = row.StoreName,
                    ProductId = weight.Sku,
                    Article = weight.OfferId.Length > 0 ? weight.OfferId : weight.Sku,
                    PeriodStart = row.PeriodStart,
                    Storage = share,
                    Payout = -share,
                    HasFinancialData = true,
                    Breakdowns = MarketplaceMetricBreakdowns.Merge(shareBreakdowns)
                });
            }

            // Storage was moved out, so the payout rises by the same amount and the storage
            // breakdowns are dropped.
            result[rowIndex] = row with
            {
                Storage = 0m,
                Payout = row.Payout + original,
                Breakdowns = row.Breakdowns.Where(item => item.Kind != MarketplaceMetricBreakdownKind.Storage).ToArray()
            };
        }

        return result;
    }

    private static bool IsUnallocated(OzonProfitabilityInput input)
        => MarketplaceSyntheticProducts.IsSynthetic(input.ProductId);

    private static (string StoreId, string Sku, DateOnly Month) KeyOf(OzonProfitabilityInput input)
        => (input.StoreId, Normalize(input.ProductId), input.PeriodStart);

    /// <summary>
    /// Trims and upper-cases so SKU matching ignores case and surrounding spaces, and turns null
    /// into an empty string.
    /// </summary>
    private static string Normalize(string? value) => value?.Trim().ToUpperInvariant() ?? "";

    /// <summary>
    /// Amount is the summed placement cost of one normalized SKU in one month. OfferId is the first
    /// non-blank offer id, trimmed, or empty.
    /// </summary>
    private sealed record Weight(string Sku, string OfferId, decimal Amount);
}
