/*
 * Keeps the state behind a spreadsheet-like table view: the column lists, the row list, the pane
 * widths, the horizontal scroll offset and a rectangular cell selection. SetColumns and SetRows
 * load the data, and the view then reports its layout width, scroll offset and visible row range.
 * Width changes pass through FitColumnsToViewport and RecalculateWidths, which resize the columns,
 * push the widths into each row's cells and raise the pane widths. The horizontal offset is
 * applied only to rows inside the last visible range, so the view must call SetVisibleRows before
 * scrolling has any effect.
 */
using SelmeBex.Domain.Tables;
using Microsoft.UI.Xaml;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SelmeBex.ViewModels.DataTable;

public sealed class DataTableModel : INotifyPropertyChanged
{
    private const double MinimumTableWidth = 420;
    /// <summary>
    /// Starts at the floor that RecalculateWidths also enforces, so the table is never reported
    /// narrower than 420 before the first columns arrive.
    /// </summary>
    private double _tableWidth = MinimumTableWidth;
    private double _frozenPaneWidth;
    private double _scrollingWidth;
    private double _rowLayoutWidth;
    private double _scrollOffset;
    private int _firstVisibleRow;
    /// <summary>
    /// Together with first row 0 this is an empty range, so ApplyViewport runs no loop until
    /// SetVisibleRows supplies a real one.
    /// </summary>
    private int _lastVisibleRow = -1;
    private Visibility _emptyVisibility = Visibility.Collapsed;
    private Visibility _selectionVisibility = Visibility.Collapsed;
    private string _selectionSummary = "";
    /// <summary>
    /// Row and column indices into Rows and each row's Cells. The anchor is the fixed corner and
    /// the focus is the moving corner of the selected rectangle.
    /// </summary>
    private (int Row, int Column)? _selectionAnchor;
    private (int Row, int Column)? _selectionFocus;
    /// <summary>
    /// Requested width per column key. Fitting may shrink Column.Width, so this map keeps the width
    /// the column asked for and lets a wider viewport give back the space later.
    /// </summary>
    private readonly Dictionary<string, double> _layoutWidths = new(StringComparer.Ordinal);

    public TableFilterStore Filters { get; } = new();

    public ObservableCollection<DataTableColumn> Columns { get; } = [];

    public ObservableCollection<DataTableColumn> FrozenColumns { get; } = [];

    public ObservableCollection<DataTableColumn> ScrollingColumns { get; } = [];

    public BulkObservableCollection<DataTableRow> Rows { get; } = [];

    public DataTableModel(
        TableColumnCatalog catalog,
        double chromeWidth = 44,
        bool fitsViewport = false)
    {
        // ChromeWidth is the fixed width placed before the columns; it is added to every pane and
        // table width below.
        Catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        ChromeWidth = chromeWidth;
        FitsViewport = fitsViewport;
    }

    public TableColumnCatalog Catalog { get; }

    public double ChromeWidth { get; }

    public bool FitsViewport { get; }

    public double TableWidth
    {
        get => _tableWidth;
        private set => SetField(ref _tableWidth, value);
    }

    public double FrozenPaneWidth
    {
        get => _frozenPaneWidth;
        private set => SetField(ref _frozenPaneWidth, value);
    }

    public double ScrollingWidth
    {
        get => _scrollingWidth;
        private set => SetField(ref _scrollingWidth, value);
    }

    public Visibility EmptyVisibility
    {
        get => _emptyVisibility;
        set => SetField(ref _emptyVisibility, value);
    }

    public Visibility SelectionVisibility
    {
        get => _selectionVisibility;
        set => SetField(ref _selectionVisibility, value);
    }

    public string SelectionSummary
    {
        get => _selectionSummary;
        set => SetField(ref _selectionSummary, value);
    }

    /// <summary>
    /// The column settings (editor rows) of the table's owner; the view showing the table sets it.
    /// </summary>
    public Func<IReadOnlyList<DataTableColumnEditorRow>?>? ColumnSettings { get; set; }

