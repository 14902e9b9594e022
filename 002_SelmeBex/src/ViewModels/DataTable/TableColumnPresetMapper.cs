/*
 * Converts between editable column rows and stored layouts: Snapshot records rows as layouts,
 * Apply rebuilds rows from a catalog-normalized preset, and Matches compares the current rows with
 * a preset.
 */
using SelmeBex.Domain.Tables;

namespace SelmeBex.ViewModels.DataTable;

public static class TableColumnPresetMapper
{
    /// <summary>
    /// Order comes from list position, so rows [A, B] give A order 0 and B order 1.
    /// </summary>
    public static IReadOnlyList<TableColumnLayout> Snapshot(IReadOnlyList<DataTableColumnEditorRow> rows)
        => rows.Select(static (row, order) => new TableColumnLayout
        {
            Key = row.Key,
            Order = order,
            IsVisible = row.IsVisible,
            IsFrozen = row.IsFrozen,
            Width = row.Width,
        }).ToArray();

    public static IReadOnlyList<DataTableColumnEditorRow> Apply(
        IReadOnlyList<DataTableColumnEditorRow> current,
        TableColumnPreset preset,
        TableColumnCatalog catalog)
    {
        // ToDictionary throws if two rows share a key; the comparison is case-sensitive.
        var byKey = current.ToDictionary(static row => row.Key, StringComparer.Ordinal);
        // Follows the normalized preset's order and drops preset columns that have no current row.
        return TableLayoutPolicy.Normalize(catalog, preset.Columns)
            .Where(column => byKey.ContainsKey(column.Key))
            .Select(column =>
            {
                var row = byKey[column.Key].Copy();
                row.IsVisible = column.IsVisible;
                // A null IsFrozen counts as not frozen.
                row.IsFrozen = column.IsFrozen == true;
                row.Width = column.Width;
                return row;
            })
            .ToArray();
    }

    /// <summary>
    /// Uses the same position-based ordering as Snapshot.
    /// </summary>
    public static bool Matches(
        IReadOnlyList<DataTableColumnEditorRow> current,
        TableColumnPreset preset,
        TableColumnCatalog catalog)
        => TableColumnPresetPolicy.Matches(catalog, Snapshot(current), preset.Columns);
}
