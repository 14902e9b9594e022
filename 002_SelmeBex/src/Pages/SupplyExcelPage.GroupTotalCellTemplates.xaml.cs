/*
 * Builds the group total cell templates at runtime from XAML text, each binding its grid's width
 * to the cell item's Width and its text to one named property of that item's Group.
 */
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using SelmeBex.ViewModels.DataTable;
using SelmeBex.Services;

namespace SelmeBex.Pages;

public sealed partial class SupplyExcelPage : Page
{
    // Group total cells: a grid as wide as the cell, showing one text of the cell's group.
    internal DataTemplate SupplyCostTotalCellTemplate { get; } = CreateGroupTotalCellTemplate("SupplyCostTotalText");

    internal DataTemplate InWayFromClientCellTemplate { get; } = CreateGroupTotalCellTemplate("InWayFromClientText");

    /// <summary>
    /// The name is spliced into the markup unescaped, so it must be a plain property name on Group.
    /// </summary>
    private static DataTemplate CreateGroupTotalCellTemplate(string groupTextProperty)
    {
        // "SupplyCostTotalText" yields the binding path Group.SupplyCostTotalText, resolved
        // against each cell's DataContext.
        return (DataTemplate)XamlReader.Load(
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
            "<Grid Width=\"{Binding Width}\">" +
            "<TextBlock Text=\"{Binding Group." + groupTextProperty + "}\"/>" +
            "</Grid>" +
            "</DataTemplate>");
    }
}
