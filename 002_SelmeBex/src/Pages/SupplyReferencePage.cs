using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelmeBex.Controls;
using SelmeBex.ViewModels;

namespace SelmeBex.Pages;

/// <summary>
/// The supply templates view shown in place of the supply workspace: the product settings
/// workbook of the calculated rows, with a way back.
/// </summary>
public sealed class SupplyReferencePage : Page
{
    private readonly SupplyProductDataViewModel _viewModel;

    public SupplyReferencePage(SupplyProductDataViewModel viewModel)
    {
        _viewModel = viewModel;
        var back = new Button { Content = "← К расчёту поставки" };
        back.Click += (_, _) => BackRequested?.Invoke(this, EventArgs.Empty);
        var data = new SupplyProductDataControl(viewModel);
        var root = new Grid { RowSpacing = 12, Padding = new Thickness(16) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(data, 1);
        root.Children.Add(back);
        root.Children.Add(data);
        Content = root;
    }

    public event EventHandler? BackRequested;

    public Task InitializeAsync(IEnumerable<SupplyProductRow> calculationRows, string? storeId) =>
        _viewModel.InitializeAsync(calculationRows, storeId);
}
