using SelmeBex.Domain.Profitability;

namespace SelmeBex.Domain.SupplyExcel;

/// <summary>Stable identity of one marketplace product or product-size-warehouse row.</summary>
public static class SupplyPlanningKey
{
    /// <summary>
    /// A barcode wins when present: " ab12 " gives "b:AB12" whatever the nmId and size. Without a
    /// barcode, nmId 5 and size " m " give "n:5:M", and a null size gives "n:5:".
    /// </summary>
    public static string Product(string? barcode, int nmId, string? techSize)
    {
        var normalizedBarcode = barcode?.Trim();
        return string.IsNullOrWhiteSpace(normalizedBarcode)
            ? $"n:{nmId}:{techSize?.Trim().ToUpperInvariant()}"
            : "b:" + normalizedBarcode.ToUpperInvariant();
    }

    /// <summary>
    /// The trimmed, upper-cased warehouse is appended, so a null warehouse yields a key ending in
    /// "|w:".
    /// </summary>
    public static string ProductWarehouse(string? barcode, int nmId, string? techSize, string? warehouseName)
        => $"{Product(barcode, nmId, techSize)}|w:{warehouseName?.Trim().ToUpperInvariant()}";
}

public sealed record SupplyAvailabilitySnapshotRow
{
    public string ProductWarehouseKey { get; init; } = "";
    public int Quantity { get; init; }
}

public sealed record SupplyAvailabilitySnapshot
{
    public DateTimeOffset CapturedAt { get; init; }
    public IReadOnlyList<SupplyAvailabilitySnapshotRow> Rows { get; init; }
        = Array.Empty<SupplyAvailabilitySnapshotRow>();
}

/// <summary>Safe analysis window adjustment from already confirmed stock evidence.</summary>
public static class SupplyPlanningProfileCalculator
{
    /// <summary>
    /// The result always lies between 1 and max(1, analysisDays), and repeated dates count once.
    /// For 30 days, 5 distinct dates give 25 and 40 dates give 1.
    /// </summary>
    public static int ResolveAvailableDays(
        int analysisDays,
        IReadOnlyCollection<DateOnly> confirmedOutOfStockDates)
    {
        var requested = Math.Max(1, analysisDays);
        var removed = Math.Min(
            requested - 1,
            confirmedOutOfStockDates.Distinct().Count());
        return requested - removed;
    }
}

public sealed record SupplyOwnStockDemand
{
    public string Key { get; init; } = "";
    public int SuggestedQuantity { get; init; }
    public decimal Priority { get; init; }
}

/// <summary>
/// Allocates one indivisible own stock number without ever distributing more
/// units than are available. Ties use the stable key so a backup/reload cannot
/// change who receives the shortage.
/// </summary>
public static class SupplyOwnStockAllocator
{
    public static IReadOnlyDictionary<string, int> Allocate(
        IReadOnlyCollection<SupplyOwnStockDemand> demands,
        int availableQuantity)
    {
        var remaining = Math.Max(0, availableQuantity);
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Sorted by priority descending, then by key ignoring case, so equal priorities always
        // resolve in the same order.
        foreach (var demand in demands.OrderByDescending(x => x.Priority)
            .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
        {
            // A negative suggestion gets 0. Example: with 10 available, A (priority 2, wants 6)
            // and B (priority 1, wants 8) get 6 and 4, and any later demand gets 0.
            var allocation = Math.Min(Math.Max(0, demand.SuggestedQuantity), remaining);
            result[demand.Key] = allocation;
            remaining -= allocation;
        }

        return result;
    }
}

/// <summary>
/// Costs may be stored per size by barcode or per product without a barcode.
/// Resolve both without letting another size inherit a cost.
/// </summary>
public sealed class SupplyPlanningUnitCostLookup
{
    private readonly IReadOnlyDictionary<(long NmId, string Barcode), decimal> _sizes;
    private readonly IReadOnlyDictionary<long, decimal> _products;

    public SupplyPlanningUnitCostLookup(IEnumerable<UnitCostEntry> costs)
    {
        // Entries tied to a supply are ignored, so only general costs are used.
        var list = costs.Where(cost => !cost.SupplyId.HasValue).ToArray();
        // Keys use the normalized barcode. For duplicate keys, the last entry in input order wins.
        _sizes = list.Where(cost => !string.IsNullOrWhiteSpace(cost.Barcode))
            .GroupBy(cost => (cost.NmId, Normalize(cost.Barcode)))
            .ToDictionary(group => group.Key, group => group.Last().UnitCost);
        _products = list.Where(cost => string.IsNullOrWhiteSpace(cost.Barcode))
            .GroupBy(cost => cost.NmId)
            .ToDictionary(group => group.Key, group => group.Last().UnitCost);
    }

    /// <summary>
    /// A size cost of 0 or below falls back to the product cost, which is 0 when no product entry
    /// exists.
    /// </summary>
    public decimal Resolve(long nmId, string? barcode)
        => _sizes.GetValueOrDefault((nmId, Normalize(barcode))) is > 0 and var size
            ? size
            : _products.GetValueOrDefault(nmId);

    private static string Normalize(string? barcode)
        => barcode?.Trim().ToUpperInvariant() ?? "";
}
