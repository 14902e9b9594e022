/*
 * Handles the table's header interactions: drag-to-reorder of scrolling columns, the column edit
 * and filter flyouts, the sort menu, batched column resizing, and a few layout dependency
 * properties. A header drag keeps its state in shared fields (_draggedColumn, _dragPointerId,
 * _dragGrip, _dropSlot). BeginDragVisuals sets up the ghost, cursor and drop target.
 * UpdateDropTarget and the auto-scroll timer keep the slot, indicator and hint current.
 * EndHeaderDrag, reached from release or capture loss, resets everything. Resize deltas are stored
 * as a pending width and applied by one queued flush. DragCompleted flushes that width and then
 * asks the host to persist it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SelmeBex.Domain.Tables;
using SelmeBex.ViewModels.DataTable;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace SelmeBex.Controls.DataTable;

public sealed partial class DataTableView
{
    /// <summary>
    /// Acts only for the pointer that started the drag. The column and slot are copied first
    /// because EndHeaderDrag clears the fields before the move offset is computed.
    /// </summary>
    private async void ProductTableHeaderGrip_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_draggedColumn == null || e.Pointer.PointerId != _dragPointerId) return;
        var column = _draggedColumn;
        var slot = _dropSlot;
        EndHeaderDrag();
        e.Handled = true;
        // Visuals are already cleared at this point, so a missing slot, an edit-capable host or a
        // model just ends the drag without a move.
        if (slot < 0 || Host is not IDataTableColumnEditHost editHost || Model == null) return;
        var currentIndex = Model.ScrollingColumns.IndexOf(column);
        // Slots are gaps before each column, with slot Count after the last one. A slot to the
        // right of the column drops by one because removing the column closes its own gap.
        // Example: a column at 1 dropped into slot 4 gives target 3 and offset +2; dropped into
        // slot 0 it gives offset -1.
        var target = slot > currentIndex ? slot - 1 : slot;
        // Slots currentIndex and currentIndex+1 both map to the current index, so dropping beside
        // itself moves nothing.
        if (currentIndex < 0 || target == currentIndex) return;
        // Host failures are shown in a message dialog, so they do not escape this async void
        // handler.
        try { await editHost.MoveColumnAsync(column.Key, target - currentIndex); }
        catch (Exception ex) { await ShowMessageAsync("Столбец", ex.Message); }
    }

    private void ProductTableHeaderGrip_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        // Losing capture cancels the drag without moving the column; another pointer's capture
        // loss is ignored.
        if (_draggedColumn != null && e.Pointer.PointerId == _dragPointerId) EndHeaderDrag();
    }

    /// <summary>
    /// Resets every piece of drag state and visual. The column and grip are read before the fields
    /// are nulled so their visuals can still be restored.
    /// </summary>
    private void EndHeaderDrag()
    {
        var column = _draggedColumn;
        var grip = _dragGrip;
        _draggedColumn = null;
        _dragGrip = null;
        _dropSlot = -1;
        // Undoes the 0.35 dimming applied in BeginDragVisuals.
        if (column != null) SetHeaderOpacity(column, 1);
        StopDragAutoScroll();
        (grip as ColumnGripPanel)?.SetGrabbing(false);
        grip?.ReleasePointerCaptures();
        ColumnDropIndicator.Visibility = Visibility.Collapsed;
        ColumnDropHint.Visibility = Visibility.Collapsed;
        ColumnDragLayer.Visibility = Visibility.Collapsed;
        RestoreDragCursor();
    }
    private void BeginDragVisuals(DataTableColumn column, PointerRoutedEventArgs e)
    {
        // The real header stays dimmed in place while a ghost copy follows the pointer.
        SetHeaderOpacity(column, 0.35);
        var pointer = e.GetCurrentPoint(ProductTableContent).Position;
        var index = IndexOfScrollingColumn(column.Key);
        // The grab offset is the pointer's distance from the header's left edge, so the ghost
        // keeps the same spot under the pointer. Example: pointer at x 340, header left at 300
        // gives offset 40. It falls back to 12 when the header container is not realized.
        _dragGrabOffset = index >= 0 && ProductTableMetricHeaderList.ContainerFromIndex(index) is FrameworkElement header
            ? pointer.X - header.TransformToVisual(ProductTableContent).TransformPoint(default).X : 12;
        ColumnDragGhost.Width = column.Width;
        // The ghost spans the content height, but never less than 58.
        ColumnDragGhost.Height = Math.Max(58, ProductTableContent.ActualHeight);
        ColumnDragGhostTitle.Text = column.Name;
        ColumnDragLayer.Visibility = Visibility.Visible;
        (_dragGrip as ColumnGripPanel)?.SetGrabbing(true);
        // The flag stops a second call from saving the grip cursor as the cursor to restore.
        if (!_dragCursorApplied)
        {
            _cursorBeforeDrag = ProtectedCursor;
            ProtectedCursor = ColumnGripPanel.Cursor(true);
            _dragCursorApplied = true;
        }

        MoveDragGhost(e);
        // The content-space point places the hint. The viewport-space X drives slot resolution and
        // auto-scroll.
        _dragContentPoint = e.GetCurrentPoint(ProductTableContent).Position;
        _dragViewportX = e.GetCurrentPoint(ProductTableScrollViewer).Position.X;
        UpdateDropTarget();
    }

    private void MoveDragGhost(PointerRoutedEventArgs e)
    {
        // Clamps the ghost between the frozen pane's edge and 48 short of the content's right
        // edge. Math.Max keeps the upper bound at or above the lower one for narrow content.
        // Example: FrozenPaneWidth 200, pointer 150, offset 20 gives 130, clamped to 200.
        var point = e.GetCurrentPoint(ProductTableContent).Position;
        var minimum = FrozenPaneWidth;
        var maximum = Math.Max(minimum, ProductTableContent.ActualWidth - 48);
        Canvas.SetLeft(ColumnDragGhost, Math.Clamp(point.X - _dragGrabOffset, minimum, maximum));
    }

    private void RestoreDragCursor()
    {
        // Does nothing unless BeginDragVisuals swapped the cursor, so repeated calls cannot
        // overwrite the cursor with null.
        if (!_dragCursorApplied) return;
        _dragCursorApplied = false;
        ProtectedCursor = _cursorBeforeDrag;
        _cursorBeforeDrag = null;
    }

    private void UpdateDropTarget()
    {
        // Adds the scroll offset to the viewport X to get a position along the scrolled headers,
        // which ResolveDropSlot compares against header positions.
        _dropSlot = ResolveDropSlot(_dragViewportX + ProductTableScrollViewer.HorizontalOffset);
        ShowDropIndicator(_dropSlot);
        ShowDropHint(_dropSlot);
    }

    private void ShowDropHint(int slot)
    {
        var description = DescribeDropSlot(slot);
        // An empty description means there is no meaningful slot, so the hint is hidden.
        if (description.Length == 0) { ColumnDropHint.Visibility = Visibility.Collapsed; return; }
        ColumnDropHintText.Text = description;
        ColumnDropHint.Visibility = Visibility.Visible;
        // Measures with infinite space so a width is available even before the newly visible hint
        // has been laid out.
        ColumnDropHint.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var width = Math.Max(ColumnDropHint.DesiredSize.Width, ColumnDropHint.ActualWidth);
        // Places the hint DragAutoScrollStep to the right of the pointer, clamped so it stays
        // inside the content. The outer Math.Max keeps the bound non-negative when the hint is
        // wider than the content.
        var left = Math.Clamp(_dragContentPoint.X + DragAutoScrollStep,
            0, Math.Max(0, ProductTableContent.ActualWidth - width));
        Canvas.SetLeft(ColumnDropHint, left);
        // Places the hint 22 below the pointer, never above the content top.
        Canvas.SetTop(ColumnDropHint, Math.Max(0, _dragContentPoint.Y + 22));
    }

    private string DescribeDropSlot(int slot)
    {
        // An empty string here makes ShowDropHint hide the hint.
        if (Model == null || _draggedColumn == null || slot < 0) return string.Empty;
        var order = Model.ScrollingColumns;
        var currentIndex = order.IndexOf(_draggedColumn);
        // These are the same two slots that the release handler treats as no move.
        if (currentIndex >= 0 && (slot == currentIndex || slot == currentIndex + 1))
            return "Останется на месте";
        if (slot >= order.Count)
            return "В конец файла, последним столбцом";
        // Any other slot is described by the column now in that slot, which the dragged column
        // will end up before.
        return slot == 0
            ? "В начало, перед «" + order[0].Name + "»"
            : "Перед столбцом «" + order[slot].Name + "»";
    }

    private void UpdateDragAutoScroll()
    {
        var width = ProductTableScrollViewer.ActualWidth;
        // Distance is negative inside the left edge band and positive inside the right band. It is
        // used only when the pointer is in one of those bands.
        var distance = _dragViewportX < DragAutoScrollEdge ? _dragViewportX - DragAutoScrollEdge
            : _dragViewportX - (width - DragAutoScrollEdge);
        // Stops scrolling when there is no drag, the viewport is 112 or narrower, nothing can
        // scroll, or the pointer is in the middle region.
        if (_draggedColumn == null || width <= 112
            || ProductTableScrollViewer.ScrollableWidth <= 0
            || (_dragViewportX >= DragAutoScrollEdge && _dragViewportX <= width - DragAutoScrollEdge))
        {
            StopDragAutoScroll();
            return;
        }

        // Speed grows with depth into the edge band and never drops below 30% of the step. One
        // full edge width past the band's inner border gives the full DragAutoScrollStep per tick.
        var proximity = Math.Clamp(Math.Abs(distance) / DragAutoScrollEdge, 0.3, 1);
        _dragScrollDelta = Math.Sign(distance) * DragAutoScrollStep * proximity;
        // The 32 ms timer is created once. Detaching before attaching keeps a single Tick handler
        // across the many calls made while the pointer sits in an edge band.
        _dragScrollTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(32) };
        _dragScrollTimer.Tick -= DragAutoScroll_Tick;
        _dragScrollTimer.Tick += DragAutoScroll_Tick;
        _dragScrollTimer.Start();
    }

    private void DragAutoScroll_Tick(object? sender, object e)
    {
        // Guards against a tick that arrives after the drag has ended.
        if (_draggedColumn == null)
        {
            StopDragAutoScroll();
            return;
        }

        var offset = Math.Clamp(ProductTableScrollViewer.HorizontalOffset + _dragScrollDelta,
            0, ProductTableScrollViewer.ScrollableWidth);
        // A movement of half a pixel or less means the scroll limit was reached, so the timer
        // stops. The drop target is still refreshed for the final offset.
        if (Math.Abs(offset - ProductTableScrollViewer.HorizontalOffset) <= 0.5)
        {
            StopDragAutoScroll();
            UpdateDropTarget();
            return;
        }

        // Scrolls without animation. The drop target is recomputed because the headers moved under
        // a still pointer.
        ProductTableScrollViewer.ChangeView(offset, null, null, true);
        UpdateDropTarget();
    }

    private void StopDragAutoScroll()
    {
        // Zeroing the delta also makes any stray tick a no-op.
        _dragScrollDelta = 0;
        _dragScrollTimer?.Stop();
    }
    /// <summary>
    /// Returns the index of the first header whose midpoint lies right of x, or the column count
    /// when x is past all midpoints. Unrealized containers are skipped. Example: headers at 0
    /// (width 100) and 100 (width 150); x 60 gives slot 1.
    /// </summary>
    private int ResolveDropSlot(double x)
    {
        if (Model == null) return -1;
        var count = Model.ScrollingColumns.Count;
        for (var index = 0; index < count; index++)
        {
            if (ProductTableMetricHeaderList.ContainerFromIndex(index) is not FrameworkElement header) continue;
            var start = header.TransformToVisual(ProductTableMetricHeaderList).TransformPoint(default).X;
            if (x < start + header.ActualWidth / 2) return index;
        }
        return count;
    }
    private void ShowDropIndicator(int slot)
    {
        if (Model == null || slot < 0 || Model.ScrollingColumns.Count == 0)
        {
            ColumnDropIndicator.Visibility = Visibility.Collapsed; return;
        }
        var count = Model.ScrollingColumns.Count;
        // The end slot has no header of its own, so the last header is used as the anchor.
        var anchorIndex = Math.Min(slot, count - 1);
        if (ProductTableMetricHeaderList.ContainerFromIndex(anchorIndex) is not FrameworkElement anchor)
        {
            ColumnDropIndicator.Visibility = Visibility.Collapsed; return;
        }
        var start = anchor.TransformToVisual(ProductTableMetricHeaderList).TransformPoint(default).X;
        // A normal slot centres the indicator on the anchor's left edge. The end slot puts it
        // flush with the last header's right edge. Example: start 300 with indicator width 4 gives
        // left 298.
        var left = slot >= count ? start + anchor.ActualWidth - ColumnDropIndicator.Width : Math.Max(0, start - ColumnDropIndicator.Width / 2);
        ColumnDropIndicator.Margin = new Thickness(left, 0, 0, 0);
        ColumnDropIndicator.Visibility = Visibility.Visible;
    }
    private void SetHeaderOpacity(DataTableColumn column, double opacity)
    {
        var index = IndexOfScrollingColumn(column.Key);
        // Does nothing silently when the header container is not realized.
        if (index >= 0 && ProductTableMetricHeaderList.ContainerFromIndex(index) is UIElement header)
            header.Opacity = opacity;
    }

    private async void ProductTableHeaderButton_Click(object sender, RoutedEventArgs e)
    {
        if (Host == null || sender is not Button { DataContext: DataTableColumn column }) return;
        // Editable columns open the editor on click instead of toggling the sort.
        if (column.IsEditable) { ShowColumnEditor(column, (Button)sender); return; }
        await Host.ToggleSortAsync(column.Key);
    }

    private void ProductTableHeaderEditButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: DataTableColumn column } button)
            ShowColumnEditor(column, button);
    }

    private void ShowColumnEditor(DataTableColumn column, FrameworkElement anchor)
    {
        if (Host is not IDataTableColumnEditHost editHost) return;
        // Only one edit flyout is open at a time; opening another hides the previous one.
        _columnEditFlyout?.Hide();
        // The state is read once at open. Its Key is what the removal and rename handlers send to
        // the host.
        var state = editHost.GetColumnEditState(column.Key);
        var editor = new DataTableColumnEditControl { RequestedTheme = ActualTheme };
        editor.Configure(state);
        var flyout = new Flyout { Content = editor, Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        _columnEditFlyout = flyout;
        // Set only after a successful rename; the Closed handler reads it to decide whether to
        // play the highlight.
        var renameApplied = false;
        editor.RemoveRequested += async (_, _) =>
        {
            flyout.Hide();
            try { await editHost.RemoveColumnAsync(state.Key); }
            catch (Exception ex) { await ShowMessageAsync("Столбец", ex.Message); }
        };
        editor.DoneRequested += async (_, _) =>
        {
            flyout.Hide();
            try
            {
                // Done renames only when the editor reports a rename. Otherwise it just closes.
                if (editor.RenameRequested)
                {
                    await editHost.RenameColumnAsync(state.Key, editor.Title);
                    renameApplied = true;
                }
            }
            catch (Exception ex) { await ShowMessageAsync("Столбец", ex.Message); }
        };
        flyout.Closed += async (_, _) =>
        {
            // The reference check stops an older flyout's Closed from clearing the field after a
            // newer flyout replaced it.
            if (ReferenceEquals(_columnEditFlyout, flyout)) _columnEditFlyout = null;
            if (!renameApplied || Model == null) return;
            var index = IndexOfScrollingColumn(state.Key);
            // The renamed header is found in the first item of ProductTableHeaderLayer, using the
            // column's current scrolling index.
            if (index >= 0 && ProductTableHeaderLayer.ContainerFromIndex(0) is ItemsControl layer
                           && layer.ContainerFromIndex(index) is Grid layeredHeader)
                await PlaySpreadsheetCellSeamAsync(layeredHeader);
        };
        flyout.ShowAt(anchor);
    }

    /// <summary>
    /// Briefly dims a renamed header and brings it back, so the new title is noticed.
    /// </summary>
    private static async Task PlaySpreadsheetCellSeamAsync(UIElement header)
    {
        header.Opacity = 0.4;
        await Task.Delay(180);
        header.Opacity = 1;
    }

    private void ProductTableHeaderMenuButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: DataTableColumn column } button) return;
        // This button becomes the filter flyout's anchor, so a filter opened from the sort menu
        // appears under the header button.
        _headerMenuAnchor = button;
        // Columns with sort actions get the attached menu. Other columns go straight to the
        // filter.
        if (column.SortActionVisibility == Visibility.Visible)
        {
            FlyoutBase.ShowAttachedFlyout(button);
            return;
        }
        ProductTableHeaderActionButton_Click(sender, e);
    }

    private async void ProductTableSortDescendingMenu_Click(object sender, RoutedEventArgs e)
    {
        if (Host == null || sender is not MenuFlyoutItem { DataContext: DataTableColumn column }) return;
        await Host.SetSortAsync(column.Key, descending: true);
    }

    private async void ProductTableSortAscendingMenu_Click(object sender, RoutedEventArgs e)
    {
        if (Host == null || sender is not MenuFlyoutItem { DataContext: DataTableColumn column }) return;
        await Host.SetSortAsync(column.Key, descending: false);
    }

    private async void ProductTableSortResetMenu_Click(object sender, RoutedEventArgs e)
    {
        if (Host == null) return;
        // Resets the sort for the whole table, whatever item was clicked.
        await Host.ResetSortAsync();
    }

    private void ProductTableHeaderActionButton_Click(object sender, RoutedEventArgs e)
    {
        // Non-filterable columns and a missing host produce no flyout.
        if (Host == null || sender is not FrameworkElement { DataContext: DataTableColumn column } || !column.IsFilterable) return;
        var anchor = _headerMenuAnchor ?? (FrameworkElement)sender;
        _columnFilterFlyout?.Hide();
        var state = Host.GetColumnFilter(column.Key);
        var editor = new DataTableColumnFilterControl { RequestedTheme = ActualTheme };
        editor.Configure(state);
        var flyout = new Flyout { Content = editor, Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        _columnFilterFlyout = flyout;
        editor.ApplyRequested += (_, _) =>
        {
            // The editor's mode decides whether a numeric range or the selected text values are
            // applied.
            if (editor.IsNumeric) Host.ApplyNumericFilter(state.Key, editor.NumericFilter);
            else Host.ApplyTextFilter(state.Key, editor.SelectedValues);
            // Notifies the empty-state properties after the filter changes or is cleared.
            RaiseEmptyStateProperties();
            flyout.Hide();
        };
        editor.ResetRequested += (_, _) =>
        {
            Host.ClearColumnFilter(state.Key);
            RaiseEmptyStateProperties();
            flyout.Hide();
        };
        flyout.Closed += (_, _) =>
        {
            if (ReferenceEquals(_columnFilterFlyout, flyout)) _columnFilterFlyout = null;
        };
        flyout.ShowAt(anchor);
    }

    public void OpenColumnEditor(string columnKey)
    {
        // Queued at low priority so it runs after pending work, such as the column just added to
        // the model.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            if (Model == null) return;
            var index = IndexOfScrollingColumn(columnKey);
            if (index < 0) return;
            // Forces layout so the header container exists and reports current positions.
            ProductTableMetricHeaderList.UpdateLayout();
            if (ProductTableMetricHeaderList.ContainerFromIndex(index) is not FrameworkElement header) return;
            var start = header.TransformToVisual(ProductTableMetricHeaderList).TransformPoint(default).X;
            var viewport = ProductTableScrollViewer.ActualWidth;
            var visibleStart = ProductTableScrollViewer.HorizontalOffset;
            // A header that is partly outside the viewport is scrolled so its right edge meets the
            // viewport's right edge. Example: start 900, width 120, viewport 800 gives offset 220.
            if (viewport > 0 && (start < visibleStart || start + header.ActualWidth > visibleStart + viewport))
                ProductTableScrollViewer.ChangeView(Math.Max(0, start + header.ActualWidth - viewport), null, null, true);
            // Anchors to the header's button tagged "edit", falling back to the header itself.
            var anchor = ProductTableVisualDescendants(header).OfType<Button>()
                .FirstOrDefault(button => button.Tag is "edit") ?? header;
            ShowColumnEditor(Model.ScrollingColumns[index], anchor);
        });
    }

    private int IndexOfScrollingColumn(string columnKey)
    {
        if (Model == null) return -1;
        // Uses an ordinal key match and returns -1 when there is no model or no match.
        for (var index = 0; index < Model.ScrollingColumns.Count; index++)
            if (string.Equals(Model.ScrollingColumns[index].Key, columnKey, StringComparison.Ordinal)) return index;
        return -1;
    }

    private void ProductTableColumnResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (sender is not ColumnResizeHandle { DataContext: DataTableColumn column }) return;
        // While a flush is pending, column.Width has not been updated yet. Deltas therefore build
        // on the pending width. Example: width 100 with deltas +5 then +3 before a flush gives
        // 108.
        var baseWidth = _columnResizeUpdateQueued
            && string.Equals(_pendingColumnResizeKey, column.Key, StringComparison.Ordinal)
            ? _pendingColumnResizeWidth
            : column.Width;
        _pendingColumnResizeKey = column.Key;
        _pendingColumnResizeWidth = baseWidth + e.HorizontalChange;
        if (_columnResizeUpdateQueued)
            return;

        // Only one flush is queued per batch of deltas.
        _columnResizeUpdateQueued = true;
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.High, FlushPendingColumnResize);
    }

    private void FlushPendingColumnResize()
    {
        // Cleared first so deltas arriving after this flush queue a new one.
        _columnResizeUpdateQueued = false;
        var key = _pendingColumnResizeKey;
        if (key == null || Model == null) return;
        Model.PreviewColumnWidth(key, _pendingColumnResizeWidth);
        // Uses the index in Model.Columns, not the scrolling index, and takes the width back from
        // the model for the sticky row.
        var index = Model.IndexOfColumn(key);
        if (index >= 0 && StickyRow != null)
            StickyRow.ResizeColumn(index, Model.Columns[index].Width);
    }

    private async void ProductTableColumnResizeThumb_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (Host == null || sender is not ColumnResizeHandle { DataContext: DataTableColumn column }) return;
        // Marked handled so the double tap does not reach other handlers.
        e.Handled = true;
        try
        {
            await Host.AutoSizeColumnAsync(column.Key);
            RefreshColumnPresetCaption();
        }
        catch (Exception ex) { await ShowMessageAsync("Ширина столбца", "Не удалось подобрать ширину: " + ex.Message); }
    }

    private async void ProductTableColumnResizeThumb_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (Host == null || sender is not ColumnResizeHandle { DataContext: DataTableColumn column }) return;
        // Applies the last pending delta before saving, so the saved width matches the final drag
        // position.
        if (_columnResizeUpdateQueued
            && string.Equals(_pendingColumnResizeKey, column.Key, StringComparison.Ordinal))
            FlushPendingColumnResize();
        try
        {
            await Host.SaveColumnWidthAsync(column.Key, column.Width);
            RefreshColumnPresetCaption();
        }
        catch (Exception ex) { await ShowMessageAsync("Ширина столбца", "Не удалось сохранить ширину: " + ex.Message); }
    }
    private IReadOnlyList<DataTableColumnEditorRow> DefaultColumnEditorRows()
    {
        // Returns an empty list without a catalog. Otherwise it builds rows from the normalized
        // default layout and drops columns whose display name is empty.
        var catalog = Model?.Catalog;
        if (catalog == null) return [];
        return TableLayoutPolicy.Normalize(catalog, catalog.DefaultLayout())
            .Where(column => catalog.Require(column.Key).DisplayName.Length > 0)
            .Select(column => new DataTableColumnEditorRow
            { Key = column.Key, Name = catalog.Require(column.Key).DisplayName,
              Description = catalog.Require(column.Key).Description,
              IsVisible = column.IsVisible, IsFrozen = column.IsFrozen == true, Width = column.Width })
            .ToArray();
    }

    /// <summary>
    /// Both breakpoints default to 0.
    /// </summary>
    public static readonly DependencyProperty FilterStackBreakpointProperty =
        DependencyProperty.Register(nameof(FilterStackBreakpoint), typeof(double), typeof(DataTableView), new PropertyMetadata(0d));
    public static readonly DependencyProperty ToolbarCompactBreakpointProperty =
        DependencyProperty.Register(nameof(ToolbarCompactBreakpoint), typeof(double), typeof(DataTableView), new PropertyMetadata(0d));
    /// <summary>
    /// A change in stretching triggers an immediate filter relayout.
    /// </summary>
    public static readonly DependencyProperty StretchFilterContentProperty =
        DependencyProperty.Register(nameof(StretchFilterContent), typeof(bool), typeof(DataTableView), new PropertyMetadata(false, OnStretchFilterContentChanged));
    public static readonly DependencyProperty KeyboardCellNavigationEnabledProperty =
        DependencyProperty.Register(nameof(KeyboardCellNavigationEnabled), typeof(bool), typeof(DataTableView), new PropertyMetadata(true));

    public double FilterStackBreakpoint
    {
        get => (double)GetValue(FilterStackBreakpointProperty);
        set => SetValue(FilterStackBreakpointProperty, value);
    }

    public double ToolbarCompactBreakpoint
    {
        get => (double)GetValue(ToolbarCompactBreakpointProperty);
        set => SetValue(ToolbarCompactBreakpointProperty, value);
    }

    public bool StretchFilterContent
    {
        get => (bool)GetValue(StretchFilterContentProperty);
        set => SetValue(StretchFilterContentProperty, value);
    }

    private static void OnStretchFilterContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs _)
    {
        var control = (DataTableView)d;
        // Clears the cached compact state, then lays the filters out again at the filter grid's
        // current width.
        control._filtersCompact = null;
        control.ApplyFilterLayout(control.ProductAnalyticsFilterGrid.ActualWidth);
    }

    public bool KeyboardCellNavigationEnabled
    {
        get => (bool)GetValue(KeyboardCellNavigationEnabledProperty);
        set => SetValue(KeyboardCellNavigationEnabledProperty, value);
    }
}
