using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using SelmeBex.Controls.DataTable;
using SelmeBex.ViewModels;

namespace SelmeBex.Pages;

/// <summary>
/// The analytics of the workspace: the table's search and comparison passed to the view model, the
/// campaign filters, the cancel of a running calculation, the automation run of the chosen
/// campaign, and the period's totals, chart and daily and platform rows.
/// </summary>
public sealed partial class WbAdvertisingCampaignsWorkspaceControl
{
    // A date of the chart: the two bars with the heights the view model computed, the date and the
    // two values.
    private const string ChartPointXaml =
        "<DataTemplate " + Presentation + "><StackPanel Width=\"84\" Spacing=\"2\">" +
        "<StackPanel Height=\"110\" Orientation=\"Horizontal\" Spacing=\"2\" HorizontalAlignment=\"Center\">" +
        "<Rectangle Width=\"14\" VerticalAlignment=\"Bottom\" Height=\"{Binding PrimaryHeight}\" Fill=\"{ThemeResource AccentFillColorDefaultBrush}\"/>" +
        "<Rectangle Width=\"14\" VerticalAlignment=\"Bottom\" Height=\"{Binding SecondaryHeight}\" Fill=\"{ThemeResource TextFillColorSecondaryBrush}\"/></StackPanel>" +
        "<TextBlock HorizontalAlignment=\"Center\" Text=\"{Binding DateText}\"/>" +
        "<TextBlock HorizontalAlignment=\"Center\" FontSize=\"11\" Text=\"{Binding PrimaryText}\"/>" +
        "<TextBlock HorizontalAlignment=\"Center\" FontSize=\"11\" Text=\"{Binding SecondaryText}\"/></StackPanel></DataTemplate>";

    private const string ChartPanelXaml =
        "<ItemsPanelTemplate " + Presentation + "><StackPanel Orientation=\"Horizontal\" Spacing=\"4\"/></ItemsPanelTemplate>";

    /// <summary>
    /// The metrics of the chart in the order of the view model's metric index (0–8).
    /// </summary>
    private static readonly string[] ChartMetrics = ["Расход", "Заказы", "Выручка", "Показы", "Клики", "CTR", "CPO", "ДРР", "Прогноз прибыли"];

    private static readonly (string Caption, string Path, int Width)[] DailyColumns =
    [
        ("Дата", "DateText", 60), ("Показы", "ViewsText", 80), ("Клики", "ClicksText", 70), ("Корзины", "BasketsText", 70),
        ("Заказы", "OrdersText", 70), ("Выручка", "RevenueText", 110), ("Расход", "SpendText", 110),
        ("Прогноз прибыли", "ForecastProfitText", 120), ("CTR", "CtrText", 70), ("CR", "CrText", 70), ("CPO", "CpoText", 100), ("ДРР", "DrrText", 70),
    ];

    private static readonly (string Caption, string Path, int Width)[] PlatformColumns =
    [
        ("Платформа", "PlatformName", 110), ("Показы", "ViewsText", 80), ("Клики", "ClicksText", 70),
        ("Заказы", "OrdersText", 70), ("Расход", "SpendText", 110), ("ДРР", "DrrText", 70),
    ];

    private readonly ComboBox _marketplaceFilter = new() { Header = "Маркетплейс", MinWidth = 160, Items = { "Все маркетплейсы", "Wildberries", "Ozon" } };
    private readonly ComboBox _campaignStoreFilter = new() { Header = "Магазин", MinWidth = 180, DisplayMemberPath = nameof(MarketplaceStoreFilterOption.DisplayName) };
    private readonly ComboBox _statusFilter = new() { Header = "Статус", MinWidth = 140, Items = { "Текущие", "Активные", "На паузе", "Архив", "Завершённые" } };
    private readonly TextBlock _filterSummary = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _cancelAnalytics = new() { Content = "Отменить расчёт", VerticalAlignment = VerticalAlignment.Bottom, IsEnabled = false };
    private readonly Button _runAutomation = new() { Content = "Запустить автоматизацию кампании сейчас" };
    private readonly TextBlock _historyPeriod = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _totals = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _tableSummary = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ComboBox _primaryMetric = new() { Header = "Первый столбец", MinWidth = 160 };
    private readonly ComboBox _secondaryMetric = new() { Header = "Второй столбец", MinWidth = 160 };
    private readonly ItemsControl _chart = new();
    private readonly ListView _daily = new() { SelectionMode = ListViewSelectionMode.None, MaxHeight = 260 };
    private readonly ListView _platforms = new() { SelectionMode = ListViewSelectionMode.None, MaxHeight = 200 };

