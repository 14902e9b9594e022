/*
 * Chooses which sheets a supply workbook gets, plus column settings and images keyed by string.
 */
namespace SelmeBex.Domain.SupplyExcel;

public sealed record SupplyWorkbookOptions
{
    public bool IncludeFulfillment { get; init; } = true;
    public bool IncludeBuyer { get; init; }
    public IReadOnlyList<SupplyWorkbookCustomSheet> CustomSheets { get; init; } = Array.Empty<SupplyWorkbookCustomSheet>();
    public IReadOnlyList<SupplyExcelColumnSetting> ColumnSettings { get; init; } = Array.Empty<SupplyExcelColumnSetting>();
    /// <summary>
    /// True when at least one sheet is requested; with defaults it is true because
    /// IncludeFulfillment starts true.
    /// </summary>
    public bool HasSheets => IncludeFulfillment || IncludeBuyer || CustomSheets.Count > 0;
    /// <summary>
    /// Each instance gets its own empty dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, SupplyWorkbookImage> Images { get; init; } =
        new Dictionary<string, SupplyWorkbookImage>();
}
