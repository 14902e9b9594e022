/*
 * A user control whose bindings resolve against the store-selection view model passed to
 * SetViewModel, which installs it as the DataContext.
 */
using SelmeBex.ViewModels;
using Microsoft.UI.Xaml.Controls;

namespace SelmeBex.Pages
{
    public sealed partial class AdvertisingStoreFilterControl : UserControl
    {
        public AdvertisingStoreFilterControl()
        {
            InitializeComponent();
        }

        public void SetViewModel(AdvertisingStoreSelectionViewModel viewModel)
        {
            DataContext = viewModel;
        }
    }
}