    /// <summary>
    /// «Отображать все столбцы»: true when every column in the column settings is shown. Setting it
    /// shows or hides them all; the changed rows go out through ColumnSettingsChanged to be saved,
    /// and the owner's new columns come back through SetColumns, which raises the change.
    /// </summary>
    public bool SelectAllColumns
    {
        // False when no settings provider is attached or it returns an empty list.
        get => ColumnSettings?.Invoke() is { Count: > 0 } rows && rows.All(row => row.IsVisible);
        set
        {
            // Returns without raising ColumnSettingsChanged when the rows already match the
            // requested state, so setting the same value twice saves nothing.
            if (ColumnSettings?.Invoke() is not { Count: > 0 } rows || rows.All(row => row.IsVisible) == value)
                return;
            foreach (var row in rows)
                row.IsVisible = value;
            ColumnSettingsChanged?.Invoke(rows);
        }
    }

    public event Action<IReadOnlyList<DataTableColumnEditorRow>>? ColumnSettingsChanged;

    public void SelectCell(DataTableRow row, DataTableCell cell, bool extend)
    {
        // The row is found with the collection's IndexOf and the cell by reference, so a row or
        // cell that isn't currently loaded is ignored.
        var rowIndex = Rows.IndexOf(row);
        var columnIndex = IndexOfCell(row.Cells, cell);
        if (rowIndex < 0 || columnIndex < 0)
            return;
        // A plain click, or an extend with no anchor yet, starts a new selection at this cell. An
        // extend keeps the old anchor and only moves the focus.
        if (!extend || _selectionAnchor is null)
            _selectionAnchor = (rowIndex, columnIndex);
        _selectionFocus = (rowIndex, columnIndex);
        ApplyCellSelection();
    }

    public void ClearCellSelection()
    {
        // Cells are only marked as selected while an anchor exists, so with no anchor there is
        // nothing to unmark.
        if (_selectionAnchor is null)
            return;
        _selectionAnchor = null;
        _selectionFocus = null;
        foreach (var row in Rows)
            foreach (var cell in row.Cells)
                cell.IsSelected = false;
    }

    private static int IndexOfCell(IReadOnlyList<DataTableCell> cells, DataTableCell cell)
    {
        for (var index = 0; index < cells.Count; index++)
            if (ReferenceEquals(cells[index], cell))
                return index;
        return -1;
    }

    private void ApplyCellSelection()
    {
        // Does nothing unless both corners are set.
        if (_selectionAnchor is not var (top, left)
            || _selectionFocus is not var (bottom, right))
            return;
        var minRow = Math.Min(top, bottom);
        var maxRow = Math.Max(top, bottom);
        var minColumn = Math.Min(left, right);
        var maxColumn = Math.Max(left, right);
        // Every cell of every row is written, so cells outside the new rectangle are unmarked as
        // well. For example, anchor (5, 3) and focus (2, 1) select rows 2 to 5 in columns 1 to 3.
        for (var rowIndex = 0; rowIndex < Rows.Count; rowIndex++)
        {
            var row = Rows[rowIndex];
            var inRow = rowIndex >= minRow && rowIndex <= maxRow;
            for (var columnIndex = 0; columnIndex < row.Cells.Count; columnIndex++)
                row.Cells[columnIndex].IsSelected =
                    inRow && columnIndex >= minColumn && columnIndex <= maxColumn;
        }
    }

    public double RowLayoutWidth
    {
        get => _rowLayoutWidth;
        set
        {
            // Zero or negative widths, such as the width reported before layout, are ignored.
            if (value <= 0)
                return;
            // A width within half a unit of the stored one still refits the columns, but it skips
            // pushing the width to every row.
            if (Math.Abs(_rowLayoutWidth - value) < 0.5)
            {
                FitColumnsToViewport();
                return;
            }
            _rowLayoutWidth = value;
            foreach (var row in Rows)
                row.LayoutWidth = value;
            FitColumnsToViewport();
            RefreshViewport();
        }
    }

