/*
 * Builds the cell templates of the costs table at runtime from XAML strings, not from compiled
 * markup. Each factory passes a fragment to LoadCellTemplate, which wraps it in a DataTemplate
 * root and parses it. Every cell is a Grid whose Width follows the bound item's Width; editable
 * cells add a NumberBox bound two-way to a BarcodeCost or SupplyGood property.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using SelmeBex.Services;
using SelmeBex.ViewModels.DataTable;
using PointerRoutedEventArgs = Microsoft.UI.Xaml.Input.PointerRoutedEventArgs;
using Windows.Foundation;

namespace SelmeBex.Pages;

public sealed partial class CostsEditorView : UserControl
{
    #region Cell templates

    /// <summary>
    /// XamlReader.Load resolves Grid and NumberBox only through a default namespace declared in the
    /// markup itself, so it is placed on the root element.
    /// </summary>
    private const string XamlNamespaces =
        "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
        "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";

    //* Ячейка таблицы затрат, ширина которой следует за шириной столбца.
    internal static DataTemplate CreateCostCellTemplate() =>
        LoadCellTemplate(
            "<Grid Width=\"{Binding Width}\" />");

    //* Ячейка с затратами на фулфилмент по баркоду.
    internal static DataTemplate CreateFulfillmentCostCellTemplate() =>
        LoadCellTemplate(
            "<Grid Width=\"{Binding Width}\">" +
            "<NumberBox IsEnabled=\"{Binding BarcodeCost.IsFulfillmentEditable}\" " +
            "Value=\"{Binding BarcodeCost.FulfillmentCost, Mode=TwoWay}\" />" +
            "</Grid>");

    //* Ячейка с себестоимостью единицы товара по баркоду.
    internal static DataTemplate CreateUnitCostCellTemplate() =>
        LoadCellTemplate(
            "<Grid Width=\"{Binding Width}\">" +
            "<NumberBox IsEnabled=\"{Binding BarcodeCost.IsEditable}\" " +
            "ToolTipService.ToolTip=\"{Binding BarcodeCost.UnitCostTooltip}\" " +
            "Value=\"{Binding BarcodeCost.UnitCost, Mode=TwoWay}\" />" +
            "</Grid>");

    //* Ячейка с затратой товара поставки (costPath = "UnitCost" или "FulfillmentCost").
    internal static DataTemplate CreateSupplyGoodCostCellTemplate(string costPath) =>
        LoadCellTemplate(
            "<Grid Width=\"{Binding Width}\">" +
            $"<NumberBox Value=\"{{Binding SupplyGood.{costPath}, Mode=TwoWay}}\" />" +
            "</Grid>");

    /// <summary>
    /// Interpolated fragments use doubled braces for literal ones, so costPath "UnitCost" yields
    /// {Binding SupplyGood.UnitCost, Mode=TwoWay}.
    /// </summary>
    private static DataTemplate LoadCellTemplate(string content) =>
        (DataTemplate)XamlReader.Load($"<DataTemplate {XamlNamespaces}>{content}</DataTemplate>");

    #endregion
}
