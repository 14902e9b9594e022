using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelmeBex.ViewModels;

namespace SelmeBex.Pages;

/// <summary>
/// Оперативный отчёт по товарам за период и, ниже, события и пользовательские метрики.
/// </summary>
public sealed partial class OperationalPage : Page
{
    public OperationalPage(OperationalViewModel viewModel, InsightsViewModel insights)
    {
        ViewModel = viewModel;
        Insights = insights;
        // The properties are assigned before InitializeComponent so that bindings created from the
        // markup find them.
        InitializeComponent();
        DataContext = viewModel;
        // The insights section gets its own DataContext, overriding the page one it would inherit.
        InsightsSection.DataContext = insights;
        OperationalTable.Model = viewModel.OperationalTable;
        OperationalTable.Host = viewModel;
        OperationalTable.PeriodChanged += OperationalTable_PeriodChanged;
        // Runs after InitializeComponent, which creates OperationalTable.
        RegisterCellTemplates();
        Loaded += Page_Loaded;
        // The palette is applied at load and again on every theme switch, so heatmap colours
        // follow light or dark mode.
        ActualThemeChanged += (_, _) => ViewModel.ApplyHeatmapPalette(this);
    }

    public OperationalViewModel ViewModel { get; }
    public InsightsViewModel Insights { get; }

    private async void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire on each visit. The operational model initializes first, then insights,
        // and RefreshFromSources runs only after both awaits finish.
        ViewModel.ApplyHeatmapPalette(this);
        await ViewModel.InitializeAsync();
        await Insights.InitializeAsync();
        Insights.RefreshFromSources();
    }

    private async void OperationalTable_PeriodChanged(object? sender, EventArgs e) => await ViewModel.ReloadForPeriodChangeAsync();

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await ViewModel.LoadAsync();

    private void CancelButton_Click(object sender, RoutedEventArgs e) => ViewModel.Cancel();

    private void ExpandAllButton_Click(object sender, RoutedEventArgs e) => ViewModel.ToggleExpandAll();

    private async void HeatmapSwitch_Toggled(object sender, RoutedEventArgs e)
        => await ViewModel.SetOperationalHeatmapEnabledAsync(((ToggleSwitch)sender).IsOn);

    private async void ExportInsightsButton_Click(object sender, RoutedEventArgs e) => await Insights.ExportAsync();
}
