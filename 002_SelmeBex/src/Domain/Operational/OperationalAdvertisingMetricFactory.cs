/*
 * Turns Wildberries and Ozon advertising statistics into OperationalAdvertisingMetric rows and
 * into per-product daily series with per-segment breakdowns. Both marketplaces first build a
 * lookup of campaigns by id, where a duplicated id keeps its last entry. The campaign's segment
 * flags are then attached to every statistics row, and only rows inside the requested date window
 * are kept. The by-day builders group first by product id, with case-insensitive keys, then by
 * date. Each segment flag on a row adds that row's full figures to the segment's breakdown, so a
 * row with two flags is counted in two breakdowns.
 */
using System.Globalization;
using SelmeBex.Domain.Promotion;

namespace SelmeBex.Domain.Operational;

public static class OperationalAdvertisingMetricFactory
{
    /// <summary>
    /// Emits one metric per product per statistics row, so a product advertised by two campaigns
    /// yields two metrics. Both date bounds are optional and inclusive.
    /// </summary>
    public static IReadOnlyList<OperationalAdvertisingMetric> BuildWildberries(
        IReadOnlyCollection<PromotionCampaignStatistics> statistics,
        IReadOnlyCollection<PromotionExpense> expenses,
        IReadOnlyCollection<PromotionCampaign> campaigns,
        DateOnly? from = null,
        DateOnly? to = null,
        IReadOnlyCollection<WbCampaignMembershipSnapshot>? membershipHistory = null)
    {
        // Campaigns with an Id of zero or less are dropped. If two campaigns share Id 5, the later
        // one in the input wins.
        var campaignById = campaigns.Where(campaign => campaign.Id > 0)
            .GroupBy(campaign => campaign.Id)
            .ToDictionary(group => group.Key, group => group.Last());
        return statistics.SelectMany(statisticsRow =>
        {
            // Product totals are re-summed from the daily rows inside the window. Campaign-level
            // totals are used only when there are no bounds and no daily rows.
            var products = ProductsForPeriod(statisticsRow, from, to);
            var campaign = campaignById.GetValueOrDefault(statisticsRow.AdvertId);
            // Segments depend only on the campaign, so they are computed once per statistics row
            // and shared by all of its products.
            var segments = CampaignSegments(campaign);
            return products.Select(product =>
            {
                // Uses the same inclusive bounds as ProductsForPeriod, so attribution sees exactly
                // the days whose orders were summed into product.Orders.
                var productDays = statisticsRow.DailyProducts.Where(day =>
                    day.NmId == product.NmId
                    && (!from.HasValue || day.Date >= from.Value)
                    && (!to.HasValue || day.Date <= to.Value)).ToArray();
                // An unknown campaign is replaced by a placeholder that carries only the advert
                // id, so attribution still runs. Its Direct, Associated and IsComplete results
                // fill the attribution fields.
                var attribution = WbAssociatedOrderAttribution.SplitOrders(
                    campaign ?? new PromotionCampaign { Id = statisticsRow.AdvertId },
                    product.NmId,
                    product.Orders,
                    productDays,
                    from,
                    membershipHistory);
                // For Wildberries, both Revenue and OrderedAmount take the product revenue.
                return new OperationalAdvertisingMetric
                {
                    ProductId = product.NmId.ToString(CultureInfo.InvariantCulture),
                    ProductName = product.Name,
                    Impressions = product.Views,
                    Clicks = product.Clicks,
                    Baskets = product.Baskets,
                    Orders = product.Orders,
                    DirectOrders = attribution.Direct,
                    AssociatedOrders = attribution.Associated,
                    HasOrderAttribution = attribution.IsComplete,
                    Revenue = product.Revenue,
                    OrderedAmount = product.Revenue,
                    Spend = product.Spend,
                    SegmentFlags = segments,
                };
            });
        }).ToArray();
    }

