/*
 * Defines records for a per-campaign diagnostic entry with severity, code and message, and for
 * updates to a campaign's placement flags and its product list.
 */
namespace SelmeBex.Domain.Promotion;

public sealed record PromotionCampaignDiagnostic
{
    public PromotionCampaignDiagnosticSeverity Severity { get; init; }

    public long CampaignId { get; init; }

    public long NmId { get; init; }

    public string Code { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;
}

public sealed record PromotionCampaignPlacementUpdate
{
    public long CampaignId { get; init; }

    public bool Search { get; init; }

    public bool Recommendations { get; init; }
}

public sealed record PromotionCampaignProductUpdate
{
    public long CampaignId { get; init; }

    /// <summary>
    /// Both lists default to empty, so an update built without them carries empty collections
    /// instead of null.
    /// </summary>
    public IReadOnlyCollection<long> AddNmIds { get; init; } = [];

    public IReadOnlyCollection<long> DeleteNmIds { get; init; } = [];
}
