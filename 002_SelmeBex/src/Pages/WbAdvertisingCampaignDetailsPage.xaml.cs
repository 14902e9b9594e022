/*
 * Shows one campaign's details, using a settings editor as its data context and an ads view model
 * for saving. SetViewModels must run first, because both save paths return without action while
 * either one is missing. Save errors appear as page text instead of being thrown.
 */
using System.Threading.Tasks;
using SelmeBex.ViewModels;

namespace SelmeBex.Pages;

public sealed partial class WbAdvertisingCampaignDetailsPage : Microsoft.UI.Xaml.Controls.UserControl
{
    /// <summary>
    /// Set only in SetViewModels; while null, saves are skipped.
    /// </summary>
    private AutoAdsViewModel? _viewModel;

    public WbAdvertisingCampaignDetailsPage()
    {
        InitializeComponent();
    }

    public void SetViewModels(AutoAdsViewModel viewModel, WbCampaignSettingsEditor editor)
    {
        _viewModel = viewModel;
        DataContext = editor;
        CampaignKeywordsControl.SetViewModel(viewModel);
        // Badge visibility is set only here, from IsPaused at this moment.
        UpdateStatusBadges(editor);
    }

    private void UpdateStatusBadges(WbCampaignSettingsEditor editor)
    {
        // Exactly one badge shows: active when not paused, paused otherwise.
        ActiveStatusBadge.Visibility = editor.IsPaused
            ? Microsoft.UI.Xaml.Visibility.Collapsed
            : Microsoft.UI.Xaml.Visibility.Visible;
        PausedStatusBadge.Visibility = editor.IsPaused
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    public async Task SaveCampaignRulesAsync()
    {
        if (_viewModel is null || DataContext is not WbCampaignSettingsEditor editor)
        {
            return;
        }

        await _viewModel.SaveCampaignAdvancedRulesAsync(editor.Metrics);
    }

    private void RemoveProductButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Needs both an editor context and a selected product row, otherwise the click does
        // nothing.
        if (DataContext is WbCampaignSettingsEditor editor && CampaignProductsList.SelectedItem is WbCampaignProductEditorRow row)
        {
            editor.RemoveProduct(row.NmId);
        }
    }

    private void AddProductButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        (DataContext as WbCampaignSettingsEditor)?.AddSelectedProduct();
    }

    private async void SaveSettingsButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_viewModel is null || DataContext is not WbCampaignSettingsEditor editor)
        {
            return;
        }

        try
        {
            // Cleared first so an earlier message is not left showing during the save.
            SettingsStatusText.Text = "";
            await _viewModel.SaveCampaignSettingsAsync(editor);
            SettingsStatusText.Text = _viewModel.AnalyticsStatus;
        }
        catch (System.Exception exception)
        {
            SettingsStatusText.Text = exception.Message;
        }
    }
}
