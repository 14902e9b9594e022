/*
 * Runs the add flow as two dialogs in turn, target then keyword, returning to the target dialog
 * when the keyword dialog's secondary button is pressed. Only primary on both adds the entry; any
 * other exit clears editor details.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SelmeBex.Pages;

public sealed partial class PricePromotionPage : Page
{
    /// <summary>
    /// Blocks a second add flow while one runs; the finally resets it even if a dialog or add
    /// throws.
    /// </summary>
    private bool _isAddDialogOpen;

    private async void OnAddButtonClick(object sender, RoutedEventArgs e)
    {
        if (_isAddDialogOpen)
        {
            return;
        }

        _isAddDialogOpen = true;
        try
        {
            // Held true only while PrepareEditor runs, and reset even if it throws.
            _isPreparingEditor = true;
            try
            {
                ViewModel.PrepareEditor();
            }
            finally
            {
                _isPreparingEditor = false;
            }

            // Each dialog shows on this page's XamlRoot and uses its current theme.
            AddPriceTargetDialog.XamlRoot = XamlRoot;
            AddPriceTargetDialog.RequestedTheme = ActualTheme;
            AddPriceKeywordDialog.XamlRoot = XamlRoot;
            AddPriceKeywordDialog.RequestedTheme = ActualTheme;

            while (true)
            {
                var productResult = await AddPriceTargetDialog.ShowAsync();
                if (productResult != ContentDialogResult.Primary)
                {
                    ViewModel.Editor.ClearDetails();
                    break;
                }

                var keywordResult = await AddPriceKeywordDialog.ShowAsync();
                if (keywordResult == ContentDialogResult.Primary)
                {
                    await ViewModel.AddAsync();
                    break;
                }

                if (keywordResult == ContentDialogResult.Secondary)
                {
                    // Goes back to the target dialog without clearing what was entered.
                    continue;
                }

                ViewModel.Editor.ClearDetails();
                break;
            }
        }
        finally
        {
            _isAddDialogOpen = false;
        }
    }
}