    public double ScrollOffset
    {
        get => _scrollOffset;
        set
        {
            // Moves of less than half a unit are dropped, and the stored offset stays at the old
            // value.
            if (Math.Abs(_scrollOffset - value) < 0.5)
                return;
            _scrollOffset = value;
            // Формирует только строки вокруг фактического viewport. Иначе
            // горизонтальный скролл пересчитывал виртуальные ячейки тысяч
            // соседних product/row ключей и блокировал UI-поток.
            RefreshViewport();
        }
    }

    public void SetVisibleRows(int firstIndex, int lastIndex)
    {
        // A negative start or an inverted range is rejected, and the previous range stays in
        // effect.
        if (firstIndex < 0 || lastIndex < firstIndex)
            return;
        // The range is kept so that RefreshViewport can reapply the offset to the same rows later.
        _firstVisibleRow = firstIndex;
        _lastVisibleRow = lastIndex;
        ApplyViewport(firstIndex, lastIndex);
    }

    public void ApplyViewport(int firstIndex, int lastIndex)
    {
        // Clamps the range to the existing rows, so an empty Rows or a last index of -1 runs no
        // loop. Rows outside the range keep their old offset until they come into range.
        var first = Math.Max(0, firstIndex);
        var last = Math.Min(Rows.Count - 1, lastIndex);
        for (var index = first; index <= last; index++)
            Rows[index].ApplyViewport(_scrollOffset);
    }

    public void ApplyViewport(DataTableRow row)
    {
        row.ApplyViewport(_scrollOffset);
    }

    private void RefreshViewport()
    {
        ApplyViewport(_firstVisibleRow, _lastVisibleRow);
    }

    public void SetColumns(IReadOnlyList<DataTableColumn> columns)
    {
        ArgumentNullException.ThrowIfNull(columns);

        // Each collection is cleared and refilled; the frozen and scrolling lists follow each
        // column's IsFrozen flag and keep the input order.
        Replace(Columns, columns);
        Replace(
            FrozenColumns,
            columns.Where(column => column.IsFrozen));
        Replace(
            ScrollingColumns,
            columns.Where(column => !column.IsFrozen));
        // The incoming widths become the requested widths. This must come before
        // FitColumnsToViewport, which reads them.
        _layoutWidths.Clear();
        foreach (var column in columns)
            _layoutWidths[column.Key] = column.Width;
        FitColumnsToViewport();

        // Called after fitting as well, because FitColumnsToViewport recalculates only when it
        // resized a column.
        RecalculateWidths();
        // The column set may differ from the settings, so bindings re-read SelectAllColumns.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectAllColumns)));
    }

    public void SetRows(IEnumerable<DataTableRow> rows)
    {
        // The stored corners are indices into the old rows, so the selection is cleared before the
        // rows are replaced.
        ClearCellSelection();
        Rows.ResetTo(rows);
        foreach (var row in Rows)
        {
            // Row.LayoutWidth ignores values of zero or less, so before the first layout report
            // new rows keep their own width.
            row.LayoutWidth = _rowLayoutWidth;
            ApplyColumnWidths(row);
        }
        RefreshViewport();
    }

    public void InsertRows(int index, IReadOnlyList<DataTableRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // An index equal to Rows.Count appends the rows.
        if (index < 0 || index > Rows.Count)
            return;
        for (var offset = 0; offset < rows.Count; offset++)
        {
            var row = rows[offset];
            // Each row gets the current width, column widths and scroll offset before it enters
            // the collection, so it is shown already aligned.
            row.LayoutWidth = _rowLayoutWidth;
            ApplyColumnWidths(row);
            ApplyViewport(row);
            Rows.Insert(index + offset, row);
        }
        // For example, inserting 2 rows at index 3 moves an anchor on row 4 to row 6, while an
        // anchor on row 2 stays put.
        ShiftSelection(index, rows.Count);
    }