    /// <summary>
    /// Emits one metric per Ozon product row. The from and to bounds are inclusive, and
    /// includeUndated decides whether rows without a Date are kept.
    /// </summary>
    public static IReadOnlyList<OperationalAdvertisingMetric> BuildOzon(
        IReadOnlyCollection<OzonAdCampaign> campaigns,
        IReadOnlyCollection<OzonAdProductStatistics> products,
        DateOnly from,
        DateOnly to,
        bool includeUndated,
        Func<string, string>? mapProductId = null)
    {
        // Only campaigns returned by ReportingCampaigns that have a non-blank id get an entry.
        // Keys are compared ordinally and case-sensitively, and a repeated id keeps its last
        // campaign's segment.
        var segmentByCampaign = OzonOrganizationAdvertising.ReportingCampaigns(campaigns)
            .Where(campaign => !string.IsNullOrWhiteSpace(campaign.Id))
            .GroupBy(campaign => campaign.Id, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group =>
                {
                    var campaign = group.Last();
                    return OperationalAdvertisingSegmentPolicy.ForOzon(
                        campaign.PaymentType,
                        campaign.AdvObjectType,
                        campaign.Placement);
                },
                StringComparer.Ordinal);

        // Rows with a blank SKU are dropped. ProductId comes from mapProductId and falls back to
        // the SKU when there is no mapper or it returns null. An OrderedAmount of zero falls back
        // to Revenue. Products whose campaign is missing from the map get
        // OzonSearchAndRecommendations.
        return products.Where(product => !string.IsNullOrWhiteSpace(product.Sku))
            .Where(product => product.Date is { } date ? date >= from && date <= to : includeUndated)
            .Select(product => new OperationalAdvertisingMetric
            {
                ProductId = mapProductId?.Invoke(product.Sku) ?? product.Sku,
                ProductName = product.Name,
                Impressions = product.Impressions,
                Clicks = product.Clicks,
                Baskets = product.Baskets,
                Orders = product.Orders,
                DirectOrders = product.DirectOrders,
                AssociatedOrders = product.AssociatedOrders,
                HasOrderAttribution = product.HasOrderAttribution,
                Revenue = product.Revenue,
                OrderedAmount = product.OrderedAmount == 0 ? product.Revenue : product.OrderedAmount,
                Spend = product.Spend,
                SegmentFlags = segmentByCampaign.GetValueOrDefault(product.CampaignId,
                    OperationalAdvertisingSegment.OzonSearchAndRecommendations),
            })
            .ToArray();
    }

