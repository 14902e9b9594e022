namespace SelmeBex.ViewModels;

/// <summary>
/// Wildberries advertising campaign status codes as PromotionCampaign.Status carries them.
/// </summary>
internal static class PromotionCampaignStatus
{
    public const int Deleted = -1;
    public const int Ready = 4;
    public const int Finished = 7;
    public const int Active = 9;
    public const int Paused = 11;
}
