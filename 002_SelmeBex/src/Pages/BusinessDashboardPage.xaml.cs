using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelmeBex.ViewModels;

namespace SelmeBex.Pages;

/// <summary>
/// Сводка по магазинам: показатели за период, сравнение маркетплейсов и магазинов, выгрузка в Excel.
/// </summary>
public sealed partial class BusinessDashboardPage : Page
{
    private bool _initialLoadStarted;
    private bool _suppressPeriodReload;

    public BusinessDashboardPage(MarketplaceComparisonViewModel viewModel)
    {
        ViewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        // The picker sits in a flyout; it is given the view model itself.
        TrendMetricPicker.DataContext = viewModel;
        TrendChart.Configure(viewModel.SalesProfitTrend, viewModel.SalesProfitTrendSeries);
        Loaded += Page_Loaded;
    }

    public MarketplaceComparisonViewModel ViewModel { get; }

    /// <summary>
    /// The view model is shared with the product report, so each visit makes the dashboard the
    /// active report; the first visit runs the startup load.
    /// </summary>
    private async void Page_Loaded(object sender, RoutedEventArgs e)
    {
        ViewModel.ActivateDashboardReport();
        ViewModel.Initialize();
        await ViewModel.InitializeCustomizationAsync();
        if (_initialLoadStarted || ViewModel.IsBusy)
        {
            await ViewModel.EnsureActiveReportAsync();
            return;
        }

        _initialLoadStarted = true;
        // Dates the startup load sets must not start a second reload.
        _suppressPeriodReload = true;
        try
        {
            await ViewModel.LoadStartupAsync();
        }
        finally
        {
            _suppressPeriodReload = false;
        }
    }

    private async void PeriodPicker_DateChanged(CalendarDatePicker sender, CalendarDatePickerDateChangedEventArgs args)
    {
        if (_initialLoadStarted && !_suppressPeriodReload)
            await ViewModel.ReloadForPeriodChangeAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ViewModel.LoadAsync(forceRefresh: true);

    private async void ExportButton_Click(object sender, RoutedEventArgs e) => await ViewModel.ExportDashboardAsync();

    private void ResetFiltersButton_Click(object sender, RoutedEventArgs e) => ViewModel.ResetDashboardFilters();

    private void MetricSettingsFlyout_Opening(object? sender, object e) =>
        MetricSettings.Configure(ViewModel.GetMetricEditorRows(), ViewModel.GetDefaultMetricEditorRows());

    private async void SaveMetricLayoutButton_Click(object sender, RoutedEventArgs e)
    {
        // The save orders cards by Order, while dragging only moves rows in the list.
        for (var index = 0; index < MetricSettings.Rows.Count; index++)
            MetricSettings.Rows[index].Order = index;
        MetricSettingsFlyout.Hide();
        await ViewModel.SaveMetricLayoutAsync(MetricSettings.Rows);
    }

    private void SummaryColumnsFlyout_Opening(object? sender, object e) =>
        SummaryColumnSettings.Configure(ViewModel.GetSummaryColumnEditorRows(), ViewModel.GetDefaultSummaryColumnEditorRows());

    private async void SaveSummaryColumnsButton_Click(object sender, RoutedEventArgs e)
    {
        SummaryColumnsFlyout.Hide();
        await ViewModel.SaveSummaryColumnLayoutAsync(SummaryColumnSettings.Rows);
    }
}
