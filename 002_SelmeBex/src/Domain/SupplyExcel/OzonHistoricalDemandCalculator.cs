/*
 * Builds per-SKU historical demand from Ozon profitability rows and works out which days in a
 * requested range the history covers. Calculate puts a reversed range back in order and sums
 * orders and net redeemed units per trimmed SKU, ignoring case. It skips blank SKUs and the
 * unallocated marker, then takes the covered-day set from CoveredDays. ResolveAvailableDays later
 * uses that set to count the covered days that were not confirmed as out of stock.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.SupplyExcel;

public sealed record OzonHistoricalDemandResult
{
    public IReadOnlySet<DateOnly> CoveredDays { get; init; }
        = new HashSet<DateOnly>();

    public IReadOnlyDictionary<string, OzonHistoricalDemand> BySku { get; init; }
        = new Dictionary<string, OzonHistoricalDemand>(
            StringComparer.OrdinalIgnoreCase);

    public bool HasOrders =>
        BySku.Values.Any(demand => demand.Orders > 0);

    public int TotalOrders => BySku.Values.Sum(demand => demand.Orders);

    public int TotalRedeemedUnits => BySku.Values.Sum(demand => demand.RedeemedUnits);

    public static readonly OzonHistoricalDemandResult Empty = new();

    /// <summary>
    /// Trims the SKU, and a null or blank value returns null without a lookup; results built by
    /// Calculate match SKUs ignoring case.
    /// </summary>
    public OzonHistoricalDemand? Find(string? sku)
    {
        var key = sku?.Trim() ?? "";
        return key.Length > 0 && BySku.TryGetValue(key, out var demand) ? demand : null;
    }

    // Покрытые отчётом дни по умолчанию считаются днями без OOS,
    // а выбранные профилем даты исключаются.
    public int ResolveAvailableDays(IReadOnlyCollection<DateOnly> confirmedOutOfStockDates)
    {
        ArgumentNullException.ThrowIfNull(confirmedOutOfStockDates);
        // Duplicate dates and dates outside CoveredDays are not counted; for example, 10 covered
        // days with confirmed dates {3, 3, 4, 40} where 40 is uncovered gives 10 - 2 = 8. The
        // result never drops below 1 once any day is covered, even if every covered day is
        // confirmed.
        if (CoveredDays.Count == 0) return 0;
        var confirmedCoveredDays = confirmedOutOfStockDates
            .Distinct()
            .Count(CoveredDays.Contains);
        return Math.Max(1, CoveredDays.Count - confirmedCoveredDays);
    }
}

public static class OzonHistoricalDemandCalculator
{
    public static OzonHistoricalDemandResult Calculate(
        IReadOnlyCollection<OzonProfitabilityInput> inputs,
        IReadOnlyCollection<MarketplaceHistoryPeriod> coverage,
        DateOnly from,
        DateOnly to)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(coverage);
        // Swapping the bounds makes a reversed range behave the same as the ordered one.
        if (from > to)
        {
            (from, to) = (to, from);
        }

        var bySku = new Dictionary<string, (int Orders, int Redeemed)>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var input in inputs)
        {
            var sku = input?.ProductId?.Trim() ?? "";
            if (sku.Length == 0 ||
                string.Equals(
                    sku,
                    "__OZON_UNALLOCATED__",
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // A SKU seen for the first time starts from (0, 0).
            var current = bySku.GetValueOrDefault(sku);
            // Negative orders are clamped per row, but units minus returns is not, so a row with 0
            // units and 2 returns cancels 2 units from an earlier row with 5 units, giving 3; only
            // the final total is clamped at zero.
            bySku[sku] = (
                current.Orders + Math.Max(0, input!.Orders),
                current.Redeemed + input.Units - input.Returns);
        }

        return new OzonHistoricalDemandResult
        {
            CoveredDays = CoveredDays(coverage, from, to, inputs.Count > 0),
            BySku = bySku.ToDictionary(
                pair => pair.Key,
                pair => new OzonHistoricalDemand
                {
                    Sku = pair.Key,
                    Orders = pair.Value.Orders,
                    RedeemedUnits = Math.Max(0, pair.Value.Redeemed)
                },
                StringComparer.OrdinalIgnoreCase)
        };
    }

    public static IReadOnlySet<DateOnly> CoveredDays(
        IReadOnlyCollection<MarketplaceHistoryPeriod> coverage,
        DateOnly from,
        DateOnly to,
        bool hasInputs)
    {
        ArgumentNullException.ThrowIfNull(coverage);
        if (from > to)
        {
            (from, to) = (to, from);
        }
        var days = new HashSet<DateOnly>();
        // With no coverage and no inputs the set is empty, which makes ResolveAvailableDays return
        // 0.
        if (coverage.Count == 0)
        {
            // Если покрытие не было записано, но продажи есть,
            // покрытым считается весь выбранный период.
            if (hasInputs)
            {
                for (var cursor = from; cursor <= to; cursor = cursor.AddDays(1))
                {
                    days.Add(cursor);
                }
            }
            return days;
        }

        // Each period is clipped to the range, and the set merges overlapping periods. For
        // example, period 1–10 with range 5–20 adds days 5–10, while a period wholly outside the
        // range gives start after end and adds nothing.
        foreach (var period in coverage)
        {
            var start = period.From < from ? from : period.From;
            var end = period.To > to ? to : period.To;
            for (var cursor = start; cursor <= end; cursor = cursor.AddDays(1))
            {
                days.Add(cursor);
            }
        }
        return days;
    }
}
