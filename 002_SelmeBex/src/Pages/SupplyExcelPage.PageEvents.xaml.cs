/*
 * Code-behind event handlers for the supply Excel page that connect the view model's product grid,
 * the product token selector, the pricing inputs and keyboard shortcuts. Loading configures the
 * grid and subscribes to grid selection and pricing events, and unloading saves view state and
 * removes the same subscriptions. Grid selection changes flow into the token box and then into the
 * view model, while pricing edits are persisted to settings before the formula text is refreshed.
 */
using System.Diagnostics;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using SelmeBex.Controls.DataTable;
using SelmeBex.Domain.Help;
using SelmeBex.ViewModels;
using Windows.UI.Core;
using Selectors = SelmeBex.Helpers.DataTableSelectorSetup;

namespace SelmeBex.Pages;

public sealed partial class SupplyExcelPage : Page, IDisposable
{
    private void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel)
        {
            viewModel.ProductTable.ImminentGrid = ViewModel?.ProductTable.ImminentGrid;
            // The imminent grid is optional, so only the main grid is pinned unconditionally.
            viewModel.ProductTable.ImminentGrid?.PinColumnsTo(0, 4);
            viewModel.ProductTable.Grid.PinColumnsTo(0, 2);
            viewModel.ProductTable.Grid.SelectorOptions = new DataTableGridSelectorOptions
            {
                ToolTipText = "Выбрать строку, чтобы вывести в файл",
                HeaderToolTipText = "Выбрать все видимые строки, чтобы вывести в файл",
            };
            // These two subscriptions are undone in OnPageUnloaded; each load must be matched by
            // an unload, or a handler runs more than once per event.
            viewModel.ProductTable.Grid.SelectedRowsChanged += OnSelectionChanged;
            viewModel.PricingChanged += RefreshToolTips;

            _ = viewModel.Loaded;
            // If selector or sidebar profile setup throws, the exception is only logged, so the
            // page still opens with the grid unconfigured.
            try
            {
                Selectors.EnsureSidebarFilterSelector(viewModel.ProductTable.Grid);
                Selectors.ApplyScopeSelector(viewModel.ProductTable.Grid);
                viewModel.ProductTable.Grid.ApplySidebarProfile();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"SupplyExcelPage profile setup: {ex.Message}");
            }
        }
    }

    private void OnPageUnloaded(object sender, RoutedEventArgs e)
    {
        SaveViewState();
        if (ViewModel is { } viewModel)
        {
            viewModel.ProductTable.Grid.SelectedRowsChanged -= OnSelectionChanged;
            viewModel.PricingChanged -= RefreshToolTips;
        }
    }

    /// <summary>Тексты подсказок формул зависят от введённых дней — обновить их при любой правке.</summary>
    private void RefreshToolTips(object? sender, EventArgs e)
    {
        // The three input values are stored under the Supply scope and saved before the null
        // check, so they persist even without a view model.
        PricingSettings.Set(AppSettingsScope.Supply, "PurchaseDays", PurchaseDaysInput.Value);
        PricingSettings.Set(AppSettingsScope.Supply, "LeadTimeDays", LeadTimeDaysInput.Value);
        PricingSettings.Set(AppSettingsScope.Supply, "SafetyStockPercent", SafetyStockPercentInput.Value);
        PricingSettings.Save();

        if (ViewModel is null)
        {
            return;
        }

        FormulaDescriptionText.Text = ViewModel.FormulaDescription;
        ToolTipService.SetToolTip(FormulaDescriptionText, ViewModel.FormulaDescription);

        if (SearchBox is not null)
        {
            SearchBox.Text = ViewModel.ProductTable.Grid.SearchText;
        }
    }

    private void OnStoreFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ViewModel is not null && !ReferenceEquals(ViewModel, e.AddedItems.FirstOrDefault()))
        {
            ViewModel.SelectedStoreFilter = e.AddedItems.OfType<SupplyStoreOption>().FirstOrDefault();
        }
    }

    /// <summary>
    /// Выбранные строки идут в выгрузку в том же порядке, как появились в списке
    /// выбранных. TokenizingTextBox рисует токены по своему списку, так что новый токен
    /// строка за строкой добавляется в него — тогда он встаёт в конец, как при поиске.
    /// </summary>
    private void OnSelectionChanged(object? sender, EventArgs e)
    {
        if (ViewModel is null || ProductSelector is null)
        {
            return;
        }

        var grid = ViewModel.ProductTable.Grid;
        var selected = grid.SelectedRows;

        if (grid.HasQuickSearch)
        {
            var tokens = ProductSelector.Tokens;
            // The highest serial already shown as a token marks the boundary; with no tokens it
            // starts at 0, so every positive serial qualifies.
            var latestSerial = tokens.Count == 0 ? 0 : tokens.Max(token => (token as ProductOption)?.Serial ?? 0);

            // Код, ярлык, имя и строка-образец стоят в списке вместе, но в выгрузку попадает одна строка.
            foreach (var serial in selected
                .Select(row => grid.SerialOf(row))
                .Where(serial => serial > latestSerial)
                .Distinct())
            {
                if (grid.ProductFor(serial) is { } option)
                {
                    tokens.Add(option);
                    latestSerial = serial;
                }
            }
        }

        // The view model is synced with the full selection even when the grid has no quick search
        // and no tokens are added.
        ViewModel.SyncSelectedProducts(selected);
    }

    private void OnProductSelectionCleared(object sender, EventArgs e)
    {
        // Both the grid selection and the view model's product list are emptied, so they stay
        // consistent after the token box is cleared.
        ViewModel?.ProductTable.Grid.ClearRowSelectionInternal();
        ViewModel?.SyncSelectedProducts([]);
    }

    private void OnPageKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Ctrl state is read from the current thread's keyboard rather than from the event,
        // because the event reports only the key that was pressed.
        var ctrl = InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down);

        switch (e.Key)
        {
            case Windows.System.VirtualKey.F:
                if (!ctrl)
                {
                    break;
                }

                e.Handled = true;
                SearchBox?.Focus(FocusState.Programmatic);
                SearchBox?.SelectAll();
                break;
            case Windows.System.VirtualKey.Enter:
                // Ctrl+Enter follows the load button's enabled state, so the shortcut cannot start
                // work that the button would refuse.
                if (!ctrl || ViewModel is null || LoadButton is null || !LoadButton.IsEnabled)
                {
                    break;
                }

                e.Handled = true;
                if (ViewModel.DataLoaded)
                {
                    // The refresh task is discarded without a catch, unlike the first load, which
                    // goes through RunLoadAsync.
                    _ = ViewModel.RefreshAsync();
                }
                else
                {
                    _ = RunLoadAsync();
                }

                break;
        }
    }

    private async Task RunLoadAsync()
    {
        if (ViewModel is null)
        {
            return;
        }

        try
        {
            // Load failures are only written to debug output, and nothing is shown to the user.
            await ViewModel.LoadAsync();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"RunLoadAsync: {ex.Message}");
        }
    }
}
