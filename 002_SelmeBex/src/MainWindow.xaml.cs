/*
 * The main window maps navigation tags to page factories and builds each page on first visit, then
 * caches it. The comparison, profitability and operational view models are created lazily and
 * shared by the pages that take them. The constructor builds the menu, subscribes to the access,
 * onboarding, update and sync view models and to static and service events, and creates the tray
 * icon. UpdateAccessState is the central refresh. It re-renders the info bars and onboarding panel
 * and decides whether the pane shows and which page is open. Dialogs pass through a _dialogOpen
 * flag so only one opens at a time. Close hides the window to the tray unless exit was requested,
 * and Closed unsubscribes everything and disposes the tray and created view models.
 */
using System.ComponentModel;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelmeBex.Controls;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Security;
using SelmeBex.Pages;
using SelmeBex.Services;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.Security;
using SelmeBex.Services.Updates;
using SelmeBex.ViewModels;
using WinRT.Interop;

namespace SelmeBex;

/// <summary>
/// Главное окно: меню разделов, баннеры лицензии, обновления и первого запуска. Каждая страница
/// создаётся своей фабрикой при первом открытии и дальше переиспользуется.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The settings page opens even while the application is not yet usable, and it is the fallback
    /// when every menu item is hidden.
    /// </summary>
    private const string SettingsTag = "settings";

    /// <summary>
    /// Tag to factory. Tags without an entry, such as the dialog items, never produce a page.
    /// </summary>
    private readonly Dictionary<string, Func<Page>> _pageFactories;
    /// <summary>
    /// Pages built so far. A page is created once and reused on every later visit.
    /// </summary>
    private readonly Dictionary<string, Page> _pages = new(StringComparer.Ordinal);
    private readonly Func<MarketplaceComparisonViewModel> _createComparisonViewModel;
    private readonly Func<ProfitabilityViewModel> _createProfitabilityViewModel;
    private readonly Func<Window, OperationalViewModel> _createOperationalViewModel;
    private readonly Func<FeedbackDialog> _createFeedbackDialog;
    private readonly Func<LicenseDialog> _createLicenseDialog;
    private readonly Func<AppUpdateDialog> _createUpdateDialog;
    private readonly LicenseAccessViewModel _access;
    private readonly OnboardingViewModel _onboarding;
    private readonly AppUpdateViewModel _updates;
    private readonly WbApiRefreshService _wbUpdates;
    private readonly OzonApiRefreshService _ozonUpdates;
    private readonly TokenVaultService _tokenVault;
    private readonly OzonApiKeyExpirationService _ozonKeyExpiration;
    private readonly NavigationMenuVisibilityService _menuVisibility;
    private readonly InitialStoreSyncProgressViewModel _initialStoreSyncProgress;
    private readonly AppReleaseNotesService _releaseNotes;
    private readonly Action<string, string> _notify;
    private readonly SystemTrayService? _tray;
    /// <summary>
    /// Stays null until first use. The refresh handlers below feed only the view models that
    /// already exist.
    /// </summary>
    private MarketplaceComparisonViewModel? _comparison;
    private ProfitabilityViewModel? _profitability;
    private OperationalViewModel? _operational;
    /// <summary>
    /// Null means no page is shown. UpdateAccessState then opens the first menu page once the
    /// application becomes usable.
    /// </summary>
    private string? _currentTag;
    private bool _dialogOpen;
    /// <summary>
    /// Lets AppWindow_Closing allow a real close instead of hiding to the tray.
    /// </summary>
    private bool _exitRequested;
    private bool _trayNoticeShown;
    /// <summary>
    /// Set when the user closes the key bar. It is cleared only by Stores_Changed, so data
    /// refreshes keep the bar closed.
    /// </summary>
    private bool _keyWarningsDismissed;

    public MainWindow(
        Func<PricePromotionPage> createPricePromotionPage,
        Func<ProfitabilityViewModel> createProfitabilityViewModel,
        Func<SettingsPage> createSettingsPage,
        Func<FeedbackDialog> createFeedbackDialog,
        Func<LicenseDialog> createLicenseDialog,
        LicenseAccessViewModel licenseAccess,
        OnboardingViewModel onboarding,
        AppUpdateViewModel updates,
        Func<AppUpdateDialog> createUpdateDialog,
        Func<Window, AutoAdsPage> createAutoAdsPage,
        Func<MarketplaceComparisonViewModel> createComparisonViewModel,
        Func<MarketplaceComparisonViewModel, BusinessDashboardPage> createDashboardPage,
        Func<ProfitAndLossPage> createProfitAndLossPage,
        Func<MarketplaceComparisonViewModel, ProfitabilityPage> createProfitabilityPage,
        Func<CostsPage> createCostsPage,
        Func<SupplyExcelPage> createSupplyExcelPage,
        Func<OperationalViewModel, ProfitabilityViewModel, OperationalPage> createOperationalPage,
        Func<Window, OperationalViewModel> createOperationalViewModel,
        Func<CalculatorPage> createCalculatorPage,
        WbApiRefreshService wbUpdates,
        OzonApiRefreshService ozonUpdates,
        MarketplaceProductCatalogService productCatalog,
        TokenVaultService tokenVault,
        OzonApiKeyExpirationService ozonKeyExpiration,
        NavigationMenuVisibilityService menuVisibility,
        InitialStoreSyncProgressViewModel initialStoreSyncProgress,
        AppReleaseNotesService releaseNotes,
        Func<nint, string, Action, SystemTrayService> createTray,
        Action<string, string> notify)
    {
        _createComparisonViewModel = createComparisonViewModel;
        _createProfitabilityViewModel = createProfitabilityViewModel;
        _createOperationalViewModel = createOperationalViewModel;
        _createFeedbackDialog = createFeedbackDialog;
        _createLicenseDialog = createLicenseDialog;
        _createUpdateDialog = createUpdateDialog;
        _access = licenseAccess;
        _onboarding = onboarding;
        _updates = updates;
        _wbUpdates = wbUpdates;
        _ozonUpdates = ozonUpdates;
        _tokenVault = tokenVault;
        _ozonKeyExpiration = ozonKeyExpiration;
        _menuVisibility = menuVisibility;
        _initialStoreSyncProgress = initialStoreSyncProgress;
        _releaseNotes = releaseNotes;
        _notify = notify;
        // "home" and "analytics" receive the same Comparison instance. "operational" creates the
        // shared operational view model on first use and also receives the shared Profitability.
        _pageFactories = new(StringComparer.Ordinal)
        {
            ["home"] = () => createDashboardPage(Comparison),
            ["profit-and-loss"] = createProfitAndLossPage,
            ["analytics"] = () => createProfitabilityPage(Comparison),
            ["costs"] = createCostsPage,
            ["price-promotions"] = createPricePromotionPage,
            ["operational"] = () => createOperationalPage(_operational ??= _createOperationalViewModel(this), Profitability),
            ["excel"] = createSupplyExcelPage,
            ["bidder"] = () => createAutoAdsPage(this),
            ["calculators"] = createCalculatorPage,
            [SettingsTag] = createSettingsPage,
        };

        InitializeComponent();
        Title = "SytaBex";

        SyncProgress.DataContext = initialStoreSyncProgress;
        // Built before the subscriptions so the first UpdateAccessState has menu items to choose
        // from.
        BuildMenu();
        _access.PropertyChanged += AccessState_Changed;
        _onboarding.PropertyChanged += AccessState_Changed;
        _updates.PropertyChanged += AccessState_Changed;
        _initialStoreSyncProgress.PropertyChanged += SyncProgress_Changed;
        _menuVisibility.Changed += MenuVisibility_Changed;
        AppThemeService.ThemeChanged += AppTheme_Changed;
        StoreCatalogService.StoresChanged += Stores_Changed;
        _wbUpdates.DataRefreshed += WbData_Refreshed;
        _ozonUpdates.DataRefreshed += OzonData_Refreshed;
        RootGrid.Loaded += RootGrid_Loaded;
        // Closing can be cancelled to hide to the tray. Closed runs only on a real close.
        AppWindow.Closing += AppWindow_Closing;
        Closed += MainWindow_Closed;

        // The tray gets the window handle, the icon path and ExitApplication as its exit action.
        _tray = createTray(WindowNative.GetWindowHandle(this), Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"), ExitApplication);
        UpdateSyncProgress();
        UpdateAccessState();
        // Runs without being awaited. The key bar fills in when the checks finish.
        _ = UpdateKeyWarningsAsync();
    }

    /// <summary>Значок в трее добавлен: окно можно скрывать вместо закрытия.</summary>
    public bool IsSystemTrayAvailable => _tray?.IsAvailable == true;

    private MarketplaceComparisonViewModel Comparison => _comparison ??= _createComparisonViewModel();

    private ProfitabilityViewModel Profitability => _profitability ??= _createProfitabilityViewModel();

    /// <summary>
    /// Any preference other than Light gives the dark theme.
    /// </summary>
    public void ApplyTheme(AppThemePreference theme) =>
        RootGrid.RequestedTheme = theme == AppThemePreference.Light ? ElementTheme.Light : ElementTheme.Dark;

    /// <summary>
    /// Only MenuItems are rebuilt, in the order the visibility service returns, with hidden tags
    /// skipped. Footer items are left as they are.
    /// </summary>
    private void BuildMenu()
    {
        var hidden = _menuVisibility.GetHiddenTags();
        NavView.MenuItems.Clear();
        foreach (var tag in _menuVisibility.GetOrderedTags(NavigationSectionCatalog.Tags))
        {
            if (!hidden.Contains(tag))
                NavView.MenuItems.Add(new NavigationViewItem { Content = NavigationSectionCatalog.TitleFor(tag), Tag = tag });
        }
    }

    private void ShowPage(string tag)
    {
        // Unknown tags return silently.
        if (!_pageFactories.TryGetValue(tag, out var factory))
            return;
        if (!_pages.TryGetValue(tag, out var page))
            _pages[tag] = page = factory();
        _currentTag = tag;
        NavView.Content = page;
        // The search includes footer items so they can be highlighted too. If the tag has no
        // visible item, the selection becomes null.
        NavView.SelectedItem = NavView.MenuItems.Concat(NavView.FooterMenuItems)
            .OfType<NavigationViewItem>()
            .FirstOrDefault(item => Equals(item.Tag, tag));
    }

    private void ShowFirstPage()
    {
        // When every section is hidden, settings is shown instead.
        if (NavView.MenuItems.OfType<NavigationViewItem>().FirstOrDefault()?.Tag is string tag)
            ShowPage(tag);
        else
            ShowPage(SettingsTag);
    }

    /// <summary>
    /// Пока первый запуск не завершён или доступ закрыт, меню скрыто и открыт только шаг настройки.
    /// </summary>
    private void UpdateAccessState()
    {
        LicenseInfoBar.Title = _access.Heading;
        LicenseInfoBar.Message = _access.Message;
        LicenseInfoBar.IsOpen = _access.IsBlocked;
        LicenseRetryButton.IsEnabled = _access.CanRetry;

        UpdateInfoBar.Title = _updates.Title;
        UpdateInfoBar.Message = _updates.Message;
        UpdateInfoBar.IsOpen = _updates.IsBlocked;
        UpdatesItem.Content = _updates.TitleBarLabel;

        OnboardingPanel.Visibility = _onboarding.IsPending ? Visibility.Visible : Visibility.Collapsed;
        OnboardingStepText.Text = _onboarding.StepTitle;
        OnboardingHintText.Text = _onboarding.Hint;
        OnboardingErrorText.Text = _onboarding.Error;
        OnboardingEditorButton.Content = _onboarding.EditorLabel;
        OnboardingEditorButton.IsEnabled = _onboarding.CanAccessSetup;
        OnboardingContinueButton.Content = _onboarding.ContinueLabel;
        OnboardingContinueButton.IsEnabled = _onboarding.CanContinue;

        NavView.IsPaneVisible = _onboarding.CanUseApplication;
        // An already open page is kept, and only an empty window gets the first page.
        if (_onboarding.CanUseApplication)
        {
            if (_currentTag is null)
                ShowFirstPage();
        }
        else if (_onboarding.IsPending && _onboarding.CanAccessSetup)
        {
            // During setup only the costs or settings step is shown, depending on the onboarding
            // view model.
            ShowPage(_onboarding.ShowCosts ? "costs" : SettingsTag);
        }
        else
        {
            // Access is closed: the content is cleared, and the null tag makes the first page open
            // once access returns.
            _currentTag = null;
            NavView.Content = null;
        }

        // Before the window is shown there is no XamlRoot for a dialog; the prompt then waits.
        if (RootGrid.XamlRoot is not null && _access.TryTakePaymentPrompt())
            _ = ShowLicenseDialogAsync(paymentPrompt: true);
    }

    /// <summary>
    /// SyncProgress_Changed keeps this in step with the view model afterwards.
    /// </summary>
    private void UpdateSyncProgress() => SyncProgress.Visibility = _initialStoreSyncProgress.Visibility;

    /// <summary>
    /// Lists stores whose key is missing, invalid, expired or about to expire; for Ozon the expiry
    /// is the one Ozon reported during synchronization.
    /// </summary>
    private async Task UpdateKeyWarningsAsync()
    {
        var problems = new List<string>();
        foreach (var store in StoreCatalogService.GetStores())
        {
            // The stored key is checked first. The Ozon expiry date is read only when that check
            // finds no problem, so each store adds at most one line.
            var status = StoreApiKeyStatusPolicy.Evaluate(store.Marketplace, _tokenVault.Load(store.Id), store.ClientId);
            if (status.IsWarning || status.IsCritical)
                problems.Add($"{store.Name}: {status.Text}");
            else if (store.Marketplace == MarketplaceKind.Ozon
                     && await _ozonKeyExpiration.ReadExpirationAsync(store.Id) is { } expiresAt
                     && WbTokenInspector.GetExpirationWarning(expiresAt) != WbTokenExpirationWarning.None)
                problems.Add(expiresAt <= DateTimeOffset.Now
                    ? $"{store.Name}: API-Key Ozon просрочен {expiresAt.ToLocalTime():dd.MM.yyyy}. Данные не собираются."
                    : $"{store.Name}: API-Key Ozon истекает {expiresAt.ToLocalTime():dd.MM.yyyy}. Обновите ключ заранее.");
        }
        // An empty list clears the message, and the bar then stays closed.
        KeyInfoBar.Message = string.Join(Environment.NewLine, problems);
        KeyInfoBar.IsOpen = problems.Count > 0 && !_keyWarningsDismissed;
    }

    /// <summary>
    /// Returns true only when the dialog was actually shown. It returns false while another dialog
    /// is up or before the window has a XamlRoot.
    /// </summary>
    private async Task<bool> ShowDialogAsync(ContentDialog dialog)
    {
        // WinUI shows one ContentDialog at a time; a second request while one is open is dropped.
        if (_dialogOpen || RootGrid.XamlRoot is null)
            return false;
        _dialogOpen = true;
        try
        {
            dialog.XamlRoot = RootGrid.XamlRoot;
            // The dialog takes the root's actual theme so it matches the window's chosen theme.
            dialog.RequestedTheme = RootGrid.ActualTheme;
            await dialog.ShowAsync();
            return true;
        }
        finally
        {
            // Cleared even when ShowAsync throws, so later dialogs are not blocked for good.
            _dialogOpen = false;
        }
    }

    private async Task ShowLicenseDialogAsync(bool paymentPrompt = false)
    {
        // Access is rechecked after the dialog closes, however it was closed.
        if (await ShowDialogAsync(_createLicenseDialog()))
            await _access.CheckAsync();
        // Another dialog is open (the release notes after an update): the prompt waits for the next access update.
        else if (paymentPrompt)
            _access.DeferPaymentPrompt();
    }

    private async Task ShowUpdateDialogAsync()
    {
        var dialog = _createUpdateDialog();
        // The updater replaces the files and starts the new version, so this process ends.
        if (await ShowDialogAsync(dialog) && dialog.InstallerStarted)
            ExitApplication();
    }

    /// <summary>
    /// The feedback dialog opens through its own ShowFeedbackAsync, so this method repeats the
    /// guard and flag handling of ShowDialogAsync.
    /// </summary>
    private async Task ShowFeedbackDialogAsync()
    {
        if (_dialogOpen || RootGrid.XamlRoot is null)
            return;
        var dialog = _createFeedbackDialog();
        dialog.XamlRoot = RootGrid.XamlRoot;
        dialog.RequestedTheme = RootGrid.ActualTheme;
        _dialogOpen = true;
        try
        {
            await dialog.ShowFeedbackAsync();
        }
        finally
        {
            _dialogOpen = false;
        }
    }

    private async Task ShowReleaseNotesAsync()
    {
        // Without pending notes no dialog is built.
        if (_releaseNotes.GetPending() is not { } notes)
            return;
        var dialog = new ContentDialog
        {
            Title = $"Что нового в версии {notes.Version}",
            Content = new TextBlock
            {
                Text = string.Join(Environment.NewLine, notes.Changes.Select(change => "• " + change)),
                TextWrapping = TextWrapping.Wrap,
            },
            CloseButtonText = "Понятно",
        };
        // MarkShown is called only when the dialog was really displayed.
        if (await ShowDialogAsync(dialog))
            _releaseNotes.MarkShown(notes);
    }

    private void ExitApplication()
    {
        // Set before Close so AppWindow_Closing lets this close through.
        _exitRequested = true;
        Close();
    }

    private async void NavView_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        // The feedback, updates and license items open dialogs and leave the current page as it
        // is.
        switch (args.InvokedItemContainer?.Tag as string)
        {
            case "feedback":
                await ShowFeedbackDialogAsync();
                break;
            case "updates":
                await ShowUpdateDialogAsync();
                break;
            case "license":
                await ShowLicenseDialogAsync();
                break;
            // Other tags navigate only once the application is usable, except settings, which
            // always opens. A null tag matches no case.
            case { } tag when _onboarding.CanUseApplication || tag == SettingsTag:
                ShowPage(tag);
                break;
        }
    }

    private async void LicenseButton_Click(object sender, RoutedEventArgs e) => await ShowLicenseDialogAsync();

    private async void LicenseRetryButton_Click(object sender, RoutedEventArgs e) => await _access.CheckAsync();

    private async void UpdateButton_Click(object sender, RoutedEventArgs e) => await ShowUpdateDialogAsync();

    private void KeySettingsButton_Click(object sender, RoutedEventArgs e) => ShowPage(SettingsTag);

    /// <summary>
    /// Keeps the bar closed across later refreshes until the store list changes.
    /// </summary>
    private void KeyInfoBar_Closed(InfoBar sender, InfoBarClosedEventArgs args) => _keyWarningsDismissed = true;

    private void OnboardingEditorButton_Click(object sender, RoutedEventArgs e) =>
        ShowPage(_onboarding.ShowCosts ? "costs" : SettingsTag);

    private async void OnboardingContinueButton_Click(object sender, RoutedEventArgs e) => await _onboarding.ContinueAsync();

    /// <summary>
    /// Runs once. The release notes come first, then access is re-rendered now that a XamlRoot
    /// exists, so a waiting payment prompt can open after the notes close.
    /// </summary>
    private async void RootGrid_Loaded(object sender, RoutedEventArgs e)
    {
        RootGrid.Loaded -= RootGrid_Loaded;
        await ShowReleaseNotesAsync();
        UpdateAccessState();
    }

    private void AccessState_Changed(object? sender, PropertyChangedEventArgs e) => UpdateAccessState();

    private void SyncProgress_Changed(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name means everything changed.
        if (e.PropertyName is null or nameof(InitialStoreSyncProgressViewModel.Visibility))
            UpdateSyncProgress();
    }

    /// <summary>
    /// Runs on the UI thread. If the current section was just hidden, the first visible page opens,
    /// except for settings. Otherwise the current page is shown again so its item is reselected in
    /// the rebuilt menu.
    /// </summary>
    private void MenuVisibility_Changed(object? sender, EventArgs e) => DispatcherQueue.TryEnqueue(() =>
    {
        BuildMenu();
        if (_currentTag is { } tag && tag != SettingsTag && !NavView.MenuItems.OfType<NavigationViewItem>().Any(item => Equals(item.Tag, tag)))
            ShowFirstPage();
        else if (_currentTag is { } current)
            ShowPage(current);
    });

    private void AppTheme_Changed(AppThemePreference theme) => DispatcherQueue.TryEnqueue(() => ApplyTheme(theme));

    private void Stores_Changed(object? sender, EventArgs e) => DispatcherQueue.TryEnqueue(() =>
    {
        // A changed store list brings dismissed key warnings back.
        _keyWarningsDismissed = false;
        _ = UpdateKeyWarningsAsync();
    });

    /// <summary>The refreshed snapshot goes to the view models of pages already built.</summary>
    private void WbData_Refreshed(object? sender, WbApiRefreshEventArgs e) =>
        DispatcherQueue.TryEnqueue(() =>
        {
            _ = UpdateKeyWarningsAsync();
            // Only view models of pages or objects already built get the snapshot. Pages not yet
            // opened load their data when created.
            if (_profitability is { } profitability) _ = profitability.ApplyAutomaticSnapshotAsync(e.Snapshot);
            if (_pages.GetValueOrDefault("excel") is SupplyExcelPage supply) _ = supply.ViewModel.ApplyAutomaticSnapshotAsync(e.Snapshot);
            if (_pages.GetValueOrDefault("bidder") is AutoAdsPage ads) _ = ads.ViewModel.ApplyAutomaticSnapshotAsync(e.Snapshot);
        });

    /// <summary>
    /// Queues the work and returns a completed task at once, so the refresh service does not wait
    /// for the UI.
    /// </summary>
    private Task OzonData_Refreshed(object sender, OzonApiRefreshEventArgs e)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            _ = UpdateKeyWarningsAsync();
            // Only the profitability view model reacts to an Ozon refresh, and it gets the store
            // id rather than the snapshot.
            if (_profitability is { } profitability) _ = profitability.ApplyAutomaticOzonRefreshAsync(e.Snapshot.StoreId);
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// With a tray icon the close button hides the window; the app keeps syncing until «Выход».
    /// </summary>
    private void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // A requested exit, or no tray icon, lets the window close normally.
        if (_exitRequested || !IsSystemTrayAvailable)
            return;
        args.Cancel = true;
        sender.Hide();
        // The background notice is shown only the first time the window hides.
        if (!_trayNoticeShown)
        {
            _trayNoticeShown = true;
            _notify("SytaBex работает в фоне", "Приложение свёрнуто в область уведомлений. Для выхода выберите «Выход» в меню значка.");
        }
    }

    private void MainWindow_Closed(object sender, WindowEventArgs args)
    {
        // Static and service events hold references to this window. Unsubscribing lets a closed
        // window go and stops it from reacting.
        _access.PropertyChanged -= AccessState_Changed;
        _onboarding.PropertyChanged -= AccessState_Changed;
        _updates.PropertyChanged -= AccessState_Changed;
        _initialStoreSyncProgress.PropertyChanged -= SyncProgress_Changed;
        _menuVisibility.Changed -= MenuVisibility_Changed;
        AppThemeService.ThemeChanged -= AppTheme_Changed;
        StoreCatalogService.StoresChanged -= Stores_Changed;
        _wbUpdates.DataRefreshed -= WbData_Refreshed;
        _ozonUpdates.DataRefreshed -= OzonData_Refreshed;
        _tray?.Dispose();
        // Only view models that were created and implement IDisposable are disposed. OfType drops
        // the nulls.
        foreach (var disposable in new object?[] { _comparison, _profitability, _operational }.OfType<IDisposable>())
            disposable.Dispose();
    }
}
