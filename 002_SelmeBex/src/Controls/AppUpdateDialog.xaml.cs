/*
 * Hosts the app update view model: the check button runs its check, and the install button hides
 * the dialog and sets InstallerStarted only when ActAsync reports success.
 */
using Microsoft.UI.Xaml;
using SelmeBex.ViewModels;

namespace SelmeBex.Controls;

public sealed partial class AppUpdateDialog
{
    public AppUpdateViewModel ViewModel { get; }
    public bool InstallerStarted { get; private set; }

    public AppUpdateDialog(AppUpdateViewModel viewModel)
    {
        ViewModel = viewModel;
        InitializeComponent();
    }

    private async void Check_Click(object sender, RoutedEventArgs e) => await ViewModel.CheckAsync();

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // When ActAsync returns false, the dialog stays open and InstallerStarted keeps its
        // previous value.
        if (await ViewModel.ActAsync())
        {
            InstallerStarted = true;
            Hide();
        }
    }
}
