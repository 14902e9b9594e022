/*
 * Builds one combined row per calendar date across several campaigns. Each campaign's days are
 * first grouped by date and merged with PromotionDailyProfitRow.Aggregate. For each chosen date,
 * the per-campaign rows are then aggregated again, and a campaign without data on that date
 * contributes a placeholder row. The result is sorted by date.
 */
namespace SelmeBex.Domain.Promotion;

public static class AdvertisingDailyAggregation
{
    public static IReadOnlyList<PromotionDailyProfitRow> ForCampaigns(
        IEnumerable<PromotionCampaignProfitRow> campaigns,
        DateOnly? from = null,
        DateOnly? to = null)
    {
        // The sequence is materialised once because it is read twice, and the positions in
        // byCampaign must line up with source.
        PromotionCampaignProfitRow[] source = campaigns.ToArray();
        if (source.Length == 0)
        {
            return Array.Empty<PromotionDailyProfitRow>();
        }

        // byCampaign[i] belongs to source[i]; several entries on the same date within one campaign
        // collapse into a single aggregated row.
        Dictionary<DateOnly, PromotionDailyProfitRow>[] byCampaign = source
            .Select(campaign => campaign.Days
                .GroupBy(day => day.Date)
                .ToDictionary(group => group.Key, PromotionDailyProfitRow.Aggregate))
            .ToArray();

        IEnumerable<DateOnly> dates;
        // Only a complete, non-reversed range lists every calendar day, so 1 to 3 March gives
        // three dates even without data; otherwise the bounds are ignored and the observed dates
        // are used.
        if (from is { } start && to is { } end && start <= end)
        {
            dates = Enumerable.Range(0, end.DayNumber - start.DayNumber + 1)
                .Select(start.AddDays);
        }
        else
        {
            dates = byCampaign.SelectMany(days => days.Keys).Distinct();
        }

        return dates
            .OrderBy(date => date)
            .Select(date => PromotionDailyProfitRow.Aggregate(
                source.Select((campaign, index) =>
                    byCampaign[index].GetValueOrDefault(date) ?? new PromotionDailyProfitRow
                    {
                        Date = date,
                        Metrics = campaign.Metrics,
                        HasProfitData = campaign.HasProfitData,
                        HasBuyoutData = campaign.HasBuyoutData,
                    })))
            .ToArray();
    }
}
