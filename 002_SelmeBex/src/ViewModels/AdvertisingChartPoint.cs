/*
 * Holds one chart point: a date label plus two heights and their matching texts, set once at
 * initialization.
 */
namespace SelmeBex.ViewModels;

public sealed class AdvertisingChartPoint
{
    public string DateText { get; init; } = "";

    public double PrimaryHeight { get; init; }

    public double SecondaryHeight { get; init; }

    public string PrimaryText { get; init; } = "";

    public string SecondaryText { get; init; } = "";
}
