/*
 * Groups campaigns, their profit rows and current-day statistics into one record for the
 * advertising automation.
 */
using SelmeBex.Domain.Promotion;

namespace SelmeBex.Services.Advertising;

public sealed record WbAdvertisingAutomationData
{
    /// <summary>
    /// Each list defaults to an empty array, so an unset property reads as empty, not null.
    /// </summary>
    public IReadOnlyList<PromotionCampaign> Campaigns { get; init; } = Array.Empty<PromotionCampaign>();
    public IReadOnlyList<PromotionCampaignProfitRow> Metrics { get; init; } = Array.Empty<PromotionCampaignProfitRow>();
    public IReadOnlyList<PromotionCampaignStatistics> CurrentDayStatistics { get; init; } = Array.Empty<PromotionCampaignStatistics>();
}
