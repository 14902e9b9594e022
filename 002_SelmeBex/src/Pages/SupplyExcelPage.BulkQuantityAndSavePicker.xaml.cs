/*
 * Handles two page actions: changing quantities in bulk for checked rows, and asking the user
 * where to save an .xlsx file. The bulk handler stops with a message when nothing is checked.
 * Otherwise it resets the dialog controls, builds targets from the checked rows, shows the dialog,
 * and clears the shared target fields once it closes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Windows.Storage.Pickers;
using SelmeBex.ViewModels;

namespace SelmeBex.Pages;

public sealed partial class SupplyExcelPage : Page
{
    /// <summary>
    /// Групповое изменение количества только по строкам, отмеченным галочкой.
    /// </summary>
    private async void OnBulkQuantityClick(object sender, RoutedEventArgs e)
    {
        // The checked rows are copied into an array once, so the dialog works on this snapshot.
        var selected = ViewModel.Items.Where(row => row.IsSelected).ToArray();
        if (selected.Length == 0)
        {
            await ShowMessageAsync(
                "Изменить количество",
                "Меняем количество только у строк, отмеченных галочкой. Отметьте хотя бы одну строку и повторите.");
            return;
        }

        // The dialog gets the page's XamlRoot and current theme so it shows over this page.
        BulkQuantityDialog.XamlRoot = XamlRoot;
        BulkQuantityDialog.RequestedTheme = ActualTheme;
        BulkQuantityIncrease.IsChecked = true;
        BulkQuantityAmountMode.IsChecked = true;
        BulkQuantityValueBox.Value = 0;
        BuildBulkQuantityTargets(selected);
        SetBulkQuantityApplying(false);
        UpdateBulkQuantityDialog();
        try
        {
           _ = await BulkQuantityDialog.ShowAsync();
        }
        finally
        {
            // This runs in finally, so the shared fields are emptied even if showing the dialog
            // throws.
            _bulkQuantityRows = Array.Empty<SupplyProductRow>();
            _bulkQuantitySelectedCount = 0;
        }
    }

    private async Task<string?> PickExcelSavePathAsync(string suggestedFileName, string? startFolder = null)
    {
        // Without a main window there is no window id for the picker, so the caller gets null.
        if (App.MainWindow is null)
        {
            return null;
        }

        var picker = new FileSavePicker(App.MainWindow.AppWindow.Id)
        {
            SuggestedFileName = Path.GetFileNameWithoutExtension(suggestedFileName),
            CommitButtonText = "Сохранить"
        };
        // A blank or missing folder is ignored, so the picker opens at its default location.
        if (!string.IsNullOrWhiteSpace(startFolder) && Directory.Exists(startFolder))
        {
            picker.SuggestedFolder = startFolder;
        }
        picker.FileTypeChoices.Add("Книга Excel", new[] { ".xlsx" });

        var file = await picker.PickSaveFileAsync();
        // The result is null when the user cancels the picker.
        return file?.Path;
    }
}
