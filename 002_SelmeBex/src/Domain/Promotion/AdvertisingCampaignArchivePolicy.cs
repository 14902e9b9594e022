/*
 * Decides whether a campaign row passes a status filter chosen by index. Index 3 shows only
 * archived campaigns. Every other index hides archived ones and checks running (1), paused (2),
 * completed (4) or listed (0 and any other value).
 */
namespace SelmeBex.Domain.Promotion;

public static class AdvertisingCampaignArchivePolicy
{
    public const int ArchivedFilterIndex = 3;
    public const int CompletedFilterIndex = 4;

    public static bool MatchesStatus(
        PromotionCampaignProfitRow campaign,
        bool isArchived,
        int statusFilterIndex)
        => statusFilterIndex switch
        {
            ArchivedFilterIndex => isArchived,
            CompletedFilterIndex => !isArchived && campaign.IsCompletedCampaign,
            1 => !isArchived && campaign.IsRunningCampaign,
            2 => !isArchived && campaign.IsPausedCampaign,
            _ => !isArchived && campaign.IsListedCampaign
        };
}
