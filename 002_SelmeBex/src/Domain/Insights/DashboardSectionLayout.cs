/*
 * Holds one dashboard section's key, order, visibility (on by default) and size (Wide by default).
 */
namespace SelmeBex.Domain.Insights;

public sealed record DashboardSectionLayout
{
    public required string Key { get; init; }
    public int Order { get; init; }
    public bool IsVisible { get; init; } = true;
    public DashboardWidgetSize Size { get; init; } = DashboardWidgetSize.Wide;
}
