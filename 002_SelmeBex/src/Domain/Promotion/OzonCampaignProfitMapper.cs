/*
 * Turns Ozon ad campaigns, their per-product statistics and optional daily campaign totals into
 * profit rows for one store and one inclusive date window. Map drops campaigns with a blank Id,
 * and untitled campaigns whose AdvObjectType starts with "REF_". For each remaining campaign it
 * trims each input list to the window and passes them to Build, which computes the totals, the day
 * rows and the product rows. Map then attaches keyword statistics to each row and hands the row to
 * OzonCampaignEconomicsMapper.Apply. Coverage lists decide whether the totals come from
 * campaign-level day rows or from product rows.
 */
using System.Globalization;
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.Promotion;
public static class OzonCampaignProfitMapper {
/// <summary>
/// Only campaigns and products are required. Every other optional list is treated as empty when
/// null, except coverage, where null means full detail everywhere.
/// </summary>
public static IReadOnlyList<PromotionCampaignProfitRow> Map(
    IReadOnlyList<OzonAdCampaign> campaigns,
    IReadOnlyList<OzonAdProductStatistics> products,
    DateOnly from,
    DateOnly to,
    string storeId = "",
    string storeName = "",
    IReadOnlyList<OzonAdCampaignDay>? campaignDays = null,
    IReadOnlyList<AdvertisingHistoryCoverage>? coverage = null,
    IReadOnlyList<AdvertisingHistoryCoverage>? totalsCoverage = null,
    IReadOnlyList<PromotionKeywordDailyStatistic>? queryDays = null,
    IReadOnlyList<MarketplaceProductMetric>? economics = null,
    IReadOnlyList<OzonProductCatalogItem>? catalog = null) {
        ArgumentNullException.ThrowIfNull(campaigns);
        ArgumentNullException.ThrowIfNull(products);
        // The last argument to Build is true unless the campaign is SEARCH_PROMO or ALL_SKU_PROMO
        // and another campaign of that type exists in the unfiltered list. With two SEARCH_PROMO
        // campaigns, both get false, so conversion flags on their daily totals are ignored.
        // Keyword rows are matched by the invariant-culture campaign number and grouped by (NmId,
        // Query). Only Views and Clicks are summed; all other fields come from the group's first
        // row.
        return campaigns
            .Where(c => !string.IsNullOrWhiteSpace(c.Id))
            .Where(c => !string.IsNullOrWhiteSpace(c.Title) ||
                !c.AdvObjectType.StartsWith("REF_", StringComparison.OrdinalIgnoreCase))
            .Select(campaign => Build(
                campaign,
               [.. products.Where(p => p.CampaignId == campaign.Id && p.Date >= from && p.Date <= to)],
               [.. (campaignDays ?? []).Where(d =>
                   d.CampaignId == campaign.Id &&
                   d.Date >= from &&
                   d.Date <= to)],
                from,
                to,
                storeId,
                storeName,
                coverage,
                totalsCoverage,
                campaign.AdvObjectType is not ("SEARCH_PROMO" or "ALL_SKU_PROMO") ||
                    campaigns.Count(row =>
                        row.AdvObjectType == campaign.AdvObjectType) == 1) with {
                KeywordStatistics = [.. (queryDays ?? [])
                    .Where(row =>
                        row.Statistic.CampaignId
                            .ToString(CultureInfo.InvariantCulture) ==
                                campaign.Id &&
                        row.Date >= from && row.Date <= to)
                    .GroupBy(row => (row.Statistic.NmId,
                        row.Statistic.Query))
                    .Select(group => group.First().Statistic with {
                        StoreId = storeId,
                        MarketplaceShortName = "Ozon",
                        Views = group.Sum(row => row.Statistic.Views),
                        Clicks = group.Sum(row => row.Statistic.Clicks)
                    })]
            })
            .Select(row => OzonCampaignEconomicsMapper.Apply(
                row,
                products.Where(p => p.CampaignId == row.CampaignIdOverride &&
                    p.Date >= from && p.Date <= to).ToArray(),
                economics ?? [],
                catalog ?? []))
            .ToArray();
    }
    /// <summary>
    /// The product and total lists arrive already filtered to this campaign and window. The boolean
    /// tells whether campaign-level conversion data can be attributed to this campaign alone.
    /// </summary>
    private static PromotionCampaignProfitRow Build(OzonAdCampaign campaign,
        IReadOnlyList<OzonAdProductStatistics> products,
        IReadOnlyList<OzonAdCampaignDay> totals,
        DateOnly from, DateOnly to, string storeId, string storeName,
        IReadOnlyList<AdvertisingHistoryCoverage>? coverage,
        IReadOnlyList<AdvertisingHistoryCoverage>? totalsCoverage,
        bool organizationAttributionIsUnique) {
        // A null coverage list counts as fully detailed. Otherwise the history must cover the
        // whole range for this campaign.
        bool detailed = coverage is null ||
            OzonAdvertisingHistory.Covers(coverage, campaign.Id, from, to);
        // && binds before ||. Totals count as usable when totals coverage spans the range, or when
        // the data is detailed and at least one daily totals row exists.
        bool hasTotals = OzonAdvertisingHistory.Covers(
                totalsCoverage ?? [], campaign.Id, from, to) ||
            detailed && totals.Count > 0;
        bool cpc = OzonAdvertisingReportPolicy.IsCpc(campaign);
        // Without coverage data, a campaign with an empty AdvObjectType is treated as CPC.
        if (coverage is null && string.IsNullOrEmpty(campaign.AdvObjectType))
            cpc = true;
        // Conversions are available with detailed CPC data. Otherwise they need unique
        // attribution, usable totals and at least one total day flagged HasConversions.
        bool hasConversions = detailed && cpc ||
            organizationAttributionIsUnique && hasTotals &&
                totals.Any(day => day.HasConversions);
        var metrics = Availability(detailed, hasTotals, cpc, hasConversions);
        // Views, clicks and spend prefer campaign totals when usable and fall back to summed
        // product rows. Baskets and direct/associated orders always come from product rows.
        int views = hasTotals ? totals.Sum(d => d.Views) :
            products.Sum(p => p.Impressions);
        int clicks = hasTotals ? totals.Sum(d => d.Clicks) :
            products.Sum(p => p.Clicks);
        int baskets = products.Sum(p => p.Baskets);
        int directOrders = products.Sum(p => p.DirectOrders);
        int associatedOrders = products.Sum(p => p.AssociatedOrders);
        // For ALL_SKU_PROMO, orders and revenue come from totals even when hasTotals is false.
        // Empty totals then give 0.
        int orders = campaign.AdvObjectType == "ALL_SKU_PROMO" ?
            totals.Sum(d => d.Orders) : products.Sum(p => p.Orders);
        decimal revenue = campaign.AdvObjectType == "ALL_SKU_PROMO" ?
            totals.Sum(d => d.Revenue) : products.Sum(p => p.Revenue);
        decimal spend = hasTotals ? totals.Sum(d => d.Spend) :
            products.Sum(p => p.Spend);

        // Produces one row per calendar day, both ends included. For example, DayNumbers 100 to
        // 102 give three rows, and days without data get zeros. If to is before from, the count is
        // negative and Enumerable.Range throws. Each day repeats the range checks for that single
        // date.
        var days = Enumerable.Range(0, to.DayNumber - from.DayNumber + 1)
            .Select(i => from.AddDays(i))
            .Select(date => {
                var dayProducts = products.Where(row => row.Date == date)
                    .ToArray();
                var dayTotals = totals.Where(row => row.Date == date)
                    .ToArray();
                bool dayDetailed = coverage is null ||
                    OzonAdvertisingHistory.Covers(coverage, campaign.Id,
                        date, date);
                bool dayHasTotals = OzonAdvertisingHistory.Covers(
                    totalsCoverage ?? [], campaign.Id, date, date) ||
                    dayDetailed && dayTotals.Length > 0;
                return new PromotionDailyProfitRow {
                    Date = date,
                    HasProfitData = false,
                    HasBuyoutData = false,
                    Metrics = Availability(dayDetailed, dayHasTotals, cpc,
                        dayDetailed && cpc ||
                            organizationAttributionIsUnique && dayHasTotals &&
                                dayTotals.Any(row => row.HasConversions)),
                    Views = dayHasTotals ?
                        dayTotals.Sum(x => x.Views) :
                        dayProducts.Sum(x => x.Impressions),
                    Clicks = dayHasTotals ?
                        dayTotals.Sum(x => x.Clicks) :
                        dayProducts.Sum(x => x.Clicks),
                    Baskets = dayProducts.Sum(x => x.Baskets),
                    Orders = campaign.AdvObjectType == "ALL_SKU_PROMO" ?
                        dayTotals.Sum(x => x.Orders) :
                        dayProducts.Sum(x => x.Orders),
                    Revenue = campaign.AdvObjectType == "ALL_SKU_PROMO" ?
                        dayTotals.Sum(x => x.Revenue) :
                        dayProducts.Sum(x => x.Revenue),
                    Spend = dayHasTotals ? dayTotals.Sum(x => x.Spend) :
                        dayProducts.Sum(x => x.Spend)
                };
            })
            .OrderBy(day => day.Date)
            .ToArray();

        // NumberStyles.None accepts digits only, with no sign or whitespace. A non-numeric Id
        // leaves CampaignId at 0, while CampaignIdOverride keeps the raw string, which Map later
        // uses to match products again.
        long.TryParse(campaign.Id, NumberStyles.None,
            CultureInfo.InvariantCulture, out long campaignId);
        // Ratios are fractions, not percents. For example, 30 clicks over 1000 views gives a Ctr
        // of 0.03, and a spend of 50 over 10000 views gives a Cpm of 5. Every ratio goes through
        // Divide, so a zero divisor yields 0.
        var map = new PromotionCampaignProfitRow {
            CampaignId = campaignId,
            CampaignIdOverride = campaign.Id,
            CampaignName = string.IsNullOrWhiteSpace(campaign.Title) ?
                $"Кампания {campaign.Id}" : campaign.Title,
            MarketplaceShortName = "Ozon",
            StoreId = storeId,
            StoreName = storeName,
            StatusOverrideText = StateText(campaign.State),
            PaymentType = campaign.PaymentType,
            AdvObjectType = campaign.AdvObjectType,
            WeeklyBudget = campaign.WeeklyBudget,
            BidPercent = campaign.BidPercent,
            StartedAt = campaign.StartedAt,
            PlacementTypes = string.IsNullOrWhiteSpace(campaign.Placement) ?
                [] : [campaign.Placement],
            ProductCount = products.Select(p => p.Sku).Distinct(
                StringComparer.Ordinal).Count(),
            Metrics = metrics | (hasConversions &&
                campaign.AdvObjectType == "SEARCH_PROMO" ?
                    AdvertisingMetricAvailability.Conversions : 0),
            Views = views,
            Clicks = clicks,
            Baskets = baskets,
            Orders = orders,
            DirectOrders = directOrders,
            AssociatedOrders = associatedOrders,
            Revenue = revenue,
            DirectRevenue = products.Sum(p => p.DirectRevenue),
            AssociatedRevenue = products.Sum(p => p.AssociatedRevenue),
            Spend = spend,
            Ctr = Divide(clicks, views),
            Cpc = Divide(spend, clicks),
            Cpm = Divide(spend * 1000, views),
            ClickToBasketRate = Divide(baskets, clicks),
            BasketToOrderRate = Divide(orders, baskets),
            Cr = Divide(orders, clicks),
            Cpl = Divide(spend, baskets),
            Cpo = Divide(spend, orders),
            Drr = Divide(spend, revenue),
            Days = days,
            Products = products.GroupBy(p => p.Sku, StringComparer.Ordinal)
                .Select(group => {
                    // Uses the default integer styles and the current culture, unlike the campaign
                    // Id parse. A SKU that does not parse gives an NmId of 0. The name falls back
                    // to the raw SKU when every row's name is blank. Product metrics pass total =
                    // false, so product traffic and spend depend only on detail and CPC. A product
                    // counts as associated-only when it has no direct orders but some associated
                    // ones.
                    long.TryParse(group.Key, out long nmId);
                    return new PromotionProductProfitRow {
                        NmId = nmId,
                        Name = group.Select(p => p.Name)
                            .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ??
                                group.Key,
                        Metrics = Availability(detailed, false, cpc,
                            hasConversions),
                        Views = group.Sum(p => p.Impressions),
                        Clicks = group.Sum(p => p.Clicks),
                        Baskets = group.Sum(p => p.Baskets),
                        Orders = group.Sum(p => p.Orders),
                        Revenue = group.Sum(p => p.Revenue),
                        Spend = group.Sum(p => p.Spend),
                        IsAssociatedConversion = group.Sum(p => p.DirectOrders) == 0 &&
                            group.Sum(p => p.AssociatedOrders) > 0,
                        HasProfitData = false
                    };
                }).ToArray()
        };
        return map;
    }
    /// <summary>
    /// Builds flags. Traffic needs detail or totals. Spend needs totals, or detail with CPC.
    /// Conversions follow the conversions argument. Detail with CPC adds Baskets and Conversions.
    /// For example, detail false, total true, cpc true and conversions false gives Traffic | Spend.
    /// </summary>
    private static AdvertisingMetricAvailability Availability(
        bool detail, bool total, bool cpc, bool conversions)
        => (detail || total ?
                AdvertisingMetricAvailability.Traffic : 0) |
            (total || detail && cpc ?
                AdvertisingMetricAvailability.Spend : 0) |
            (conversions ?
                AdvertisingMetricAvailability.Conversions : 0) |
            (detail && cpc ? AdvertisingMetricAvailability.Baskets |
                AdvertisingMetricAvailability.Conversions : 0);
    /// <summary>
    /// Known state codes map to Russian display labels. An unknown non-blank code is shown as is,
    /// and a blank one gets the "status not determined" label.
    /// </summary>
    private static string StateText(string state) => state switch {
        "CAMPAIGN_STATE_RUNNING" => "Активна",
        "CAMPAIGN_STATE_PLANNED" => "Запланирована",
        "CAMPAIGN_STATE_STOPPED" => "Остановлена бюджетом",
        "CAMPAIGN_STATE_INACTIVE" => "Остановлена",
        "CAMPAIGN_STATE_ARCHIVED" => "Архив",
        "CAMPAIGN_STATE_FINISHED" => "Завершена",
        _ => string.IsNullOrWhiteSpace(state) ? "Статус не определён" : state
    };
    /// <summary>
    /// Returns 0 instead of throwing DivideByZeroException. Integer counts passed in are widened to
    /// decimal.
    /// </summary>
    private static decimal Divide(decimal value, decimal divisor)
        => divisor == 0 ? 0 : value / divisor;
}
