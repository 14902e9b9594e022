/*
 * Maps a value to a 0 to 1 heat level within minimum..maximum, reversed under LowerIsBetter; e.g.
 * 75 in 50..150 is 0.25, or 0.75 reversed.
 */
namespace SelmeBex.Domain.Insights;

public static class HeatmapScale
{
    public static decimal Normalize(
        decimal value,
        decimal minimum,
        decimal maximum,
        MetricGrowthDirection direction)
    {
        if (direction == MetricGrowthDirection.Neutral || maximum <= minimum)
            return 0.5m;

        var normalized = Math.Clamp((value - minimum) / (maximum - minimum), 0m, 1m);
        return direction == MetricGrowthDirection.LowerIsBetter
            ? 1m - normalized
            : normalized;
    }
}
