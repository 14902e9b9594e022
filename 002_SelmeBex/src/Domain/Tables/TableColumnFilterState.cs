/*
 * Holds one column's list of values, the selected values and a numeric filter; every value kind
 * except text counts as numeric.
 */
namespace SelmeBex.Domain.Tables;

/// <summary>WinUI/database-free filter state.</summary>
public sealed record TableColumnFilterState(
    string Key,
    string Name,
    TableValueKind ValueKind,
    IReadOnlyList<string> Values,
    IReadOnlySet<string> SelectedValues,
    TableNumericFilter Numeric)
{
    public bool IsNumeric => ValueKind != TableValueKind.Text;
}
