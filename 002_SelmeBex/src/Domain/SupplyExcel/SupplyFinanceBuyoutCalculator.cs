/*
 * Aggregates finance report rows into per-size counters of sold, returned and cancellation units
 * over a date range, then turns one size's counter into a buyout measurement. Calculate keeps rows
 * with a positive NmId and an operation date inside the range, classifies each row by seller
 * operation name and bonus type, and sums the results per NmId, SKU and tech size. FindSize on the
 * resulting profile tries an exact key first and otherwise sums every entry of the same NmId whose
 * tech size matches, ignoring case. Resolve reports no source whenever that counter's denominator
 * is not positive.
 */
using System.Globalization;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Domain.SupplyExcel;

public sealed record SupplyFinanceBuyoutProfile
{
    public IReadOnlyDictionary<SupplyHistoricalDemandKey, SupplyFinanceBuyoutCounter> BySize { get; init; }
        = new Dictionary<SupplyHistoricalDemandKey, SupplyFinanceBuyoutCounter>();

    public static readonly SupplyFinanceBuyoutProfile Empty = new();

    public SupplyFinanceBuyoutCounter FindSize(int nmId, string? barcode, string? techSize)
    {
        // Lookups are trimmed the same way as the keys built in Calculate, where the middle
        // component comes from the row's Sku.
        var key = new SupplyHistoricalDemandKey(nmId, barcode?.Trim() ?? "", techSize?.Trim() ?? "");
        if (BySize.TryGetValue(key, out var exact))
            return exact;

        var fallback = default(SupplyFinanceBuyoutCounter);
        foreach (var pair in BySize)
        {
            // The fallback needs a non-empty tech size, so a blank size with no exact hit returns
            // the default counter.
            if (pair.Key.NmId != nmId || key.TechSize.Length == 0)
                continue;
            if (string.Equals(pair.Key.TechSize, key.TechSize, StringComparison.OrdinalIgnoreCase))
                fallback = fallback.Add(pair.Value.SoldUnits, pair.Value.ReturnedUnits, pair.Value.CancellationUnits);
        }

        // When no exact key exists and no tech size matches, this is the default counter.
        return fallback;
    }

    public SupplyBuyoutMeasurement Resolve(int nmId, string? barcode, string? techSize)
    {
        var size = FindSize(nmId, barcode, techSize);
        return size.Denominator <= 0
            ? new SupplyBuyoutMeasurement(SupplyBuyoutSource.None, 0m, 0)
            : new SupplyBuyoutMeasurement(SupplyBuyoutSource.FinanceSize, size.Rate, size.Denominator);
    }
}

/// <summary>Calculates actual rolling buyout from federal finance rows without config defaults.</summary>
public static class SupplyFinanceBuyoutCalculator
{
    /// <summary>
    /// Matching ignores case, and names are trimmed before lookup.
    /// </summary>
    private static readonly HashSet<string> SaleOperations = new(StringComparer.OrdinalIgnoreCase)
    {
        "Продажа",
        "Сторно возвратов",
        "Корректная продажа",
    };

    private static readonly HashSet<string> ReturnOperations = new(StringComparer.OrdinalIgnoreCase)
    {
        "Возврат",
        "Сторно продаж",
        "Корректный возврат",
    };

    private const string CancellationBonus = "От клиента при отмене";

    public static SupplyFinanceBuyoutProfile Calculate(
        IReadOnlyCollection<RealizationRecord> rows,
        DateOnly from,
        DateOnly to)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Reversed bounds are swapped, so the range is inclusive either way round.
        if (from > to)
            (from, to) = (to, from);

        var counters = new Dictionary<SupplyHistoricalDemandKey, SupplyFinanceBuyoutCounter>();
        foreach (var row in rows)
        {
            if (row.NmId <= 0)
                continue;
            var date = OperationDate(row);
            if (date is null || date.Value < from || date.Value > to)
                continue;

            var operation = row.SellerOperName?.Trim() ?? "";
            // Negative quantities count as zero.
            var quantity = Math.Max(0, row.Quantity);
            var sold = SaleOperations.Contains(operation) ? quantity : 0;
            var returned = ReturnOperations.Contains(operation) ? quantity : 0;
            // A cancellation bonus adds one per row, whatever the quantity. A single row can count
            // as sold and cancelled at once.
            var cancelled = string.Equals(row.BonusTypeName?.Trim(), CancellationBonus, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            if (sold == 0 && returned == 0 && cancelled == 0)
                continue;

            var key = new SupplyHistoricalDemandKey(
                row.NmId,
                row.Sku?.Trim() ?? "",
                row.TechSize?.Trim() ?? "");
            // The first row for a key starts from the default counter.
            counters[key] = counters.GetValueOrDefault(key).Add(sold, returned, cancelled);
        }

        return new SupplyFinanceBuyoutProfile { BySize = counters };
    }

    public static DateOnly? OperationDate(RealizationRecord row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The order date wins, then the sale date, then the report's end date.
        return ParseDate(row.OrderDate) ?? ParseDate(row.SaleDate) ?? ParseDate(row.DateTo);
    }

    private static DateOnly? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var text = value.Trim();
        var time = text.IndexOf('T');
        // Only text before a 'T' after the first character is parsed, so a date-time string yields
        // its date part.
        if (time > 0)
            text = text[..time];
        return DateOnly.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;
    }
}
