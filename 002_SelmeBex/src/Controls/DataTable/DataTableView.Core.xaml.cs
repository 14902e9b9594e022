/*
 * Connects a DataTableModel to the table control's markup and keeps the horizontal scroll state of
 * the scrolling pane consistent. When the model is swapped, event subscriptions move from the old
 * model to the new one, every model-derived property is re-raised and the viewport is reset. Model
 * changes are then mapped to the view's own PropertyChanged notifications. Horizontal position is
 * mirrored between the ScrollViewer, a separate fixed scroll bar and the model's ScrollOffset.
 * Taps and clicks resolve the target cell, select or focus it, and scroll its column into view.
 * Pin and hide actions go to Host only when it implements the matching optional interface.
 */
using Microsoft.UI.Input;
using SelmeBex.Domain.Tables;
using SelmeBex.ViewModels.DataTable;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.System;

namespace SelmeBex.Controls.DataTable;

public sealed partial class DataTableView : INotifyPropertyChanged
{
    /// <summary>
    /// Stopped in Unloaded so its Tick handler does not keep firing while the control is out of the
    /// visual tree.
    /// </summary>
    private readonly DispatcherTimer _busyWatchdog = new() { Interval = TimeSpan.FromSeconds(2) };
    private int _dropSlot = -1;

    /// <summary>
    /// The column preset controls are constructed here rather than in markup, so they already exist
    /// when the constructor calls InitializeColumnPresetButton.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Controls.DropDownButton ColumnPresetButton = new();
    private readonly Microsoft.UI.Xaml.Controls.TextBlock ColumnPresetButtonLabel = new();
    private readonly Microsoft.UI.Xaml.Controls.MenuFlyout ColumnPresetFlyout = new();
    private IReadOnlyList<TableColumnPreset> _columnPresets = Array.Empty<TableColumnPreset>();
    private string _columnPresetScope = "";
    private string _columnPresetContext = "";
    private string _activeColumnPresetId = "";

    /// <summary>
    /// InitializeComponent must run first, because every following step uses named elements or
    /// Resources that it creates. Each template selector gets this view as Owner.
    /// </summary>
    public DataTableView()
    {
        InitializeComponent();
        ConnectLayoutEvents();
        ConnectEmptyState(EmptyStateActionButton, EmptyStateResetButton);
        ConnectStickyRow(StickyRowExpanderButton, StickyRowResetButton);
        InitializeColumnPresetButton();
        CellSelector.Owner = this;
        FrozenCellSelector.Owner = this;
        RowDetailSelector.Owner = this;
        Loaded += DataTableView_Loaded;
        Unloaded += DataTableView_Unloaded;
        _busyWatchdog.Tick += BusyWatchdog_Tick;
    }

    /// <summary>
    /// Each access looks the resource up again and casts it directly, so a resource of another type
    /// under these keys throws InvalidCastException.
    /// </summary>
    private DataTableCellTemplateSelector CellSelector => (DataTableCellTemplateSelector)Resources["DataTableCellSelector"];
    private DataTableCellTemplateSelector FrozenCellSelector => (DataTableCellTemplateSelector)Resources["DataTableFrozenCellSelector"];
    private DataTableRowDetailTemplateSelector RowDetailSelector => (DataTableRowDetailTemplateSelector)Resources["DataTableRowDetailSelector"];
    internal DataTemplate DefaultCellTemplate => (DataTemplate)Resources["DataTableTextCellTemplate"];
    internal DataTemplate EmptyRowDetailTemplate => (DataTemplate)Resources["DataTableEmptyDetailTemplate"];

