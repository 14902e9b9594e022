/*
 * Builds the frozen left-hand name cells of the operational table. A metric cell uses the
 * marketplace-specific display name, the group name as tooltip and help looked up by metric key.
 */
using SelmeBex.Domain.Operational;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.ViewModels;

/// <summary>Создаёт фиксированные ячейки названий показателей и товарных компонентов.</summary>
internal static class OperationalMetricNameCells
{
    public static OperationalTableCell Metric(OperationalMetricDefinition metric, double width) => new()
    {
        Text = OperationalMetricMarketplacePolicy.TableDisplayName(metric),
        ToolTip = metric.GroupName,
        HelpText = OperationalMetricHelp.For(metric.Key),
        Width = width,
        IsFrozen = true
    };

    /// <summary>
    /// Money components get help looked up by name. Other components get a fixed text about size
    /// stock.
    /// </summary>
    public static OperationalTableCell Component(string name, double width, bool isMoney) => new()
    {
        Text = name,
        ToolTip = name,
        HelpText = isMoney
            ? OperationalMetricHelp.ForComponent(name)
            : "Доступный остаток этого размера по сохранённому снимку. Показывается на дату снимка; товары в пути к покупателям и обратно не включены.",
        Width = width,
        IsFrozen = true,
        TemplateKey = "operational_component_name"
    };
}
