/*
 * Shared table vocabulary: the signal policy contract, column width limits, sort states, value
 * kinds and value signals.
 */
namespace SelmeBex.Domain.Tables;

public interface ITableValueSignalPolicy
{
    /// <summary>
    /// Maps a column's numeric value, given its kind, to a signal such as Positive or Negative.
    /// </summary>
    TableValueSignal Evaluate(string columnKey, TableValueKind valueKind, decimal value);
}

public static class TableColumnWidths
{
    /// <summary>
    /// Default column width bounds, in the same units as the widths stored elsewhere.
    /// </summary>
    public const double DefaultMinWidth = 70;
    public const double DefaultMaxWidth = 420;
}

public enum TableSortState
{
    None,
    Ascending,
    Descending
}

public enum TableValueKind
{
    Text,
    Quantity,
    Money,
    Percent
}

public enum TableValueSignal
{
    Neutral,
    Positive,
    Warning,
    Negative
}
