/*
 * Splits a date range into day, week or month buckets with Russian captions, and rebuilds a
 * product row for one bucket from a parent row that covers the whole selection. Buckets returns
 * the buckets newest first. Each bucket can then be passed with the parent to BuildBucketRow,
 * which sums the parent's daily funnel and advertising figures inside the bucket, prorates
 * period-wide costs by day count and copies per-product attributes. A row built this way keeps its
 * parent as SourceRow in the calculation context, so passing that row back in starts again from
 * the original parent.
 */
namespace SelmeBex.Domain.Operational;

public static class OperationalPeriodBreakdownBuilder
{
    /// <summary>
    /// Every caption is formatted with ru-RU day and month names, whatever the thread's current
    /// culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Culture =
        System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// Returns an empty list when from is after to. Each bucket ends at its natural day, week
    /// (Sunday) or month end, clipped to to. The first bucket starts at from even mid-week or
    /// mid-month, so the edge buckets can be partial.
    /// </summary>
    public static IReadOnlyList<OperationalPeriodBucket> Buckets(DateOnly from, DateOnly to, OperationalBreakdownGrouping grouping)
    {
        if (from > to)
        {
            return Array.Empty<OperationalPeriodBucket>();
        }

        var buckets = new List<OperationalPeriodBucket>();
        var cursor = from;
        while (cursor <= to)
        {
            // Min clips the last bucket at to: monthly grouping from 10 Mar to 5 Apr yields 10–31
            // Mar and 1–5 Apr.
            var end = Min(BucketEnd(cursor, grouping), to);
            // Read from the local clock on each pass. Only a day bucket matching it gets the
            // Сегодня caption instead of the weekday caption.
            var today = DateOnly.FromDateTime(DateTime.Now);
            buckets.Add(new()
            {
                From = cursor,
                To = end,
                Caption = grouping == OperationalBreakdownGrouping.Day && cursor == today
                    ? "Сегодня"
                    : Caption(cursor, end, grouping)
            });

            // In day mode, a weekly summary bucket follows each Sunday once the range spans at
            // least eight days (a DayNumber difference of 7 or more). Its start is clipped to
            // from, so for a range starting on a Thursday the first summary covers Thursday to
            // Sunday only.
            if (grouping == OperationalBreakdownGrouping.Day
                && end.DayOfWeek == DayOfWeek.Sunday
                && to.DayNumber - from.DayNumber >= 7)
            {
                var summaryFrom = Max(from, end.AddDays(-6));
                buckets.Add(new()
                {
                    From = summaryFrom,
                    To = end,
                    Caption = WeekCaption(end),
                    IsSummary = true
                });
            }

            // The next bucket starts the day after this one ends, so regular buckets never
            // overlap. Summary buckets repeat days that are already listed.
            cursor = end.AddDays(1);
        }

        // Reversing puts the newest bucket first and places each summary just before the days it
        // totals.
        buckets.Reverse();
        return buckets;
    }

