/*
 * Drives a supply planning page. It registers cell templates for product rows and their size rows,
 * and on first load it loads layout, settings and the calculation once. After that it rebuilds a
 * filtered, grouped view of the view model's rows whenever the search text, the store filter or
 * the calculation changes. Analysis period edits wait out a 350 ms debounce before reloading,
 * while a store filter change cancels any pending debounce and reloads at once. Other handlers run
 * a bulk quantity dialog with a visible busy state, toggle size rows, swap to a reference page
 * hosted in the same view and save an Excel workbook through a save picker. The expanded state of
 * product groups survives each rebuild through a shared key set, and Dispose releases the groups,
 * the debounce source and the view model.
 */
using System.Runtime.InteropServices;
using SelmeBex.ViewModels.DataTable;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using SelmeBex.Controls;
using SelmeBex.Domain.SupplyExcel;
using SelmeBex.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WinRT;
using WinRT.Interop;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using AppControls = SelmeBex.Controls;

namespace SelmeBex.Pages;

public sealed partial class SupplyExcelPage : Page, IDisposable
{
    /// <summary>
    /// Set while SyncAnalysisPeriodControls writes to the picker, so the date handler ignores
    /// changes the page makes itself instead of treating them as user input.
    /// </summary>
    private bool _syncingAnalysisPeriod;
    /// <summary>
    /// Source of the pending debounced reload; it is replaced on each period change and cleared to
    /// null by the delayed task that owns it when that task ends.
    /// </summary>
    private CancellationTokenSource? _periodChangeDebounce;
    /// <summary>
    /// Set only after the first load sequence, so period and store filter events that arrive before
    /// then refilter the table without starting a reload.
    /// </summary>
    private bool _initialLoadStarted;
    private SupplyReferencePage? _referencePage;
    private int _bulkQuantitySelectedCount;
    /// <summary>
    /// Keys of expanded groups, compared case-insensitively; the set outlives each rebuild of
    /// _visibleProductGroups so expansion carries over.
    /// </summary>
    private readonly HashSet<string> _expandedProductGroupKeys = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<SupplyProductTableGroup> _visibleProductGroups = [];
    private string _supplySearchText = "";
    /// <summary>
    /// Rows captured when the bulk dialog opens; the apply step edits these rather than reading the
    /// selection again.
    /// </summary>
    private IReadOnlyList<SupplyProductRow> _bulkQuantityRows = [];

    public SupplyExcelViewModel ViewModel { get; }

    public SupplyProductDataViewModel ProductDataViewModel { get; }

    public SupplyExcelPage(SupplyExcelViewModel viewModel, SupplyProductDataViewModel productDataViewModel)
    {
        ViewModel = viewModel;
        ProductDataViewModel = productDataViewModel;
        InitializeComponent();
        AttachLayoutEventHandlers();
        // The templates built in code join the keyed cell templates of the markup.
        var cellTemplates = ProductsTable.CellTemplates ??= new ResourceDictionary();
        cellTemplates[SupplyTableColumns.QuantityKey] = CreateQuantityCellTemplate();
        cellTemplates[SupplyTableColumns.SupplyCostKey] = SupplyCostTotalCellTemplate;
        cellTemplates[SupplyTableColumns.InWayFromClientKey] = InWayFromClientCellTemplate;
        cellTemplates[SupplyTableColumns.InWayToClientKey] = InWayToClientCellTemplate;
        cellTemplates[SupplyTableColumns.DaysOfStockKey] = DaysOfStockCellTemplate;
        cellTemplates[SupplyTableColumns.StockKey] = StockQuantityCellTemplate;
        cellTemplates[SupplyTableColumns.BuyoutKey] = BuyoutRateCellTemplate;
        cellTemplates[SupplyTableColumns.OrdersKey] = OrdersCountCellTemplate;
        cellTemplates[SupplyTableColumns.OrdersPerDayKey] = OrdersPerDayCellTemplate;
        // Keys with the "_size" suffix hold the templates for size rows, kept apart from the
        // product row templates stored under the bare key.
        cellTemplates[SupplyTableColumns.SelectKey + "_size"] = CreateSelectionCellTemplate();
        cellTemplates[SupplyTableColumns.ProductKey + "_size"] = CreateSizeCellTemplate();
        cellTemplates[SupplyTableColumns.DaysOfStockKey + "_size"] = CreateDaysOfStockCellTemplate();
        cellTemplates[SupplyTableColumns.StockKey + "_size"] = CreateStockQuantityCellTemplate();
        cellTemplates[SupplyTableColumns.BuyoutKey + "_size"] = CreateBuyoutRateCellTemplate();
        cellTemplates[SupplyTableColumns.QuantityKey + "_size"] = CreateSizeQuantityCellTemplate();
        cellTemplates[SupplyTableColumns.SupplyCostKey + "_size"] = CreateSupplyCostCellTemplate();
        cellTemplates[SupplyTableColumns.RecommendationKey + "_size"] = CreateRecommendationCellTemplate();
        cellTemplates[SupplyTableColumns.InWayFromClientKey + "_size"] = CreateInWayFromClientCellTemplate();
        cellTemplates[SupplyTableColumns.InWayToClientKey + "_size"] = CreateInWayToClientCellTemplate();
        OutsideClickCommit.Attach(this);
        ProductsTable.Host = viewModel;
        viewModel.StoreFilterChanged += ViewModel_StoreFilterChanged;
        ViewModel.CalculationReloaded += ViewModel_CalculationReloaded;
    }

