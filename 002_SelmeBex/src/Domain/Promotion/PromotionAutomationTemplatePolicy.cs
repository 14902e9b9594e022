/*
 * Copies one campaign's automation settings onto another store and campaign. The `with` expression
 * builds a new record, so the source is untouched. The copy has empty known cluster keys, no error
 * and no last check time, and its LastAction names the source campaign; the result is then
 * normalized.
 */
namespace SelmeBex.Domain.Promotion;

public static class PromotionAutomationTemplatePolicy
{
    public static PromotionAutomationSetting CopyRules(
        PromotionAutomationSetting source,
        string? storeId,
        long campaignId)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A blank store ID or a non-positive campaign ID throws before any copy is made.
        if (string.IsNullOrWhiteSpace(storeId) || campaignId <= 0)
            throw new ArgumentException("Для копирования правил нужен магазин и ID кампании.");

        return PromotionAutomationEngine.Normalize(
            source with
            {
                StoreId = storeId.Trim(),
                CampaignId = campaignId,
                KnownClusterKeys = [],
                LastAction = $"Правила скопированы из кампании {source.CampaignId}.",
                LastError = string.Empty,
                LastCheckedAt = null
            },
            storeId,
            campaignId);
    }
}
