/*
 * Immutable record holding one ad campaign's settings as strings, decimal money values and an
 * optional start time; every string starts empty, so only StartedAt can be null.
 */
namespace SelmeBex.Domain.Promotion;

public sealed record OzonAdCampaign
{
    public string Id { get; init; } = "";

    public string Title { get; init; } = "";

    public string State { get; init; } = "";

    public string PaymentType { get; init; } = "";

    public string AdvObjectType { get; init; } = "";

    public string Placement { get; init; } = "";

    public string ProductAutopilotStrategy { get; init; } = "";

    public decimal Budget { get; init; }

    public decimal DailyBudget { get; init; }

    public decimal WeeklyBudget { get; init; }

    public decimal BidPercent { get; init; }

    /// <summary>
    /// Null when no start time is given.
    /// </summary>
    public DateTimeOffset? StartedAt { get; init; }

    public bool IsAutocreated { get; init; }
}
