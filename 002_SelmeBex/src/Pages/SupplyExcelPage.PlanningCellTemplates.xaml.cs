/*
 * Builds WinUI cell templates for the supply planning table at runtime by parsing XAML strings
 * with XamlReader.Load. Group cells bind to properties under Group and size cells to properties
 * under Row. Both the group helpers and the size helper reuse the same opening and closing
 * fragments. The four group templates in static fields are parsed once and shared by every page,
 * while the two order templates are built on first use and cached per page.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace SelmeBex.Pages;

public sealed partial class SupplyExcelPage : Page
{
    /// <summary>
    /// XamlReader.Load needs the default XAML namespace declared on the root element. The Grid
    /// binds its width to the item's Width, so each cell matches its column.
    /// </summary>
    private const string CellTemplateStart =
        "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
        "<Grid Width=\"{Binding Width}\">";

    /// <summary>
    /// This closes the Grid and then the DataTemplate, in reverse of CellTemplateStart, so the
    /// content placed between them must be one complete element.
    /// </summary>
    private const string CellTemplateEnd = "</Grid></DataTemplate>";

    // Grid sized to the cell, text taken from the cell's product group.
    private static DataTemplate CreateGroupCellTemplate(string textPath)
    {
        // textPath goes into the binding path unescaped, so "DaysOfStockText" becomes {Binding
        // Group.DaysOfStockText}.
        return (DataTemplate)XamlReader.Load(
            CellTemplateStart +
            "<TextBlock Text=\"{Binding Group." + textPath + "}\"/>" +
            CellTemplateEnd);
    }

    private static DataTemplate CreateGroupCellTemplate(string textPath, string hintPath)
    {
        return (DataTemplate)XamlReader.Load(
            CellTemplateStart +
            "<TextBlock Text=\"{Binding Group." + textPath + "}\" " +
            "ToolTipService.ToolTip=\"{Binding Group." + hintPath + "}\"/>" +
            CellTemplateEnd);
    }

    private static readonly DataTemplate InWayToClientCellTemplate = CreateGroupCellTemplate("InWayToClientText");

    private static readonly DataTemplate DaysOfStockCellTemplate = CreateGroupCellTemplate("DaysOfStockText");

    private static readonly DataTemplate StockQuantityCellTemplate = CreateGroupCellTemplate("StockQuantityText");

    private static readonly DataTemplate BuyoutRateCellTemplate = CreateGroupCellTemplate("BuyoutRateText", "BuyoutHintText");

    /// <summary>
    /// Stays null until its property is first read, and ??= then parses the template only once per
    /// page.
    /// </summary>
    private DataTemplate _ordersPerDayCellTemplate;
    private DataTemplate _ordersCountCellTemplate;

    private DataTemplate OrdersPerDayCellTemplate => _ordersPerDayCellTemplate ??= LoadCellTemplate(
        "<Grid Width=\"{Binding Width}\">" +
        "<TextBlock Text=\"{Binding Group.OrdersPerDayText}\"/>" +
        "</Grid>");

    private DataTemplate OrdersCountCellTemplate => _ordersCountCellTemplate ??= LoadCellTemplate(
        "<Grid Width=\"{Binding Width}\">" +
        "<TextBlock Text=\"{Binding Group.OrdersCountText}\"/>" +
        "</Grid>");

    // Size cells of the planning table: texts of the size's row, each in a Grid as wide as its
    // column, since a size row lays its cells out one after another.
    private static DataTemplate CreateRecommendationCellTemplate() =>
        LoadSizeCellTemplate(
            "<TextBlock Text=\"{Binding Row.RecommendationText}\" " +
            "ToolTipService.ToolTip=\"{Binding Row.RecommendationReason}\"/>");

    /// <summary>
    /// Mode=OneTime reads the value once when bound and ignores later change notifications, unlike
    /// the recommendation and supply cost cells.
    /// </summary>
    private static DataTemplate CreateInWayFromClientCellTemplate() =>
        LoadSizeCellTemplate("<TextBlock Text=\"{Binding Row.InWayFromClientText, Mode=OneTime}\"/>");

    private static DataTemplate CreateInWayToClientCellTemplate() =>
        LoadSizeCellTemplate("<TextBlock Text=\"{Binding Row.InWayToClientText, Mode=OneTime}\"/>");

    private static DataTemplate CreateSupplyCostCellTemplate() =>
        LoadSizeCellTemplate("<TextBlock Text=\"{Binding Row.SupplyCostText}\"/>");

    /// <summary>
    /// None of the Create methods caches its result, so each call parses a new template.
    /// </summary>
    private static DataTemplate LoadSizeCellTemplate(string cellContent) =>
        (DataTemplate)XamlReader.Load(CellTemplateStart + cellContent + CellTemplateEnd);
}