    /// <summary>
    /// Only Model, EmptyStateActionContent and ShowToolbarReset register change callbacks. The
    /// other properties here only store values.
    /// </summary>
    public static readonly DependencyProperty ModelProperty =
        DependencyProperty.Register(nameof(Model), typeof(DataTableModel), typeof(DataTableView), new PropertyMetadata(null, OnModelChanged));
    public static readonly DependencyProperty CellTemplateProperty =
        DependencyProperty.Register(nameof(CellTemplate), typeof(DataTemplate), typeof(DataTableView), new PropertyMetadata(null));
    public static readonly DependencyProperty FrozenCellTemplateProperty =
        DependencyProperty.Register(nameof(FrozenCellTemplate), typeof(DataTemplate), typeof(DataTableView), new PropertyMetadata(null));
    public static readonly DependencyProperty CellTemplatesProperty =
        DependencyProperty.Register(nameof(CellTemplates), typeof(ResourceDictionary), typeof(DataTableView), new PropertyMetadata(null));
    public static readonly DependencyProperty RowDetailTemplateProperty =
        DependencyProperty.Register(nameof(RowDetailTemplate), typeof(DataTemplate), typeof(DataTableView), new PropertyMetadata(null));
    public static readonly DependencyProperty EmptyStateTitleProperty =
        DependencyProperty.Register(nameof(EmptyStateTitle), typeof(string), typeof(DataTableView), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty EmptyStateDescriptionProperty =
        DependencyProperty.Register(nameof(EmptyStateDescription), typeof(string), typeof(DataTableView), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty EmptyStateActionContentProperty =
        DependencyProperty.Register(nameof(EmptyStateActionContent), typeof(string), typeof(DataTableView), new PropertyMetadata(string.Empty, OnEmptyStateActionContentChanged));
    /// <summary>
    /// ToolbarResetVisibility is computed from this flag, so the callback raises it. Otherwise
    /// bindings would keep the old visibility.
    /// </summary>
    public static readonly DependencyProperty ShowToolbarResetProperty =
        DependencyProperty.Register(nameof(ShowToolbarReset), typeof(bool), typeof(DataTableView), new PropertyMetadata(true, (it, a) => ((DataTableView)it).OnPropertyChanged(nameof(ToolbarResetVisibility))));

    public DataTableModel? Model
    {
        get => (DataTableModel?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    /// <summary>
    /// Optional. Every use goes through a null-conditional call or a type test, so with no host the
    /// related actions do nothing.
    /// </summary>
    public IDataTableHost? Host { get; set; }

    /// <summary>
    /// The old model is unhooked first, and its ColumnSettings delegate is cleared so it can no
    /// longer call into this view's Host. The new delegate reads Host when it is invoked rather
    /// than when it is attached, so assigning Host after Model still works. The section header
    /// cache is dropped, bindings are refreshed, presets are reloaded and the viewport is reset for
    /// the new model, which may be null.
    /// </summary>
    private static void OnModelChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var view = (DataTableView)sender;
        if (args.OldValue is DataTableModel oldModel)
        {
            oldModel.PropertyChanged -= view.Model_PropertyChanged;
            oldModel.ColumnSettings = null;
            oldModel.ColumnSettingsChanged -= view.Model_ColumnSettingsChanged;
            oldModel.Columns.CollectionChanged -= view.ModelColumns_CollectionChanged;
            oldModel.Rows.CollectionChanged -= view.ModelRows_CollectionChanged;
        }
        if (args.NewValue is DataTableModel newModel)
        {
            newModel.PropertyChanged += view.Model_PropertyChanged;
            newModel.ColumnSettings = () => view.Host?.GetColumnEditorRows();
            newModel.ColumnSettingsChanged += view.Model_ColumnSettingsChanged;
            newModel.Columns.CollectionChanged += view.ModelColumns_CollectionChanged;
            newModel.Rows.CollectionChanged += view.ModelRows_CollectionChanged;
        }
        view._sectionHeaderIndices = null;
        view.RaiseModelProperties();
        // Started without being awaited, so SyncModelViewport runs before preset loading finishes.
        view.LoadColumnPresetsAsync();
        view.SyncModelViewport();
    }

    /// <summary>
    /// Maps model property names to the view properties bound in markup. ScrollingWidth and
    /// TableWidth change how far the pane can scroll, so both refresh the scroll bar. Any name not
    /// listed is ignored.
    /// </summary>
    private void Model_PropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        switch (args.PropertyName)
        {
            case nameof(DataTableModel.FrozenPaneWidth):
                OnPropertyChanged(nameof(FrozenPaneWidth));
                break;
            case nameof(DataTableModel.ScrollingWidth):
                OnPropertyChanged(nameof(ScrollingPaneWidth));
                UpdateScrollBar();
                break;
            case nameof(DataTableModel.TableWidth):
                UpdateScrollBar();
                break;
            // A change in empty visibility also refreshes the empty-state button visibilities that
            // depend on it.
            case nameof(DataTableModel.EmptyVisibility):
                OnPropertyChanged(nameof(EmptyVisibility));
                RaiseEmptyStateProperties();
                break;
            case nameof(DataTableModel.SelectionVisibility):
                OnPropertyChanged(nameof(SelectionVisibility));
                break;
            case nameof(DataTableModel.SelectionSummary):
                OnPropertyChanged(nameof(SelectionSummary));
                break;
        }
    }

    /// <summary>
    /// Called after a model swap, because the view raises no other notification for these forwarded
    /// properties when Model itself changes.
    /// </summary>
    private void RaiseModelProperties()
    {
        OnPropertyChanged(nameof(Rows));
        OnPropertyChanged(nameof(FrozenColumns));
        OnPropertyChanged(nameof(ScrollingColumns));
        OnPropertyChanged(nameof(FrozenPaneWidth));
        OnPropertyChanged(nameof(ExpanderChromeLength));
        OnPropertyChanged(nameof(ScrollingPaneWidth));
        OnPropertyChanged(nameof(EmptyVisibility));
        OnPropertyChanged(nameof(SelectionVisibility));
        OnPropertyChanged(nameof(SelectionSummary));
        RaiseEmptyStateProperties();
    }

    /// <summary>
    /// These forward to Model. With no model they return fallbacks: null collections, zero widths,
    /// Collapsed visibilities and an empty summary.
    /// </summary>
    public object? Rows => Model?.Rows;
    public object? FrozenColumns => Model?.FrozenColumns;
    public object? ScrollingColumns => Model?.ScrollingColumns;
    public double FrozenPaneWidth => Model?.FrozenPaneWidth ?? 0;
    /// <summary>
    /// With no model, the expander column falls back to a fixed pixel width of 44.
    /// </summary>
    public GridLength ExpanderChromeLength => new(Model?.ChromeWidth ?? 44);
    public double ScrollingPaneWidth => Model?.ScrollingWidth ?? 0;
    public Visibility EmptyVisibility => Model?.EmptyVisibility ?? Visibility.Collapsed;
    public Visibility SelectionVisibility => Model?.SelectionVisibility ?? Visibility.Collapsed;
    public string SelectionSummary => Model?.SelectionSummary ?? "";
    public DataTemplate? CellTemplate
    {
        get => (DataTemplate?)GetValue(CellTemplateProperty);
        set => SetValue(CellTemplateProperty, value);
    }
    public DataTemplate? FrozenCellTemplate
    {
        get => (DataTemplate?)GetValue(FrozenCellTemplateProperty);
        set => SetValue(FrozenCellTemplateProperty, value);
    }
    public ResourceDictionary? CellTemplates
    {
        get => (ResourceDictionary?)GetValue(CellTemplatesProperty);
        set => SetValue(CellTemplatesProperty, value);
    }
    public DataTemplate? RowDetailTemplate
    {
        get => (DataTemplate?)GetValue(RowDetailTemplateProperty);
        set => SetValue(RowDetailTemplateProperty, value);
    }
    public string EmptyStateTitle
    {
        get => (string)GetValue(EmptyStateTitleProperty);
        set => SetValue(EmptyStateTitleProperty, value);
    }
    public string EmptyStateDescription
    {
        get => (string)GetValue(EmptyStateDescriptionProperty);
        set => SetValue(EmptyStateDescriptionProperty, value);
    }
    public string EmptyStateActionContent
    {
        get => (string)GetValue(EmptyStateActionContentProperty);
        set => SetValue(EmptyStateActionContentProperty, value);
    }
    public event EventHandler? EmptyStateActionInvoked;
    /// <summary>
    /// The action and reset buttons are complementary. The action button shows only when action
    /// text is set and neither search text nor model filters are active. In every other case the
    /// reset button shows. Example: action text "Add" with search text "x" gives action Collapsed
    /// and reset Visible.
    /// </summary>
    public Visibility EmptyStateActionVisibility => EmptyStateActionContent.Length > 0 && !HasActiveFilters
        ? Visibility.Visible : Visibility.Collapsed;
    public Visibility EmptyStateResetVisibility => EmptyStateActionContent.Length > 0 && !HasActiveFilters
        ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// A null model counts as having no filters, so only the search text can make this true.
    /// </summary>
    private bool HasActiveFilters => SearchText.Length > 0 || (Model?.Filters.HasAny ?? false);
    public bool ShowToolbarReset
    {
        get => (bool)GetValue(ShowToolbarResetProperty);
        set => SetValue(ShowToolbarResetProperty, value);
    }
    /// <summary>
    /// Both conditions must hold: the toolbar reset is enabled and at least one filter or search is
    /// active.
    /// </summary>
    public Visibility ToolbarResetVisibility => ShowToolbarReset && HasActiveFilters ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Uses a type test, so a sender that is not a DataTableView is ignored.
    /// </summary>
    private static void OnEmptyStateActionContentChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) =>
        (sender as DataTableView)?.RaiseEmptyStateProperties();

    /// <summary>
    /// These three depend on HasActiveFilters, which raises no notification of its own. Callers
    /// must raise them after the search text or filters change.
    /// </summary>
    internal void RaiseEmptyStateProperties()
    {
        OnPropertyChanged(nameof(EmptyStateActionVisibility));
        OnPropertyChanged(nameof(EmptyStateResetVisibility));
        OnPropertyChanged(nameof(ToolbarResetVisibility));
    }

    private void EmptyStateActionButton_Click(object sender, RoutedEventArgs e) =>
        EmptyStateActionInvoked?.Invoke(this, EventArgs.Empty);

    public event EventHandler? PeriodChanged;
    public event EventHandler? ExportRequested;

    /// <summary>
    /// Shared callback for the chrome visibility properties. The preset button is refreshed through
    /// a method call instead of a PropertyChanged notification.
    /// </summary>
    private static void OnChromeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var view = (DataTableView)sender;
        view.OnPropertyChanged(nameof(FilterBarVisibility));
        view.OnPropertyChanged(nameof(PeriodPickerVisibility));
        view.OnPropertyChanged(nameof(SearchVisibility));
        view.OnPropertyChanged(nameof(GroupingVisibility));
        view.OnPropertyChanged(nameof(ColumnSettingsVisibility));
        view.UpdateColumnPresetButtonVisibility();
        view.OnPropertyChanged(nameof(RowSettingsVisibility));
        view.OnPropertyChanged(nameof(ExportVisibility));
    }