    /// <summary>
    /// totalDays is the length of the period the parent covers and is the divisor for day-based
    /// prorating. It is replaced by the selection length whenever the context carries both From and
    /// To. With zero or negative totalDays, the prorated storage, own expenses and media spend all
    /// become 0.
    /// </summary>
    public static OperationalProductRow BuildBucketRow(
        OperationalProductRow parent,
        OperationalPeriodBucket bucket,
        int totalDays)
    {
        // Works from the original row: if parent was itself built here, its SourceRow is used, so
        // a bucket row is never built from days that were already filtered.
        parent = parent.CalculationContext?.SourceRow ?? parent;

        var context = parent.CalculationContext;
        if (context?.From is { } selectionFrom && context.To is { } selectionTo)
        {
            totalDays = selectionTo.DayNumber - selectionFrom.DayNumber + 1;
        }
        // Both the funnel and the advertising day lists are filtered with inclusive bounds on
        // bucket.From and bucket.To.
        var days = parent.Days.Where(day => day.Date >= bucket.From && day.Date <= bucket.To).ToArray();
        var advertisingDays = parent.AdvertisingDays
            .Where(day => day.Date >= bucket.From && day.Date <= bucket.To)
            .ToArray();
        // Funnel counts and sums are totals of the bucket's days. Below, the marketplace discount
        // amount is split by the bucket's share of buyout sum (1000 × 2500 / 10000 = 250). The
        // discount rate is recomputed from the parent and clamped to 0–1. A day with no direct or
        // associated orders but with attribution counts all its ad orders as direct.
        var opens = days.Sum(day => day.OpenCount);
        var carts = days.Sum(day => day.CartCount);
        var orders = days.Sum(day => day.OrderCount);
        var orderSum = days.Sum(day => day.OrderSum);
        var buyouts = days.Sum(day => day.BuyoutCount);
        var buyoutSum = days.Sum(day => day.BuyoutSum);
        // Inclusive day count, used as the prorating numerator. With totalDays 30, a 7-day bucket
        // gets OwnExpenses of 300 × 7 / 30 = 70, and the same share applies to media spend and to
        // fallback storage.
        var bucketDays = bucket.To.DayNumber - bucket.From.DayNumber + 1;
        // Average price per order on the nearest order day at or before the bucket end, else on
        // the earliest order day after it. The value is 0 when no day has orders, and then the
        // parent's prices are kept.
        var knownOrderPrice = LastKnownOrderPrice(parent.Days, bucket.To);
        // The copied context narrows From and To to the bucket. Stock date and capture time are
        // set only when a daily snapshot exists for bucket.To, or when the parent's capture time
        // falls on that local date; otherwise they are null. Order-history completeness comes from
        // trading days when those are known, else from the parent's flag combined with
        // CanAggregateDays. Stock is taken from the daily snapshot if one exists, else from the
        // parent, and is reconstructed only when there is no context.
        var row = new OperationalProductRow
        {
            CalculationContext = context is null
                ? null
                :
                context with
                {
                    From = bucket.From,
                    To = bucket.To,
                    StockAsOfDate = context.StockDailyQuantities?.ContainsKey(bucket.To) == true
                        ? bucket.To
                        : null,
                    StockCapturedAt = context.StockDailyCapturedAt?.TryGetValue(bucket.To, out var captured) == true
                        ? captured
                        : context.StockCapturedAt is { } fallbackCaptured
                            && DateOnly.FromDateTime(fallbackCaptured.LocalDateTime) == bucket.To
                            ? fallbackCaptured
                            : null,
                    IsDay = bucket.From == bucket.To,
                    HasCompleteOrderHistory = context.TradingDays is not null
                        ? OperationalTradingFacts.HasOrders(context, bucket.From, bucket.To)
                        : context.HasCompleteOrderHistory && OperationalPeriodMetricCalculator.CanAggregateDays(parent),
                    SourceRow = parent
                },
            NmId = parent.NmId,
            ProductId = parent.ProductId,
            Marketplace = parent.Marketplace,
            Title = parent.Title,
            VendorCode = parent.VendorCode,
            BrandName = parent.BrandName,
            Opens = opens,
            Carts = carts,
            Orders = orders,
            OrderSum = orderSum,
            Buyouts = buyouts,
            BuyoutSum = buyoutSum,
            Wishlists = days.Sum(day => day.AddToWishlistCount),
            StockQuantity = context?.StockDailyQuantities?.TryGetValue(bucket.To, out var stock) == true
                ? stock
                : context is not null
                    ? parent.StockQuantity
                    : RestoreStock(parent, bucket.To),
            InWayToClient = parent.InWayToClient,
            InWayFromClient = parent.InWayFromClient,
            SizesTotal = parent.SizesTotal,
            SizesInStock = parent.SizesInStock,
            Price = knownOrderPrice > 0 ? knownOrderPrice : parent.Price,
            DiscountedPrice = knownOrderPrice > 0 ? knownOrderPrice : parent.DiscountedPrice,
            ClubDiscountedPrice = parent.ClubDiscountedPrice,
            MarketplaceDiscountRate = parent.SalesAmount > 0
                    && (parent.MarketplaceDiscountAmount > 0 || parent.CalculationContext?.HasMarketplaceDiscount == true)
                ? Math.Clamp(parent.MarketplaceDiscountAmount / parent.SalesAmount, 0, 1)
                : parent.MarketplaceDiscountRate,
            PeriodDays = bucketDays,
            OpenToCartRate = Divide(carts, opens),
            CartToOrderRate = Divide(orders, carts),
            BuyoutRate = parent.BuyoutRate,
            Days = days,
            SizeStocks = parent.SizeStocks,
            OrderAmount = orderSum,
            SalesUnits = buyouts,
            SalesAmount = buyoutSum,
            MarketplaceDiscountAmount = parent.SalesAmount > 0
                ? parent.MarketplaceDiscountAmount * buyoutSum / parent.SalesAmount
                : 0,
            ConfiguredTaxRate = parent.ConfiguredTaxRate,
            HasProfitData = parent.HasProfitData,
            UnitCost = parent.UnitCost,
            ReferenceUnitCost = parent.ReferenceUnitCost,
            Storage = AllocateStorage(
                parent,
                bucket,
                totalDays,
                value => totalDays <= 0 ? 0 : value * bucketDays / totalDays),
            OwnExpenses = totalDays <= 0 ? 0 : parent.OwnExpenses * bucketDays / totalDays,
            WbMediaSpend = totalDays <= 0 ? 0 : parent.WbMediaSpend * bucketDays / totalDays,
            AdImpressions = advertisingDays.Sum(day => day.Impressions),
            AdClicks = advertisingDays.Sum(day => day.Clicks),
            AdBaskets = advertisingDays.Sum(day => day.Baskets),
            AdOrders = advertisingDays.Sum(day => day.Orders),
            AdDirectOrders = advertisingDays.Sum(day =>
                day.DirectOrders + day.AssociatedOrders == 0 && day.HasOrderAttribution ? day.Orders : day.DirectOrders),
            AdAssociatedOrders = advertisingDays.Sum(day => day.AssociatedOrders),
            AdRevenue = advertisingDays.Sum(day => day.Revenue),
            AdOrderedAmount = advertisingDays.Sum(day => day.OrderedAmount),
            AdSpend = advertisingDays.Sum(day => day.Spend),
            AdvertisingBreakdowns = MergeBreakdowns(advertisingDays)
        };
        // Called only after every field of the row is set, with the same totalDays used for
        // prorating above.
        OperationalAdvertisingAllocation.Apply(parent, row, bucket, totalDays);

        // Reference economics are copied whole, not scaled to the bucket. The parent's own
        // reference set is used when it has sales units. Otherwise the figures come from the
        // parent's profit data, with buyout count and sum as fallbacks when sales units or amount
        // are zero. With neither, HasReferenceEconomics is left as initialised.
        if (parent.HasReferenceEconomics && parent.ReferenceSalesUnits > 0)
        {
            row.ReferenceSalesUnits = parent.ReferenceSalesUnits;
            row.ReferenceBuyouts = parent.ReferenceBuyouts;
            row.ReferenceReturns = parent.ReferenceReturns;
            row.ReferenceCancellations = parent.ReferenceCancellations;
            row.ReferenceSalesAmount = parent.ReferenceSalesAmount;
            row.ReferenceRealizationAmount = parent.ReferenceRealizationAmount;
            row.ReferencePayout = parent.ReferencePayout;
            row.ReferenceTax = parent.ReferenceTax;
            row.ReferenceLogistics = parent.ReferenceLogistics;
            row.ReferenceCommission = parent.ReferenceCommission;
            row.ReferenceAcquiring = parent.ReferenceAcquiring;
            row.ReferenceCostOfGoods = parent.ReferenceCostOfGoods;
            row.HasReferenceEconomics = true;
        }
        else if (parent.HasProfitData)
        {
            row.ReferenceSalesUnits = parent.SalesUnits == 0 ? parent.Buyouts : parent.SalesUnits;
            row.ReferenceSalesAmount = parent.SalesAmount == 0 ? parent.BuyoutSum : parent.SalesAmount;
            row.ReferenceTax = parent.Tax;
            row.ReferenceLogistics = parent.Logistics;
            row.ReferenceCommission = parent.Commission;
            row.ReferenceAcquiring = parent.Acquiring;
            row.ReferenceCostOfGoods = parent.CostOfGoods;
            row.HasReferenceEconomics = true;
        }

        // Runs last, with the bucket end as the date, after the reference fields are in place.
        OperationalEconomicsReference.ApplyForDate(row, bucket.To);

        return row;
    }

