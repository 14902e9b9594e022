/*
 * Nets signed redemption units per size over a date range from finance rows and records which
 * calendar days the reports cover, so demand per day can be derived. Calculate adds each quantity
 * for sale document types and subtracts it for return types, then clamps each total at zero. Every
 * size gets the same Days value, the number of covered days. CoveredDays comes from the rows'
 * report intervals clipped to the range, or from the whole range when no row has an interval.
 * ResolveAvailableDays removes confirmed out-of-stock days from that set, and UnitsPerAvailableDay
 * divides redeemed units by the result.
 */
using System.Globalization;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Domain.SupplyExcel;

public sealed record SupplyHistoricalDemandKey(int NmId, string Barcode, string TechSize);

public sealed record SupplyHistoricalDemand
{
    public SupplyHistoricalDemandKey Key { get; init; } = new(0, "", "");
    public int RedeemedUnits { get; init; }
    public int Days { get; init; }
    public decimal UnitsPerDay => UnitsPerAvailableDay(Days);

    /// <summary>
    /// For example, 30 redeemed units over 10 available days gives 3. Zero or negative days give 0
    /// instead of dividing.
    /// </summary>
    public decimal UnitsPerAvailableDay(int availableDays) =>
        availableDays <= 0 ? 0 : RedeemedUnits / (decimal)availableDays;
}

public sealed record SupplyHistoricalDemandResult
{
    public static readonly SupplyHistoricalDemandResult Empty = new();

    public IReadOnlySet<DateOnly> CoveredDays { get; init; } = new HashSet<DateOnly>();
    public IReadOnlyDictionary<SupplyHistoricalDemandKey, SupplyHistoricalDemand> BySize { get; init; }
        = new Dictionary<SupplyHistoricalDemandKey, SupplyHistoricalDemand>();

    public SupplyHistoricalDemand? Find(int nmId, string? barcode, string? techSize)
    {
        var key = new SupplyHistoricalDemandKey(nmId, barcode?.Trim() ?? "", techSize?.Trim() ?? "");
        if (BySize.TryGetValue(key, out var exact))
            return exact;

        // Unlike the buyout profile, this takes the first entry with the same NmId and tech size
        // and does not sum them. An empty tech size can match entries whose tech size is empty.
        return BySize
            .Where(pair => pair.Key.NmId == nmId
                && string.Equals(pair.Key.TechSize, key.TechSize, StringComparison.OrdinalIgnoreCase))
            .Select(pair => pair.Value)
            .FirstOrDefault();
    }

    public int ResolveAvailableDays(IReadOnlyCollection<DateOnly> confirmedOutOfStockDates)
    {
        ArgumentNullException.ThrowIfNull(confirmedOutOfStockDates);
        if (CoveredDays.Count == 0)
            return 0;

        var outage = confirmedOutOfStockDates
            .Distinct()
            .Count(CoveredDays.Contains);
        // For example, 30 covered days with 4 covered outage dates gives 26. If every covered day
        // is an outage the result is 1 rather than 0, while no coverage at all still returns 0.
        return Math.Max(1, CoveredDays.Count - outage);
    }
}

/// <summary>
/// Calculates signed redemptions by completed operational dates.
/// </summary>
public static class SupplyHistoricalDemandCalculator
{
    /// <summary>
    /// Rows are classified here by DocTypeName, not by SellerOperName as in the buyout calculator.
    /// </summary>
    private static readonly HashSet<string> SaleOperations = new(StringComparer.OrdinalIgnoreCase)
    {
        "Продажа",
        "Сторно возвратов",
        "Корректная продажа",
        // Production live /api/v5/supplier/reportDetailByPeriod returns this
        // spelling for sale-neutralising correction rows.
        "коррекция продаж",
    };

    private static readonly HashSet<string> ReturnOperations = new(StringComparer.OrdinalIgnoreCase)
    {
        "Возврат",
        "Сторно продаж",
        "Корректный возврат",
    };

