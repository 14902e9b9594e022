/*
 * Stores the GridCostsVm arriving as a cell template's new data context, replacing any earlier
 * value.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelmeBex.Logics;
using SelmeBex.ViewModels;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.Pages;

public sealed partial class CostsEditorView : UserControl
{
    private GridCostsVm gridCostsVm;

    private void OnCellTemplateApplied(FrameworkElement sender, DataContextChangedEventArgs args)
    {
        // A null context, or one that is not a GridCostsVm, sets the field to null.
        gridCostsVm = args.NewValue as GridCostsVm;
    }
}
