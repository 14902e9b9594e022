/*
 * Holds a computed advertising action, summary and time; only a stop-campaign action can be
 * applied.
 */
namespace SelmeBex.Domain.Promotion;

public sealed record OzonAdvertisingRecommendation
{
    public OzonAdvertisingRecommendedAction Action { get; init; }
    public string Summary { get; init; } = "";
    public DateTimeOffset CalculatedAt { get; init; }
    public bool CanApply => Action == OzonAdvertisingRecommendedAction.StopCampaign;
}
