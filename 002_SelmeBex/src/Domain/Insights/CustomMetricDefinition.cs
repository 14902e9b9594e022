/*
 * Describes a user-defined metric with a name, formula text, unit and growth direction; each new
 * instance gets a fresh Id.
 */
namespace SelmeBex.Domain.Insights;

public sealed record CustomMetricDefinition
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public string Formula { get; init; } = "";
    public MetricUnit Unit { get; init; }
    public MetricGrowthDirection GrowthDirection { get; init; }
}
