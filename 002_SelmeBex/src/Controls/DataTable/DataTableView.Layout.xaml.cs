/*
 * Adapts the table's filter row and toolbar to the available width, runs the column-preset button
 * and menu, and keeps wheel scrolling, the visible-row range and the sticky section header in step
 * with the rows list. Size-changed handlers pass widths into the filter and toolbar layout, which
 * rewrite grid slots, labels and padding only when the compact/wide decision flips. Preset presets
 * are loaded per host scope, merged with built-in ones, shown in a flyout rebuilt on each opening,
 * and applied through the host before the caption is refreshed. Scroll and size events publish the
 * realized row range to the model and pick the sticky header by binary search over cached
 * section-header indices, which row changes invalidate.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using SelmeBex.Services;
using SelmeBex.Domain.Tables;
using SelmeBex.ViewModels;
using SelmeBex.ViewModels.DataTable;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using Windows.Foundation;

// Reusable analytics shell for the product table workspace. Split partials keep
// workbench layout, sticky rows, column/preset flows and export sizing separately
// testable without forking the DataTable component for each report.
namespace SelmeBex.Controls.DataTable;

public sealed partial class DataTableView : UserControl, INotifyPropertyChanged
{

    // Keeps the workbench panel layout reactive without adding a second
    // configurable toolbar design. The compact toolbar collapses secondary
    // controls so search, filtering, settings and actions stay reachable.
    private void ProductAnalyticsFilterGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // ApplyFilterLayout ignores non-positive widths, so a collapsed grid reporting zero does
        // not force compact mode.
        ApplyFilterLayout(e.NewSize.Width);
    }

    private void ProductTableToolbar_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyToolbarLayout(e.NewSize.Width);
    }

    private void ApplyFilterLayout(double availableWidth)
    {
        if (availableWidth <= 0) return;
        // Stretch mode never goes compact; otherwise the threshold is the larger of the breakpoint
        // and the measured row. Example: breakpoint 600, measured row 720, width 700 gives
        // compact.
        var compact = !StretchFilterContent && availableWidth < Math.Max(FilterStackBreakpoint, RequiredFilterRowWidth());
        // Grid properties are rewritten only when the mode actually changes, not on every resize.
        if (_filtersCompact == compact) return;
        _filtersCompact = compact;
        var flexibleWidth = new GridLength(1, GridUnitType.Star);
        // The second row only takes space in compact mode, where the filter slot moves down into
        // it.
        AnalyticsCompactFilterRow.Height = compact ? GridLength.Auto : new GridLength(0);
        // The period selector must keep its real width. Only the filter slot and
        // export button own the remaining workbench space; otherwise the date
        // pickers collapse into their internal tiny preview layout.
        AnalyticsPeriodColumn.Width = GridLength.Auto;
        // Slot and fill columns trade the single star width: compact or stretch lets the filter
        // slot absorb spare space, otherwise the slot sizes to content and the empty fill column
        // takes the rest.
        AnalyticsFilterSlotColumn.Width = compact || StretchFilterContent ? flexibleWidth : GridLength.Auto;
        AnalyticsFilterFillColumn.Width = compact || StretchFilterContent ? new GridLength(0) : flexibleWidth;
        // Compact: period spans columns 0–1 of row 0 and the filter slot spans columns 0–1 of row
        // 1; wide: period in column 0, slot in column 1. The export button stays in row 0, column
        // 2 in both modes.
        PlaceFilter(AnalyticsPeriodFilter, 0, 0, compact ? 2 : 1);
        AnalyticsPeriodFilter.HorizontalAlignment = HorizontalAlignment.Stretch;
        PlaceFilter(TableFilterSlot, compact ? 1 : 0, compact ? 0 : 1, compact ? 2 : 1);
        PlaceFilter(AnalyticsExportButton, 0, compact ? 2 : 2, 1);
    }

    /// <summary>
    /// Sums the three items' unconstrained widths plus the two column gaps between them. Example:
    /// 300 + 200 + 100 + 2 × 8 spacing = 616.
    /// </summary>
    private double RequiredFilterRowWidth()
    {
        // Account for the spacing that is actually applied to the visible row.
        // Otherwise the panel switches to compact a little too late.
        return NaturalWidth(AnalyticsPeriodFilter) + NaturalWidth(TableFilterSlot) +
               NaturalWidth(AnalyticsExportButton) + ProductAnalyticsFilterGrid.ColumnSpacing * 2;
    }

    private static double NaturalWidth(FrameworkElement element)
    {
        // Measuring with an infinite constraint makes DesiredSize report the content's natural
        // width rather than the width it was last arranged to.
        element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return element.DesiredSize.Width;
    }

    private static void PlaceFilter(FrameworkElement element, int row, int column, int columnSpan)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        Grid.SetColumnSpan(element, columnSpan);
    }

    private void ApplyToolbarLayout(double availableWidth)
    {
        if (availableWidth <= 0) return;
        // Measurement is skipped while compact, because collapsed labels and the narrower search
        // box would report a smaller width and flip the toolbar straight back to wide.
        if (_toolbarCompact != true)
        {
            ProductTableToolbarLeft.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            TableToolbarActions.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _requiredToolbarWidth = ProductTableToolbarLeft.DesiredSize.Width + TableToolbarActions.DesiredSize.Width + ProductTableToolbar.ColumnSpacing;
        }
        var requiredWidth = Math.Max(ToolbarCompactBreakpoint, _requiredToolbarWidth);
        // Hysteresis: entering compact happens below the required width, leaving it needs 24 extra
        // pixels. Example: required 800 enters compact at 799 and returns to wide only at 824 or
        // more.
        var compact = _toolbarCompact == true ? availableWidth < requiredWidth + 24 : availableWidth < requiredWidth;
        if (_toolbarCompact == compact) return;
        _toolbarCompact = compact;
        var labelVisibility = compact ? Visibility.Collapsed : Visibility.Visible;
        var buttonPadding = compact ? new Thickness(8, 0, 8, 0) : new Thickness(12, 0, 12, 0);
        ConfigureProductTableButtonLabel.Visibility = labelVisibility;
        ConfigureProductTableButton.Padding = buttonPadding;
        ColumnPresetButtonLabel.Visibility = labelVisibility;
        ColumnPresetButton.Padding = buttonPadding;
        ConfigureProductTableRowsButtonLabel.Visibility = labelVisibility;
        ConfigureProductTableRowsButton.Padding = buttonPadding;
        // The search box shrinks with the labels so the remaining buttons fit in compact mode.
        ProductSearchBox.Width = compact ? 190 : 260;
        // The property is set before the event fires, so handlers read the new mode.
        IsToolbarCompact = compact;
        ToolbarCompactChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool IsToolbarCompact { get; private set; }

    /// <summary>
    /// Raised only when the compact mode changes, not on every toolbar resize.
    /// </summary>
    public event EventHandler? ToolbarCompactChanged;

    private void InitializeColumnPresetButton()
    {
        // Builds the preset button's icon-plus-label content in code and places it in the actions
        // panel.
        ColumnPresetButton.MinHeight = 32;
        ColumnPresetButton.Padding = new Thickness(12, 0, 12, 0);
        ColumnPresetButton.VerticalAlignment = VerticalAlignment.Center;
        ColumnPresetButtonLabel.Text = "Текущая настройка";
        // Button content defaults to top-left. Centering both the caption and
        // the combined content makes the control read as a calm dropdown
        // instead of a label fixed in the toolbar's upper corner.
        ColumnPresetButtonLabel.VerticalAlignment = VerticalAlignment.Center;
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(new FontIcon { Glyph = "\uE8A9", FontSize = 14 });
        content.Children.Add(ColumnPresetButtonLabel);
        ColumnPresetButton.Content = content;
        ColumnPresetButton.Flyout = ColumnPresetFlyout;
        ColumnPresetFlyout.Opening += ColumnPresetFlyout_Opening;
        AutomationProperties.SetName(ColumnPresetButton, "Быстро выбрать шаблон столбцов");
        UpdateColumnPresetButtonVisibility();
        // Inserts directly before ConfigureProductTableButton, which must already be a child of
        // TableToolbarActions for IndexOf to find it.
        TableToolbarActions.Children.Insert(TableToolbarActions.Children.IndexOf(ConfigureProductTableButton), ColumnPresetButton);
    }

    public void MoveColumnPresetBeforeToolbarActions()
    {
        // Removing first avoids a second copy, and the target index is taken after removal so it
        // points at TableActionsSlot's current position.
        TableToolbarActions.Children.Remove(ColumnPresetButton);
        TableToolbarActions.Children.Insert(TableToolbarActions.Children.IndexOf(TableActionsSlot), ColumnPresetButton);
    }

    private void UpdateColumnPresetButtonVisibility()
    {
        // The preset button shows and hides together with the column settings controls.
        ColumnPresetButton.Visibility = ColumnSettingsVisibility;
    }

    private void ModelColumns_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Coalesces bursts of column changes into one caption refresh per dispatcher turn; the
        // flag is cleared if enqueueing fails so a later change can retry.
        if (_columnPresetCaptionQueued) return;
        _columnPresetCaptionQueued = true;
        var queued = DispatcherQueue.TryEnqueue(() =>
        {
            _columnPresetCaptionQueued = false;
            RefreshColumnPresetCaption();
        });
        if (!queued) _columnPresetCaptionQueued = false;
    }

    private async System.Threading.Tasks.Task LoadColumnPresetsAsync()
    {
        if (Host is not IDataTableColumnPresetHost presetHost) return;
        // The scope is captured before the await so a result that arrives after the host or its
        // scope changed is discarded.
        var scope = presetHost.ColumnPresetScopeKey;
        try
        {
            var presets = await presetHost.LoadColumnPresetsAsync();
            if (Host is not IDataTableColumnPresetHost currentHost || currentHost.ColumnPresetScopeKey != scope) return;
            // A preset is workspace-specific. Keep the active selection when the
            // same workspace reloads its remembered shortcuts; reset only on an
            // actual scope switch.
            if (_columnPresetScope != scope) _activeColumnPresetId = "";
            _columnPresetScope = scope;
            // Stored context lets RefreshColumnPresetCaption detect a context change and drop the
            // active preset.
            _columnPresetContext = currentHost.ColumnPresetContextKey;
            _columnPresets = presets;
            RefreshColumnPresetCaption();
        }
        catch (Exception ex) { await ShowMessageAsync("Шаблоны столбцов", ex.Message); }
    }

    private void RefreshColumnPresetCaption()
    {
        // Without a preset host or a loaded catalog the caption keeps its current text.
        if (Host is not IDataTableColumnPresetHost presetHost || Model?.Catalog is not { } catalog) return;
        var rows = Host.GetColumnEditorRows();
        var currentContext = presetHost.ColumnPresetContextKey;
        // A context switch clears the remembered preset so it is re-derived from the current
        // columns.
        if (_columnPresetContext != currentContext)
        {
            _activeColumnPresetId = "";
            _columnPresetContext = currentContext;
        }
        // Loaded presets come before built-in ones, so the first match found is a loaded one.
        var allPresets = _columnPresets.Concat(GetBuiltInColumnPresets(presetHost)).ToArray();
        var preset = allPresets.FirstOrDefault(item => item.Id == _activeColumnPresetId);
        // The remembered active id wins; otherwise the first preset whose columns match the
        // current rows is adopted, and with no match the id is cleared and the default caption
        // shown.
        preset ??= allPresets.FirstOrDefault(item => TableColumnPresetMapper.Matches(rows, item, catalog));
        _activeColumnPresetId = preset?.Id ?? "";
        var caption = preset?.Name ?? "Текущая настройка";
        // The caption keeps the chosen preset's name after edits while the tooltip flags the
        // drift. Example: picking preset "A" and then hiding a column shows "A" with tooltip "A ·
        // изменён".
        var tooltip = preset is not null && !TableColumnPresetMapper.Matches(rows, preset, catalog)
            ? preset.Name + " · изменён"
            : caption;
        ColumnPresetButtonLabel.Text = caption;
        ToolTipService.SetToolTip(ColumnPresetButton, tooltip);
        AutomationProperties.SetName(ColumnPresetButton, tooltip);
    }

    private System.Collections.Generic.IReadOnlyList<SelmeBex.Domain.Tables.TableColumnPreset> GetBuiltInColumnPresets(IDataTableColumnPresetHost presetHost)
    {
        // Built-ins are built from a snapshot of the default column editor rows combined with the
        // host's built-in preset list.
        return SelmeBex.Domain.Tables.TableColumnPresetPolicy.BuiltIn(TableColumnPresetMapper.Snapshot(DefaultColumnEditorRows()), presetHost.BuiltInColumnPresets);
    }

    private void ColumnPresetFlyout_Opening(object? sender, object e)
    {
        // Items are rebuilt on every opening, so clearing first keeps entries from accumulating.
        ColumnPresetFlyout.Items.Clear();
        if (Host is not IDataTableColumnPresetHost presetHost) return;
        // Every built-in except the standard-columns one is labeled with the "Готовый: " prefix.
        foreach (var preset in GetBuiltInColumnPresets(presetHost)) AddPresetMenuItem(preset, preset.Id != "builtin:standard-columns");
        // When the host's scope is not loaded yet, a disabled placeholder is shown and loading
        // starts; loaded presets appear on the next opening.
        if (_columnPresetScope != presetHost.ColumnPresetScopeKey)
        {
            ColumnPresetFlyout.Items.Add(new MenuFlyoutItem { Text = "Загружаем шаблоны…", IsEnabled = false });
            _ = LoadColumnPresetsAsync();
            return;
        }
        // The separator appears only when there are loaded presets to follow it.
        if (_columnPresets.Count > 0) ColumnPresetFlyout.Items.Add(new MenuFlyoutSeparator());
        foreach (var preset in _columnPresets) AddPresetMenuItem(preset, false);
    }

    private void AddPresetMenuItem(SelmeBex.Domain.Tables.TableColumnPreset preset, bool builtIn)
    {
        // The Tag carries the preset id that the click handler looks up.
        var item = new MenuFlyoutItem { Text = builtIn ? "Готовый: " + preset.Name : preset.Name, Tag = preset.Id };
        item.Click += ColumnPresetItem_Click;
        ColumnPresetFlyout.Items.Add(item);
    }

    private async void ColumnPresetItem_Click(object sender, RoutedEventArgs e)
    {
        if (Host is not IDataTableColumnPresetHost presetHost ||
            Model?.Catalog is not { } catalog ||
            sender is not MenuFlyoutItem { Tag: string id }) return;
        // Built-ins are searched before loaded presets, so a built-in wins if both share an id.
        var preset = GetBuiltInColumnPresets(presetHost).Concat(_columnPresets).FirstOrDefault(item => item.Id == id);
        if (preset is null) return;
        try
        {
            var rows = TableColumnPresetMapper.Apply(Host.GetColumnEditorRows(), preset, catalog);
            // The active id is recorded only after the host saves the layout; a failed save leaves
            // the previous caption in place.
            await Host.SaveColumnLayoutAsync(rows);
            _activeColumnPresetId = preset.Id;
            RefreshColumnPresetCaption();
        }
        catch (Exception ex) { await ShowMessageAsync("Шаблоны столбцов", ex.Message); }
    }

    private void ModelRows_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        // Cached header indices and the sticky row are dropped because indices shift;
        // UpdateStickyRow rebuilds them on the next scroll.
        _sectionHeaderIndices = null;
        StickyRow = null;
    }

    private void AttachWheelHandlers()
    {
        // The guard prevents double registration; the final true argument lets the handler see
        // wheel events inner controls already marked handled.
        if (_wheelHandler is not null) return;
        _wheelHandler = ProductTableArea_PointerWheelChanged;
        ProductTableMetricHeaderList.AddHandler(UIElement.PointerWheelChangedEvent, _wheelHandler, true);
        ProductTableContent.AddHandler(UIElement.PointerWheelChangedEvent, _wheelHandler, true);
        ProductTableFixedScrollBar.AddHandler(UIElement.PointerWheelChangedEvent, _wheelHandler, true);
        // Header host size changes feed the row layout width into the model.
        ProductTableHeaderHost.SizeChanged += ProductTableHeaderHost_SizeChanged;
    }

    private void DetachWheelHandlers()
    {
        // Removing the same delegate instance that was added is what detaches it, so it is kept
        // until here.
        if (_wheelHandler is null) return;
        ProductTableMetricHeaderList.RemoveHandler(UIElement.PointerWheelChangedEvent, _wheelHandler);
        ProductTableContent.RemoveHandler(UIElement.PointerWheelChangedEvent, _wheelHandler);
        ProductTableFixedScrollBar.RemoveHandler(UIElement.PointerWheelChangedEvent, _wheelHandler);
        ProductTableHeaderHost.SizeChanged -= ProductTableHeaderHost_SizeChanged;
        _wheelHandler = null;
    }

    private void ProductTableArea_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source is not null)
        {
            // Wheel input over the header host is swallowed entirely without scrolling anything.
            if (ReferenceEquals(source, ProductTableHeaderHost))
            {
                e.Handled = true;
                return;
            }
            source = VisualTreeHelper.GetParent(source);
        }
        var area = sender as UIElement ?? ProductTableScrollViewer;
        var delta = e.GetCurrentPoint(area).Properties.MouseWheelDelta;
        var rowsViewer = _rowsScrollViewer;
        // Outside the rows list the wheel is forwarded to the rows scroll viewer by hand; inside
        // it, the list scrolls on its own and the event is only marked handled.
        if (delta != 0 && rowsViewer is not null && !IsInsideProductTableRows(e.OriginalSource as DependencyObject))
        {
            // Example: offset 500 with delta 120 gives 380, clamped to between 0 and
            // ScrollableHeight.
            var target = Math.Clamp(rowsViewer.VerticalOffset - delta, 0, rowsViewer.ScrollableHeight);
            rowsViewer.ChangeView(null, target, null, disableAnimation: true);
        }
        e.Handled = true;
    }

    private bool IsInsideProductTableRows(DependencyObject? source)
    {
        while (source is not null)
        {
            if (ReferenceEquals(source, ProductTableRowsList)) return true;
            source = VisualTreeHelper.GetParent(source);
        }
        return false;
    }

    private void ProductTableHorizontalScrollBar_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // Skips scroll-bar changes made while UpdateScrollBar syncs the bar, avoiding a feedback
        // loop.
        if (_syncingScrollBar) return;
        // Only the horizontal offset is driven; vertical and zoom are left unchanged.
        ProductTableScrollViewer.ChangeView(e.NewValue, null, null, disableAnimation: true);
    }

    private void ProductTableScrollViewer_ViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
    {
        PublishProductTableVisibleRows();
        UpdateScrollBar();
    }

    private void PublishProductTableVisibleRows()
    {
        if (Model is not null &&
            ProductTableRowsList.ItemsPanelRoot is ItemsStackPanel panel &&
            panel.FirstVisibleIndex >= 0)
        {
            // The published range widens to the realized cache so cached rows also get data.
            // Example: visible 10–20 with cache 0–40 calls SetVisibleRows(0, 40); a negative cache
            // index falls back to the visible bound.
            var cacheStart = panel.FirstCacheIndex >= 0 ? panel.FirstCacheIndex : panel.FirstVisibleIndex;
            var cacheEnd = panel.LastCacheIndex >= panel.LastVisibleIndex ? panel.LastCacheIndex : panel.LastVisibleIndex;
            Model.SetVisibleRows(cacheStart, cacheEnd);
            // The sticky header depends on the first visible row, not the cache start.
            UpdateStickyRow(panel.FirstVisibleIndex);
        }
    }

    private void DetachRowsScrollHandler()
    {
        if (_rowsScrollViewer is not null) _rowsScrollViewer.ViewChanged -= RowsScrollViewer_ViewChanged;
    }

    private void RowsScrollViewer_ViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
    {
        PublishProductTableVisibleRows();
    }

    private void UpdateStickyRow(int firstVisibleIndex)
    {
        // With the first row or nothing visible there is no header above to pin.
        if (Model is null || firstVisibleIndex <= 0)
        {
            StickyRow = null;
            return;
        }
        // Indices are collected in row order, so the array is ascending as BinarySearch requires.
        _sectionHeaderIndices ??= Model.Rows
            .Select((row, index) => (row, index))
            .Where(item => item.row.IsSectionHeader)
            .Select(item => item.index)
            .ToArray();
        var headerPosition = Array.BinarySearch(_sectionHeaderIndices, firstVisibleIndex);
        if (headerPosition >= 0)
        {
            // A visible header scrolls in its natural full-width position.
            StickyRow = null;
            return;
        }
        // Example: headers at [0, 15, 40] and first visible 20: BinarySearch returns ~2, ~(~2) − 1
        // = 1, so the header at row 15 sticks. At first visible 15 it is found and nothing sticks.
        headerPosition = ~headerPosition - 1;
        StickyRow = headerPosition >= 0 ? Model.Rows[_sectionHeaderIndices[headerPosition]] : null;
    }

    private void ProductTableHeaderHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Header host width is also the width the model uses to lay out row cells.
        if (Model is not null) Model.RowLayoutWidth = e.NewSize.Width;
        ApplyProductTableRowContainerWidths();
    }

    private void ProductTableScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateScrollBar();
    }

    private void ProductTableMetricHeaderList_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateScrollBar();
    }

    private void ProductTableMetricsClipHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // No clip is kept on the metrics host; removing the geometry lets
        // hover and selection states render with their normal rounded corners.
        if (sender is UIElement clipHost) clipHost.Clip = null;
    }

    private void ProductTableRowsList_Loaded(object sender, RoutedEventArgs e)
    {
        // The rows list's own ScrollViewer comes from its template; unsubscribing before
        // subscribing keeps repeated Loaded events from adding duplicate handlers.
        _rowsScrollViewer = ProductTableVisualDescendants(ProductTableRowsList)
            .OfType<ScrollViewer>()
            .FirstOrDefault();
        if (_rowsScrollViewer is not null)
        {
            _rowsScrollViewer.ViewChanged -= RowsScrollViewer_ViewChanged;
            _rowsScrollViewer.ViewChanged += RowsScrollViewer_ViewChanged;
        }
        // Initial width and visible range are pushed here because size and scroll events may not
        // fire before first display.
        if (Model is not null) Model.RowLayoutWidth = ProductTableRowsList.ActualWidth;
        ApplyProductTableRowContainerWidths();
        PublishProductTableVisibleRows();
    }

    private void ProductTableRowsList_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Zero-width sizes during collapse are ignored so rows keep their last usable width.
        if (e.NewSize.Width <= 0) return;
        if (Model is not null) Model.RowLayoutWidth = e.NewSize.Width;
        ApplyProductTableRowContainerWidths();
        PublishProductTableVisibleRows();
    }

    private void ProductTableRowsList_ContainerContentChanging(
        Microsoft.UI.Xaml.Controls.ListViewBase sender,
        ContainerContentChangingEventArgs args)
    {
        // Containers are recycled, so width and viewport data are applied each time one is bound
        // to an item.
        ApplyProductTableRowWidth(args.ItemContainer);
        if (args.Item is DataTableRow row)
        {
            // Rows keep their previous layout width while the list has no measured width yet.
            if (ProductTableRowsList.ActualWidth > 0) row.LayoutWidth = ProductTableRowsList.ActualWidth;
            Model?.ApplyViewport(row);
        }
    }

    private void ApplyProductTableRowContainerWidths()
    {
        var width = ProductTableRowsList.ActualWidth;
        if (width <= 0) return;
        // Only realized containers are in the visual tree; later ones get their width in
        // ContainerContentChanging.
        foreach (var container in ProductTableVisualDescendants(ProductTableRowsList).OfType<ListViewItem>())
            container.Width = width;
    }

    private void ApplyProductTableRowWidth(DependencyObject container)
    {
        // Containers are pinned to the list width so every row lines up with the header columns.
        if (container is FrameworkElement element && ProductTableRowsList.ActualWidth > 0)
            element.Width = ProductTableRowsList.ActualWidth;
    }
}
