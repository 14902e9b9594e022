/*
 * Sizes a dashboard widget can take, ordered Compact through Full.
 */
namespace SelmeBex.Domain.Insights;

public enum DashboardWidgetSize
{
    Compact,
    Standard,
    Wide,
    Full
}
