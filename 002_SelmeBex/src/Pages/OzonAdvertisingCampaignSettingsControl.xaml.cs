/*
 * Sets up a settings panel for an Ozon advertising campaign, bound to an editor view model. The
 * order-type panel appears only for order promotions, and the selected-products panel only when
 * the first order kind is chosen; combo box changes keep it in sync, and callers can show an error
 * message.
 */
using SelmeBex.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SelmeBex.Pages
{
    public sealed partial class OzonAdvertisingCampaignSettingsControl : UserControl
    {
        public OzonAdvertisingCampaignSettingsControl(OzonAdvertisingControlEditor editor)
        {
            InitializeComponent();
            DataContext = editor;
            OrderTypePanel.Visibility = editor.IsOrderPromotion ? Visibility.Visible : Visibility.Collapsed;
            // Order kind index 0 is the one that needs the product list.
            SelectedProductsPanel.Visibility = editor.IsOrderPromotion && editor.OrderKindIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OrderKindComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The handler can run while the XAML is still loading, before this panel field is set.
            if (SelectedProductsPanel != null)
            {
                SelectedProductsPanel.Visibility = OrderKindComboBox.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public void ShowError(string message)
        {
            ErrorText.Text = message;
        }
    }
}