    /// <summary>
    /// A reload replaces the rows, so the filtered, grouped view is built again from the new items.
    /// </summary>
    private void ViewModel_CalculationReloaded(object? sender, EventArgs e) => ApplyTableFilter();

    private async void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the page re-enters the visual tree; the flag keeps the load
        // sequence from repeating.
        if (_initialLoadStarted)
        {
            return;
        }

        // Layout and settings are awaited before Initialize and the first filter, so the table and
        // period controls start from stored values.
        await ViewModel.LoadTableLayoutAsync();
        await ViewModel.LoadCalculationSettingsAsync();
        ViewModel.Initialize();
        SyncAnalysisPeriodControls();
        ApplyTableFilter();
        _initialLoadStarted = true;
        await ReloadCalculationAsync();
    }

    private async Task ReloadCalculationAsync()
    {
        SelectAllCheckBox.IsChecked = false;
        await ViewModel.LoadAsync(false);
    }

    /// <summary>
    /// IsChecked is nullable; only true selects, so both false and null deselect every row.
    /// </summary>
    private void SelectAllCheckBox_Changed(object sender, RoutedEventArgs e) => ViewModel.SetAllSelected(SelectAllCheckBox.IsChecked == true);

    private async void RecalculateButton_Click(object sender, RoutedEventArgs e)
    {
        SelectAllCheckBox.IsChecked = false;
        await ViewModel.ShowRecommendationsAsync();
    }

    private void AnalysisPeriodPicker_DateChanged(object sender, EventArgs e)
    {
        // Returns when the change comes from SyncAnalysisPeriodControls or when either end of the
        // range is unset, so a half-picked range never reaches the view model.
        if (_syncingAnalysisPeriod || AnalysisPeriodPicker.DateFrom is not { } from || AnalysisPeriodPicker.DateTo is not { } to)
        {
            return;
        }

        // Only the calendar date is kept; the time and offset of the picker values are dropped.
        var periodFrom = DateOnly.FromDateTime(from.Date);
        var periodTo = DateOnly.FromDateTime(to.Date);
        ViewModel.SetAnalysisPeriod(periodFrom, periodTo);
        // Writing the period back from the view model makes the controls show whatever period it
        // ended up with.
        SyncAnalysisPeriodControls();
        // Recommendations are hidden right away because they belong to the old period, while the
        // reload itself waits for the debounce.
        ViewModel.HideRecommendations();
        QueueCalculationReload();
    }

    private async void ViewModel_StoreFilterChanged(object? sender, EventArgs e)
    {
        ApplyTableFilter();
        if (!_initialLoadStarted)
        {
            return;
        }

        // A store change reloads at once, so a pending period reload is cancelled instead of
        // running a second load after this one.
        _periodChangeDebounce?.Cancel();
        SelectAllCheckBox.IsChecked = false;
        await ViewModel.LoadAsync(true);
    }

    private void QueueCalculationReload()
    {
        if (!_initialLoadStarted)
        {
            return;
        }

        // Example: two date changes 100 ms apart cancel the first delay, and only one reload runs,
        // 350 ms after the last change.
        _periodChangeDebounce?.Cancel();
        _periodChangeDebounce?.Dispose();
        _periodChangeDebounce = new CancellationTokenSource();
        // Not awaited, so the date handler returns immediately while the delay runs.
        _ = ReloadCalculationAfterDelayAsync(_periodChangeDebounce);
    }

    private async Task ReloadCalculationAfterDelayAsync(CancellationTokenSource debounce)
    {
        try
        {
            // Cancellation during the delay throws OperationCanceledException and skips the
            // reload; once the delay has passed, cancelling no longer stops
            // ReloadCalculationAsync, which takes no token.
            await Task.Delay(TimeSpan.FromMilliseconds(350), debounce.Token);
            await ReloadCalculationAsync();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Only the task whose source is still current clears the field; an older task's source
            // was already disposed when it was replaced, and it must not null out the newer one.
            if (ReferenceEquals(_periodChangeDebounce, debounce))
            {
                _periodChangeDebounce.Dispose();
                _periodChangeDebounce = null;
            }
        }
    }

    private void SyncAnalysisPeriodControls()
    {
        if (AnalysisPeriodPicker is null)
        {
            return;
        }

        // The upper bound is today at a fixed UTC+3 offset, not in the machine's local zone.
        var today = MoscowToday();
        var earliest = ViewModel.EarliestAnalysisDate;
        // The flag is reset in finally, so an exception while setting dates cannot leave the date
        // handler muted.
        _syncingAnalysisPeriod = true;
        try
        {
            AnalysisPeriodPicker.MinDate = CalendarDate(earliest);
            AnalysisPeriodPicker.MaxDate = CalendarDate(today);
            AnalysisPeriodPicker.DateFrom = CalendarDate(ViewModel.AnalysisPeriodFrom);
            AnalysisPeriodPicker.DateTo = CalendarDate(ViewModel.AnalysisPeriodTo);
        }
        finally
        {
            _syncingAnalysisPeriod = false;
        }
    }

    private static DateOnly MoscowToday()
    {
        // The offset is a fixed +3 hours with no daylight shift; at 22:30 UTC it is already 01:30
        // the next day, so that next date counts as today.
        var moscowNow = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(3));
        return DateOnly.FromDateTime(moscowNow.Date);
    }

    /// <summary>
    /// Builds midnight of the date with the local zone's offset for that day, so the picker shows
    /// the same calendar day locally.
    /// </summary>
    private static DateTimeOffset CalendarDate(DateOnly value) => new(value.ToDateTime(TimeOnly.MinValue), TimeZoneInfo.Local.GetUtcOffset(value.ToDateTime(TimeOnly.MinValue)));

    private void ApplyTableFilter()
    {
        // The query is trimmed, and an empty query keeps every row; otherwise a row matches when
        // any of the five fields contains it as a substring, ignoring case in the current culture.
        var query = SupplySearchText.Trim();
        var rows = ViewModel.Items
            .Where(row => query.Length == 0
                || Contains(row.DisplayName, query)
                || Contains(row.VendorCode, query)
                || Contains(row.ProductIdText, query)
                || Contains(row.Barcode, query)
                || Contains(row.WarehouseText, query))
            .ToArray();
        // The order matters: expansion is read from the current groups before they are disposed,
        // and the new groups are then built from the key set.
        RememberExpandedProductGroups();
        DisposeProductGroups();
        _visibleProductGroups = SupplyProductTableGroup.Create(rows, _expandedProductGroupKeys);
        ViewModel.SetProductGroups(_visibleProductGroups);
    }
    /// <summary>
    /// Assigning the same text does nothing, and each new value refilters synchronously.
    /// </summary>
    public string SupplySearchText
    {
        get => _supplySearchText;
        set
        {
            if (_supplySearchText == value)
            {
                return;
            }

            _supplySearchText = value;
            ApplyTableFilter();
        }
    }

    private void RememberExpandedProductGroups()
    {
        // Only groups that are currently visible update the set, so keys of groups hidden by the
        // search keep their state until the search is cleared.
        foreach (var group in _visibleProductGroups)
        {
            if (group.IsExpanded)
            {
                _expandedProductGroupKeys.Add(group.GroupKey);
            }
            else
            {
                _expandedProductGroupKeys.Remove(group.GroupKey);
            }
        }
    }

    private void DisposeProductGroups()
    {
        foreach (var group in _visibleProductGroups)
        {
            group.Dispose();
        }

        // Reset to empty so that a later RememberExpandedProductGroups or second dispose never
        // touches disposed groups.
        _visibleProductGroups = [];
    }

    /// <summary>
    /// A null field never matches.
    /// </summary>
    private static bool Contains(string? source, string query) => source?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false;

    private async void BulkQuantityButton_Click(object sender, RoutedEventArgs e)
    {
        // Only selected rows with a calculated recommendation qualify; rows showing the dash
        // placeholder are skipped.
        var selectedRows = ViewModel.Items
            .Where(row => row.IsSelected && row.RecommendationText != "—")
            .ToArray();
        if (selectedRows.Length == 0)
        {
            await ShowMessageAsync("Количество", "Отметьте в таблице строки с рассчитанным количеством — на эти строки подействует действие. Выделение строк совпадает с колонкой «Акт поставки».");
            return;
        }

        BuildBulkQuantityTargets(selectedRows);
        // Not awaited; the work happens in the primary button handler.
        _ = BulkQuantityDialog.ShowAsync();
    }

    /// <summary>
    /// Запоминает отмеченные строки до открытия диалога.
    /// </summary>
    private void BuildBulkQuantityTargets(IReadOnlyList<SupplyProductRow> selectedRows)
    {
        _bulkQuantityRows = selectedRows;
        _bulkQuantitySelectedCount = selectedRows.Count;
    }

    private async void BulkQuantityDialog_PrimaryButtonClick(
        ContentDialog sender,
        ContentDialogButtonClickEventArgs args)
    {
        // The deferral keeps the dialog open until Complete, and finally restores the controls and
        // completes it even if applying throws.
        var deferral = args.GetDeferral();
        try
        {
            SetBulkQuantityApplying(true);
            // The adjustment runs synchronously on the UI thread, so without this wait the busy
            // ring and text would not be drawn before the work holds the thread.
            await WaitForRenderedFrameAsync();
            ApplyBulkQuantity();
        }
        finally
        {
            SetBulkQuantityApplying(false);
            deferral.Complete();
        }
    }

    /// <summary>
    /// Запускает анимацию занятости прямо в диалоге и блокирует его поля.
    /// </summary>
    private void SetBulkQuantityApplying(bool applying)
    {
        // Only the primary button and the five input controls are disabled; the close button is
        // left as it is.
        BulkQuantityDialog.IsPrimaryButtonEnabled = !applying;
        foreach (var control in new Control[]
        {
            BulkQuantityIncrease,
            BulkQuantityDecrease,
            BulkQuantityAmountMode,
            BulkQuantityPercentMode,
            BulkQuantityValueBox,
        })
        {
            control.IsEnabled = !applying;
        }

        BulkQuantityApplyingRing.IsActive = applying;
        BulkQuantityApplyingRing.Visibility = applying ? Visibility.Visible : Visibility.Collapsed;
        BulkQuantityApplyingBanner.Visibility = applying ? Visibility.Visible : Visibility.Collapsed;
        if (applying)
        {
            // N0 adds group separators from the current culture, so 1500 can show as 1 500.
            BulkQuantityPreviewText.Text = _bulkQuantitySelectedCount == 1
                ? "Применяем к отмеченной строке…"
                : $"Применяем к {_bulkQuantitySelectedCount:N0} отмеченным строкам…";
        }
    }

    /// <summary>
    /// Ждёт два кадра: первый приносит раскладку обновившегося текста, второй — кадр,
    /// где кольцо за ним уже анимируется.
    /// </summary>
    private static async Task WaitForRenderedFrameAsync()
    {
        for (var frame = 0; frame < 2; frame++)
        {
            // RunContinuationsAsynchronously keeps the continuation out of the Rendering callback,
            // and the handler removes itself so each pass waits for one new frame.
            var rendered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            void Handler(object? sender, object e)
            {
                CompositionTarget.Rendering -= Handler;
                rendered.TrySetResult();
            }
            CompositionTarget.Rendering += Handler;
            await rendered.Task;
        }
    }

    private void ApplyBulkQuantity()
    {
        // Decrease applies only when that option is explicitly checked, and percent only when the
        // percent option is; anything else falls back to increase and amount.
        var operation = BulkQuantityDecrease.IsChecked == true
            ? SupplyBulkQuantityOperation.Decrease
            : SupplyBulkQuantityOperation.Increase;
        var mode = BulkQuantityPercentMode.IsChecked == true
            ? SupplyBulkQuantityMode.Percent
            : SupplyBulkQuantityMode.Amount;
        var value = BulkQuantityValue(BulkQuantityValueBox);
        // All row edits are made inside a single callback passed to EditQuantities.
        ViewModel.EditQuantities(() =>
        {
            foreach (var row in _bulkQuantityRows)
            {
                // Adjust receives the quantity rounded to whole pieces, with midpoints away from
                // zero: 2.5 becomes 3 and 2.4 becomes 2.
                row.QuantityToSupply = SupplyBulkQuantityPolicy.Adjust(CurrentQuantity(row), operation, mode, value);
            }
        });
    }

    /// <summary>
    /// The row's quantity in whole pieces, the unit the adjustment works in.
    /// </summary>
    private static int CurrentQuantity(SupplyProductRow row) =>
        (int)Math.Round(row.QuantityToSupply, MidpointRounding.AwayFromZero);

    private void BulkQuantityMode_Checked(object sender, RoutedEventArgs e) => UpdateBulkQuantityDialog();

    private void BulkQuantityValue_Changed(NumberBox sender, NumberBoxValueChangedEventArgs args) => UpdateBulkQuantityDialog();

    /// <summary>
    /// Подпись поля и подсказка отражают выбранный режим и направление изменения.
    /// </summary>
    private void UpdateBulkQuantityDialog()
    {
        // The checked and value handlers can run while the markup is still loading and some named
        // elements are still null; until all six exist the text is left alone.
        if (BulkQuantityValueLabel is null
            || BulkQuantityValueSuffix is null
            || BulkQuantityDecrease is null
            || BulkQuantityPercentMode is null
            || BulkQuantityValueBox is null
            || BulkQuantityHint is null)
        {
            return;
        }

        var increase = BulkQuantityDecrease.IsChecked != true;
        var percent = BulkQuantityPercentMode.IsChecked == true;
        BulkQuantityValueLabel.Text = percent ? "ПРОЦЕНТ, %" : "КОЛИЧЕСТВО, ШТ.";
        BulkQuantityValueSuffix.Text = percent ? "%" : "шт.";
        BulkQuantityHint.Text = percent
            ? (increase
                ? "Процент считается от количества каждой отмеченной строки — у товара вырастет каждый размер."
                : "Процент снимается с количества каждой отмеченной строки — у товара уменьшится каждый размер.")
            : (increase
                ? "Штуки добавятся каждой отмеченной строке — у товара с размерами их получит каждый размер."
                : "Штуки снимутся с каждой отмеченной строки — у товара с размерами с каждого размера.");
    }

    /// <summary>
    /// An empty box yields NaN and becomes 0, and negative input is raised to 0, so the direction
    /// comes only from the increase and decrease options.
    /// </summary>
    private static double BulkQuantityValue(NumberBox box)
        => double.IsNaN(box.Value) ? 0 : Math.Max(0, box.Value);

    private async Task ShowMessageAsync(string title, string message)
    {
        // A ContentDialog needs the page's XamlRoot to appear, and the requested theme matches it
        // to the page.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "Понятно",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme
        };

        await dialog.ShowAsync();
    }

    private void ProductSizesButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the table cell, and only cells that carry a group toggle its
        // size rows.
        if (sender is FrameworkElement button
            && button.DataContext is SupplyTableCell { Group: { } group })
        {
            ViewModel.ToggleSizeRows(group);
        }
    }

    private void ProductTitleCell_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Taps that start inside a button in the cell are left to that button, so the sizes button
        // does not toggle the rows twice.
        if (e.OriginalSource is DependencyObject source && IsInsideButton(source))
        {
            return;
        }

        // Only groups with sizes react; marking the event handled stops it from bubbling further.
        if (sender is FrameworkElement { DataContext: SupplyTableCell { Group: { HasSizes: true } group } })
        {
            ViewModel.ToggleSizeRows(group);
            e.Handled = true;
        }
    }

    private static bool IsInsideButton(DependencyObject source)
    {
        // Walks visual parents from the tapped element up to the root, and any ButtonBase on the
        // way counts.
        for (DependencyObject? current = source; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is ButtonBase)
            {
                return true;
            }
        }

        return false;
    }

    private async void OpenReferencesButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The page and its handler are created once; later opens reuse it and initialize it
            // again with the current items and store.
            if (_referencePage is null)
            {
                _referencePage = new SupplyReferencePage(ProductDataViewModel);
                _referencePage.BackRequested += ReferencePage_BackRequested;
                SupplyReferenceHost.Content = _referencePage;
            }

            // The store id is null when no store filter is selected. Visibility is swapped only
            // after initialization succeeds, so a failure leaves the workspace in view and shows
            // the error.
            await _referencePage.InitializeAsync(ViewModel.Items, ViewModel.SelectedStoreFilter?.StoreId);
            SupplyWorkspace.Visibility = Visibility.Collapsed;
            SupplyReferenceHost.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Не удалось открыть шаблоны", ex.Message);
        }
    }

    /// <summary>
    /// The reference page stays in the host, only hidden, so the next open reuses it.
    /// </summary>
    private void ReferencePage_BackRequested(object? sender, EventArgs e)
    {
        SupplyReferenceHost.Visibility = Visibility.Collapsed;
        SupplyWorkspace.Visibility = Visibility.Visible;
    }

    private async void SupplySheetFlyout_Opening(object? sender, object e)
    {
        try
        {
            // Template sheets are refreshed on every opening, and errors go to a dialog instead of
            // escaping the async void handler.
            await ViewModel.RefreshTemplateSheetsAsync();
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Шаблоны", ex.Message);
        }
    }

    private async void ConfirmCreateWorkbookButton_Click(object sender, RoutedEventArgs e)
    {
        // The flyout is hidden first so the picker and the result dialog do not open over it.
        SupplySheetFlyout.Hide();
        try
        {
            var target = await PickSupplyExcelFileAsync(
                await ViewModel.GetSupplyExcelFolderAsync(),
                ViewModel.SuggestedWorkbookFileName());
            // A null or blank path means the picker was cancelled, and nothing is created.
            if (string.IsNullOrWhiteSpace(target))
            {
                return;
            }

            // The chosen folder is handed to the view model before the workbook is created, so it
            // is saved even when creation fails.
            var folder = System.IO.Path.GetDirectoryName(target);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                await ViewModel.SetSupplyExcelFolderAsync(folder);
            }

            await ViewModel.CreateWorkbookAsync(target);
            await AppControls.ExcelExportResultDialog.ShowAsync(
                XamlRoot,
                ActualTheme,
                ViewModel.LastWorkbookPath,
                ViewModel.Status);
        }
        catch (Exception ex)
        {
            // Any failure while picking the file, saving the folder or creating the workbook ends
            // up in this message dialog.
            await AppControls.ExcelExportResultDialog.ShowMessageAsync(XamlRoot, ActualTheme, ex.Message);
        }
    }

    private static async Task<string?> PickSupplyExcelFileAsync(string? startFolder, string suggestedFileName)
    {
        var picker = new Windows.Storage.Pickers.FileSavePicker();
        // The save picker needs a window handle in a desktop app; when there is no main window the
        // exception reaches the caller's catch.
        var hwnd = WindowNative.GetWindowHandle(App.MainWindow ?? throw new InvalidOperationException("Главное окно приложения недоступно."));
        InitializeWithWindow.Initialize(picker, hwnd);
        if (!string.IsNullOrWhiteSpace(startFolder) && System.IO.Directory.Exists(startFolder))
        {
            // The folder is resolved only after the existence check, and its path feeds the
            // settings identifier.
            var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(startFolder);
            picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.ComputerFolder;
            // The picker keeps its last location under its SettingsIdentifier, so deriving the
            // identifier from the path hash gives each start folder its own remembered location.
            picker.SettingsIdentifier = "supply-workbook-folder-" + folder.Path.GetHashCode(StringComparison.OrdinalIgnoreCase);
        }
        else
        {
            picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Desktop;
        }
        picker.FileTypeChoices.Add("Книга Excel", new[] { ".xlsx" });
        picker.SuggestedFileName = suggestedFileName;
        var file = await picker.PickSaveFileAsync();
        // Null when the user cancels the picker.
        return file?.Path;
    }

    public void Dispose()
    {
        ViewModel.StoreFilterChanged -= ViewModel_StoreFilterChanged;
        if (_referencePage is not null)
        {
            _referencePage.BackRequested -= ReferencePage_BackRequested;
        }
        // The same remember-then-dispose order as a rebuild, then the debounce is cancelled so no
        // delayed reload runs, and the view model is disposed last.
        RememberExpandedProductGroups();
        DisposeProductGroups();
        _periodChangeDebounce?.Cancel();
        _periodChangeDebounce?.Dispose();
        ViewModel.Dispose();
    }
}
