/*
 * Splits a Wildberries product's orders into direct and associated ones, depending on whether the
 * product was in the campaign on the order day. Membership snapshots observed after the order date
 * come first. The campaign's current product list is the fallback. An answer that cannot be
 * settled gives null, and SplitOrders then marks its totals as incomplete.
 */
namespace SelmeBex.Domain.Promotion;

public sealed record WbCampaignMembershipSnapshot
{
    public long CampaignId { get; init; }

    public DateOnly ObservedOn { get; init; }

    public DateTimeOffset? UpdatedAt { get; init; }

    public IReadOnlyCollection<long> NmIds { get; init; } = [];
}

public readonly record struct WbAttributedOrders(int Direct, int Associated, bool IsComplete);

public static class WbAssociatedOrderAttribution
{
    /// <summary>
    /// Returns true when the product was outside the campaign (associated), false when inside, and
    /// null when unknown.
    /// </summary>
    public static bool? IsAssociated(
        PromotionCampaign? campaign,
        long nmId,
        DateOnly? orderDate,
        int orders,
        IReadOnlyCollection<WbCampaignMembershipSnapshot>? history = null)
    {
        if (orders <= 0)
        {
            return false;
        }

        if (orderDate is null)
        {
            return null;
        }

        // A snapshot counts only when it is for this campaign, is non-empty, was observed after
        // the order date and was last updated before it. A null campaign matches no snapshot.
        var snapshots = (history ?? [])
            .Where(snapshot =>
                snapshot.CampaignId == campaign?.Id
                && snapshot.NmIds.Count > 0
                && snapshot.ObservedOn > orderDate.Value
                && IsStableOn(snapshot.UpdatedAt, orderDate.Value))
            .Select(snapshot => snapshot.NmIds.Contains(nmId))
            .Distinct()
            .ToArray();
        // Snapshots that disagree on membership make the answer unknown.
        if (snapshots.Length > 1)
        {
            return null;
        }

        if (snapshots.Length == 1)
        {
            return !snapshots[0];
        }

        // The current list is trusted only if it was last updated before the order date.
        return campaign is null || campaign.NmIds.Count == 0 || !IsStableOn(campaign.UpdatedAt, orderDate.Value)
            ? (bool?)null
            : !campaign.NmIds.Contains(nmId);
    }

    private static bool IsStableOn(DateTimeOffset? updatedAt, DateOnly date)
    {
        // The update time is read as a UTC+3 date. It must fall strictly before the day being
        // checked, and a missing time never counts.
        return updatedAt is not null
            && DateOnly.FromDateTime(updatedAt.Value.ToOffset(TimeSpan.FromHours(3)).DateTime) < date;
    }

    public static WbAttributedOrders SplitOrders(
        PromotionCampaign? campaign,
        long nmId,
        int orders,
        IReadOnlyCollection<PromotionDailyProductStatistics> days,
        DateOnly? from,
        IReadOnlyCollection<WbCampaignMembershipSnapshot>? history = null)
    {
        if (orders <= 0)
        {
            return new WbAttributedOrders(0, 0, true);
        }

        var dayRows = days.Where(day => day.Orders > 0).ToArray();
        // With no daily rows, the whole total is attributed using the from date.
        if (dayRows.Length == 0)
        {
            var attribution = IsAssociated(campaign, nmId, from, orders, history);
            return attribution switch
            {
                true => new WbAttributedOrders(0, orders, true),
                false => new WbAttributedOrders(orders, 0, true),
                _ => new WbAttributedOrders(0, 0, false)
            };
        }

        var direct = 0;
        var associated = 0;
        // The result is complete only if the daily counts add up to the total and every day is
        // resolved. For example, with a total of 10 and days of 4 (associated) and 5 (direct), the
        // result is (5, 4, false).
        var complete = dayRows.Sum(day => day.Orders) == orders;
        foreach (var day in dayRows)
        {
            var attribution = IsAssociated(campaign, nmId, day.Date, day.Orders, history);
            if (attribution is true)
            {
                associated += day.Orders;
            }
            else if (attribution is false)
            {
                direct += day.Orders;
            }
            else
            {
                complete = false;
            }
        }

        return new WbAttributedOrders(direct, associated, complete);
    }
}
