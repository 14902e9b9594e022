/*
 * Runs the profitability page, connecting a product table control to a shared view model and
 * handling its loading, period-change reloads and Excel export. On load it activates the report
 * and runs customization setup once. It then queues enabling of the analytics table at low
 * dispatcher priority, and either runs the startup load or makes sure the active report is
 * present. Period changes from the table are debounced by 350 ms through a replaceable
 * cancellation source, and they are ignored while the startup load runs. Export loops a content
 * dialog, so the change-folder button can hide it, open a folder picker and show it again with the
 * new path.
 */
using SelmeBex.Controls;
using SelmeBex.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SelmeBex.Pages;

public sealed partial class ProfitabilityPage : Page
{
    /// <summary>
    /// Set when the startup path is first taken; until then QueuePeriodReload ignores period
    /// changes.
    /// </summary>
    private bool _initialLoadStarted;
    private bool _customizationInitialized;
    /// <summary>
    /// True while a low-priority enable is pending, so a reload of the page before it runs does not
    /// enqueue it twice.
    /// </summary>
    private bool _productAnalyticsTableQueued;
    /// <summary>
    /// Set for the length of LoadStartupAsync, so period changes raised during the startup load do
    /// not queue an extra reload.
    /// </summary>
    private bool _suppressPeriodAutoRefresh;
    private CancellationTokenSource? _periodChangeDebounce;
    /// <summary>
    /// Set by the change-folder button just before it hides the dialog, so the export loop can tell
    /// that hide from an ordinary close.
    /// </summary>
    private bool _pickProductAnalyticsExcelFolder;

    public MarketplaceComparisonViewModel ViewModel { get; }

    public ProfitabilityPage(MarketplaceComparisonViewModel viewModel)
    {
        ViewModel = viewModel;
        InitializeComponent();
        ProductTable.Host = viewModel;
        ProductTable.PeriodChanged += ProductTable_PeriodChanged;
        ProductTable.ExportRequested += ExportProductTableButton_Click;
        Unloaded += Page_Unloaded;
    }

    private async void Page_Loaded(object sender, RoutedEventArgs e)
    {
        ViewModel.ActivateProductReport();
        ViewModel.Initialize();
        if (!_customizationInitialized)
        {
            _customizationInitialized = true;
            await ViewModel.InitializeCustomizationAsync();
        }

        // The awaits above can finish after the page has been unloaded, and then nothing more is
        // started.
        if (!IsLoaded)
        {
            return;
        }

        if (!_productAnalyticsTableQueued)
        {
            _productAnalyticsTableQueued = DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
            {
                _productAnalyticsTableQueued = false;
                if (IsLoaded)
                {
                    ViewModel.EnableProductAnalyticsTable();
                }
            });
        }

        _ = ViewModel.EnsureProductAnalyticsCatalogAsync();
        // With one store filter or none, or after the first load, only the active report is
        // ensured, so the startup load runs at most once.
        if (_initialLoadStarted || ViewModel.StoreFilters.Count <= 1)
        {
            await ViewModel.EnsureActiveReportAsync();
            return;
        }

