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
    /// <summary>
    /// XamlReader.Load needs the XAML namespaces declared on the root element, or parsing fails.
    /// </summary>
    private const string CellTemplateNamespaces =
        "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
        "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";

    /// <summary>
    /// Each template is parsed on first use, then reused for the page's lifetime.
    /// </summary>
    private DataTemplate _buyoutRateCellTemplate;
    private DataTemplate _ordersPerDayCellTemplate;
    private DataTemplate _ordersCountCellTemplate;
    private DataTemplate _groupCellTemplate;

    // Cell of a SupplyTableCell: width follows the column, text shows the group's buyout rate with its hint as tooltip.
    private DataTemplate BuyoutRateCellTemplate => _buyoutRateCellTemplate ??= LoadCellTemplate(
        "<Grid Width=\"{Binding Width}\">" +
        "<TextBlock Text=\"{Binding Group.BuyoutRateText}\" ToolTipService.ToolTip=\"{Binding Group.BuyoutHintText}\"/>" +
        "</Grid>");

    private DataTemplate OrdersPerDayCellTemplate => _ordersPerDayCellTemplate ??= LoadCellTemplate(
        "<Grid Width=\"{Binding Width}\">" +
        "<TextBlock Text=\"{Binding Group.OrdersPerDayText}\"/>" +
        "</Grid>");

    private DataTemplate OrdersCountCellTemplate => _ordersCountCellTemplate ??= LoadCellTemplate(
        "<Grid Width=\"{Binding Width}\">" +
        "<TextBlock Text=\"{Binding Group.OrdersCountText}\"/>" +
        "</Grid>");

    private DataTemplate GroupCellTemplate => _groupCellTemplate ??= LoadCellTemplate(
        "<Grid Width=\"{Binding Width}\">" +
        "<TextBlock/>" +
        "</Grid>");

    private static DataTemplate LoadCellTemplate(string content)
    {
        return XamlReader.Load($"<DataTemplate {CellTemplateNamespaces}>{content}</DataTemplate>") as DataTemplate;
    }

    private void Dispose(bool disposing)
    {
        // Calls after the first do nothing.
        if (_isDisposed) return;
        if (disposing)
        {
            // Handlers are detached before the view model is disposed, so none runs against a
            // disposed view model.
            UnwireViewModelHandlers();
            _viewModel.Dispose();
            // Pending debounced rendering is cancelled before its token source is disposed.
            _renderDebounceCts?.Cancel();
            _renderDebounceCts?.Dispose();
        }
        _isDisposed = true;
    }
}
