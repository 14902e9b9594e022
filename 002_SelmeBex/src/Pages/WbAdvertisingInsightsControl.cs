using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using SelmeBex.ViewModels;

namespace SelmeBex.Pages;

/// <summary>
/// The advertising insights: revenue split between advertising and organic, spend, TACoS, DRR and
/// coverage of the insights view model, and its per-product and per-zone breakdowns.
/// </summary>
public sealed class WbAdvertisingInsightsControl : UserControl
{
    /// <summary>
    /// Paths come from nameof, so renaming a view model property keeps these in step. The column
    /// paths below are plain strings resolved against row items, and the compiler does not check
    /// them.
    /// </summary>
    private static readonly (string Caption, string Path)[] Figures =
    [
        ("Выручка", nameof(WbAdvertisingInsightsViewModel.TotalRevenue)),
        ("Выручка с рекламы", nameof(WbAdvertisingInsightsViewModel.AdvertisingRevenue)),
        ("Органическая выручка", nameof(WbAdvertisingInsightsViewModel.EstimatedOrganicRevenue)),
        ("Расход на рекламу", nameof(WbAdvertisingInsightsViewModel.AdvertisingSpend)),
        ("TACoS", nameof(WbAdvertisingInsightsViewModel.TacOs)),
        ("ДРР", nameof(WbAdvertisingInsightsViewModel.AdvertisingDrr)),
        ("Доля органики", nameof(WbAdvertisingInsightsViewModel.OrganicShare)),
        ("Покрытие", nameof(WbAdvertisingInsightsViewModel.CoverageText)),
        ("Статус", nameof(WbAdvertisingInsightsViewModel.Status)),
    ];

    private static readonly (string Caption, string Path, int Width)[] ProductColumns =
    [
        ("Товар", "DisplayName", 200), ("nmID", "NmIdText", 90), ("Артикул", "VendorCode", 110),
        ("Выручка", "TotalRevenueText", 110), ("С рекламы", "AdvertisingRevenueText", 110), ("Органика", "EstimatedOrganicRevenueText", 110),
        ("Расход", "AdvertisingSpendText", 110), ("TACoS", "TacOsText", 70), ("ДРР", "AdvertisingDrrText", 70), ("Заказы", "OrdersText", 170),
    ];

    private static readonly (string Caption, string Path, int Width)[] ZoneColumns =
    [
        ("Зона", "Zone", 110), ("Кампаний", "CampaignCountText", 80), ("Товаров", "ProductCountText", 80),
        ("Средняя ставка", "AverageBidText", 110), ("Ставки", "BidRangeText", 180),
    ];

    private WbAdvertisingInsightsViewModel? _viewModel;

    public WbAdvertisingInsightsViewModel? ViewModel
    {
        get => _viewModel;
        // Each assignment rebuilds the whole content, and null leaves an empty panel.
        set
        {
            _viewModel = value;
            var panel = new StackPanel { Spacing = 4 };
            if (value is not null)
            {
                foreach (var (caption, path) in Figures)
                {
                    var text = new TextBlock();
                    // Bound to this view model instance, so a later ViewModel assignment does not
                    // retarget these figures; they are rebuilt instead.
                    text.SetBinding(TextBlock.TextProperty, new Binding { Source = value, Path = new PropertyPath(path) });
                    panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new TextBlock { Text = caption, Width = 180 }, text } });
                }
                panel.Children.Add(BuildBreakdowns(value));
            }
            Content = panel;
        }
    }

    private static FrameworkElement BuildBreakdowns(WbAdvertisingInsightsViewModel viewModel)
    {
        // Starts from the current state because the handler below reacts only to later changes.
        var busy = new ProgressRing { Width = 20, Height = 20, HorizontalAlignment = HorizontalAlignment.Left, IsActive = viewModel.IsBusy };
        var filter = new TextBox { Header = "Поиск товара", PlaceholderText = "Название, артикул или nmID", Text = viewModel.ProductFilterText };
        // One-way: typing updates the view model, but a filter changed in the view model is not
        // written back to the box.
        filter.TextChanged += (_, _) => viewModel.ProductFilterText = filter.Text;
        var products = new ListView { SelectionMode = ListViewSelectionMode.None, MaxHeight = 320, ItemsSource = viewModel.Products };
        var zones = new ListView { SelectionMode = ListViewSelectionMode.None, MaxHeight = 160, ItemsSource = viewModel.Zones };
        var report = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                filter,
                new TextBlock { Text = "Товары" },
                Narrow(WbAdvertisingCampaignsWorkspaceControl.TextColumnsList(products, ProductColumns)),
                new TextBlock { Text = "Зоны показа" },
                Narrow(WbAdvertisingCampaignsWorkspaceControl.TextColumnsList(zones, ZoneColumns)),
            },
        };
        void ShowReport() => report.Visibility = viewModel.HasReport ? Visibility.Visible : Visibility.Collapsed;
        // Applies the initial visibility, since HasReport may already be true before any change is
        // raised.
        ShowReport();
        // Only IsBusy and HasReport are tracked here; the figures and lists follow their own
        // bindings and sources.
        viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(WbAdvertisingInsightsViewModel.IsBusy)) busy.IsActive = viewModel.IsBusy;
            if (args.PropertyName == nameof(WbAdvertisingInsightsViewModel.HasReport)) ShowReport();
        };
        return new StackPanel { Spacing = 4, Children = { busy, report } };
    }

    /// <summary>
    /// The control stands in a column as wide as its content: the breakdown tables scroll within
    /// this width.
    /// </summary>
    private static FrameworkElement Narrow(FrameworkElement table)
    {
        table.MaxWidth = 480;
        return table;
    }
}
