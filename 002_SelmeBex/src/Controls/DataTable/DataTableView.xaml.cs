/*
 * Partial class for a WinUI table control, covering keyboard handling, the bindable options that
 * shape the toolbar and overlays, the busy overlay, and the start of header column dragging. Left
 * and Right arrows move focus between cell controls, which are found by walking the visual tree
 * for the shared cell tag and matching each cell's navigation row key and column index. Ctrl+C
 * copies the focused cell's whole row to the clipboard as tab-separated text. Most dependency
 * properties raise PropertyChanged in their change callbacks so that computed Visibility
 * properties refresh. The overlay shows while either the screen's IsBusy flag or a
 * watchdog-limited period-pending flag is set.
 */
using System.Runtime.CompilerServices;
using SelmeBex.Domain.Insights;
using SelmeBex.ViewModels.DataTable;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;

namespace SelmeBex.Controls.DataTable;

/// <summary>Reusable WinUI table surface for product rows, grouped rows and sticky footers.</summary>
public sealed partial class DataTableView : UserControl, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Set by BeginPeriodPending and cleared by EndPeriodPending; IsTableBusy ORs it with IsBusy,
    /// so the overlay can show even when the screen has not set IsBusy.
    /// </summary>
    private bool _periodPending;
    /// <summary>
    /// Non-null only while a header grip holds pointer capture; PointerMoved ignores events while
    /// it is null.
    /// </summary>
    private DataTableColumn? _draggedColumn;
    private FrameworkElement? _dragGrip;
    /// <summary>
    /// Id of the captured pointer, so moves reported for any other pointer are ignored during a
    /// drag.
    /// </summary>
    private uint _dragPointerId;
    private double _dragGrabOffset;
    private InputCursor? _cursorBeforeDrag;
    private bool _dragCursorApplied;
    // Edge auto-scroll during a column drag.
    private const double DragAutoScrollEdge = 56;
    private const double DragAutoScrollStep = 18;
    private DispatcherTimer? _dragScrollTimer;
    private double _dragScrollDelta;
    /// <summary>
    /// Pointer X relative to the scroll viewer's viewport, stored on each drag move; unlike content
    /// coordinates it does not change when the table scrolls.
    /// </summary>
    private double _dragViewportX;
    /// <summary>
    /// Pointer position in ProductTableContent coordinates, stored on each drag move; this space
    /// includes the scrolled-away area.
    /// </summary>
    private Point _dragContentPoint;
    private Microsoft.UI.Xaml.Controls.Flyout? _columnFilterFlyout;
    private Microsoft.UI.Xaml.Controls.Flyout? _columnEditFlyout;
    private FrameworkElement? _headerMenuAnchor;
    private string? _pendingColumnResizeKey;
    private double _pendingColumnResizeWidth;
    private bool _columnResizeUpdateQueued;
    private bool? _filtersCompact;
    private bool? _toolbarCompact;
    private double _requiredToolbarWidth;
    private bool _columnPresetCaptionQueued;
    /// <summary>
    /// Marker stored in a cell control's Tag; both cell lookups compare it ordinally, and a control
    /// without this exact tag is never treated as a cell.
    /// </summary>
    internal const string CellTag = "DataTableCell";
    private Microsoft.UI.Xaml.Controls.ScrollViewer? _rowsScrollViewer;
    private bool _syncingScrollBar;
    private Microsoft.UI.Xaml.Input.PointerEventHandler? _wheelHandler;
    private int[] _sectionHeaderIndices = [];
    private bool _syncingPeriod;
    private DataTableRow? _stickyRow;
    /// <summary>
    /// Ctrl+C is checked before the navigation flag, so copying works even when arrow-key cell
    /// navigation is turned off.
    /// </summary>
    private void ProductTableScrollViewer_PreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.C && IsControlPressed())
        {
            // The event is marked handled only when a row was actually copied; with no focused
            // cell it keeps routing to other handlers.
            if (CopyFocusedProductTableRow())
            {
                e.Handled = true;
            }

            return;
        }

        // When navigation is off, arrow keys stay unhandled and reach the scroll viewer's default
        // handling.
        if (!KeyboardCellNavigationEnabled)
        {
            return;
        }

        // Only Left and Right map to a step; Up, Down and every other key map to 0 and return
        // unhandled.
        var direction = e.Key switch
        {
            VirtualKey.Left => -1,
            VirtualKey.Right => 1,
            _ => 0
        };
        if (direction == 0)
        {
            return;
        }

        // Walks up from the focused element to the nearest tagged cell control, so focus on a
        // child inside a cell still resolves to that cell's DataTableCell.
        var current = (FindProductTableCellAncestor(FocusManager.GetFocusedElement(XamlRoot) as DependencyObject)?.DataContext as DataTableCell);
        if (current is not null)
        {
            // The neighbour is found by row key plus column index, e.g. focus on column 3 with
            // Right pressed looks for column 4 in the same row.
            var target = FindProductTableCell(current.NavigationRowKey, current.NavigationColumnIndex + direction);
            if (target is not null)
            {
                target.Focus(FocusState.Programmatic);
                // Scrolls the new column into view after focus moves, so a cell at the edge of the
                // viewport does not stay partly hidden.
                EnsureProductTableColumnVisible(current.NavigationColumnIndex + direction);
                e.Handled = true;
                return;
            }
        }

        // Runs when no cell has focus or the neighbour is absent, e.g. Right on the last column.
        // The table scrolls by a column instead, and the key is still marked handled, so the
        // scroll viewer never also handles it.
        ScrollProductTableByColumn(direction);
        e.Handled = true;
    }

    /// <summary>
    /// Reads the live key state of the current thread, so a Control press is detected even though
    /// the KeyDown event carries only the C key.
    /// </summary>
    private static bool IsControlPressed()
        => InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down);

    /// <summary>
    /// Linear scan that returns the first match in visual order. It sees only controls that are in
    /// the visual tree at that moment, so a cell that is not in the tree cannot receive focus this
    /// way.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.Control? FindProductTableCell(string rowKey, int columnIndex)
        => ProductTableVisualDescendants(ProductTableContent).OfType<Microsoft.UI.Xaml.Controls.Control>()
            .FirstOrDefault(control => string.Equals(control.Tag as string, CellTag, StringComparison.Ordinal)
                && control.DataContext is DataTableCell cell
                && cell.NavigationColumnIndex == columnIndex
                && string.Equals(cell.NavigationRowKey, rowKey, StringComparison.Ordinal));

    /// <summary>
    /// The start element is tested first, then each visual parent. The result is the nearest tagged
    /// ancestor, or null when the input is null or no ancestor is tagged.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.Control? FindProductTableCellAncestor(DependencyObject? source)
    {
        for (var current = source; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is Microsoft.UI.Xaml.Controls.Control control
                && string.Equals(control.Tag as string, CellTag, StringComparison.Ordinal))
            {
                return control;
            }
        }

        return null;
    }

    /// <summary>
    /// Iterative pre-order depth-first walk on an explicit stack, so deep trees do not deepen the
    /// call stack. The root itself is not yielded; an empty sequence comes back for null.
    /// </summary>
    private static IEnumerable<DependencyObject> ProductTableVisualDescendants(DependencyObject? root)
    {
        if (root is null)
        {
            yield break;
        }

        var pending = new Stack<DependencyObject>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            if (current != root)
            {
                yield return current;
            }

            // Children are pushed last to first so they pop, and are yielded, in their visual
            // order.
            for (var index = VisualTreeHelper.GetChildrenCount(current) - 1; index >= 0; index--)
            {
                pending.Push(VisualTreeHelper.GetChild(current, index));
            }
        }
    }

    /// <summary>
    /// Returns true only after the clipboard is set. A missing focused cell, a null Model or no row
    /// with a matching key each return false, and the clipboard is left as it was.
    /// </summary>
    private bool CopyFocusedProductTableRow()
    {
        var cell = FindProductTableCellAncestor(FocusManager.GetFocusedElement(XamlRoot) as DependencyObject)?.DataContext as DataTableCell;
        if (cell is null)
        {
            return false;
        }

        // Rows are matched by ordinary string equality of RowKey to the cell's navigation key; the
        // first match wins.
        var row = Model?.Rows.FirstOrDefault(item => item.RowKey == cell.NavigationRowKey);
        if (row is null)
        {
            return false;
        }

        // Frozen cells come before scrolling cells, matching the on-screen left-to-right order.
        // E.g. texts "A", "12" and "3.5" give "A\t12\t3.5".
        var text = string.Join("\t", row.FrozenCells.Concat(row.ScrollingCells).Select(item => item.Text));
        var package = new DataPackage();
        package.SetText(text);
        // Replaces the whole clipboard content with this single text package.
        Clipboard.SetContent(package);
        return true;
    }

    // --- Filter bar ---

    public static readonly DependencyProperty ShowFilterBarProperty =
        DependencyProperty.Register(nameof(ShowFilterBar), typeof(bool), typeof(DataTableView), new PropertyMetadata(false, (it, a) => ((DataTableView)it).OnPropertyChanged(nameof(FilterBarVisibility))));

    /// <summary>Shows the optional slot above the table toolbar. Each screen
    /// provides its own filter set (or none) and keeps its own commands.</summary>
    public bool ShowFilterBar
    {
        get => (bool)GetValue(ShowFilterBarProperty);
        set => SetValue(ShowFilterBarProperty, value);
    }

    /// <summary>Shows a screen-owned period picker in the optional table toolbar.</summary>
    public static readonly DependencyProperty ShowPeriodPickerProperty =
        DependencyProperty.Register(nameof(ShowPeriodPicker), typeof(bool), typeof(DataTableView), new PropertyMetadata(false, (it, a) => ((DataTableView)it).OnPropertyChanged(nameof(PeriodPickerVisibility))));

    public bool ShowPeriodPicker
    {
        get => (bool)GetValue(ShowPeriodPickerProperty);
        set => SetValue(ShowPeriodPickerProperty, value);
    }

    /// <summary>
    /// The four period bounds default to null and are stored as given; this code applies no
    /// ordering check between From and To.
    /// </summary>
    public static readonly DependencyProperty DateFromProperty =
        DependencyProperty.Register(nameof(DateFrom), typeof(DateTimeOffset?), typeof(DataTableView), new PropertyMetadata(null, OnDateFromChanged));

    public DateTimeOffset? DateFrom
    {
        get => (DateTimeOffset?)GetValue(DateFromProperty);
        set => SetValue(DateFromProperty, value);
    }

    public static readonly DependencyProperty DateToProperty =
        DependencyProperty.Register(nameof(DateTo), typeof(DateTimeOffset?), typeof(DataTableView), new PropertyMetadata(null, OnDateToChanged));

    public DateTimeOffset? DateTo
    {
        get => (DateTimeOffset?)GetValue(DateToProperty);
        set => SetValue(DateToProperty, value);
    }

    public static readonly DependencyProperty ComparisonDateFromProperty =
        DependencyProperty.Register(nameof(ComparisonDateFrom), typeof(DateTimeOffset?), typeof(DataTableView), new PropertyMetadata(null, OnComparisonDateFromChanged));

    public DateTimeOffset? ComparisonDateFrom
    {
        get => (DateTimeOffset?)GetValue(ComparisonDateFromProperty);
        set => SetValue(ComparisonDateFromProperty, value);
    }

    public static readonly DependencyProperty ComparisonDateToProperty =
        DependencyProperty.Register(nameof(ComparisonDateTo), typeof(DateTimeOffset?), typeof(DataTableView), new PropertyMetadata(null, OnComparisonDateToChanged));

    public DateTimeOffset? ComparisonDateTo
    {
        get => (DateTimeOffset?)GetValue(ComparisonDateToProperty);
        set => SetValue(ComparisonDateToProperty, value);
    }

    /// <summary>
    /// ComparisonMode defaults to PreviousPeriod when the screen never sets it.
    /// </summary>
    public static readonly DependencyProperty ComparisonModeProperty =
        DependencyProperty.Register(nameof(ComparisonMode), typeof(Domain.Insights.PeriodComparisonMode), typeof(DataTableView), new PropertyMetadata(Domain.Insights.PeriodComparisonMode.PreviousPeriod, OnComparisonModeChanged));

    public PeriodComparisonMode ComparisonMode
    {
        get => (PeriodComparisonMode)GetValue(ComparisonModeProperty);
        set => SetValue(ComparisonModeProperty, value);
    }

    public static readonly DependencyProperty ShowComparisonToggleProperty =
        DependencyProperty.Register(nameof(ShowComparisonToggle), typeof(bool), typeof(DataTableView), new PropertyMetadata(true, OnShowComparisonToggleChanged));

    public bool ShowComparisonToggle
    {
        get => (bool)GetValue(ShowComparisonToggleProperty);
        set => SetValue(ShowComparisonToggleProperty, value);
    }

    /// <summary>
    /// Each callback raises PropertyChanged under the same property name, so anything listening
    /// through INotifyPropertyChanged also sees the new value.
    /// </summary>
    private static void OnDateFromChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) => ((DataTableView)sender).OnPropertyChanged(nameof(DateFrom));
    private static void OnDateToChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) => ((DataTableView)sender).OnPropertyChanged(nameof(DateTo));
    private static void OnComparisonDateFromChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) => ((DataTableView)sender).OnPropertyChanged(nameof(ComparisonDateFrom));
    private static void OnComparisonDateToChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) => ((DataTableView)sender).OnPropertyChanged(nameof(ComparisonDateTo));
    private static void OnComparisonModeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) => ((DataTableView)sender).OnPropertyChanged(nameof(ComparisonMode));
    private static void OnShowComparisonToggleChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) => ((DataTableView)sender).OnPropertyChanged(nameof(ShowComparisonToggle));

    /// <summary>
    /// No change callback: the filter content is shown as set and raises no extra notification.
    /// </summary>
    public static readonly DependencyProperty FilterContentProperty =
        DependencyProperty.Register(nameof(FilterContent), typeof(object), typeof(DataTableView), new PropertyMetadata(null));

    public object? FilterContent
    {
        get => GetValue(FilterContentProperty);
        set => SetValue(FilterContentProperty, value);
    }

    /// <summary>
    /// FilterBarVisibility and PeriodPickerVisibility are computed and have no notification of
    /// their own. The ShowFilterBar and ShowPeriodPicker callbacks raise PropertyChanged for them.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility FilterBarVisibility => ShowFilterBar ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    public Microsoft.UI.Xaml.Visibility PeriodPickerVisibility => ShowPeriodPicker ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    public static readonly DependencyProperty ShowSearchProperty =
        DependencyProperty.Register(nameof(ShowSearch), typeof(bool), typeof(DataTableView), new PropertyMetadata(false, (it, a) => ((DataTableView)it).OnPropertyChanged(nameof(SearchVisibility))));

    public bool ShowSearch { get => (bool)GetValue(ShowSearchProperty); set => SetValue(ShowSearchProperty, value); }
    /// <summary>
    /// A new search text re-raises the empty-state properties, whose values can depend on whether a
    /// search is active.
    /// </summary>
    private static void OnSearchTextChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args) => (sender as DataTableView)?.RaiseEmptyStateProperties();
    /// <summary>
    /// Defaults to an empty string rather than null, so the getter's cast returns a string unless a
    /// caller sets null.
    /// </summary>
    public static readonly DependencyProperty SearchTextProperty =
        DependencyProperty.Register(nameof(SearchText), typeof(string), typeof(DataTableView), new PropertyMetadata(string.Empty, OnSearchTextChanged));

    public string SearchText
    {
        get => (string)GetValue(SearchTextProperty);
        set => SetValue(SearchTextProperty, value);
    }

    public static readonly DependencyProperty SearchPlaceholderTextProperty =
        DependencyProperty.Register(nameof(SearchPlaceholderText), typeof(string), typeof(DataTableView), new PropertyMetadata(string.Empty));

    public string SearchPlaceholderText { get => (string)GetValue(SearchPlaceholderTextProperty); set => SetValue(SearchPlaceholderTextProperty, value); }

    public static readonly DependencyProperty SearchAutomationNameProperty =
        DependencyProperty.Register(nameof(SearchAutomationName), typeof(string), typeof(DataTableView), new PropertyMetadata(string.Empty));

    public string SearchAutomationName { get => (string)GetValue(SearchAutomationNameProperty); set => SetValue(SearchAutomationNameProperty, value); }

    public static readonly DependencyProperty GroupingOptionsProperty =
        DependencyProperty.Register(nameof(GroupingOptions), typeof(object), typeof(DataTableView), new PropertyMetadata(null, (it, a) => ((DataTableView)it).OnPropertyChanged(nameof(GroupingVisibility))));

    public object? GroupingOptions { get => GetValue(GroupingOptionsProperty); set => SetValue(GroupingOptionsProperty, value); }

    /// <summary>
    /// Default 0, no change callback; a change here raises no PropertyChanged from this control.
    /// </summary>
    public static readonly DependencyProperty GroupingIndexProperty =
        DependencyProperty.Register(nameof(GroupingIndex), typeof(int), typeof(DataTableView), new PropertyMetadata(0));

    public int GroupingIndex { get => (int)GetValue(GroupingIndexProperty); set => SetValue(GroupingIndexProperty, value); }

    public static readonly DependencyProperty LeadingToolbarContentProperty =
        DependencyProperty.Register(nameof(LeadingToolbarContent), typeof(object), typeof(DataTableView), new PropertyMetadata(null));

    public object? LeadingToolbarContent { get => GetValue(LeadingToolbarContentProperty); set => SetValue(LeadingToolbarContentProperty, value); }

    public static readonly DependencyProperty ToolbarActionsProperty =
        DependencyProperty.Register(nameof(ToolbarActions), typeof(object), typeof(DataTableView), new PropertyMetadata(null));

    public object? ToolbarActions { get => GetValue(ToolbarActionsProperty); set => SetValue(ToolbarActionsProperty, value); }

    /// <summary>Content overlaid on the header's top-left corner.</summary>
    public static readonly DependencyProperty HeaderCornerContentProperty =
        DependencyProperty.Register(nameof(HeaderCornerContent), typeof(object), typeof(DataTableView), new PropertyMetadata(null, (it, a) => ((DataTableView)it).OnPropertyChanged(nameof(HeaderCornerContent))));
    /// <summary>
    /// Its callback re-raises HeaderCornerContent under its own name.
    /// </summary>
    public object? HeaderCornerContent { get => GetValue(HeaderCornerContentProperty); set => SetValue(HeaderCornerContentProperty, value); }

    // --- Column configuration ---

    public static readonly DependencyProperty ShowColumnSettingsProperty =
        DependencyProperty.Register(nameof(ShowColumnSettings), typeof(bool), typeof(DataTableView), new PropertyMetadata(true, (it, a) => ((DataTableView)it).OnPropertyChanged(nameof(ColumnSettingsVisibility))));

    /// <summary>
    /// Defaults to true, unlike most Show flags here, which default to false.
    /// </summary>
    public bool ShowColumnSettings { get => (bool)GetValue(ShowColumnSettingsProperty); set => SetValue(ShowColumnSettingsProperty, value); }

    public static readonly DependencyProperty ColumnSettingsTitleProperty =
        DependencyProperty.Register(nameof(ColumnSettingsTitle), typeof(string), typeof(DataTableView), new PropertyMetadata(string.Empty));

    public string ColumnSettingsTitle { get => (string)GetValue(ColumnSettingsTitleProperty); set => SetValue(ColumnSettingsTitleProperty, value); }

    public static readonly DependencyProperty ColumnResetCaptionProperty =
        DependencyProperty.Register(nameof(ColumnResetCaption), typeof(string), typeof(DataTableView), new PropertyMetadata(string.Empty));
    public string ColumnResetCaption { get => (string)GetValue(ColumnResetCaptionProperty); set => SetValue(ColumnResetCaptionProperty, value); }

    public static readonly DependencyProperty StickyTemplateProperty =
        DependencyProperty.Register(nameof(StickyTemplate), typeof(DataTemplate), typeof(DataTableView), new PropertyMetadata(null));

    public DataTemplate? StickyTemplate { get => (DataTemplate?)GetValue(StickyTemplateProperty); set => SetValue(StickyTemplateProperty, value); }

    public static readonly DependencyProperty ShowRowSettingsProperty =
        DependencyProperty.Register(nameof(ShowRowSettings), typeof(bool), typeof(DataTableView), new PropertyMetadata(false, (it, a) => ((DataTableView)it).OnPropertyChanged(nameof(RowSettingsVisibility))));

    /// <summary>Toolbar button with a selectable-row popup built from DataTableModel.ConfigurableRows.</summary>
    public bool ShowRowSettings { get => (bool)GetValue(ShowRowSettingsProperty); set => SetValue(ShowRowSettingsProperty, value); }

    public static readonly DependencyProperty RowSettingsTitleProperty =
        DependencyProperty.Register(nameof(RowSettingsTitle), typeof(string), typeof(DataTableView), new PropertyMetadata(string.Empty));

    /// <summary>Label shown on the row-configuration button and popup header.</summary>
    public string RowSettingsTitle { get => (string)GetValue(RowSettingsTitleProperty); set => SetValue(RowSettingsTitleProperty, value); }

    public static readonly DependencyProperty RowSettingsCaptionProperty =
        DependencyProperty.Register(nameof(RowSettingsCaption), typeof(string), typeof(DataTableView), new PropertyMetadata(string.Empty));

    /// <summary>Small uppercase caption inside the row-configuration popup, describing what the checkboxes control (for example "ROWS").</summary>
    public string RowSettingsCaption { get => (string)GetValue(RowSettingsCaptionProperty); set => SetValue(RowSettingsCaptionProperty, value); }

    /// <summary>
    /// Follows ShowRowSettings alone; the ShowRowSettings callback raises the change.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility RowSettingsVisibility => ShowRowSettings ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    public static readonly DependencyProperty ShowExportProperty =
        DependencyProperty.Register(nameof(ShowExport), typeof(bool), typeof(DataTableView), new PropertyMetadata(false, (it, a) => ((DataTableView)it).OnPropertyChanged(nameof(ExportVisibility))));

    /// <summary>Shows the toolbar export button.</summary>
    public bool ShowExport { get => (bool)GetValue(ShowExportProperty); set => SetValue(ShowExportProperty, value); }

    public static readonly DependencyProperty ExportCaptionProperty =
        DependencyProperty.Register(nameof(ExportCaption), typeof(string), typeof(DataTableView), new PropertyMetadata(string.Empty));

    public string ExportCaption { get => (string)GetValue(ExportCaptionProperty); set => SetValue(ExportCaptionProperty, value); }

    public static readonly DependencyProperty ExportToolTipProperty =
        DependencyProperty.Register(nameof(ExportToolTip), typeof(string), typeof(DataTableView), new PropertyMetadata(string.Empty));

    public string ExportToolTip { get => (string)GetValue(ExportToolTipProperty); set => SetValue(ExportToolTipProperty, value); }

    public Microsoft.UI.Xaml.Visibility SearchVisibility => ShowSearch ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    /// <summary>
    /// Visible only when GroupingOptions is an IEnumerable with at least one item; null, a
    /// non-enumerable value or an empty sequence give Collapsed. The callback fires only when the
    /// property value is replaced, so adding items to the same collection does not refresh this.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility GroupingVisibility => (GroupingOptions as System.Collections.IEnumerable)?.GetEnumerator().MoveNext() == true ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    public Microsoft.UI.Xaml.Visibility ColumnSettingsVisibility => ShowColumnSettings ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    public Microsoft.UI.Xaml.Visibility ExportVisibility => ShowExport ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    // --- Busy overlay ---

    /// <summary>Shows a busy overlay over the table while consuming-screen
    /// work such as an upload runs.</summary>
    public static readonly DependencyProperty IsBusyProperty =
        DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(DataTableView), new PropertyMetadata(false, OnBusyChanged));

    public bool IsBusy { get => (bool)GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }

    public static readonly DependencyProperty BusyMessageProperty =
        DependencyProperty.Register(nameof(BusyMessage), typeof(string), typeof(DataTableView), new PropertyMetadata(string.Empty));

    public string BusyMessage { get => (string)GetValue(BusyMessageProperty); set => SetValue(BusyMessageProperty, value); }

    /// <summary>
    /// True while either the screen's IsBusy or the internal period-pending flag is set; both must
    /// clear before the overlay hides.
    /// </summary>
    public bool IsTableBusy => IsBusy || _periodPending;
    public Microsoft.UI.Xaml.Visibility BusyVisibility => IsTableBusy ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    /// <summary>
    /// Stop then Start restarts the watchdog interval, so each new request gets a full interval
    /// before the tick clears the flag on its own.
    /// </summary>
    private void BeginPeriodPending()
    {
        _busyWatchdog.Stop();
        _busyWatchdog.Start();
        _periodPending = true;
        RaiseBusyProperties();
    }

    /// <summary>
    /// The watchdog stops on every call, but notifications are raised only when the flag actually
    /// goes from set to clear.
    /// </summary>
    private void EndPeriodPending()
    {
        _busyWatchdog.Stop();
        if (!_periodPending)
        {
            return;
        }

        _periodPending = false;
        RaiseBusyProperties();
    }

    /// <summary>
    /// When the watchdog ends pending, EndPeriodPending also stops the timer, so it does not tick
    /// again until the next BeginPeriodPending.
    /// </summary>
    private void BusyWatchdog_Tick(object? sender, object e) => EndPeriodPending();

    /// <summary>
    /// When IsBusy turns on, the watchdog stops and any pending flag stays set, leaving the
    /// screen's own busy state in charge. When IsBusy turns off, the pending flag is cleared too,
    /// so the overlay hides. Busy notifications are raised either way.
    /// </summary>
    private static void OnBusyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var view = (DataTableView)sender;
        if ((bool)args.NewValue)
        {
            view._busyWatchdog.Stop();
        }
        else
        {
            view.EndPeriodPending();
        }

        view.RaiseBusyProperties();
    }

    private void RaiseBusyProperties()
    {
        OnPropertyChanged(nameof(IsTableBusy));
        OnPropertyChanged(nameof(BusyVisibility));
    }

    // --- Column drag ---

    private void ProductTableHeaderGrip_PointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // A drag starts only when the Host implements IDataTableColumnEditHost, the grip's
        // DataContext is a DataTableColumn, and pointer capture succeeds. Otherwise the press is
        // left unhandled.
        if (Host is not IDataTableColumnEditHost || sender is not FrameworkElement grip || grip.DataContext is not DataTableColumn column
            || !grip.CapturePointer(e.Pointer))
        {
            return;
        }

        _draggedColumn = column;
        _dragGrip = grip;
        _dragPointerId = e.Pointer.PointerId;
        // Cleared to -1 before any move has picked a drop position.
        _dropSlot = -1;
        // Called after the drag fields are stored, so it runs with the dragged column, grip and
        // pointer id already set.
        BeginDragVisuals(column, e);
        // Marked handled so the press does not also reach the header's other handlers.
        e.Handled = true;
    }

    private void ProductTableHeaderGrip_PointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Moves also arrive on the grip without a drag or from another pointer; both are ignored
        // and left unhandled.
        if (_draggedColumn is null || e.Pointer.PointerId != _dragPointerId)
        {
            return;
        }

        // The ghost is moved first, then both pointer positions are recorded. They hold this
        // move's position when UpdateDropTarget and UpdateDragAutoScroll run.
        MoveDragGhost(e);
        _dragContentPoint = e.GetCurrentPoint(ProductTableContent).Position;
        // Only X is kept here because auto-scroll is horizontal; it is measured against the
        // viewport so the edge band stays fixed while the content scrolls.
        _dragViewportX = e.GetCurrentPoint(ProductTableScrollViewer).Position.X;
        UpdateDropTarget();
        UpdateDragAutoScroll();
        e.Handled = true;
    }
}