    /// <summary>
    /// Runs on every load, so presets are reloaded each time. Filter and toolbar layouts use widths
    /// already measured. Wheel handlers attached here are detached again in Unloaded.
    /// </summary>
    private void DataTableView_Loaded(object sender, RoutedEventArgs e)
    {
        LoadColumnPresetsAsync();
        ApplyFilterLayout(ProductAnalyticsFilterGrid.ActualWidth);
        ApplyToolbarLayout(ProductTableToolbar.ActualWidth);
        AttachWheelHandlers();
        ResetHorizontalScroll();
    }

    private void DataTableView_Unloaded(object sender, RoutedEventArgs e)
    {
        _busyWatchdog.Stop();
        DetachWheelHandlers();
        DetachRowsScrollHandler();
    }

    /// <summary>
    /// _syncingPeriod blocks re-entry while the assignments below echo back into the picker.
    /// Changes are ignored until both DateFrom and DateTo have values. The flag is cleared in
    /// finally, so a throwing setter cannot leave it stuck. PeriodChanged is raised only after the
    /// new values are stored.
    /// </summary>
    private void PeriodPicker_DateChanged(object sender, EventArgs e)
    {
        if (_syncingPeriod)
            return;
        if (!AnalyticsPeriodFilter.DateFrom.HasValue || !AnalyticsPeriodFilter.DateTo.HasValue)
            return;

        _syncingPeriod = true;
        try
        {
            DateFrom = AnalyticsPeriodFilter.DateFrom;
            DateTo = AnalyticsPeriodFilter.DateTo;
            ComparisonMode = AnalyticsPeriodFilter.ComparisonMode;
            ComparisonDateFrom = AnalyticsPeriodFilter.ComparisonDateFrom;
            ComparisonDateTo = AnalyticsPeriodFilter.ComparisonDateTo;
        }
        finally
        {
            _syncingPeriod = false;
        }
        BeginPeriodPending();
        PeriodChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ExportProductTableButton_Click(object sender, RoutedEventArgs e) =>
        ExportRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Clears the local search, asks the host to clear its filters, then refreshes visibilities
    /// that depend on HasActiveFilters.
    /// </summary>
    private void ResetProductTableFiltersButton_Click(object sender, RoutedEventArgs e)
    {
        SearchText = "";
        Host?.ClearAllFilters();
        RaiseEmptyStateProperties();
    }

    /// <summary>
    /// The row comes from the menu item's DataContext. Nothing happens unless Host also implements
    /// IDataTableRowPinHost.
    /// </summary>
    private void PinProductTableRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem { DataContext: DataTableRow row } && Host is IDataTableRowPinHost pinHost)
            pinHost.ToggleRowPin(row);
    }

    /// <summary>
    /// Same pattern as pinning, but the host must implement IDataTableRowHideHost.
    /// </summary>
    private void HideProductTableRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem { DataContext: DataTableRow row } && Host is IDataTableRowHideHost hideHost)
            hideHost.HideRow(row);
    }

    /// <summary>
    /// RowLayoutWidth is written only once the list has been measured, so a list that has not been
    /// laid out does not push a zero width. ChangeView with animation disabled can still complete
    /// asynchronously, so UpdateScrollBar may read the old offset. ScrollOffset is therefore forced
    /// to 0 afterwards, before the visible rows are published.
    /// </summary>
    private void SyncModelViewport()
    {
        if (Model is null)
            return;

        if (ProductTableRowsList.ActualWidth > 0)
            Model.RowLayoutWidth = ProductTableRowsList.ActualWidth;
        StickyRow = null;
        ProductTableScrollViewer.ChangeView(0, null, null, true);
        UpdateScrollBar();
        Model.ScrollOffset = 0;
        PublishProductTableVisibleRows();
    }

    /// <summary>
    /// Same reset as the one in SyncModelViewport. Here the scroll bar is refreshed after the
    /// offset is zeroed.
    /// </summary>
    private void ResetHorizontalScroll()
    {
        ProductTableScrollViewer.ChangeView(0, null, null, true);
        if (Model is not null)
            Model.ScrollOffset = 0;
        UpdateScrollBar();
    }

    /// <summary>
    /// Marks bring-into-view requests from the header list as handled, so they are not passed on to
    /// scroll the surrounding content.
    /// </summary>
    private void ProductTableMetricHeaderList_BringIntoViewRequested(UIElement sender, BringIntoViewRequestedEventArgs args) =>
        args.Handled = true;

    /// <summary>
    /// The fixed scroll bar shows only when there is more than half a pixel to scroll. LargeChange
    /// is 80 percent of the viewport, but at least 120: a viewport of 1000 gives 800, and one of
    /// 100 gives 120. The model stores the negated offset, which is the shift applied to content as
    /// the viewer scrolls right.
    /// </summary>
    private void UpdateScrollBar()
    {
        var scrollable = Math.Max(0, ProductTableScrollViewer.ScrollableWidth);
        ProductTableFixedScrollBar.Visibility = scrollable > 0.5 ? Visibility.Visible : Visibility.Collapsed;

        // Raised while the bar's values are assigned, so the bar's change handling can skip
        // writing the value back into the ScrollViewer.
        _syncingScrollBar = true;
        try
        {
            ProductTableHorizontalScrollBar.Maximum = scrollable;
            ProductTableHorizontalScrollBar.ViewportSize = Math.Max(0, ProductTableScrollViewer.ViewportWidth);
            ProductTableHorizontalScrollBar.LargeChange = Math.Max(120, ProductTableScrollViewer.ViewportWidth * .8);
            var offset = Math.Clamp(ProductTableScrollViewer.HorizontalOffset, 0, scrollable);
            ProductTableHorizontalScrollBar.Value = offset;
            if (Model is not null)
                Model.ScrollOffset = -offset;
        }
        finally
        {
            _syncingScrollBar = false;
        }
    }

    /// <summary>
    /// Snap points are 0, each scrolling column's right edge capped at the scrollable width, and
    /// the scrollable width itself. With widths 100, 150 and 200, scrollable 300 and offset 120,
    /// the snaps are 0, 100, 250, 300 and 300. Forward picks 250 and backward picks 100. The
    /// half-pixel margin keeps the current position from counting as a target. Unlike the resets,
    /// this scroll is animated.
    /// </summary>
    private void ScrollProductTableByColumn(int direction)
    {
        if (Model is null)
            return;

        var scrollable = Math.Max(0, ProductTableScrollViewer.ScrollableWidth);
        var offset = ProductTableScrollViewer.HorizontalOffset;
        var snapOffsets = new List<double> { 0 };
        var x = 0.0;
        foreach (var column in Model.ScrollingColumns)
        {
            x += column.Width;
            snapOffsets.Add(Math.Min(x, scrollable));
        }
        snapOffsets.Add(scrollable);

        var target = direction > 0
            ? snapOffsets.Where(value => value > offset + .5).DefaultIfEmpty(scrollable).Min()
            : snapOffsets.Where(value => value < offset - .5).DefaultIfEmpty(0).Max();
        ProductTableScrollViewer.ChangeView(Math.Clamp(target, 0, scrollable), null, null, false);
    }

    /// <summary>
    /// Frozen columns are always visible, so they are skipped. The column's start is the total
    /// width of the non-frozen columns before it. Example: viewport 400, offset 0, start 350 and
    /// width 100 give an end of 450, past 400, so the target becomes 50. A column left of the
    /// viewport scrolls to its start instead. Moves under half a pixel are skipped.
    /// </summary>
    private void EnsureProductTableColumnVisible(int columnIndex)
    {
        if (Model is null || columnIndex < 0 || columnIndex >= Model.Columns.Count)
            return;

        var column = Model.Columns[columnIndex];
        if (column.IsFrozen)
            return;

        var start = 0.0;
        for (var i = 0; i < columnIndex; i++)
        {
            var other = Model.Columns[i];
            if (!other.IsFrozen)
                start += other.Width;
        }
        var end = start + column.Width;
        var current = ProductTableScrollViewer.HorizontalOffset;
        var viewport = ProductTableScrollViewer.ViewportWidth;
        var target = current;
        if (start < current)
            target = start;
        else if (end > current + viewport)
            target = end - viewport;
        if (Math.Abs(target - current) > .5)
            ProductTableScrollViewer.ChangeView(Math.Clamp(target, 0, ProductTableScrollViewer.ScrollableWidth), null, null, false);
    }

    /// <summary>
    /// Only rows with a non-empty ProductKey can be pinned by double tap. Marking the event handled
    /// stops it from routing further.
    /// </summary>
    private void ProductTableRow_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: DataTableRow row } && row.ProductKey.Length > 0 && Host is IDataTableRowPinHost pinHost)
        {
            pinHost.ToggleRowPin(row);
            e.Handled = true;
        }
    }

    /// <summary>
    /// The tap position is taken relative to the row. A tap on the frozen pane or past the last
    /// cell clears the selection. Holding Shift is passed to SelectCell, which decides how the
    /// selection extends.
    /// </summary>
    private void ProductTableRow_Tapped(object sender, TappedRoutedEventArgs e)
    {
        if (Model is null || sender is not FrameworkElement { DataContext: DataTableRow row })
            return;

        var cell = ResolveScrollingCell(row, e.GetPosition((UIElement)sender).X);
        if (cell is null)
        {
            Model.ClearCellSelection();
            return;
        }

        Model.SelectCell(row, cell, IsShiftDown());
        // Focus and column scrolling apply only to rows that draw scrolling cells. Focus goes to
        // the first descendant control whose Tag ordinally equals CellTag.
        if (row.DrawsScrollingCells)
        {
            ProductTableVisualDescendants(sender as FrameworkElement)
                .OfType<Control>()
                .FirstOrDefault(control => string.Equals(control.Tag as string, CellTag, StringComparison.Ordinal))?
                .Focus(FocusState.Pointer);
            EnsureProductTableColumnVisible(cell.NavigationColumnIndex);
        }
    }

    /// <summary>
    /// Converts a row-relative x into a position inside the scrolling cells by removing the frozen
    /// width and undoing the negated ScrollOffset. Example: frozen 200, ScrollOffset -50 and x 300
    /// give 150, which with two cells of width 100 lands in the second cell. A negative result
    /// means the frozen pane. A position past all cells yields null.
    /// </summary>
    private DataTableCell? ResolveScrollingCell(DataTableRow row, double x)
    {
        if (Model is null)
            return null;

        var offset = x - row.FrozenPaneWidth - Model.ScrollOffset;
        if (offset < 0)
            return null;

        var start = 0.0;
        foreach (var cell in row.ScrollingCells)
        {
            var end = start + cell.Width;
            if (offset < end)
                return cell;
            start = end;
        }
        return null;
    }

    /// <summary>
    /// The key state is a flag set that can also carry Locked, so Down is tested by masking rather
    /// than by equality.
    /// </summary>
    private static bool IsShiftDown() =>
        (InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift) & Windows.UI.Core.CoreVirtualKeyStates.Down) ==
        Windows.UI.Core.CoreVirtualKeyStates.Down;

    private void ProductTableCell_Click(object sender, RoutedEventArgs e) =>
        ReportCellClick(sender);

    /// <summary>
    /// Keyboard focus is given to any Control sender. Only a sender whose DataContext is a
    /// DataTableCell also scrolls its column into view.
    /// </summary>
    public void ReportCellClick(object? sender)
    {
        if (sender is not Control control)
            return;
        control.Focus(FocusState.Keyboard);
        if (control.DataContext is not DataTableCell cell)
            return;

        EnsureProductTableColumnVisible(cell.NavigationColumnIndex);
    }

    /// <summary>
    /// The private setter skips notifications when the same instance is assigned. Otherwise it
    /// raises every property derived from the sticky row.
    /// </summary>
    public DataTableRow? StickyRow
    {
        get => _stickyRow;
        private set
        {
            if (ReferenceEquals(_stickyRow, value))
                return;
            _stickyRow = value;
            OnPropertyChanged(nameof(StickyRow));
            OnPropertyChanged(nameof(StickyCell));
            OnPropertyChanged(nameof(StickyRowVisibility));
            OnPropertyChanged(nameof(StickyRowExpanderVisibility));
            OnPropertyChanged(nameof(HeaderCaptionVisibility));
        }
    }

    /// <summary>
    /// Null when there is no sticky row or it has no frozen cells.
    /// </summary>
    public object? StickyCell => StickyRow?.FrozenCells.FirstOrDefault();
    public Visibility StickyRowVisibility => StickyRow is not null
        ? Visibility.Visible : Visibility.Collapsed;
    public Visibility StickyRowExpanderVisibility => StickyRow?.ExpanderVisibility ?? Visibility.Collapsed;
    /// <summary>
    /// The reverse of StickyRowVisibility: the header caption hides while a sticky row is shown.
    /// </summary>
    public Visibility HeaderCaptionVisibility => StickyRow is not null
        ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Toggles expansion of whatever row is currently sticky. It does nothing when there is none.
    /// </summary>
    private void StickyRowExpander_Click(object sender, RoutedEventArgs e)
    {
        if (StickyRow is { } row)
            row.IsExpanded = !row.IsExpanded;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the name only when it is omitted. Every call in this class passes
    /// a name explicitly.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