    /// <summary>
    /// Day buckets end on the same date. Week buckets step back the days since Monday ((DayOfWeek +
    /// 6) % 7, so Wednesday 3 gives 2) and then six days forward to Sunday. Any other grouping ends
    /// on the last day of the month.
    /// </summary>
    private static DateOnly BucketEnd(DateOnly date, OperationalBreakdownGrouping grouping)
    {
        return grouping switch
        {
            OperationalBreakdownGrouping.Day => date,
            OperationalBreakdownGrouping.Week => date.AddDays(-(((int)date.DayOfWeek + 6) % 7)).AddDays(6),
            _ => new DateOnly(date.Year, date.Month, 1).AddMonths(1).AddDays(-1)
        };
    }

    private static string Caption(DateOnly from, DateOnly to, OperationalBreakdownGrouping grouping)
    {
        return grouping switch
        {
            OperationalBreakdownGrouping.Day => DayCaption(from),
            OperationalBreakdownGrouping.Week => RangeCaption(from, to),
            _ => MonthCaption(from, to)
        };
    }

    private static string DayCaption(DateOnly date)
    {
        return Capitalize(date.ToString("ddd, d MMM", Culture));
    }

    /// <summary>
    /// A one-day range falls back to the day caption. Within one month, the start day number is
    /// joined by an en dash to the formatted end date. Across months or years, both formatted dates
    /// are joined by a spaced dash.
    /// </summary>
    private static string RangeCaption(DateOnly from, DateOnly to)
    {
        if (from == to)
        {
            return DayCaption(from);
        }

        return from.Month == to.Month && from.Year == to.Year
            ? $"{from.Day}–{to.ToString("d MMM", Culture)}"
            : from.ToString("d MMM", Culture) + " – " + to.ToString("d MMM", Culture);
    }

