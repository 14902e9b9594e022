/*
 * Ranks promotion campaign diagnostics from informational notes up to conflicts.
 */
namespace SelmeBex.Domain.Promotion;

public enum PromotionCampaignDiagnosticSeverity
{
    Info,
    Warning,
    Conflict
}
