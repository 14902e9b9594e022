/*
 * Code-behind for a profit-and-loss page that hands loading and export to its view model. The
 * first load runs Initialize once and then LoadAsync, with auto-refresh switched off. After that,
 * date, marketplace-filter or store changes queue a reload that waits 350 ms and restarts on each
 * new change. The export button shows a dialog with the current Excel folder, and a button inside
 * it sets a flag and hides the dialog so the folder picker runs after ShowAsync returns. Dispose
 * detaches handlers, cancels a pending reload and disposes the view model.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelmeBex.ViewModels;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace SelmeBex.Pages
{
    public sealed partial class ProfitAndLossPage : Page, IDisposable
    {
        private bool _initialized;
        /// <summary>
        /// Set during the initial load so property changes raised by Initialize or LoadAsync don't
        /// queue a second reload.
        /// </summary>
        private bool _suppressPeriodAutoRefresh;
        private CancellationTokenSource? _periodChangeDebounce;
        private bool _pickExcelFolder;

        public ProfitAndLossPage(ProfitAndLossViewModel viewModel)
        {
            ViewModel = viewModel;
            InitializeComponent();
            Loaded += ProfitAndLossPage_Loaded;
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        public ProfitAndLossViewModel ViewModel { get; }

        private async void ProfitAndLossPage_Loaded(object sender, RoutedEventArgs e)
        {
            _suppressPeriodAutoRefresh = true;
            try
            {
                // Loaded can fire again when the page is shown again; Initialize runs only the
                // first time, but LoadAsync runs on every load.
                if (!_initialized)
                {
                    _initialized = true;
                    ViewModel.Initialize();
                }

                await ViewModel.LoadAsync();
            }
            finally
            {
                _suppressPeriodAutoRefresh = false;
            }
        }

        private void PeriodPicker_DateChanged(object? sender, EventArgs e)
            => QueuePeriodReload();

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(ProfitAndLossViewModel.MarketplaceFilterIndex)
                or nameof(ProfitAndLossViewModel.SelectedStore))
                QueuePeriodReload();
        }

        private void QueuePeriodReload()
        {
            // No reload is queued before the first load, during it, or while either end of the
            // range is empty.
            if (!_initialized || _suppressPeriodAutoRefresh
                || !ViewModel.DateFrom.HasValue || !ViewModel.DateTo.HasValue)
                return;

            // Cancelling the previous source makes its pending delay throw, so only the newest
            // change reaches LoadAsync; changes at 0 ms and 200 ms give one load at about 550 ms.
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
                await ViewModel.LoadAsync();
            }
            catch (OperationCanceledException)
            {
                // While the range is still being changed; a later selection restarts the countdown.
            }
            finally
            {
                // A newer change may already have replaced the field; only the source that is
                // still current is disposed and cleared, so a cancelled task never disposes its
                // successor.
                if (ReferenceEquals(_periodChangeDebounce, debounce))
                {
                    _periodChangeDebounce.Dispose();
                    _periodChangeDebounce = null;
                }
            }
        }

        private async void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ProfitAndLossExcelExportDialog.XamlRoot = XamlRoot;
                ProfitAndLossExcelExportDialog.RequestedTheme = ActualTheme;
                // Reset so a flag left from an earlier dialog doesn't send this one to the picker.
                _pickExcelFolder = false;

                string folderPath = await ViewModel.GetExcelFolderAsync();
                ProfitAndLossExcelFolderText.Text = folderPath;

                ContentDialogResult result = await ProfitAndLossExcelExportDialog.ShowAsync();
                // Hiding through the change-folder button closes the dialog without a primary
                // result, so the flag decides; after picking, the export dialog is not shown
                // again.
                if (_pickExcelFolder)
                {
                    _pickExcelFolder = false;
                    string? selectedFolder = await PickExcelFolderAsync();
                    if (!string.IsNullOrWhiteSpace(selectedFolder))
                        await ViewModel.SetExcelFolderAsync(selectedFolder);
                }
                else if (result == ContentDialogResult.Primary)
                {
                    // Exports to the folder read before the dialog opened.
                    await ViewModel.ExportAsync(folderPath);
                    await Controls.ExcelExportResultDialog.ShowAsync(XamlRoot, ActualTheme, ViewModel.LastExportPath, ViewModel.Status);
                }
            }
            catch (Exception ex)
            {
                // A failure while reading the folder, picking or exporting is shown as a message
                // instead of escaping the async void handler.
                await Controls.ExcelExportResultDialog.ShowMessageAsync(XamlRoot, ActualTheme, ex.Message);
            }
        }

        private void ChangeProfitAndLossExcelFolderButton_Click(object sender, RoutedEventArgs e)
        {
            _pickExcelFolder = true;
            ProfitAndLossExcelExportDialog.Hide();
        }

        private async Task<string?> PickExcelFolderAsync()
        {
            // Without a main window there is no handle to bind the picker to, so no folder is
            // returned and the setting stays unchanged.
            if (App.MainWindow is null)
                return null;

            FolderPicker picker = new()
            {
                SuggestedStartLocation = PickerLocationId.Downloads
            };
            picker.FileTypeFilter.Add("*");
            // Binds the picker to the main window's handle, which a WinUI desktop app needs before
            // the picker can be shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow));
            Windows.Storage.StorageFolder? folder = await picker.PickSingleFolderAsync();
            return folder?.Path;
        }

        public void Dispose()
        {
            Loaded -= ProfitAndLossPage_Loaded;
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            _periodChangeDebounce?.Cancel();
            _periodChangeDebounce?.Dispose();
            ViewModel.Dispose();
        }
    }
}