    /// <summary>
    /// Uses the month name and year only when the bucket covers the whole calendar month. Buckets
    /// clipped by the selection bounds get a range caption instead.
    /// </summary>
    private static string MonthCaption(DateOnly from, DateOnly to)
    {
        var monthStart = new DateOnly(from.Year, from.Month, 1);
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);
        return from == monthStart && to == monthEnd
            ? Capitalize(monthStart.ToString("MMMM yyyy", Culture))
            : RangeCaption(from, to);
    }

    /// <summary>
    /// Upper-cases only the first character, using ru-RU casing. An empty string is returned
    /// unchanged.
    /// </summary>
    private static string Capitalize(string value)
        => value.Length == 0 ? value : char.ToUpper(value[0], Culture) + value[1..];

    /// <summary>
    /// Estimates stock at the end of date by working back from the parent's StockQuantity, which is
    /// taken as the stock on the last day in Days. Buyouts after date are added back and receipts
    /// after date are subtracted, so stock 50 with 8 later buyouts and 20 received gives 38. The
    /// result never drops below 0. With no days, or with a date on or after the last day, the
    /// current stock is returned.
    /// </summary>
    private static int RestoreStock(OperationalProductRow parent, DateOnly date)
    {
        if (parent.Days.Count == 0)
        {
            return parent.StockQuantity;
        }

        var lastKnown = parent.Days.Max(day => day.Date);
        if (date >= lastKnown)
        {
            return parent.StockQuantity;
        }

        var buyoutsAfter = parent.Days
            .Where(day => day.Date > date && day.Date <= lastKnown)
            .Sum(day => day.BuyoutCount);
        var receiptsAfter = parent.Receipts
            .Where(receipt => receipt.Date > date && receipt.Date <= lastKnown)
            .Sum(receipt => receipt.Quantity);

        return Math.Max(0, parent.StockQuantity + buyoutsAfter - receiptsAfter);
    }

    /// <summary>
    /// Splits parent.Storage by the bucket's share of daily storage charges when the total is
    /// positive, totalDays is positive and distinct charge dates cover at least 80% of totalDays
    /// (dayCount × 5 ≥ totalDays × 4, so 24 of 30). Storage 900 with 200 charged in the bucket out
    /// of 600 gives 300. Otherwise the allocate function spreads Storage by day count.
    /// </summary>
    private static decimal AllocateStorage(
        OperationalProductRow parent,
        OperationalPeriodBucket bucket,
        int totalDays,
        Func<decimal, decimal> allocate)
    {
        var storageDays = parent.StorageDays;
        var dayCount = storageDays.Select(day => day.Date).Distinct().Count();
        var totalAmount = storageDays.Sum(day => day.Amount);
        if (totalAmount <= 0 || totalDays <= 0 || dayCount * 5 < totalDays * 4)
        {
            return allocate(parent.Storage);
        }
        var bucketAmount = storageDays
            .Where(day => day.Date >= bucket.From && day.Date <= bucket.To)
            .Sum(day => day.Amount);
        return parent.Storage * bucketAmount / totalAmount;
    }

    /// <summary>
    /// Divides the chosen day's OrderSum by its OrderCount. Days without orders are skipped in both
    /// searches.
    /// </summary>
    private static decimal LastKnownOrderPrice(IReadOnlyCollection<SalesFunnelDay> days, DateOnly date)
    {
        var day = days
            .Where(day => day.Date <= date && day.OrderCount > 0)
            .OrderByDescending(day => day.Date)
            .FirstOrDefault()
            ?? days.Where(day => day.Date > date && day.OrderCount > 0).OrderBy(day => day.Date).FirstOrDefault();
        return day is null ? 0 : Divide(day.OrderSum, day.OrderCount);
    }

    /// <summary>
    /// Flattens every day's breakdowns, sums each metric per Segment and orders the result by
    /// segment. An empty day list gives an empty array.
    /// </summary>
    private static IReadOnlyList<OperationalAdvertisingBreakdown> MergeBreakdowns(
        IReadOnlyCollection<OperationalAdvertisingDay> days)
        => days.SelectMany(day => day.Breakdowns)
            .GroupBy(item => item.Segment)
            .Select(group => new OperationalAdvertisingBreakdown
            {
                Segment = group.Key,
                Impressions = group.Sum(item => item.Impressions),
                Clicks = group.Sum(item => item.Clicks),
                Baskets = group.Sum(item => item.Baskets),
                DirectOrders = group.Sum(item => item.DirectOrders),
                AssociatedOrders = group.Sum(item => item.AssociatedOrders),
                Revenue = group.Sum(item => item.Revenue),
                OrderedAmount = group.Sum(item => item.OrderedAmount),
                Spend = group.Sum(item => item.Spend)
            })
            .OrderBy(item => item.Segment)
            .ToArray();

    /// <summary>
    /// Numbers the week by the ISO week of its Sunday. Because weeks here run Monday to Sunday,
    /// that is the ISO week of the whole week.
    /// </summary>
    private static string WeekCaption(DateOnly weekEnd)
    {
        var week = System.Globalization.ISOWeek.GetWeekOfYear(weekEnd.ToDateTime(TimeOnly.MinValue));
        return $"Неделя {week}";
    }

    private static DateOnly Min(DateOnly left, DateOnly right) => left < right ? left : right;

    private static DateOnly Max(DateOnly left, DateOnly right) => left > right ? left : right;

    /// <summary>
    /// Returns 0 instead of throwing on a zero denominator, so the conversion rates are 0 when
    /// there were no opens or carts.
    /// </summary>
    private static decimal Divide(decimal numerator, decimal denominator)
        => denominator == 0 ? 0 : numerator / denominator;
}