    /// <summary>
    /// Both bounds are required and inclusive, and undated rows are always excluded.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<OperationalAdvertisingDay>> BuildOzonByDay(
        IReadOnlyCollection<OzonAdCampaign> campaigns,
        IReadOnlyCollection<OzonAdProductStatistics> products,
        DateOnly from,
        DateOnly to,
        Func<string, string>? mapProductId = null)
    {
        // Each row is run alone through BuildOzon, so the id mapping, OrderedAmount fallback and
        // segment rules match the non-daily path. Single cannot fail here, because a row that
        // passed these filters also passes BuildOzon's own filters. ReportingCampaigns is
        // re-evaluated for every row.
        var daily = products.Where(product => !string.IsNullOrWhiteSpace(product.Sku))
            .Where(product => product.Date is { } date && date >= from && date <= to)
            .Select(product => (Date: product.Date!.Value, Metric: BuildOzon(campaigns, [product], from, to, false, mapProductId).Single()))
            .ToArray();
        // Mapped ids that differ only in case merge into one product, and days are sorted
        // ascending. A day has attribution only if every row on it does. Breakdowns skip None and
        // are ordered by segment value. Because a metric with two flags is added to both segments,
        // breakdown sums can exceed the day total.
        return daily.GroupBy(item => item.Metric.ProductId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(product => product.Key, product => (IReadOnlyList<OperationalAdvertisingDay>)product
                .GroupBy(item => item.Date).OrderBy(day => day.Key).Select(day => new OperationalAdvertisingDay
                {
                    Date = day.Key,
                    Impressions = day.Sum(item => item.Metric.Impressions),
                    Clicks = day.Sum(item => item.Metric.Clicks),
                    Baskets = day.Sum(item => item.Metric.Baskets),
                    Orders = day.Sum(item => item.Metric.Orders),
                    DirectOrders = day.Sum(item => item.Metric.DirectOrders),
                    AssociatedOrders = day.Sum(item => item.Metric.AssociatedOrders),
                    HasOrderAttribution = day.All(item => item.Metric.HasOrderAttribution),
                    Revenue = day.Sum(item => item.Metric.Revenue),
                    OrderedAmount = day.Sum(item => item.Metric.OrderedAmount),
                    Spend = day.Sum(item => item.Metric.Spend),
                    Breakdowns = day.SelectMany(item => Enum.GetValues<OperationalAdvertisingSegment>()
                            .Where(segment => segment != OperationalAdvertisingSegment.None && item.Metric.SegmentFlags.HasFlag(segment))
                            .Select(segment => (item.Metric, segment)))
                        .GroupBy(pair => pair.segment)
                        .Select(group => new OperationalAdvertisingBreakdown
                        {
                            Segment = group.Key,
                            Impressions = group.Sum(pair => pair.Metric.Impressions),
                            Clicks = group.Sum(pair => pair.Metric.Clicks),
                            Baskets = group.Sum(pair => pair.Metric.Baskets),
                            DirectOrders = group.Sum(pair => pair.Metric.DirectOrders),
                            AssociatedOrders = group.Sum(pair => pair.Metric.AssociatedOrders),
                            Revenue = group.Sum(pair => pair.Metric.Revenue),
                            OrderedAmount = group.Sum(pair => pair.Metric.OrderedAmount),
                            Spend = group.Sum(pair => pair.Metric.Spend),
                        })
                        .OrderBy(item => item.Segment)
                        .ToArray(),
                }).ToArray(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same daily shape as BuildOzonByDay, built from Wildberries daily rows. Both bounds are
    /// inclusive.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<OperationalAdvertisingDay>> BuildWildberriesByDay(
        IReadOnlyCollection<PromotionCampaignStatistics> statistics,
        IReadOnlyCollection<PromotionExpense> expenses,
        IReadOnlyCollection<PromotionCampaign> campaigns,
        DateOnly from,
        DateOnly to,
        IReadOnlyCollection<WbCampaignMembershipSnapshot>? membershipHistory = null)
    {
        // Same campaign lookup as BuildWildberries: non-positive ids are dropped and the last
        // duplicate wins.
        var campaignById = campaigns.Where(campaign => campaign.Id > 0)
            .GroupBy(campaign => campaign.Id)
            .ToDictionary(group => group.Key, group => group.Last());

        // Each daily row in the window becomes a slice holding its campaign's segments and a
        // nullable verdict. True means associated, false means direct, and null means
        // undetermined.
        var daily = statistics.SelectMany(statisticsRow =>
        {
            var campaign = campaignById.GetValueOrDefault(statisticsRow.AdvertId);
            var segments = CampaignSegments(campaign);
            return statisticsRow.DailyProducts.Where(row => row.Date >= from && row.Date <= to).Select(row =>
                (Row: row, Segments: segments, IsAssociated: WbAssociatedOrderAttribution.IsAssociated(
                    campaign ?? new PromotionCampaign { Id = statisticsRow.AdvertId },
                    row.NmId,
                    row.Date,
                    row.Orders,
                    membershipHistory),
                 Spend: row.Spend));
        }).ToArray();

        // Keys are NmId in invariant-culture text, and rows from every campaign for the same
        // product and date are combined. Orders with a null verdict still count in Orders but in
        // neither split, and they clear HasOrderAttribution. Example: on one day, 3 orders marked
        // false and 2 marked null give Orders 5, DirectOrders 3, AssociatedOrders 0 and
        // HasOrderAttribution false.
        var result = daily.GroupBy(slice => slice.Row.NmId).ToDictionary(product => product.Key.ToString(CultureInfo.InvariantCulture), product => (IReadOnlyList<OperationalAdvertisingDay>)product.GroupBy(slice => slice.Row.Date).OrderBy(day => day.Key).Select(day => new OperationalAdvertisingDay
        {
            Date = day.Key,
            Impressions = day.Sum(item => item.Row.Views),
            Clicks = day.Sum(item => item.Row.Clicks),
            Baskets = day.Sum(item => item.Row.Baskets),
            Orders = day.Sum(item => item.Row.Orders),
            DirectOrders = day.Sum(item => item.IsAssociated is false ? item.Row.Orders : 0),
            AssociatedOrders = day.Sum(item => item.IsAssociated is true ? item.Row.Orders : 0),
            HasOrderAttribution = day.All(item => item.IsAssociated.HasValue),
            Revenue = day.Sum(item => item.Row.Revenue),
            OrderedAmount = day.Sum(item => item.Row.Revenue),
            Spend = day.Sum(item => item.Spend),
            Breakdowns = DayBreakdowns(day),
        }).ToArray(), StringComparer.OrdinalIgnoreCase);
        return result;
    }

    /// <summary>
    /// Fans each slice out to every flag it carries except None, then sums per segment. The direct
    /// and associated split uses the same nullable rule as the day totals.
    /// </summary>
    private static IReadOnlyList<OperationalAdvertisingBreakdown> DayBreakdowns(
        IEnumerable<(PromotionDailyProductStatistics Row, OperationalAdvertisingSegment Segments, bool? IsAssociated, decimal Spend)> slices)
    {
        return slices.SelectMany(slice => Enum.GetValues<OperationalAdvertisingSegment>()
                .Where(segment => segment != OperationalAdvertisingSegment.None && slice.Segments.HasFlag(segment))
                .Select(segment => (slice, segment)))
            .GroupBy(pair => pair.segment)
            .Select(group => new OperationalAdvertisingBreakdown
            {
                Segment = group.Key,
                Impressions = group.Sum(pair => pair.slice.Row.Views),
                Clicks = group.Sum(pair => pair.slice.Row.Clicks),
                Baskets = group.Sum(pair => pair.slice.Row.Baskets),
                DirectOrders = group.Sum(pair => pair.slice.IsAssociated is false ? pair.slice.Row.Orders : 0),
                AssociatedOrders = group.Sum(pair => pair.slice.IsAssociated is true ? pair.slice.Row.Orders : 0),
                Revenue = group.Sum(pair => pair.slice.Row.Revenue),
                OrderedAmount = group.Sum(pair => pair.slice.Row.Revenue),
                Spend = group.Sum(pair => pair.slice.Spend),
            })
            .OrderBy(item => item.Segment)
            .ToArray();
    }

    /// <summary>
    /// A missing campaign passes empty strings and false bid flags to the policy.
    /// </summary>
    private static OperationalAdvertisingSegment CampaignSegments(PromotionCampaign? campaign) =>
        // WB «Бид в поиске» и «Рекомендациях» — независимые настройки одной кампании,
        // поэтому показатели статистического дня переносятся в оба раздела.
        OperationalAdvertisingSegmentPolicy.ForWildberries(
            campaign?.BidType ?? string.Empty,
            campaign?.PaymentType ?? string.Empty,
            campaign?.ProductBids.Any(bid => bid.SearchBidKopecks > 0) == true,
            campaign?.ProductBids.Any(bid => bid.RecommendationsBidKopecks > 0) == true);

    /// <summary>
    /// Collapses daily rows in the window into one statistics entry per product.
    /// </summary>
    private static IReadOnlyCollection<PromotionProductStatistics> ProductsForPeriod(
        PromotionCampaignStatistics statistics,
        DateOnly? from,
        DateOnly? to)
    {
        var days = statistics.DailyProducts.Where(row =>
            (!from.HasValue || row.Date >= from.Value)
            && (!to.HasValue || row.Date <= to.Value)).ToArray();
        // The stored campaign totals are used only when neither bound is set. If any bound is set
        // and no day falls inside it, the result is empty and the campaign produces no metrics.
        if (days.Length == 0 && !from.HasValue && !to.HasValue)
        {
            return statistics.Products;
        }

        // Name is the first non-blank name in row order, or an empty string. Counters and money
        // are plain sums over the product's rows in the window.
        return days.GroupBy(row => row.NmId)
            .Select(group => new PromotionProductStatistics
            {
                NmId = group.Key,
                Name = group.Select(row => row.Name).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? string.Empty,
                Views = group.Sum(row => row.Views),
                Clicks = group.Sum(row => row.Clicks),
                Baskets = group.Sum(row => row.Baskets),
                Orders = group.Sum(row => row.Orders),
                Revenue = group.Sum(row => row.Revenue),
                Spend = group.Sum(row => row.Spend),
            })
            .ToArray();
    }
}
