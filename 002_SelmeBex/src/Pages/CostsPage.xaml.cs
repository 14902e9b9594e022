/*
 * Hosts the costs editor, hands it the injected view model, and reloads it each time the page
 * loads.
 */
using SelmeBex.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SelmeBex.Pages;

public sealed partial class CostsPage : Page
{
    public CostsPage(CostsViewModel viewModel)
    {
        ViewModel = viewModel;
        InitializeComponent();
        // Comes after InitializeComponent, which creates the CostsEditor element.
        CostsEditor.Configure(viewModel);
        Loaded += CostsPage_Loaded;
    }

    public CostsViewModel ViewModel { get; }

    private async void CostsPage_Loaded(object sender, RoutedEventArgs e) => await CostsEditor.ReloadAsync();
}
