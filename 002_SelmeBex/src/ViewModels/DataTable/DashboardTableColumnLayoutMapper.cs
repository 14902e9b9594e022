/*
 * Converts column layouts between the dashboard model and the table model, copying key, order,
 * visibility, frozen state and width one to one, so a layout survives a round trip unchanged.
 */
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Tables;

namespace SelmeBex.ViewModels.DataTable;

public static class DashboardTableColumnLayoutMapper
{
    public static TableColumnLayout ToTableLayout(DashboardTableColumnLayout source) => new()
    {
        Key = source.Key,
        Order = source.Order,
        IsVisible = source.IsVisible,
        IsFrozen = source.IsFrozen,
        Width = source.Width
    };

    public static DashboardTableColumnLayout ToDashboardLayout(TableColumnLayout source) => new()
    {
        Key = source.Key,
        Order = source.Order,
        IsVisible = source.IsVisible,
        IsFrozen = source.IsFrozen,
        Width = source.Width
    };

    /// <summary>
    /// Maps each element in order and materializes an array, so reading the result later does not
    /// enumerate the source again.
    /// </summary>
    public static IReadOnlyList<TableColumnLayout> ToTableLayout(
        IEnumerable<DashboardTableColumnLayout> source) =>
        source.Select(ToTableLayout).ToArray();

    public static IReadOnlyList<DashboardTableColumnLayout> ToDashboardLayout(
        IEnumerable<TableColumnLayout> source) =>
        source.Select(ToDashboardLayout).ToArray();
}
