/*
 * Connects the costs editor's UI events to its view model. Loading and unloading manage the theme
 * subscription and start the first data load, while toolbar, hint and data-table events are passed
 * on as view-model commands. On a theme change, the handler either makes the app-wide theme follow
 * this element or, when the two already match, reloads catalogs and rebuilds rows. Most toolbar
 * handlers first commit any in-progress cell edit so the view model acts on current values.
 * Several handlers catch exceptions and show the message as status text.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using SelmeBex.Controls.DataTable;
using SelmeBex.Services;
using SelmeBex.Theming;
using SelmeBex.ViewModels;
using SelmeBex.ViewModels.DataTable;
using Windows.ApplicationModel.DataTransfer;

namespace SelmeBex.Pages;

public sealed partial class CostsEditorView : UserControl
{
    /// <summary>
    /// Set in OnLoaded and cleared in OnUnloaded, so a theme change while the control is detached
    /// does no catalog work.
    /// </summary>
    private bool isLoaded;
    private CostsViewModel? viewModel;

    public Task RefreshAsync() => this.ViewModel.RefreshAsync();

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        this.isLoaded = true;
        // A null value means no app theme is set, and RequestedTheme is then left unchanged.
        ApplicationTheme? requestedTheme = AppTheme.CurrentApplicationTheme;
        if (requestedTheme is not null)
        {
            if (this.RequestedTheme != requestedTheme.Value)
            {
                this.RequestedTheme = requestedTheme.Value;
            }
        }

        // Removing before adding keeps a single subscription if Loaded fires more than once.
        this.ActualThemeChanged -= this.OnActualThemeChanged;
        this.ActualThemeChanged += this.OnActualThemeChanged;
        await this.ViewModel.LoadAsync().ConfigureAwait(true);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        this.isLoaded = false;
        this.ActualThemeChanged -= this.OnActualThemeChanged;
    }

    private async void OnActualThemeChanged(FrameworkElement sender, object args)
    {
        // Any ActualTheme other than Dark maps to ApplicationTheme.Light.
        ApplicationTheme actualTheme = this.ActualTheme == ElementTheme.Dark ? ApplicationTheme.Dark : ApplicationTheme.Light;
        // On a mismatch, only the app-wide theme is applied and the handler returns without
        // reloading data.
        if (AppTheme.CurrentApplicationTheme != actualTheme)
        {
            await AppTheme.ApplyAsync(actualTheme).ConfigureAwait(true);
            return;
        }

        // No reload happens when the control is unloaded, no table is active, or local edits are
        // pending, so the rebuilt rows cannot replace unsaved changes.
        if (!this.isLoaded || this.ViewModel.ActiveTable is null || this.ViewModel.HasLocalChanges)
        {
            return;
        }

        // IsBusy is cleared in finally, so it resets even when the reload throws.
        this.ViewModel.IsBusy = true;
        try
        {
            await this.ViewModel.ReloadSniffyCatalogsAsync().ConfigureAwait(true);
            this.ViewModel.BuildActiveRows();
            this.ViewModel.StatusText = AppStrings.Get("statusReady");
        }
        catch (Exception exception)
        {
            // ActiveTable was checked for null above; the error is shown on the table and in the
            // status text.
            this.ViewModel.ActiveTable.ResetError(exception.Message);
            this.ViewModel.StatusText = exception.Message;
        }
        finally
        {
            this.ViewModel.IsBusy = false;
        }
    }

    private async void OnSupplyHintOpenRequested(CostsSupplyHint sender, SupplyHintOpenRequestedEventArgs args)
    {
        try
        {
            // A hint tied to a store opens that store's supply settings, and a hint with no store
            // saves the catalog.
            if (args.Store is StoreCredential store)
            {
                await this.ViewModel.EditSupplySettingsAsync(store).ConfigureAwait(true);
            }
            else
            {
                await this.ViewModel.SaveCatalogAsync().ConfigureAwait(true);
            }
        }
        catch (Exception exception)
        {
            this.ViewModel.StatusText = exception.Message;
        }
    }

    private async void OnSupplyHintDismissRequested(CostsSupplyHint sender, SupplyHintDismissRequestedEventArgs args)
    {
        // For a store hint, the supply alert is used only if it belongs to that same store,
        // otherwise null. A hint with no store uses the active table's update alert. When the
        // result is null, nothing is skipped.
        UpdateCatalogAlert? alert = args.Store is StoreCredential store
            ? this.ViewModel.SupplyAlertStore == store ? this.ViewModel.SupplyAlert : null
            : this.ViewModel.ActiveTable?.UpdateAlert;

        if (alert is not null)
        {
            await this.ViewModel.SkipUpdateAlertAsync(alert).ConfigureAwait(true);
        }
    }

    private void OnTemplateHintLinkClicked(object sender, RoutedEventArgs e)
    {
        DataPackage package = new();
        package.SetText(this.ViewModel.ImportTemplateHint);
        Clipboard.SetContent(package);
    }

    private async void OnDataTableRefreshRequested(DataTableView sender, DataTableRefreshRequestedEventArgs args)
    {
        // Refresh events from any table other than this view's own are ignored.
        if (ReferenceEquals(sender, this.DataTableView))
        {
            await this.ViewModel.RefreshAsync().ConfigureAwait(true);
        }
    }

    private async void OnDataTableActionRequested(DataTableView sender, DataTableActionRequestedEventArgs args)
    {
        if (!ReferenceEquals(sender, this.DataTableView))
        {
            return;
        }

        try
        {
            // The match is ordinal: the empty-state kind "K" matches, as does "K.x", but "Kx" does
            // not. Other actions do nothing here.
            if (args.ActionKind == DataTableView.EmptyStateActionKind
                || args.ActionKind.StartsWith(DataTableView.EmptyStateActionKind + ".", StringComparison.Ordinal))
            {
                await this.ViewModel.AddCatalogExpenseAsync().ConfigureAwait(true);
            }
        }
        catch (Exception exception)
        {
            this.ViewModel.StatusText = exception.Message;
        }
    }

    private void OnDataTablePerformanceModeChanged(DataTableView sender, SelmeBex.Controls.DataTable.DataTablePerformanceMode args)
    {
        if (!ReferenceEquals(sender, this.DataTableView))
        {
            return;
        }

        this.ViewModel.PublishDeferredPerformanceLogs();
    }

    private async void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        // Committing first means the save includes a cell value that is still being edited.
        this.DataTableView.CommitPendingEdit();
        await this.ViewModel.SaveCatalogAsync().ConfigureAwait(true);
    }

    private async void OnRefreshSupplyClicked(object sender, RoutedEventArgs e)
    {
        await this.ViewModel.RefreshSupplyDataAsync().ConfigureAwait(true);
    }

    private void OnAddCostClicked(object sender, RoutedEventArgs e)
    {
        this.DataTableView.CommitPendingEdit();
        this.ViewModel.AddNewRow();
        // The returned task is discarded, so the handler finishes without waiting for the edit to
        // begin.
        _ = this.DataTableView.BeginFirstCellEditAsync();
    }

    private async void OnAddExpenseClicked(object sender, RoutedEventArgs e)
    {
        this.DataTableView.CommitPendingEdit();
        await this.ViewModel.AddCatalogExpenseAsync().ConfigureAwait(true);
    }

    private async void OnCopyMoveExpenseClicked(object sender, RoutedEventArgs e)
    {
        this.DataTableView.CommitPendingEdit();
        List<DataTableSelection> selections = GetOperationSelections();
        // With no selected region, a placeholder status is shown and nothing else happens.
        if (selections.Count == 0)
        {
            this.ViewModel.StatusText = AppStrings.Get("commandBarPlaceholder");
            return;
        }

        List<DataRowModel> rows = this.ViewModel.GetSelectedCatalogExpenseRows(selections);
        // Selections that contain no catalog expense rows stop with a not-found status.
        if (rows.Count == 0)
        {
            this.ViewModel.StatusText = AppStrings.Get("emptyStateTableNotFoundTitle");
            return;
        }

        CopyMoveExpenseDialog dialog = new(rows, this.ViewModel.CopyMoveStoreFilters)
        {
            XamlRoot = this.XamlRoot,
        };
        // The dialog is prepared before it is shown. Only a Primary result continues, passing the
        // dialog's source and target stores, global-expense flag and move flag.
        await dialog.PrepareAsync();
        ContentDialogResult result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        await this.ViewModel.CopyOrMoveExpensesAsync(rows, dialog.FromStoreIds, dialog.ToStoreIds, dialog.IncludeGlobalExpenses, dialog.Move).ConfigureAwait(true);
    }

    private List<DataTableSelection> GetOperationSelections()
    {
        return this.DataTableView.GetSelectedRegions();
    }

    private async void OnImportClicked(object sender, RoutedEventArgs e)
    {
        this.DataTableView.CommitPendingEdit();
        // The marketplace filter is set before the import dialog opens, and the dialog is rooted
        // in this control's window.
        this.ViewModel.EnsureMarketplaceFilterForImport();
        this.ImportDialog.XamlRoot = this.XamlRoot;
        await this.ImportDialog.ShowAsync(ContentDialogPlacement.Popup);
    }

    private async void OnTestImportClicked(object sender, RoutedEventArgs e)
    {
        await this.ViewModel.TestImportAsync().ConfigureAwait(true);
    }

    private async void OnApplyImportClicked(object sender, object e)
    {
        // Yielding posts the rest of the method back to the UI thread's queue, so the import is
        // applied after the current event finishes.
        await Task.Yield();
        await this.ViewModel.ApplyImportAsync().ConfigureAwait(true);
    }

}
