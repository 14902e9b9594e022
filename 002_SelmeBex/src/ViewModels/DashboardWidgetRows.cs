/*
 * Row models for dashboard widgets: chart groups of product metrics, editable section settings,
 * and chart bars that pair a current value with an optional previous one. Bar sizes are settable
 * so layout code can size them after construction, while the texts are derived from the values and
 * unit.
 */
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Marketplaces;
using System.Globalization;

namespace SelmeBex.ViewModels;

public sealed record DashboardChartGroup(
    string Key,
    string Label,
    IReadOnlyCollection<MarketplaceProductMetric> Products);

public sealed class DashboardSectionEditorRow
{
    public required string Key { get; init; }

    public required string Name { get; init; }

    public bool IsVisible { get; set; }

    public int SizeIndex { get; set; }
}

public sealed class DashboardChartRow
{
    public required string Label { get; init; }

    public decimal CurrentValue { get; init; }

    public decimal PreviousValue { get; init; }

    public MetricUnit Unit { get; init; }

    public bool ShowPrevious { get; init; }

    public double BarHeight { get; set; } = 8;

    public double CurrentBarWidth { get; set; }

    public double PreviousBarWidth { get; set; }

    public string CurrentText => Format(CurrentValue);

    /// <summary>
    /// A hidden previous value yields an empty string rather than a formatted zero.
    /// </summary>
    public string PreviousText => ShowPrevious ? Format(PreviousValue) : "";

    /// <summary>
    /// Picks a format by unit. Rubles and pieces are rounded to whole numbers, and percent uses P1,
    /// so 0.237 shows as 23.7% under an English culture. Any other unit keeps two decimals.
    /// </summary>
    private string Format(decimal value) => Unit switch
    {
        MetricUnit.Rubles => value.ToString("N0", CultureInfo.CurrentCulture) + " ₽",
        MetricUnit.Pieces => value.ToString("N0", CultureInfo.CurrentCulture),
        MetricUnit.Percent => value.ToString("P1", CultureInfo.CurrentCulture),
        _ => value.ToString("N2", CultureInfo.CurrentCulture)
    };
}
