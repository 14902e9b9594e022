/*
 * Table cell that carries a price monitoring target row and an optional size row.
 */
namespace SelmeBex.ViewModels.DataTable;

public sealed class PriceMonitoringCell : DataTableCell
{
    public required PriceMonitoringTargetRow Row { get; init; }
    public PriceMonitoringSizeRow? Size { get; init; }
}
