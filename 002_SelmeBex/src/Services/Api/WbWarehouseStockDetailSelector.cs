/*
 * Replaces summary-warehouse stock rows from a direct source with per-warehouse rows from a CSV
 * source. Callers can call NeedsCsvDetail on the direct rows to decide whether CSV data is worth
 * loading, then pass both sets to PreferCsvDetail.
 */
using SelmeBex.Domain.SupplyExcel;

namespace SelmeBex.Services.Api;

public static class WbWarehouseStockDetailSelector
{
    public static bool NeedsCsvDetail(IReadOnlyCollection<SupplyStockRecord> stocks)
    {
        ArgumentNullException.ThrowIfNull(stocks);
        return stocks.Any(IsAggregateWarehouse);
    }

    public static IReadOnlyList<SupplyStockRecord> PreferCsvDetail(
        IReadOnlyCollection<SupplyStockRecord> directStocks,
        IReadOnlyCollection<SupplyStockRecord> csvStocks)
    {
        ArgumentNullException.ThrowIfNull(directStocks);
        ArgumentNullException.ThrowIfNull(csvStocks);

        if (!NeedsCsvDetail(directStocks))
        {
            return directStocks.ToArray();
        }

        var csvDetailStocks = csvStocks
            .Where(stock => !IsAggregateWarehouse(stock))
            .ToArray();
        // With no per-warehouse CSV rows, the direct rows come back unchanged, aggregates
        // included.
        if (csvDetailStocks.Length == 0)
        {
            return directStocks.ToArray();
        }

        var rows = directStocks
            .Where(stock => !IsAggregateWarehouse(stock))
            .ToList();
        // Each aggregate group is swapped for CSV rows with the same NmId, where a ChrtId of zero
        // or less on either side matches any size: group (5, 0) takes every CSV row for NmId 5.
        // With no match, the group's own rows stay.
        foreach (var group in directStocks.Where(IsAggregateWarehouse).GroupBy(stock => (stock.NmId, stock.ChrtId)))
        {
            var matchedCsvStocks = csvDetailStocks
                .Where(stock => stock.NmId == group.Key.NmId &&
                    (group.Key.ChrtId <= 0 || stock.ChrtId <= 0 || stock.ChrtId == group.Key.ChrtId))
                .ToArray();
            rows.AddRange(matchedCsvStocks.Length == 0 ? group : matchedCsvStocks);
        }

        // Deduplicates on product, size and warehouse key (external id, else positive numeric id,
        // else name, upper-cased). First row wins, so direct rows beat CSV rows.
        return rows
            .GroupBy(stock => $"{stock.NmId}|{stock.ChrtId}|{FirstNotEmpty(stock.WarehouseExternalId, stock.WarehouseId > 0 ? stock.WarehouseId.ToString(System.Globalization.CultureInfo.InvariantCulture) : "", stock.WarehouseName).ToUpperInvariant()}",
                StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
    }

    private static bool IsAggregateWarehouse(SupplyStockRecord stock)
    {
        var warehouseName = stock.WarehouseName.Trim();
        if (string.Equals(warehouseName, "Склад WB", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(warehouseName, "Маркетплейс", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A row with neither an external id nor a positive numeric id also counts as aggregate.
        return string.IsNullOrWhiteSpace(stock.WarehouseExternalId) && stock.WarehouseId <= 0;
    }

    private static string FirstNotEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
}
