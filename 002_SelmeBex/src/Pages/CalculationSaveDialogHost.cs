using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Pages;

internal sealed record CalculationSaveDialogResult(string Name, string Description, MarketplaceKind Marketplace);

/// <summary>
/// Asks for the name, description and marketplace of a calculation being saved. Null means cancelled.
/// </summary>
internal static class CalculationSaveDialogHost
{
    public static async Task<CalculationSaveDialogResult?> ShowAsync(
        XamlRoot xamlRoot,
        string name,
        string description,
        MarketplaceKind marketplace,
        Action<MarketplaceKind>? marketplaceChanged)
    {
        var nameBox = new TextBox { Header = "Название", Text = name };
        var descriptionBox = new TextBox
        {
            Header = "Описание",
            Text = description,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 80
        };
        var marketplaceBox = new ComboBox
        {
            Header = "Маркетплейс",
            ItemsSource = new[] { "Wildberries", "Ozon" },
            SelectedIndex = marketplace == MarketplaceKind.Ozon ? 1 : 0
        };
        // Index 1 maps to Ozon. Any other index maps to Wildberries, including -1 when nothing is
        // selected. This follows the order of the ItemsSource array above.
        MarketplaceKind Selected() => marketplaceBox.SelectedIndex == 1 ? MarketplaceKind.Ozon : MarketplaceKind.Wildberries;
        marketplaceBox.SelectionChanged += (_, _) => marketplaceChanged?.Invoke(Selected());
        // Reports the starting marketplace once before the dialog opens, so the caller hears about
        // it even if the user never changes the selection.
        marketplaceChanged?.Invoke(Selected());

        var panel = new StackPanel { Spacing = 8, MinWidth = 360 };
        panel.Children.Add(nameBox);
        panel.Children.Add(descriptionBox);
        panel.Children.Add(marketplaceBox);
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "Сохранить расчёт",
            Content = panel,
            PrimaryButtonText = "Сохранить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Texts are returned as typed, with no trimming or empty-name check. Any result other than
        // Primary, including closing the dialog, gives null.
        return await dialog.ShowAsync() == ContentDialogResult.Primary
            ? new CalculationSaveDialogResult(nameBox.Text, descriptionBox.Text, Selected())
            : null;
    }
}
