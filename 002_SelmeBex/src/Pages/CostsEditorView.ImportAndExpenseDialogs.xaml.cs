/*
 * Runs the costs editor's dialogs for picking an expense's stores, removing an expense and
 * importing a cost workbook. Each dialog is given this control's XamlRoot and current theme before
 * it is shown. Store picking is a begin step followed by either apply or end on the view model.
 * The import dialog takes an .xlsx by drag-and-drop, and when it closes it either saves a template
 * or shows the view model's import summary.
 */
using SelmeBex.ViewModels;
using SelmeBex.ViewModels.DataTable;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace SelmeBex.Pages;

public sealed partial class CostsEditorView : UserControl
{

    private async void EditExpenseStores(object sender, RoutedEventArgs e)
    {
        // Only buttons bound to a table cell that has an expense go on; any other click does
        // nothing.
        if (sender is not Button { DataContext: CostsTableCell { Expense: { } expense } }) return;
        var vm = RequireViewModel();
        // Every begin is closed by exactly one call: the primary button applies the selection, and
        // any other result ends it unapplied.
        vm.BeginStoreSelection(expense);
        ExpenseStoresDialog.XamlRoot = XamlRoot;
        ExpenseStoresDialog.RequestedTheme = ActualTheme;
        if (await ExpenseStoresDialog.ShowAsync() == ContentDialogResult.Primary)
            vm.ApplyStoreSelection();
        else
            vm.EndStoreSelection();
    }

    private async void ImportDrop(object sender, DragEventArgs e)
    {
        if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
        // Takes the first dropped file whose type is .xlsx, ignoring case, so "Costs.XLSX" is
        // accepted and folders are skipped.
        var file = (await e.DataView.GetStorageItemsAsync()).OfType<StorageFile>()
            .FirstOrDefault(item => string.Equals(item.FileType, ".xlsx", StringComparison.OrdinalIgnoreCase));
        if (file is null) { ShowImportStatus("Нужен файл .xlsx."); return; }
        SetImportFile(file);
    }

    private async void OpenImportDialog(object sender, RoutedEventArgs e)
    {
        // Clears the file and status left over from a previous opening.
        SetImportFile(null);
        ShowImportStatus("");
        ImportCostsDialog.XamlRoot = XamlRoot;
        ImportCostsDialog.RequestedTheme = ActualTheme;
        // Reset before showing, so the flag can only be set while the dialog is open; if it is
        // set, saving the template takes priority over the dialog result.
        _saveTemplate = false;
        var r = await ImportCostsDialog.ShowAsync();
        if (_saveTemplate)
        {
            _saveTemplate = false;
            await SaveTemplateAsync();
        }
        else if (r == ContentDialogResult.Primary && _importFile is not null)
        {
            // The chosen file is cleared before the summary is shown, so the next opening starts
            // empty.
            SetImportFile(null);
            await ShowImportWarningAsync();
        }
    }

    private async Task<StorageFile?> PickWorkbookAsync()
    {
        // With no main window the picker has no owner, so this returns null, the same as a
        // cancelled pick.
        if (App.MainWindow is null) return null;
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.Downloads, FileTypeFilter = { ".xlsx" } };
        // Desktop WinUI pickers must be bound to a window handle before they are shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
        return await picker.PickSingleFileAsync();
    }

    private async Task<StorageFile?> PickSaveFileAsync(string fileName)
    {
        if (App.MainWindow is null) return null;
        // The extension is stripped because the file type choice supplies it, so "costs.xlsx" is
        // suggested as "costs".
        var picker = new FileSavePicker { SuggestedStartLocation = PickerLocationId.Downloads, SuggestedFileName = Path.GetFileNameWithoutExtension(fileName) };
        picker.FileTypeChoices.Add("Книга Excel", [".xlsx"]);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
        return await picker.PickSaveFileAsync();
    }

    private async void RemoveExpense(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: CostsTableCell { Expense: { } expense } }) return;
        RemoveExpenseText.Text = ExpenseSummary(expense);
        RemoveExpenseDialog.XamlRoot = XamlRoot;
        RemoveExpenseDialog.RequestedTheme = ActualTheme;
        if (await RemoveExpenseDialog.ShowAsync() == ContentDialogResult.Primary)
            await RequireViewModel().RemoveExternalExpenseAsync(expense);
    }

    private async Task ShowImportWarningAsync()
    {
        var message = RequireViewModel().ConsumeImportSummary();
        // An empty summary means there is nothing to report, and no dialog is shown.
        if (message.Length == 0) return;
        ImportWarningText.Text = message;
        ImportWarningDialog.XamlRoot = XamlRoot;
        ImportWarningDialog.RequestedTheme = ActualTheme;
        await ImportWarningDialog.ShowAsync();
    }
}