    public static SupplyHistoricalDemandResult Calculate(
        IReadOnlyCollection<RealizationRecord> rows,
        DateOnly from,
        DateOnly to)
    {
        ArgumentNullException.ThrowIfNull(rows);
        if (from > to)
            (from, to) = (to, from);

        var coveredDays = CoveredDays(rows, from, to);
        var signedBySize = new Dictionary<SupplyHistoricalDemandKey, int>();
        foreach (var row in rows)
        {
            // Rows are not filtered on NmId here. Document types outside both sets are skipped.
            var sign = OperationSign(row.DocTypeName);
            if (sign == 0)
                continue;
            var operationDate = OperationDate(row);
            if (operationDate is null || operationDate.Value < from || operationDate.Value > to)
                continue;

            var key = KeyOf(row);
            // Returns subtract the clamped quantity, so a size's running total can go negative
            // before the final clamp.
            signedBySize[key] = signedBySize.GetValueOrDefault(key) + sign * Math.Max(0, row.Quantity);
        }

        return new SupplyHistoricalDemandResult
        {
            CoveredDays = coveredDays,
            BySize = signedBySize.ToDictionary(
                pair => pair.Key,
                pair => new SupplyHistoricalDemand
                {
                    Key = pair.Key,
                    RedeemedUnits = Math.Max(0, pair.Value),
                    Days = coveredDays.Count,
                }),
        };
    }

    /// <summary>
    /// Counts represented days from report periods. Finance rows do not carry
    /// all product dimensions in WB exports, so this intentionally remains a
    /// report-wide history denominator; supply planning subtracts restricted
    /// stock days per product/size when those facts are verified.
    /// </summary>
    public static IReadOnlySet<DateOnly> CoveredDays(
        IReadOnlyCollection<RealizationRecord> rows,
        DateOnly from,
        DateOnly to)
    {
        ArgumentNullException.ThrowIfNull(rows);
        if (from > to)
            (from, to) = (to, from);

        var covered = new HashSet<DateOnly>();
        // A report period repeated across many rows is walked once.
        var intervals = rows
            .Select(ReportInterval)
            .Where(interval => interval is not null)
            .Select(interval => interval!.Value)
            .Distinct()
            .ToArray();

        if (intervals.Length == 0)
        {
            // With no report periods, the whole range counts as covered, but only if at least one
            // row has an operation date inside it.
            var hasOperationInRange = rows.Any(row =>
                OperationDate(row) is { } date && date >= from && date <= to);
            if (!hasOperationInRange)
                return covered;
            for (var day = from; day <= to; day = day.AddDays(1))
                covered.Add(day);
            return covered;
        }

        foreach (var interval in intervals)
        {
            // Intervals are clipped to the range. One lying wholly outside gives start after end
            // and adds no days.
            var start = interval.Start < from ? from : interval.Start;
            var end = interval.End > to ? to : interval.End;
            for (var day = start; day <= end; day = day.AddDays(1))
                covered.Add(day);
        }
        return covered;
    }

    private static SupplyHistoricalDemandKey KeyOf(RealizationRecord row) =>
        new(row.NmId, row.Sku?.Trim() ?? "", row.TechSize?.Trim() ?? "");

    private static int OperationSign(string? docTypeName)
    {
        var operation = docTypeName?.Trim() ?? "";
        if (SaleOperations.Contains(operation))
            return 1;
        return ReturnOperations.Contains(operation) ? -1 : 0;
    }

    // Production finance rows for sale/return facts carry orderDT, while
    // saleDT can be empty or DateTimeOffset.MinValue. Use completed operation
    // first; never use Seller-facing report lower bounds as rolling-demand dates.
    private static DateOnly? OperationDate(RealizationRecord row) =>
        ParseDate(row.OrderDate) ?? ParseDate(row.SaleDate) ?? ParseDate(row.DateTo);

    private static (DateOnly Start, DateOnly End)? ReportInterval(RealizationRecord row)
    {
        var from = ParseDate(row.DateFrom);
        var to = ParseDate(row.DateTo);
        if (from is null && to is null)
            return null;
        // A row with only one bound becomes a single-day interval, and reversed bounds are
        // swapped.
        var start = from ?? to!.Value;
        var end = to ?? from!.Value;
        return start <= end ? (start, end) : (end, start);
    }

    private static DateOnly? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var text = value.Trim();
        var timeSeparator = text.IndexOf('T');
        // The time part is dropped as in the buyout calculator, so date-time strings parse as
        // their date.
        if (timeSeparator > 0)
            text = text[..timeSeparator];
        return DateOnly.TryParse(
            text,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var parsed) ? parsed : null;
    }
}