        _initialLoadStarted = true;
        if (!ViewModel.HasLoadedProductAnalytics && !ViewModel.IsBusy)
        {
            _suppressPeriodAutoRefresh = true;
            try
            {
                await ViewModel.LoadStartupAsync();
            }
            finally
            {
                _suppressPeriodAutoRefresh = false;
            }
        }
        else
        {
            await ViewModel.EnsureActiveReportAsync();
        }
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        // Cancels a pending debounced reload so it does not fire after the page has left.
        _periodChangeDebounce?.Cancel();
        ViewModel.DisableProductAnalyticsTable();
    }

    private void ProductTable_PeriodChanged(object? sender, EventArgs e)
    {
        if (IsLoaded && !_suppressPeriodAutoRefresh)
        {
            QueuePeriodReload();
        }
    }

    private void QueuePeriodReload()
    {
        if (!_initialLoadStarted
            || !ViewModel.DateFrom.HasValue
            || !ViewModel.DateTo.HasValue)
        {
            return;
        }

        // Each call cancels and replaces the previous source. For changes at 0, 200 and 500 ms,
        // the first two are cancelled and only one reload runs, at 850 ms.
        _periodChangeDebounce?.Cancel();
        _periodChangeDebounce?.Dispose();
        _periodChangeDebounce = new CancellationTokenSource();
        _ = ReloadPeriodAfterDelayAsync(_periodChangeDebounce);
    }

    private async Task ReloadPeriodAfterDelayAsync(CancellationTokenSource debounce)
    {
        try
        {
            await Task.Delay(TimeSpan.FromMilliseconds(350), debounce.Token);
            await ViewModel.ReloadForPeriodChangeAsync();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Only the current source is cleared here, because a source that was already replaced
            // has been disposed by QueuePeriodReload.
            if (ReferenceEquals(_periodChangeDebounce, debounce))
            {
                _periodChangeDebounce.Dispose();
                _periodChangeDebounce = null;
            }
        }
    }

    private void ProductTableCell_Click(object sender, RoutedEventArgs e)
    {
        // The click is reported to the table before the cell toggles its size rows.
        ProductTable.ReportCellClick(sender);
        if (sender is FrameworkElement element
            && element.DataContext is ViewModels.DataTable.ProductAnalyticsCell cell)
        {
            cell.ToggleSizes();
        }
    }

    private async void ExportProductTableButton_Click(object? sender, EventArgs e)
    {
        if (!ViewModel.HasProductReportData)
        {
            await ExcelExportResultDialog.ShowMessageAsync(XamlRoot, ActualTheme, "Сначала загрузите данные для выгрузки.");
            return;
        }

        try
        {
            ProductAnalyticsExcelExportDialog.XamlRoot = XamlRoot;
            ProductAnalyticsExcelExportDialog.RequestedTheme = ActualTheme;
            _pickProductAnalyticsExcelFolder = false;
            // Each pass reads the folder and include-sizes settings again, so the reshown dialog
            // shows a path that was just picked.
            while (true)
            {
                var folderPath = await ViewModel.GetProductAnalyticsExcelFolderAsync();
                ProductAnalyticsExcelFolderText.Text = folderPath;
                ProductAnalyticsExcelIncludeSizesCheckBox.IsChecked =
                    await ViewModel.GetProductAnalyticsExcelIncludeSizesAsync();
                var result = await ProductAnalyticsExcelExportDialog.ShowAsync();
                if (_pickProductAnalyticsExcelFolder)
                {
                    _pickProductAnalyticsExcelFolder = false;
                    var selectedPath = await PickProductAnalyticsExcelFolderAsync();
                    // Cancelling the picker reopens the dialog with the folder unchanged.
                    if (string.IsNullOrWhiteSpace(selectedPath))
                    {
                        continue;
                    }

                    await ViewModel.SetProductAnalyticsExcelFolderAsync(selectedPath);
                    continue;
                }

                // Any other close that did not come from the folder button ends the export without
                // saving the checkbox.
                if (result != ContentDialogResult.Primary)
                {
                    return;
                }

                var includeSizes = ProductAnalyticsExcelIncludeSizesCheckBox.IsChecked == true;
                await ViewModel.SetProductAnalyticsExcelIncludeSizesAsync(includeSizes);
                await ViewModel.ExportProductAnalyticsAsync(folderPath, includeSizes);
                await ExcelExportResultDialog.ShowAsync(
                    XamlRoot,
                    ActualTheme,
                    ViewModel.LastProductAnalyticsExportPath,
                    ViewModel.Status);
                break;
            }

            return;
        }
        catch (Exception ex)
        {
            await ExcelExportResultDialog.ShowMessageAsync(XamlRoot, ActualTheme, ex.Message);
        }
    }

    private void ChangeProductAnalyticsExcelFolderButton_Click(object sender, RoutedEventArgs e)
    {
        _pickProductAnalyticsExcelFolder = true;
        ProductAnalyticsExcelExportDialog.Hide();
    }

    private static async Task<string?> PickProductAnalyticsExcelFolderAsync()
    {
        // Without a main window there is no handle to own the picker, so null is returned and the
        // export loop reshows the dialog.
        if (App.MainWindow is null)
        {
            return null;
        }

        var picker = new Windows.Storage.Pickers.FolderPicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Downloads
        };
        picker.FileTypeFilter.Add("*");
        // In a desktop WinUI app, the picker must be given an owner window handle before it can be
        // shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
        return (await picker.PickSingleFolderAsync())?.Path;
    }
}
