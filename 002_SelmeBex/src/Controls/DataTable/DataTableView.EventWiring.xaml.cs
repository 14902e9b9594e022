/*
 * Attaches handlers defined in the control's other partial files to its named layout parts and to
 * elements built from templates. ConnectLayoutEvents wires the fixed parts of the layout once. The
 * other methods each take the elements of one header, menu, cell, row, overlay or clip host and
 * wire only those. Every method only adds subscriptions with +=, so each must run once per element
 * instance: a second call on the same element makes its handlers run twice.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SelmeBex.Controls.DataTable;

public sealed partial class DataTableView : UserControl, INotifyPropertyChanged
{
    // Named parts of the layout: toolbar, filter row, scrolling table and overlays.
    private void ConnectLayoutEvents()
    {
        ProductTableToolbar.SizeChanged += ProductTableToolbar_SizeChanged;
        // The content and the scroll viewer both send PreviewKeyDown to the same handler.
        ProductTableContent.PreviewKeyDown += ProductTableScrollViewer_PreviewKeyDown;
        ProductTableHorizontalScrollBar.ValueChanged += ProductTableHorizontalScrollBar_ValueChanged;
        // ContainerContentChanging fires as the list prepares or recycles row containers, so this
        // handler sees each row as it is realized while scrolling.
        ProductTableRowsList.ContainerContentChanging += ProductTableRowsList_ContainerContentChanging;
        ProductTableRowsList.Loaded += ProductTableRowsList_Loaded;
        ProductTableRowsList.SizeChanged += ProductTableRowsList_SizeChanged;
        ProductTableScrollViewer.PreviewKeyDown += ProductTableScrollViewer_PreviewKeyDown;
        ProductTableScrollViewer.SizeChanged += ProductTableScrollViewer_SizeChanged;
        ProductTableScrollViewer.ViewChanged += ProductTableScrollViewer_ViewChanged;
        ProductTableMetricHeaderList.SizeChanged += ProductTableMetricHeaderList_SizeChanged;
        ProductTableMetricHeaderList.BringIntoViewRequested += ProductTableMetricHeaderList_BringIntoViewRequested;
        ConfigureProductTableRowsButton.Click += RowSettingsButton_Click;
        ConfigureProductTableButton.Click += ColumnSettingsButton_Click;
        // The toolbar reset shares its handler with the reset buttons in the empty state and the
        // sticky row, so all three behave the same.
        ToolbarResetFiltersButton.Click += ResetProductTableFiltersButton_Click;
        ProductAnalyticsFilterGrid.SizeChanged += ProductAnalyticsFilterGrid_SizeChanged;
        AnalyticsPeriodFilter.DateChanged += PeriodPicker_DateChanged;
        AnalyticsExportButton.Click += ExportProductTableButton_Click;
    }

    // Column header template: resize handle, title button, drag grip, edit and menu buttons.
    private void ConnectColumnHeader(ColumnResizeHandle resizeHandle, Button headerButton, ColumnGripPanel grip, Button editButton, Button menuButton)
    {
        // Double tap, drag progress and drag end on the resize handle each have their own handler.
        resizeHandle.DoubleTapped += ProductTableColumnResizeThumb_DoubleTapped;
        resizeHandle.DragCompleted += ProductTableColumnResizeThumb_DragCompleted;
        resizeHandle.DragDelta += ProductTableColumnResizeThumb_DragDelta;
        headerButton.Click += ProductTableHeaderButton_Click;
        // A cancelled pointer is routed to the capture-lost handler, so an interrupted grip
        // gesture ends the same way as a lost capture.
        grip.PointerCanceled += ProductTableHeaderGrip_PointerCaptureLost;
        grip.PointerCaptureLost += ProductTableHeaderGrip_PointerCaptureLost;
        grip.PointerMoved += ProductTableHeaderGrip_PointerMoved;
        grip.PointerPressed += ProductTableHeaderGrip_PointerPressed;
        grip.PointerReleased += ProductTableHeaderGrip_PointerReleased;
        editButton.Click += ProductTableHeaderEditButton_Click;
        menuButton.Click += ProductTableHeaderMenuButton_Click;
    }

    // Column header menu: sort commands.
    private void ConnectColumnHeaderMenu(MenuFlyoutItem sortDescending, MenuFlyoutItem sortAscending, MenuFlyoutItem sortReset)
    {
        // Each of the three sort items has its own handler.
        sortDescending.Click += ProductTableSortDescendingMenu_Click;
        sortAscending.Click += ProductTableSortAscendingMenu_Click;
        sortReset.Click += ProductTableSortResetMenu_Click;
    }

    // Column header menu: column-specific action.
    private void ConnectColumnHeaderAction(MenuFlyoutItem action)
    {
        action.Click += ProductTableHeaderActionButton_Click;
    }

    // Clickable cell inside a row template.
    private void ConnectCell(Button cell)
    {
        cell.Click += ProductTableCell_Click;
    }

    // Empty state overlay: its action and the filter reset.
    private void ConnectEmptyState(Button action, Button resetFilters)
    {
        action.Click += EmptyStateActionButton_Click;
        // This is the same reset handler used by the toolbar.
        resetFilters.Click += ResetProductTableFiltersButton_Click;
    }

    // Row template: tap handling and the context menu.
    private void ConnectRow(DataTableRowHost row, MenuFlyoutItem pin, MenuFlyoutItem hide)
    {
        // Single and double taps on a row go to separate handlers.
        row.DoubleTapped += ProductTableRow_DoubleTapped;
        row.Tapped += ProductTableRow_Tapped;
        pin.Click += PinProductTableRow_Click;
        hide.Click += HideProductTableRow_Click;
    }

    // Clip host around the metric cells of a row or the sticky row.
    private void ConnectMetricsClipHost(Grid clipHost)
    {
        // Only SizeChanged is watched, so the handler runs whenever this host is resized or laid
        // out again.
        clipHost.SizeChanged += ProductTableMetricsClipHost_SizeChanged;
    }

    // Sticky row: expander and the filter reset.
    private void ConnectStickyRow(Button expander, Button resetFilters)
    {
        expander.Click += StickyRowExpander_Click;
        // Same reset handler as the toolbar and the empty state.
        resetFilters.Click += ResetProductTableFiltersButton_Click;
    }
}
