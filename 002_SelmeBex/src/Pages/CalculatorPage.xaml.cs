/*
 * Hosts two unit-economics calculators, one for Wildberries and one for Ozon, plus a list of saved
 * calculations, and radio buttons choose which of the three panels is visible. On first load the
 * page applies store taxation to both calculators, then loads the history, categories, storage
 * tariffs and acquiring settings. Saving snapshots both calculators into one entry, then either
 * updates the opened entry in place or saves a new or re-keyed one. Opening an entry raises
 * CalculationApplyRequested, and ApplyHistoryEntry pushes that entry back into both view models
 * and the category search boxes.
 */
using SelmeBex.Controls;
using SelmeBex.Domain;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.UnitEconomics;
using SelmeBex.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace SelmeBex.Pages;

public sealed partial class CalculatorPage : Page, IDisposable
{
    /// <summary>
    /// Keeps the Loaded handler's loading to a single run, even if Loaded fires again.
    /// </summary>
    private bool _categoriesRequested;
    /// <summary>
    /// True only while the save dialog is being awaited; the finally block resets it on cancel and
    /// on exceptions.
    /// </summary>
    private bool _isSaveDialogOpen;

    public CalculatorPage(
        WbUnitCalculatorViewModel wbViewModel,
        OzonUnitCalculatorViewModel ozonViewModel,
        CalculatorHistoryViewModel historyViewModel)
    {
        // The view models are assigned before InitializeComponent, so they are set by the time the
        // markup is built.
        Wb = wbViewModel;
        Ozon = ozonViewModel;
        History = historyViewModel;

        InitializeComponent();
        // Dispose removes this subscription.
        History.CalculationApplyRequested += ApplyHistoryEntry;

        Loaded += async (_, _) =>
        {
            if (_categoriesRequested)
            {
                return;
            }

            // The flag is set before the first await, so a Loaded event raised mid-load returns
            // early instead of starting a second load.
            _categoriesRequested = true;
            Wb.ApplyStoreTaxation();
            Ozon.ApplyStoreTaxation();
            // Each load starts only after the previous one finishes, and ConfigureAwait(true)
            // resumes on the UI thread where the view models are used.
            await History.LoadAsync().ConfigureAwait(true);
            await Wb.LoadCategoriesAsync().ConfigureAwait(true);
            await Wb.LoadStorageTariffsAsync().ConfigureAwait(true);
            await Ozon.LoadCategoriesAsync().ConfigureAwait(true);
            await Wb.LoadAcquiringFromStoreAsync().ConfigureAwait(true);
        };
    }

    public WbUnitCalculatorViewModel Wb { get; }

    public OzonUnitCalculatorViewModel Ozon { get; }

    public CalculatorHistoryViewModel History { get; }

    private void RootScroll_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Acts only when a TextBox has focus, so that clicking empty scroll area takes focus away
        // from the box.
        if (FocusManager.GetFocusedElement(XamlRoot) is not TextBox)
        {
            return;
        }

        // The scroll viewer is a tab stop only for this call, so that Focus can succeed; it is
        // then restored.
        RootScroll.IsTabStop = true;
        var moved = RootScroll.Focus(FocusState.Programmatic);
        RootScroll.IsTabStop = false;