    /// <summary>
    /// Moves the stored anchor and focus rows at or after index by delta, so they keep pointing at
    /// the same rows.
    /// </summary>
    private void ShiftSelection(int index, int delta)
    {
        if (_selectionAnchor is not var (anchorRow, anchorColumn)
            || _selectionFocus is not var (focusRow, focusColumn))
            return;
        // Only row indices move; the IsSelected flags stay on the row objects themselves, so no
        // reapply is needed.
        _selectionAnchor = (anchorRow >= index ? anchorRow + delta : anchorRow, anchorColumn);
        _selectionFocus = (focusRow >= index ? focusRow + delta : focusRow, focusColumn);
    }

    public void RemoveRows(int index, int count)
    {
        // Ranges that start below zero, are empty or run past the end are ignored and nothing is
        // removed.
        if (index < 0 || count <= 0 || index + count > Rows.Count)
            return;
        // If either corner lies in a removed row, the whole selection is cleared. Otherwise, for
        // example, removing 3 rows at index 2 moves an anchor on row 7 to row 4.
        if (_selectionAnchor is { } anchor && _selectionFocus is { } focus
            && ((anchor.Row >= index && anchor.Row < index + count)
                || (focus.Row >= index && focus.Row < index + count)))
            ClearCellSelection();
        else
            ShiftSelection(index, -count);
        // Removing at the same index count times takes rows index through index + count - 1,
        // because each removal shifts the rest down.
        for (var offset = 0; offset < count; offset++)
            Rows.RemoveAt(index);
    }

    public int IndexOfRow(DataTableRow row) => Rows.IndexOf(row);

    public void PreviewColumnWidth(string key, double width)
    {
        var columnIndex = IndexOfColumn(key);
        if (columnIndex < 0)
            return;
        var column = Columns[columnIndex];
        // The clamped width is stored as the requested width even when it equals the current one,
        // so later fitting starts from the user's choice.
        var clampedWidth = Catalog.ClampWidth(key, width);
        _layoutWidths[key] = clampedWidth;
        if (Math.Abs(clampedWidth - column.Width) < 0.01)
            return;
        column.Resize(clampedWidth);
        var first = Math.Max(0, _firstVisibleRow);
        var last = Math.Min(Rows.Count - 1, _lastVisibleRow);
        // Only rows in the last reported visible range are resized here. FitColumnsToViewport
        // below resizes every row when it changes widths.
        for (var rowIndex = first; rowIndex <= last; rowIndex++)
            Rows[rowIndex].ResizeColumn(columnIndex, clampedWidth);
        FitColumnsToViewport();
        RecalculateWidths();
    }

    public int IndexOfColumn(string key)
    {
        for (var index = 0; index < Columns.Count; index++)
        {
            // Ordinal match on the key. The first match wins, and -1 means not found.
            if (string.Equals(Columns[index].Key, key, StringComparison.Ordinal))
                return index;
        }
        return -1;
    }

    public double MeasureColumnWidth(string key)
    {
        var index = IndexOfColumn(key);
        if (index < 0)
            return 0;
        var column = Columns[index];
        // Measures only the top-level rows, not their loaded children. A row with fewer cells
        // counts as length 0, and no rows at all gives 0.
        var longestValue = Rows
            .Select(row => index < row.Cells.Count ? row.Cells[index].Text.Length : 0)
            .DefaultIfEmpty(0)
            .Max();
        // Uses the longest single word of the header, so a multi-word title may wrap instead of
        // widening the column. A name with no words falls back to its full length.
        var longestName = column.Name
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.Length)
            .DefaultIfEmpty(column.Name.Length)
            .Max();
        var controls =
            20
            + (column.SortActionVisibility == Visibility.Visible ? 18 : 0)
            + (column.FilterActionVisibility == Visibility.Visible ? 20 : 0)
            + (column.ValueKind != TableValueKind.Text ? 40 : 0);

