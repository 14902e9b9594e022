using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelmeBex.ViewModels;

namespace SelmeBex.Controls;

/// <summary>
/// Picks the metrics the dashboard trend chart draws, from the dashboard view model it gets as
/// its DataContext.
/// </summary>
public sealed class DashboardTrendMetricPickerControl : UserControl
{
    private readonly StackPanel _metrics = new() { Spacing = 2 };

    public DashboardTrendMetricPickerControl()
    {
        var apply = new Button { Content = "Применить" };
        apply.Click += (_, _) => (DataContext as MarketplaceComparisonViewModel)?.ApplyTrendMetricSelection(
            _metrics.Children.OfType<CheckBox>().Where(box => box.IsChecked == true).Select(box => (string)box.Tag));
        Content = new StackPanel { Spacing = 8, Children = { new ScrollViewer { Content = _metrics, MaxHeight = 360 }, apply } };
        DataContextChanged += (_, _) => Rebuild();
        // The saved selection is read when the page loads, after the DataContext is set, so the
        // boxes are ticked again each time the picker is shown.
        Loaded += (_, _) => Rebuild();
    }

    private void Rebuild()
    {
        _metrics.Children.Clear();
        if (DataContext is not MarketplaceComparisonViewModel viewModel) return;
        foreach (var metric in viewModel.AvailableTrendMetrics)
            _metrics.Children.Add(new CheckBox
            {
                Content = metric.Name,
                Tag = metric.Key,
                IsChecked = viewModel.SelectedTrendMetricKeys.Contains(metric.Key),
            });
    }
}
