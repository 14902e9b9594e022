/*
 * Orders campaign profit rows for display: running campaigns first, then started ones newest
 * first, and rows without a start time last.
 */
namespace SelmeBex.Domain.Promotion;

/// <summary>
/// Таблица кампаний: активные РК выше остальных, без старта — максимум вниз списка.
/// </summary>
public static class PromotionCampaignSortPolicy
{
    public static IReadOnlyList<PromotionCampaignProfitRow> Sort(IEnumerable<PromotionCampaignProfitRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // Each row is paired with its input index, so ties keep their original order. For example,
        // two running rows with the same StartedAt stay as given.
        return rows
            .Select((row, index) => (Row: row, Index: index))
            .OrderByDescending(item => item.Row.IsRunningCampaign)
            .ThenBy(item => !item.Row.StartedAt.HasValue)
            .ThenByDescending(item => item.Row.StartedAt ?? DateTimeOffset.MinValue)
            .ThenBy(item => item.Index)
            .Select(item => item.Row)
            .ToArray();
    }
}