    /// <summary>
    /// Puts the filters and the period's analytics under the analytics texts, and the automation run
    /// into the panel of the chosen campaign.
    /// </summary>
    private void AddAnalyticsPanels(Panel texts, Panel campaignPanel)
    {
        foreach (var metric in ChartMetrics)
        {
            _primaryMetric.Items.Add(metric);
            _secondaryMetric.Items.Add(metric);
        }
        _chart.ItemTemplate = (DataTemplate)XamlReader.Load(ChartPointXaml);
        _chart.ItemsPanel = (ItemsPanelTemplate)XamlReader.Load(ChartPanelXaml);
        texts.Children.Add(new StackPanel
        {
            Spacing = 4,
            Children =
            {
                Scrolling(Row(_marketplaceFilter, _campaignStoreFilter, _statusFilter, _cancelAnalytics)),
                _filterSummary,
                new Expander
                {
                    Header = "Итоги, график и разбивка за период",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Content = new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            _historyPeriod, _totals, _tableSummary,
                            Row(_primaryMetric, _secondaryMetric),
                            Scrolling(_chart),
                            new TextBlock { Text = "По дням" },
                            TextColumnsList(_daily, DailyColumns),
                            new TextBlock { Text = "По платформам" },
                            TextColumnsList(_platforms, PlatformColumns),
                        },
                    },
                },
            },
        });
        campaignPanel.Children.Add(_runAutomation);
        _cancelAnalytics.Click += (_, _) => ViewModel?.CancelAnalytics();
        _runAutomation.Click += async (_, _) => await RunAsync(() => ViewModel!.RunAutomationCycleAsync(Require("WB").CampaignId));
    }

    private void SetAnalyticsViewModel(AutoAdsViewModel viewModel)
    {
        _table.EmptyStateDescription = viewModel.AnalyticsEmptyStateDescription;
        _table.SearchText = viewModel.CampaignFilterText;
        _table.ComparisonMode = viewModel.AdvertisingComparisonMode;
        _table.ComparisonDateFrom = viewModel.AdvertisingComparisonDateFrom;
        _table.ComparisonDateTo = viewModel.AdvertisingComparisonDateTo;
        // The table sets its comparison before it raises PeriodChanged, so the load of that change
        // already takes it.
        _table.RegisterPropertyChangedCallback(DataTableView.SearchTextProperty, (_, _) => viewModel.CampaignFilterText = _table.SearchText);
        _table.RegisterPropertyChangedCallback(DataTableView.ComparisonModeProperty, (_, _) => viewModel.AdvertisingComparisonMode = _table.ComparisonMode);
        _table.RegisterPropertyChangedCallback(DataTableView.ComparisonDateFromProperty, (_, _) => viewModel.AdvertisingComparisonDateFrom = _table.ComparisonDateFrom);
        _table.RegisterPropertyChangedCallback(DataTableView.ComparisonDateToProperty, (_, _) => viewModel.AdvertisingComparisonDateTo = _table.ComparisonDateTo);

        _marketplaceFilter.SelectedIndex = viewModel.MarketplaceFilterIndex;
        _campaignStoreFilter.ItemsSource = viewModel.StoreFilters;
        _campaignStoreFilter.SelectedItem = viewModel.SelectedStoreFilter;
        _statusFilter.SelectedIndex = viewModel.CampaignStatusFilterIndex;
        _primaryMetric.SelectedIndex = viewModel.AnalyticsChartPrimaryMetricIndex;
        _secondaryMetric.SelectedIndex = viewModel.AnalyticsChartSecondaryMetricIndex;
        _marketplaceFilter.SelectionChanged += (_, _) => viewModel.MarketplaceFilterIndex = Math.Max(0, _marketplaceFilter.SelectedIndex);
        // Rebuilding the store list empties the selection for a moment; the view model then names
        // the option it kept.
        _campaignStoreFilter.SelectionChanged += (_, _) =>
        {
            if (_campaignStoreFilter.SelectedItem is MarketplaceStoreFilterOption option) viewModel.SelectedStoreFilter = option;
        };
        _statusFilter.SelectionChanged += (_, _) => viewModel.CampaignStatusFilterIndex = Math.Max(0, _statusFilter.SelectedIndex);
        _primaryMetric.SelectionChanged += (_, _) => viewModel.AnalyticsChartPrimaryMetricIndex = Math.Max(0, _primaryMetric.SelectedIndex);
        _secondaryMetric.SelectionChanged += (_, _) => viewModel.AnalyticsChartSecondaryMetricIndex = Math.Max(0, _secondaryMetric.SelectedIndex);

        _chart.ItemsSource = viewModel.AnalyticsChartPoints;
        _daily.ItemsSource = viewModel.DailyAnalytics;
        _platforms.ItemsSource = viewModel.PlatformAnalytics;
        _cancelAnalytics.IsEnabled = viewModel.CanCancelAnalytics;
        _runAutomation.IsEnabled = !viewModel.IsAutomationBusy;
        ShowAnalyticsTexts(viewModel);
        viewModel.PropertyChanged += (_, args) =>
        {
            switch (args.PropertyName)
            {
                case nameof(AutoAdsViewModel.CampaignFilterText):
                    if (_table.SearchText != viewModel.CampaignFilterText) _table.SearchText = viewModel.CampaignFilterText;
                    break;
                case nameof(AutoAdsViewModel.SelectedStoreFilter):
                    _campaignStoreFilter.SelectedItem = viewModel.SelectedStoreFilter;
                    break;
                case nameof(AutoAdsViewModel.CanCancelAnalytics):
                    _cancelAnalytics.IsEnabled = viewModel.CanCancelAnalytics;
                    break;
                case nameof(AutoAdsViewModel.IsAutomationBusy):
                    _runAutomation.IsEnabled = !viewModel.IsAutomationBusy;
                    break;
            }
            ShowAnalyticsTexts(viewModel);
        };
    }

    private void ShowAnalyticsTexts(AutoAdsViewModel viewModel)
    {
        _filterSummary.Text = viewModel.CampaignFilterSummary;
        _historyPeriod.Text = viewModel.HistoryPeriodText;
        _tableSummary.Text = viewModel.AnalyticsTableSummary;
        _totals.Text = $"Заказы: {viewModel.AnalyticsOrders} · Выручка: {viewModel.AnalyticsRevenue} · Расход: {viewModel.AnalyticsSpend} · "
            + $"Прибыль: {viewModel.AnalyticsProfit} · ROMI: {viewModel.AnalyticsRomi} · ДРР: {viewModel.AnalyticsDrr} · "
            + $"Показы: {viewModel.AnalyticsViews} · Клики: {viewModel.AnalyticsClicks} · Корзины: {viewModel.AnalyticsBaskets} · "
            + $"{viewModel.AnalyticsCtr} · {viewModel.AnalyticsCr} · {viewModel.AnalyticsCpo}";
    }

    /// <summary>
    /// A list of rows as text columns under a header row, scrolled sideways as one.
    /// </summary>
    internal static FrameworkElement TextColumnsList(ListView list, (string Caption, string Path, int Width)[] columns)
    {
        list.ItemTemplate = (DataTemplate)XamlReader.Load(
            "<DataTemplate " + Presentation + "><StackPanel Orientation=\"Horizontal\" Spacing=\"8\">" +
            string.Concat(columns.Select(column => $"<TextBlock Width=\"{column.Width}\" Text=\"{{Binding {column.Path}}}\"/>")) +
            "</StackPanel></DataTemplate>");
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(12, 0, 0, 0) };
        foreach (var column in columns) header.Children.Add(new TextBlock { Text = column.Caption, Width = column.Width, TextWrapping = TextWrapping.Wrap });
        return Scrolling(new StackPanel { Children = { header, list } });
    }
}
