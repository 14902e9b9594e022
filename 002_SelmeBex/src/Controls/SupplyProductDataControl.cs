using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelmeBex.Controls.DataTable;
using SelmeBex.ViewModels;

namespace SelmeBex.Controls;

/// <summary>
/// The product settings workbook of supplies: one sheet at a time in a table, the sheet tabs, and
/// saving the template.
/// </summary>
public sealed class SupplyProductDataControl : UserControl
{
    private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

    public SupplyProductDataControl(SupplyProductDataViewModel viewModel)
    {
        ViewModel = viewModel;
        var sheets = new ComboBox { MinWidth = 220, ItemsSource = viewModel.Sheets, DisplayMemberPath = nameof(SupplySheetTab.Title) };
        sheets.SelectionChanged += (_, _) =>
        {
            if (sheets.SelectedItem is SupplySheetTab tab) viewModel.SelectSheet(tab.Key);
        };
        var save = new Button { Content = "Сохранить шаблон" };
        save.Click += async (_, _) =>
        {
            try { await viewModel.SaveAsync(); }
            catch (Exception error) { viewModel.ReportError(error.Message); }
        };
        var table = new DataTableView { Model = viewModel.Table, Host = viewModel.TableSection, ShowSearch = true };
        viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(SupplyProductDataViewModel.Status) or "") _status.Text = viewModel.Status;
        };
        _status.Text = viewModel.Status;

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { sheets, save, _status } };
        var root = new Grid { RowSpacing = 8 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(table, 1);
        root.Children.Add(toolbar);
        root.Children.Add(table);
        Content = root;
    }

    public SupplyProductDataViewModel ViewModel { get; }
}