        if (!moved)
        {
            // If focus could not be taken, it moves to the next focusable element instead.
            FocusManager.TryMoveFocus(FocusNavigationDirection.Next);
        }
    }

    private void MarketplaceRadio_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is still loading, before these named elements exist.
        if (WbPanel is null || OzonPanel is null || HistoryPanel is null || SaveCalculationButton is null)
        {
            return;
        }

        var wbSelected = sender == WbRadio;
        var ozonSelected = sender == OzonRadio;
        WbPanel.Visibility = wbSelected ? Visibility.Visible : Visibility.Collapsed;
        OzonPanel.Visibility = ozonSelected ? Visibility.Visible : Visibility.Collapsed;
        // Any other sender, such as the history radio, shows history and hides the save button.
        HistoryPanel.Visibility = wbSelected || ozonSelected ? Visibility.Collapsed : Visibility.Visible;
        SaveCalculationButton.Visibility = wbSelected || ozonSelected ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void SaveCalculationButton_Click(object sender, RoutedEventArgs e)
    {
        var preferOzon = OzonRadio.IsChecked == true;
        MarketplaceKind initialMarketplace;
        string initialName;
        string initialDescription;
        // An opened entry seeds the dialog with its own marketplace, name and description.
        // Otherwise Ozon is used if its radio is checked, and Wildberries in all other cases.
        if (History.OpenedCalculation is { } opened)
        {
            initialMarketplace = opened.MarketplaceKind;
            initialName = opened.Name;
            initialDescription = opened.Description;
        }
        else
        {
            initialMarketplace = preferOzon ? MarketplaceKind.Ozon : MarketplaceKind.Wildberries;
            initialName = string.Empty;
            initialDescription = string.Empty;
        }

        _isSaveDialogOpen = true;
        // Each time the dialog switches marketplace, both calculators' current inputs are cloned
        // for that marketplace and held as the history draft.
        Action<MarketplaceKind>? marketplaceChanged = kind =>
        {
            var cloned = MarketplaceCalculatorCloneMapping.CloneForMarketplace(
                kind,
                CreateSaveSnapshot(),
                WbCategorySearch.Text,
                OzonCategorySearch.Text);
            History.SetDraftForm(cloned);
        };

        try
        {
            var result = await CalculationSaveDialogHost.ShowAsync(
                XamlRoot,
                initialName,
                initialDescription,
                initialMarketplace,
                marketplaceChanged).ConfigureAwait(true);
            // A null result means the dialog was cancelled.
            if (result is null)
            {
                return;
            }

            var editingEntryId = History.OpenedCalculation?.Id;
            // Ordinal comparison of trimmed values, with a null description counted as empty. For
            // example, "Mug " matches an opened "Mug", but "mug" does not.
            var unchanged = editingEntryId is not null
                && string.Equals(result.Name.Trim(), History.OpenedCalculation!.Name.Trim(), StringComparison.Ordinal)
                && string.Equals(
                    (result.Description ?? string.Empty).Trim(),
                    (History.OpenedCalculation.Description ?? string.Empty).Trim(),
                    StringComparison.Ordinal)
                && result.Marketplace == History.OpenedCalculation.MarketplaceKind;

            if (unchanged)
            {
                // With nothing changed, the opened entry takes the current editor form and keeps
                // its name, description and marketplace.
                await History.ApplyEditorFormToOpenedAsync().ConfigureAwait(true);
            }
            else
            {
                var cloned = MarketplaceCalculatorCloneMapping.CloneForMarketplace(
                    result.Marketplace,
                    CreateSaveSnapshot(),
                    WbCategorySearch.Text,
                    OzonCategorySearch.Text);
                // A null editingEntryId saves a new entry; so does a name other than the opened entry's.
                await History.SaveAsync(cloned with
                {
                    Id = editingEntryId ?? cloned.Id,
                    Name = result.Name.Trim(),
                    Description = result.Description.Trim(),
                }).ConfigureAwait(true);
            }

            // The saved entry is the opened one now; the pane confirms the save.
            UpdateHeader();
            // Opens the split view pane.
            RootSplitView.IsPaneOpen = true;
        }
        finally
        {
            _isSaveDialogOpen = false;
        }
    }

    /// <summary>
    /// Both calculators' current inputs in one entry.
    /// </summary>
    private CalculatorSavedCalculation CreateSaveSnapshot() =>
        Ozon.CaptureState(Wb.CaptureState(new CalculatorSavedCalculation()));

    private void HistoryEntry_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's DataContext is the list item; a click from any other element is
        // ignored.
        if ((sender as FrameworkElement)?.DataContext is CalculatorSavedCalculation entry)
        {
            History.Open(entry);
        }
    }

    private async void HistoryDelete_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is CalculatorSavedCalculation entry)
        {
            await History.DeleteAsync(entry).ConfigureAwait(true);
            // The header is refreshed after the awaited delete, so it shows the history state that
            // follows the delete.
            UpdateHeader();
        }
    }

    private void BackToHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the opened entry restores the default header. Checking HistoryRadio then fires
        // MarketplaceRadio_Checked, which shows the history panel.
        History.CloseOpened();
        UpdateHeader();
        HistoryRadio.IsChecked = true;
    }

    /// <summary>
    /// When no entry is open, the header shows the default title, hides the back button and hides
    /// the subtitle.
    /// </summary>
    private void UpdateHeader()
    {
        var open = History.OpenedCalculation;
        BackToHistoryButton.Visibility = open is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        HeaderTitle.Text = open?.Name ?? "Калькулятор юнит-экономики товара";
        HeaderSubtitle.Visibility = open is null ? Visibility.Collapsed : Visibility.Visible;
        HeaderSubtitle.Text = open?.Summary ?? string.Empty;
    }

    private void ApplyHistoryEntry(CalculatorSavedCalculation entry)
    {
        // Both view models read the same entry, because a saved entry holds both calculators'
        // inputs.
        Wb.ApplyState(entry);
        Ozon.ApplyState(entry);
        // These text changes are programmatic, so the TextChanged handlers below do not refilter
        // suggestions for them.
        WbCategorySearch.Text = entry.WbCategoryName;
        OzonCategorySearch.Text = entry.OzonCategoryName;

        UpdateHeader();

        // An index of 1 selects Ozon, and any other value selects Wildberries. Setting the radio
        // fires MarketplaceRadio_Checked, which switches the panels.
        if (entry.ActiveMarketplaceIndex == 1)
        {
            OzonRadio.IsChecked = true;
        }
        else
        {
            WbRadio.IsChecked = true;
        }
    }

    private void WbCategorySearch_TextChanged(
        AutoSuggestBox sender,
        AutoSuggestBoxTextChangedEventArgs args)
    {
        // Only typing refilters the suggestions; changes made by code or by choosing a suggestion
        // leave them as they are.
        if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
        {
            Wb.UpdateCategorySuggestions(sender.Text);
        }
    }

    private void WbCategorySearch_SuggestionChosen(
        AutoSuggestBox sender,
        AutoSuggestBoxSuggestionChosenEventArgs args)
    {
        // Selected items of any other type are ignored.
        if (args.SelectedItem is WbCategoryCommission category)
        {
            Wb.SelectedCategory = category;
        }
    }

    private void OzonCategorySearch_TextChanged(
        AutoSuggestBox sender,
        AutoSuggestBoxTextChangedEventArgs args)
    {
        if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
        {
            Ozon.UpdateCategorySuggestions(sender.Text);
        }
    }

    private void OzonCategorySearch_SuggestionChosen(
        AutoSuggestBox sender,
        AutoSuggestBoxSuggestionChosenEventArgs args)
    {
        if (args.SelectedItem is OzonCategoryCommission category)
        {
            Ozon.SelectedCategory = category;
        }
    }

    public void Dispose()
    {
        // Unsubscribes from History and disposes the two calculator view models; History itself is
        // not disposed here.
        History.CalculationApplyRequested -= ApplyHistoryEntry;
        Wb.Dispose();
        Ozon.Dispose();
    }
}
