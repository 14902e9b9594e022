/*
 * Splits a parent row's advertising totals into the row for one period bucket. Each metric keeps
 * the row's own day-labelled value and adds the bucket's share of the amount by which the parent
 * total exceeds its labelled days. That remainder is spread over totalDays days from the parent's
 * range start, and segment breakdowns are split the same way. The row's attribution flag is then
 * rebuilt, and the row is marked estimated if any total disagreed with its day sum or
 * parent.WbMediaSpend is nonzero.
 */
using System.Linq;

namespace SelmeBex.Domain.Operational;

/// <summary>
/// Distributes imported campaign statistics by the labelled days of a user period.
/// The remainder without a day breakdown is spread in proportion to the period's days.
/// </summary>
public static class OperationalAdvertisingAllocation
{
    public static void Apply(
        OperationalProductRow parent,
        OperationalProductRow row,
        OperationalPeriodBucket bucket,
        int totalDays)
    {
        var days = parent.AdvertisingDays;
        // The range starts at the parent context's From, else the earliest parent day, else the
        // bucket itself, which gives start 0.
        var sourceRange = parent.CalculationContext?.From
            ?? (parent.Days.Count > 0 ? parent.Days.Min(day => day.Date) : bucket.From);
        // start and end are day offsets into the range, with end exclusive, clamped to
        // 0..totalDays so a bucket reaching past the range is cut at its edge.
        var start = Math.Clamp(bucket.From.DayNumber - sourceRange.DayNumber, 0, totalDays);
        var end = Math.Clamp(bucket.To.DayNumber - sourceRange.DayNumber + 1, 0, totalDays);
        var estimated = parent.WbMediaSpend != 0m;

        // Subtracting cumulative prefixes makes adjacent buckets sum to the whole amount. For
        // example, 10 over 3 days gives the bucket at day 1 a share of 20/3 - 10/3 = 3.33.
        decimal Share(decimal amount) => totalDays > 0
            ? amount * end / totalDays - amount * start / totalDays
            : 0m;
        // Flooring each cumulative prefix keeps the parts whole and still exact: 10 over 3 days
        // yields 3, 3 and 4.
        int ShareInteger(int amount) => totalDays > 0
            ? (int)Math.Floor((decimal)amount * end / totalDays) -
              (int)Math.Floor((decimal)amount * start / totalDays)
            : 0;
        // If the labelled days exceed the total, the row's own value is dropped and only a share
        // of the non-negative total remains. Any mismatch sets the captured estimated flag.
        decimal Amount(decimal total, decimal known, decimal current)
        {
            estimated |= total != known;
            return known <= total ? current + Share(total - known) : Share(Math.Max(0m, total));
        }
        int Count(int total, int known, int current)
        {
            estimated |= total != known;
            return known <= total ? current + ShareInteger(total - known) : ShareInteger(Math.Max(0, total));
        }

        row.AdSpend = Amount(parent.AdSpend, days.Sum(day => day.Spend), row.AdSpend);
        row.AdClicks = Count(parent.AdClicks, days.Sum(day => day.Clicks), row.AdClicks);
        row.AdImpressions = Count(parent.AdImpressions, days.Sum(day => day.Impressions), row.AdImpressions);
        row.AdBaskets = Count(parent.AdBaskets, days.Sum(day => day.Baskets), row.AdBaskets);
        row.AdOrders = Count(parent.AdOrders, days.Sum(day => day.Orders), row.AdOrders);
        // A day with attribution but neither direct nor associated orders counts all of its orders
        // as direct.
        var direct = days.Sum(day => day.DirectOrders + day.AssociatedOrders == 0 && day.HasOrderAttribution
            ? day.Orders
            : day.DirectOrders);
        var associated = days.Sum(day => day.AssociatedOrders);
        row.AdDirectOrders = Count(parent.AdDirectOrders, direct, row.AdDirectOrders);
        row.AdAssociatedOrders = Count(parent.AdAssociatedOrders, associated, row.AdAssociatedOrders);
        row.AdRevenue = Amount(parent.AdRevenue, days.Sum(day => day.Revenue), row.AdRevenue);
        row.AdOrderedAmount = Amount(parent.AdOrderedAmount, days.Sum(day => day.OrderedAmount), row.AdOrderedAmount);

        // Segments on either the parent or the row each get an entry.
        var segments = parent.AdvertisingBreakdowns.Select(value => value.Segment)
            .Concat(row.AdvertisingBreakdowns.Select(value => value.Segment)).Distinct().ToArray();
        row.AdvertisingBreakdowns = segments.Select(segment =>
        {
            var previous = parent.AdvertisingFor(segment);
            // This segment's labelled parts across all parent days act as the known sum.
            var previousParts = days.SelectMany(day => day.Breakdowns)
                .Where(value => value.Segment == segment).ToArray();
            var current = row.AdvertisingFor(segment);
            return current with
            {
                Spend = Amount(previous.Spend, previousParts.Sum(value => value.Spend), current.Spend),
                Impressions = Count(previous.Impressions, previousParts.Sum(value => value.Impressions),
                    current.Impressions),
                Clicks = Count(previous.Clicks, previousParts.Sum(value => value.Clicks), current.Clicks),
                Baskets = Count(previous.Baskets, previousParts.Sum(value => value.Baskets), current.Baskets),
                DirectOrders = Count(previous.DirectOrders, previousParts.Sum(value => value.DirectOrders),
                    current.DirectOrders),
                AssociatedOrders = Count(previous.AssociatedOrders,
                    previousParts.Sum(value => value.AssociatedOrders), current.AssociatedOrders),
                Revenue = Amount(previous.Revenue, previousParts.Sum(value => value.Revenue), current.Revenue),
                OrderedAmount = Amount(previous.OrderedAmount,
                    previousParts.Sum(value => value.OrderedAmount), current.OrderedAmount),
            };
        }).ToArray();
        // This must run after the metrics above because it compares the row's new order counts. A
        // missing parent context counts as attributed, and a bucket with no days passes the All
        // check.
        row.CalculationContext = (row.CalculationContext ?? new OperationalCalculationContext()) with
        {
            HasAdvertisingAttribution = (parent.CalculationContext?.HasAdvertisingAttribution ?? true) &&
                row.AdOrders == row.AdDirectOrders + row.AdAssociatedOrders &&
                days.Where(day => day.Date >= bucket.From && day.Date <= bucket.To).All(day => day.HasOrderAttribution) &&
                parent.AdOrders == days.Sum(day => day.Orders),
        };
        // estimated is read only here, after ToArray has run every breakdown Amount and Count. The
        // flag is only set, never cleared.
        if (estimated)
        {
            row.CalculationContext = (row.CalculationContext ?? new OperationalCalculationContext()) with
            {
                AdvertisingIsEstimated = true,
            };
        }
    }
}
