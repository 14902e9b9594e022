/*
 * Host contracts that data table views call into, split by feature so a host implements only what
 * it supports.
 */
using SelmeBex.Domain.Tables;

namespace SelmeBex.ViewModels.DataTable;

public static class DataTableMetrics
{
    /// <summary>
    /// Extra width taken by the expander control, for callers that add it to a column's width.
    /// </summary>
    public const double ExpanderChromeWidth = 44;
}

/// <summary>
/// The core host: owns the table model and handles sorting, per-column text and numeric filters,
/// column layout and widths. Sort, layout and width changes are asynchronous; applying and clearing
/// filters is synchronous.
/// </summary>
public interface IDataTableHost
{
    DataTableModel Table { get; }
    Task ToggleSortAsync(string columnKey);
    Task SetSortAsync(string columnKey, bool descending);
    Task ResetSortAsync();
    TableColumnFilterState GetColumnFilter(string columnKey);
    void ApplyTextFilter(string columnKey, IReadOnlyCollection<string> selectedValues);
    void ApplyNumericFilter(string columnKey, TableNumericFilter filter);
    void ClearColumnFilter(string columnKey);
    void ClearAllFilters();
    IReadOnlyList<DataTableColumnEditorRow> GetColumnEditorRows();
    Task SaveColumnLayoutAsync(IReadOnlyList<DataTableColumnEditorRow> rows);
    Task SaveColumnWidthAsync(string columnKey, double width);
    Task AutoSizeColumnAsync(string columnKey);
}

/// <summary>
/// Supplies the filter options shown for column groups.
/// </summary>
public interface IDataTableColumnGroupHost
{
    IReadOnlyList<string> GetColumnFilterOptions();
}

/// <summary>
/// Per-column editing: reading edit state, renaming, moving by an offset and removing.
/// </summary>
public interface IDataTableColumnEditHost
{
    DataTableColumnEditState GetColumnEditState(string columnKey);
    Task RenameColumnAsync(string columnKey, string title);
    Task MoveColumnAsync(string columnKey, int offset);
    Task RemoveColumnAsync(string columnKey);
}

/// <summary>
/// Pins or unpins a row each time it is called.
/// </summary>
public interface IDataTableRowPinHost
{
    void ToggleRowPin(DataTableRow row);
}

/// <summary>
/// Row layout editing reuses the column editor row type for both reading and saving.
/// </summary>
public interface IDataTableRowSettingsHost
{
    IReadOnlyList<DataTableColumnEditorRow> GetRowEditorRows();
    IReadOnlyList<string> GetRowFilterOptions();
    Task SaveRowLayoutAsync(IReadOnlyList<DataTableColumnEditorRow> rows);
}

/// <summary>
/// Hides a single row.
/// </summary>
public interface IDataTableRowHideHost
{
    void HideRow(DataTableRow row);
}
