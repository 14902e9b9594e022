/*
 * Code-behind of a ContentDialog that forwards every button and the license selector to
 * LicenseViewModel and adds no logic of its own apart from the payment launch. All view-model
 * calls get the token of one CancellationTokenSource, so closing the dialog cancels whatever is
 * still running. For payment, the view model returns the page address and the system launcher
 * opens it. The result is read later by a separate call to CheckPaymentAsync.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelmeBex.ViewModels;

namespace SelmeBex.Controls;

/// <summary>
/// Вход по коду из письма, выбор лицензии, пробный период, промокод и оплата. Страница оплаты
/// открывается в браузере; её результат проверяется кнопкой «Проверить оплату».
/// </summary>
public sealed partial class LicenseDialog : ContentDialog
{
    /// <summary>
    /// Lives as long as the dialog. It is cancelled on Closed and never reset, so after closing
    /// every Token handed out is already cancelled.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    public LicenseDialog(LicenseViewModel viewModel)
    {
        ViewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        // Runs on each Opened event, so the view model is loaded again every time the same
        // instance is shown.
        Opened += async (_, _) => await ViewModel.InitializeAsync(_lifetime.Token);
        Closed += (_, _) => _lifetime.Cancel();
    }

    public LicenseViewModel ViewModel { get; }

    private CancellationToken Token => _lifetime.Token;

    private async void SendCodeButton_Click(object sender, RoutedEventArgs e) => await ViewModel.SendCodeAsync(Token);

    private async void VerifyButton_Click(object sender, RoutedEventArgs e) => await ViewModel.VerifyAsync(Token);

    private void ChangeEmailButton_Click(object sender, RoutedEventArgs e) => ViewModel.ChangeEmail();

    private async void LicenseSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only the first newly added item counts. A change that only removes the selection adds
        // nothing and is ignored.
        if (e.AddedItems.FirstOrDefault() is LicenseChoice choice)
            await ViewModel.SelectLicenseAsync(choice.Id, Token);
    }

    /// <summary>
    /// The dialog stays open when StartTrialAsync returns false.
    /// </summary>
    private async void TrialButton_Click(object sender, RoutedEventArgs e)
    {
        // During first-run setup a started trial moves straight on to the store step.
        if (await ViewModel.StartTrialAsync(Token))
            Hide();
    }

    private async void RebindButton_Click(object sender, RoutedEventArgs e) => await ViewModel.RebindAsync(Token);

    /// <summary>
    /// The string given to CreatePaymentAsync picks a new purchase ("new") or a renewal ("renew").
    /// </summary>
    private async void PayButton_Click(object sender, RoutedEventArgs e) => await OpenPaymentAsync("new");

    private async void RenewButton_Click(object sender, RoutedEventArgs e) => await OpenPaymentAsync("renew");

    private async void CheckPaymentButton_Click(object sender, RoutedEventArgs e) => await ViewModel.CheckPaymentAsync(Token);

    private async void RedeemPromoButton_Click(object sender, RoutedEventArgs e) => await ViewModel.RedeemPromoAsync(Token);

    private async void ReloadButton_Click(object sender, RoutedEventArgs e) => await ViewModel.ReloadAsync(Token);

    private async void LogoutButton_Click(object sender, RoutedEventArgs e) => await ViewModel.LogoutAsync(Token);

    private async Task OpenPaymentAsync(string kind)
    {
        // A null result ends the call here without opening anything.
        if (await ViewModel.CreatePaymentAsync(kind, Token) is not { } destination)
            return;
        // LaunchUriAsync returns false when no application opened the address. The message then
        // goes to the view model.
        if (!await Windows.System.Launcher.LaunchUriAsync(destination))
            ViewModel.PaymentViewError("Не удалось открыть страницу оплаты в браузере.");
    }
}
