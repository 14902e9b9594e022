using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using SelmeBex.ViewModels;

namespace SelmeBex.Pages;

/// <summary>
/// The advertising insights summary: revenue split between advertising and organic, spend, TACoS,
/// DRR and coverage of the insights view model.
/// </summary>
public sealed class WbAdvertisingInsightsControl : UserControl
{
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

    private WbAdvertisingInsightsViewModel? _viewModel;

    public WbAdvertisingInsightsViewModel? ViewModel
    {
        get => _viewModel;
        set
        {
            _viewModel = value;
            var panel = new StackPanel { Spacing = 4 };
            if (value is not null)
            {
                foreach (var (caption, path) in Figures)
                {
                    var text = new TextBlock();
                    text.SetBinding(TextBlock.TextProperty, new Binding { Source = value, Path = new PropertyPath(path) });
                    panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new TextBlock { Text = caption, Width = 180 }, text } });
                }
            }
            Content = panel;
        }
    }
}
