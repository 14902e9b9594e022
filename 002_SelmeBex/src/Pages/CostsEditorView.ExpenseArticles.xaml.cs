/*
 * Opens the articles dialog for the clicked cost cell's expense, then either applies or ends the
 * selection on the view model, depending on how the dialog closes.
 */
using System;
using Microsoft.UI.Xaml.Controls;
using SelmeBex.ViewModels;
using SelmeBex.ViewModels.DataTable;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace SelmeBex.Pages;

public sealed partial class CostsEditorView : UserControl
{
    private async void ExpenseArticles_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Clicks are ignored unless the button's DataContext is a CostsTableCell with a non-null
        // Expense.
        if (sender is Button { DataContext: CostsTableCell { Expense: { } expense } })
        {
            var viewModel = RequireViewModel();
            viewModel.BeginArticleSelection(expense);
            // WinUI needs XamlRoot set before ShowAsync, and the dialog takes this control's
            // theme.
            ExpenseArticlesDialog.XamlRoot = XamlRoot;
            ExpenseArticlesDialog.RequestedTheme = ActualTheme;
            var result = await ExpenseArticlesDialog.ShowAsync();
            // Any result other than Primary ends the selection without applying it.
            if (result == ContentDialogResult.Primary)
                viewModel.ApplyArticleSelection();
            else
                viewModel.EndArticleSelection();
        }
    }
}
