/*
 * Wraps one costs-table editor object and offers typed views of it; each view casts Editor with
 * as, so a view of a non-matching type returns null, and a null Editor makes every view null.
 */
namespace SelmeBex.ViewModels.DataTable;

public sealed class CostsTableCell : DataTableCell
{
    public required object? Editor { get; init; }

    public UnitCostEditorRow? UnitCost => Editor as UnitCostEditorRow;

    public UnitCostProductRow? Product => Editor as UnitCostProductRow;

    public ExternalExpenseEditorRow? Expense => Editor as ExternalExpenseEditorRow;

    public BarcodeUnitCostEditorRow? BarcodeCost => Editor as BarcodeUnitCostEditorRow;

    public SupplyListEditorRow? SupplyRow => Editor as SupplyListEditorRow;

    public SupplyGoodEditorRow? SupplyGood => Editor as SupplyGoodEditorRow;
}
