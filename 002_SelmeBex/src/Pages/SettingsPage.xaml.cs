using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.ViewModels;

namespace SelmeBex.Pages;

/// <summary>
/// Магазины и ключи API, валюта и налоги, общие настройки, статус синхронизации, автозапуск и
/// видимость разделов меню.
/// </summary>
public sealed partial class SettingsPage : Page
{
    public SettingsPage(
        SettingsViewModel viewModel,
        WindowsStartupSettingsViewModel startupViewModel,
        NavigationMenuSettingsViewModel menuViewModel)
    {
        ViewModel = viewModel;
        StartupViewModel = startupViewModel;
        MenuViewModel = menuViewModel;
        // The view models are assigned before InitializeComponent so that bindings created from
        // the markup find them.
        InitializeComponent();
        DataContext = viewModel;
        // Each section gets its own view model as DataContext instead of inheriting the page one.
        StartupSection.DataContext = startupViewModel;
        MenuSection.DataContext = menuViewModel;
        Loaded += SettingsPage_Loaded;
    }

    public SettingsViewModel ViewModel { get; }
    public WindowsStartupSettingsViewModel StartupViewModel { get; }
    public NavigationMenuSettingsViewModel MenuViewModel { get; }

    /// <summary>
    /// Runs on every visit: the first call loads the preferences, later calls refresh the
    /// synchronization rows.
    /// </summary>
    private async void SettingsPage_Loaded(object sender, RoutedEventArgs e)
    {
        // The startup and menu sections initialize synchronously before the awaited settings load,
        // so they are ready even while it runs.
        StartupViewModel.Initialize();
        MenuViewModel.Initialize();
        await ViewModel.InitializeAsync();
    }

    private void AddWbButton_Click(object sender, RoutedEventArgs e) => ViewModel.BeginAddStore(MarketplaceKind.Wildberries);

    private void AddOzonButton_Click(object sender, RoutedEventArgs e) => ViewModel.BeginAddStore(MarketplaceKind.Ozon);

    private void ChangeKeyButton_Click(object sender, RoutedEventArgs e) => ViewModel.BeginChangeApiKey();

    private void CancelChangeKeyButton_Click(object sender, RoutedEventArgs e) => ViewModel.CancelChangeApiKey();

    private void SaveStoreButton_Click(object sender, RoutedEventArgs e) => ViewModel.SaveCurrentStore();

    private void SaveCurrencyButton_Click(object sender, RoutedEventArgs e) => ViewModel.SaveSelectedStoreCurrency();

    private void SaveTaxationButton_Click(object sender, RoutedEventArgs e) => ViewModel.SaveSelectedStoreTaxation();

    private async void SaveButton_Click(object sender, RoutedEventArgs e) => await ViewModel.SaveAsync();

    private async void RenameStoreButton_Click(object sender, RoutedEventArgs e)
    {
        // Without a selected store the button does nothing and no dialog opens.
        if (ViewModel.SelectedStore is not { } store)
            return;
        var nameBox = new TextBox { Text = store.Name, Header = "Новое название" };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Переименовать магазин",
            Content = nameBox,
            PrimaryButtonText = "Переименовать",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
        };
        // The new name is passed as typed, with no trimming or empty check here. Any result other
        // than Primary leaves the name unchanged.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            ViewModel.RenameSelectedStore(nameBox.Text);
    }

    private async void DeleteStoreButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedStore is not { } store)
            return;
        // The default button is Close, so pressing Enter cancels rather than deletes. The rename
        // dialog does the opposite, where Enter confirms.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Удалить магазин?",
            Content = $"Магазин «{store.Name}» и его ключи API будут удалены с этого компьютера.",
            PrimaryButtonText = "Удалить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
        };
        // Only the Primary button deletes. Escape or Cancel keeps the store and its keys.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            ViewModel.DeleteSelectedStore();
    }
}
