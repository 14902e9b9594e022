using System.Globalization;
using Microsoft.UI.Xaml.Media;
using SelmeBex.Domain.Insights;

namespace SelmeBex.ViewModels;

/// <summary>
/// A user formula metric computed for the current report.
/// </summary>
public sealed class DashboardMetricCard
{
    public Guid MetricId { get; init; }
    public string Name { get; init; } = "";
    public string Formula { get; init; } = "";
    public MetricUnit Unit { get; init; }
    public decimal Value { get; init; }
    public string GrowthText { get; init; } = "";
    public SolidColorBrush? GrowthBrush { get; init; }

    /// <summary>
    /// Percent values are fractions, so 0.125 shows as "12,5 %".
    /// </summary>
    public string ValueText => Unit switch
    {
        MetricUnit.Rubles => Value.ToString("N0", CultureInfo.CurrentCulture) + " ₽",
        MetricUnit.Pieces => Value.ToString("N0", CultureInfo.CurrentCulture),
        MetricUnit.Percent => Value.ToString("P1", CultureInfo.CurrentCulture),
        _ => Value.ToString("N2", CultureInfo.CurrentCulture)
    };
}
