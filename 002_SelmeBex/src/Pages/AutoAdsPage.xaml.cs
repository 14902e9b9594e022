/*
 * Hosts the automatic advertising page by wiring three view models into its child controls and
 * coordinating their loading. On load it restores the analytics column layout and initializes the
 * main view model. It loads analytics separately only when that initialization did not report
 * analytics success, and then turns on filter-driven reloads. Every analytics reload raised by the
 * workspace control, and every catalog refresh, is followed by recomputing insights from the main
 * view model's current report, profitability, campaigns and date range. Disposal releases the main
 * and bulk view models.
 */
using SelmeBex.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Threading.Tasks;

namespace SelmeBex.Pages
{
    public sealed partial class AutoAdsPage : Page, IDisposable
    {
        public AutoAdsViewModel ViewModel { get; }
        public WbCampaignBulkOperationsViewModel BulkViewModel { get; }
        public WbAdvertisingInsightsViewModel InsightsViewModel { get; }

        public AutoAdsPage(
            AutoAdsViewModel viewModel,
            WbCampaignBulkOperationsViewModel bulkViewModel,
            WbAdvertisingInsightsViewModel insightsViewModel,
            AdvertisingStoreSelectionViewModel storeSelectionViewModel)
        {
            ViewModel = viewModel;
            BulkViewModel = bulkViewModel;
            InsightsViewModel = insightsViewModel;
            // InitializeComponent must run before the named child controls below are used, because
            // it creates them.
            InitializeComponent();
            DataContext = viewModel;
            CampaignWorkspaceControl.SetViewModels(ViewModel, BulkViewModel, storeSelectionViewModel);
            CampaignWorkspaceControl.AnalyticsReloaded += async (_, _) => await RefreshInsightsAsync();
            InsightsControl.ViewModel = insightsViewModel;
        }

        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Yielding lets the Loaded dispatch finish before the loading work continues.
            await Task.Yield();
            await ViewModel.LoadAnalyticsColumnLayoutAsync();
            await ViewModel.InitializeAsync();
            if (!ViewModel.LastAnalyticsSucceeded)
            {
                await LoadCampaignAnalyticsAsync();
            }
            // Enabled last, after the initial loads have completed.
            CampaignWorkspaceControl.EnableFilterAutoReload();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Do not cancel this page-level workspace when WinUI temporarily bounces
            // through Unloaded/Loaded during resize, maximize or page frame layout.
        }

        private async Task LoadCampaignAnalyticsAsync()
        {
            await ViewModel.LoadAnalyticsAsync();
            await RefreshInsightsAsync();
        }

        private async Task RefreshInsightsAsync()
        {
            await InsightsViewModel.RefreshAsync(
                ViewModel.CurrentAdvertisingReport,
                ViewModel.CurrentProductProfitability,
                ViewModel.CurrentAnalyticsCampaigns,
                ToDateOnly(ViewModel.AnalyticsDateFrom),
                ToDateOnly(ViewModel.AnalyticsDateTo));
        }

        private async void RefreshCampaignsButton_Click(object sender, RoutedEventArgs e)
        {
            if (!ViewModel.CanRefreshCampaignCatalog)
            {
                return;
            }

            await ViewModel.RefreshCampaignCatalogAsync();
            await RefreshInsightsAsync();
        }

        public void Dispose()
        {
            ViewModel.Dispose();
            BulkViewModel.Dispose();
        }

        /// <summary>
        /// Keeps only the calendar date of the value in its own offset; a null input stays null.
        /// </summary>
        private static DateOnly? ToDateOnly(DateTimeOffset? value)
            => value is { } date ? DateOnly.FromDateTime(date.Date) : null;
    }
}
