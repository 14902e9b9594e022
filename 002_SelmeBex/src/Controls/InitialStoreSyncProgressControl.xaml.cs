/*
 * Code-behind for the sync progress control. It passes each DataContext on to DetailsPanel, hides
 * DetailsFlyout when the control collapses, and lets the dismiss button clear the view model's
 * failure.
 */
using SelmeBex.ViewModels;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SelmeBex.Controls;

public sealed partial class InitialStoreSyncProgressControl : UserControl
{
    public InitialStoreSyncProgressControl()
    {
        InitializeComponent();
        // Keeps DetailsPanel bound to the same object as the control each time the DataContext
        // changes.
        DataContextChanged += (_, args) => DetailsPanel.DataContext = args.NewValue;
        RegisterPropertyChangedCallback(VisibilityProperty, OnVisibilityChanged);
    }

    private void DismissFailureButton_Click(object sender, RoutedEventArgs e)
    {
        // The flyout is hidden first, then the failure is dismissed only if the DataContext is the
        // expected view model type.
        DetailsFlyout.Hide();
        if (DataContext is InitialStoreSyncProgressViewModel viewModel)
        {
            viewModel.DismissFailure();
        }
    }

    private void OnVisibilityChanged(DependencyObject sender, DependencyProperty property)
    {
        // The callback runs on every Visibility change, but only a change to Collapsed closes the
        // flyout.
        if (Visibility == Visibility.Collapsed)
        {
            DetailsFlyout.Hide();
        }
    }
}