        // For example, a longest value of 10 characters, a longest header word of 5 and a visible
        // sort button only give 10 * 7.4 + 20 + 18 = 112. An unknown key returns 0, and the result
        // is not clamped here.
        return Math.Max(longestValue, longestName) * 7.4 + controls;
    }

    private void FitColumnsToViewport()
    {
        // Fitting runs only for tables built with fitsViewport, that have columns and a known
        // layout width.
        if (!FitsViewport || Columns.Count == 0 || _rowLayoutWidth <= 0)
            return;

        var requestedWidths = new double[Columns.Count];
        var flexibility = new double[Columns.Count];
        for (var index = 0; index < Columns.Count; index++)
        {
            var column = Columns[index];
            requestedWidths[index] = _layoutWidths.TryGetValue(column.Key, out var width)
                ? width
                : column.Width;
            // A column that the catalog doesn't know gets its requested width as its minimum, so
            // it never shrinks.
            var minimumWidth = Catalog.Find(column.Key)?.MinWidth ?? requestedWidths[index];
            flexibility[index] = Math.Max(0, requestedWidths[index] - minimumWidth);
        }

        // Overflow is the requested total minus the space left after the chrome. A non-positive
        // overflow means everything fits at the requested widths.
        var overflow = requestedWidths.Sum() - (_rowLayoutWidth - ChromeWidth);
        var totalFlexibility = flexibility.Sum();
        // Each column gives up the same share of its room above its minimum. For example, requests
        // of 200 and 300 with minimums 100 and 150 have 250 to give. With layout width 444 and
        // chrome 44 the overflow is 100, the share is 0.4, and the widths become 160 and 240,
        // which total 400. The share is capped at 1, so a larger overflow leaves every column at
        // its minimum and the table still overflows.
        var reduction = overflow <= 0 || totalFlexibility <= 0
            ? 0
            : Math.Min(1, overflow / totalFlexibility);
        var changed = false;
        for (var index = 0; index < Columns.Count; index++)
        {
            var adjustedWidth = requestedWidths[index] - flexibility[index] * reduction;
            // Differences under half a unit are skipped, which avoids resizing every row for
            // rounding noise.
            if (Math.Abs(Columns[index].Width - adjustedWidth) < 0.5)
                continue;
            Columns[index].Resize(adjustedWidth);
            foreach (var row in Rows)
                row.ResizeColumn(index, adjustedWidth);
            changed = true;
        }
        if (changed)
            RecalculateWidths();
    }

    private void ApplyColumnWidths(DataTableRow row)
    {
        // Without fitting, new rows keep the widths their cells were built with.
        if (!FitsViewport)
            return;
        for (var index = 0; index < Columns.Count && index < row.Cells.Count; index++)
        {
            if (Math.Abs(row.Cells[index].Width - Columns[index].Width) >= 0.5)
                row.ResizeColumn(index, Columns[index].Width);
        }
    }

    private void RecalculateWidths()
    {
        // For example, chrome 44 plus columns totalling 200 gives 244, which is raised to the 420
        // floor.
        TableWidth = Math.Max(MinimumTableWidth, ChromeWidth + Columns.Sum(column => column.Width));
        FrozenPaneWidth = ChromeWidth + FrozenColumns.Sum(column => column.Width);
        ScrollingWidth = Math.Max(0, ScrollingColumns.Sum(column => column.Width));
        RefreshViewport();
    }

    private static void Replace<T>(
        ObservableCollection<T> target,
        IEnumerable<T> values)
    {
        target.Clear();
        foreach (var value in values)
            target.Add(value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void SetField<T>(
        ref T field,
        T value,
        [CallerMemberName] string? propertyName = null)
    {
        // Equal values raise nothing, so repeated recalculation with unchanged widths doesn't
        // disturb the bindings.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
