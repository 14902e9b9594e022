using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace SelmeBex.Pages
{
    /// <summary>
    /// SupplyExcelPage
    /// </summary>
    public sealed partial class SupplyExcelPage
    {
        private const string CellTemplateNamespaces =
            "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";

        // Cell with the number of days the current stock lasts.
        private static DataTemplate CreateDaysOfStockCellTemplate()
        {
            return LoadCellTemplate(
                "<Grid Width=\"{Binding Width}\">" +
                "<TextBlock Text=\"{Binding Row.DaysOfStockText}\"/>" +
                "</Grid>");
        }

        // Cell with the quantity in stock.
        private static DataTemplate CreateStockQuantityCellTemplate()
        {
            return LoadCellTemplate(
                "<Grid Width=\"{Binding Width}\">" +
                "<TextBlock Text=\"{Binding Row.StockQuantity, Mode=OneTime}\"/>" +
                "</Grid>");
        }

        // Cell with the buyout rate and its hint as a tooltip.
        private static DataTemplate CreateBuyoutRateCellTemplate()
        {
            return LoadCellTemplate(
                "<Grid Width=\"{Binding Width}\">" +
                "<TextBlock Text=\"{Binding Row.BuyoutRateText}\" " +
                "ToolTipService.ToolTip=\"{Binding Row.BuyoutHintText}\"/>" +
                "</Grid>");
        }

        private static DataTemplate CreateTextCellTemplate()
        {
            return LoadCellTemplate(
                "<Grid>" +
                "<TextBlock/>" +
                "</Grid>");
        }

        private static DataTemplate LoadCellTemplate(string content)
        {
            return (DataTemplate)XamlReader.Load(
                "<DataTemplate " + CellTemplateNamespaces + ">" + content + "</DataTemplate>");
        }
    }
}
