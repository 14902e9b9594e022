/*
 * Part of the page that lazily builds a cached cell template and tears down view model handlers,
 * the view model and the pending render debounce when the page is disposed.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using SelmeBex.ViewModels;
using SelmeBex.ViewModels.DataTable;
using Windows.System;

namespace SelmeBex.Pages;

public sealed partial class SupplyExcelPage : Page, IDisposable
{
    private DataTemplate _buyoutRateCellTemplate;
    private DataTemplate _groupCellTemplate;

    /// <summary>
    /// Parsed only on first access, then reused from the field.
    /// </summary>
    private DataTemplate GroupCellTemplate => _groupCellTemplate ??= LoadCellTemplate(
        "<Grid Width=\"{Binding Width}\">" +
        "<TextBlock/>" +
        "</Grid>");

    private void Dispose(bool disposing)
    {
        // Later calls return immediately.
        if (_isDisposed) return;
        if (disposing)
        {
            UnwireViewModelHandlers();
            _viewModel.Dispose();
            // Cancel first so a pending debounced render stops before its token source is
            // released.
            _renderDebounceCts?.Cancel();
            _renderDebounceCts?.Dispose();
        }
        _isDisposed = true;
    }
}
