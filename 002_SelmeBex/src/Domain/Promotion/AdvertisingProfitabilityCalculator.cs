/*
 * Turns advertising campaign data into a profitability report. Product profit figures from a
 * ProfitabilityReport are first reduced to one basis per NmId, campaign statistics are merged per
 * advert id, and expenses are summed per advert id. Calculate then builds one row per advert id
 * found in any of these inputs through BuildCampaignRow. That method spreads the campaign's spend
 * over its products, days and platforms in proportion to their own spend or orders, and prices
 * each product's orders with buyout-adjusted profit. Totals and ratios are recomputed from the
 * summed rows, and days and platforms are aggregated across campaigns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Domain.Promotion;

/// <summary>
/// Holds no fields, so one instance can serve any number of Calculate calls.
/// </summary>
public sealed class AdvertisingProfitabilityCalculator
{
    /// <summary>
    /// Profit figures for one NmId, built by BuildProductProfitMap from every barcode row carrying
    /// that NmId and looked up by BuildCampaignRow for each advertised product.
    /// </summary>
    private sealed record ProductProfitBasis
    {
        /// <summary>
        /// True only when the NmId sold at least one unit and every one of its barcode rows reports
        /// complete cost.
        /// </summary>
        public bool HasCompleteCost { get; init; }
        /// <summary>
        /// Profit divided by sold units only; used when an observed card funnel supplies its own
        /// buyout rate.
        /// </summary>
        public decimal ProfitPerSoldUnit { get; init; }
        public long NmId { get; init; }
        /// <summary>
        /// Profit divided by sold plus returned units, so it already carries the historical buyout
        /// share.
        /// </summary>
        public decimal ExpectedProfitPerOrder { get; init; }
        /// <summary>
        /// Sold units over sold plus returned units, or 0 when there were no units.
        /// </summary>
        public decimal ExpectedBuyoutRate { get; init; }
        /// <summary>
        /// Sold units per day of the period, or 0 when the period has no positive length.
        /// </summary>
        public decimal DailySalesRate { get; init; }
        public decimal AveragePriceBeforeSpp { get; init; }
        public decimal AveragePriceAfterSpp { get; init; }
        public decimal SppRate { get; init; }
        public string VendorCode { get; init; } = "";
        public string BrandName { get; init; } = "";
        public string Category { get; init; } = "";
    }

    /// <summary>
    /// Only productProfitability is null-checked, and options default to a fresh
    /// AdvertisingCalculationOptions. The campaign rows come back ordered by spend descending, with
    /// ties ordered by name ignoring case in the current culture.
    /// </summary>
    public AdvertisingProfitabilityReport Calculate(
        IReadOnlyCollection<PromotionCampaign> campaigns,
        IReadOnlyCollection<PromotionCampaignStatistics> statistics,
        IReadOnlyCollection<PromotionExpense> expenses,
        ProfitabilityReport productProfitability,
        AdvertisingCalculationOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(productProfitability);
        var settings = options ?? new AdvertisingCalculationOptions();
        var profitByNm = BuildProductProfitMap(productProfitability, settings.DaysInPeriod);

        // Several statistics records for one advert id are folded into one by MergeStatistics, so
        // the later steps see one record per campaign.
        var statsByCampaign = statistics.GroupBy(x => x.AdvertId).ToDictionary(x => x.Key, x => MergeStatistics(x));
        // Only positive amounts with a positive advert id count. Their sum becomes the campaign's
        // canonical spend, which replaces the spend in the statistics whenever it is above zero.
        var expenseByCampaign = expenses.Where(x => x.AdvertId > 0 && x.Amount > 0m).GroupBy(x => x.AdvertId)
            .ToDictionary(x => x.Key, x => x.Sum(y => y.Amount));
        // The id set is the union of campaign, statistics and expense ids, so an id known only
        // from an expense or only from statistics still gets a row. Ids of zero or below are
        // dropped.
        var ids = campaigns.Select(x => x.Id)
            .Concat(statsByCampaign.Keys).Concat(expenseByCampaign.Keys).Where(x => x > 0).Distinct().ToArray();
        // Duplicate campaign ids keep their first occurrence instead of making ToDictionary throw.
        var campaignById = campaigns.GroupBy(x => x.Id).ToDictionary(x => x.Key, x => x.First());

        // An id missing from a lookup passes a null campaign, null statistics or zero spend, and
        // BuildCampaignRow handles each case.
        var campaignRows = ids.Select(id => BuildCampaignRow(
            campaignById.GetValueOrDefault(id),
            statsByCampaign.GetValueOrDefault(id),
            expenseByCampaign.GetValueOrDefault(id),
            profitByNm,
            settings)).OrderByDescending(x => x.Spend)
            .ThenBy(x => x.CampaignName, StringComparer.CurrentCultureIgnoreCase).ToArray();

        // Counts and money are summed across campaign rows. TargetProfitShare is passed through
        // ClampShare, and HasEconomics is true when any row has economics.
        var totals = new AdvertisingProfitabilityTotals
        {
            Orders = campaignRows.Sum(x => x.Orders),
            Revenue = campaignRows.Sum(x => x.Revenue),
            Spend = campaignRows.Sum(x => x.Spend),
            ProfitBeforeAds = campaignRows.Sum(x => x.ProfitBeforeAds),
            AdProfit = campaignRows.Sum(x => x.AdProfit),
            Views = campaignRows.Sum(x => x.Views),
            Clicks = campaignRows.Sum(x => x.Clicks),
            Baskets = campaignRows.Sum(x => x.Baskets),
            ForecastSales = campaignRows.Sum(x => x.ForecastSales),
            ForecastBuyoutRevenue = campaignRows.Sum(x => x.ForecastBuyoutRevenue),
            OrdersWithProfitData = campaignRows.Sum(x => x.OrdersWithProfitData),
            TargetProfitShare = AdvertisingEconomicsPolicy.ClampShare(settings.TargetProfitShare),
            HasEconomics = campaignRows.Any(x => x.Economics.HasEconomics)
        };
        // Ratios are taken from the summed totals, so they are weighted by volume rather than
        // averaged per campaign. Example: spends of 500 and 1500 over revenues of 1000 and 9000
        // give a Drr of 2000/10000 = 0.2, not the mean of 0.5 and 0.167. Cpm is spend per thousand
        // views.
        totals = totals with
        {
            Romi = Divide(totals.AdProfit, totals.Spend),
            Drr = Divide(totals.Spend, totals.Revenue),
            Ctr = Divide(totals.Clicks, totals.Views),
            Cpc = Divide(totals.Spend, totals.Clicks),
            Cpm = Divide(totals.Spend * 1000m, totals.Views),
            ClickToBasketRate = Divide(totals.Baskets, totals.Clicks),
            BasketToOrderRate = Divide(totals.Orders, totals.Baskets),
            Cr = Divide(totals.Orders, totals.Clicks),
            Cpl = Divide(totals.Spend, totals.Baskets),
            Cpo = Divide(totals.Spend, totals.Orders),
            Cps = Divide(totals.Spend, totals.ForecastSales)
        };

        // DaysInPeriod is floored at 0. Platform rows from every campaign are grouped by platform
        // type, combined with PromotionPlatformProfitRow.Aggregate and ordered by spend
        // descending.
        return new AdvertisingProfitabilityReport
        {
            Campaigns = campaignRows,
            Totals = totals,
            DaysInPeriod = Math.Max(0, settings.DaysInPeriod),
            Days = AdvertisingDailyAggregation.ForCampaigns(campaignRows),
            Platforms = campaignRows.SelectMany(row => row.Platforms).GroupBy(platform => platform.PlatformType)
                .Select(group => PromotionPlatformProfitRow.Aggregate(group))
                .OrderByDescending(platform => platform.Spend).ToArray()
        };
    }

    /// <summary>
    /// Builds one campaign row from campaign metadata, merged statistics and canonical spend, any
    /// of which may be missing. Spend is fixed first and then shared out to products, days and
    /// platforms. Product rows are built before days because daily profit and buyout forecasts
    /// reuse the averages taken from the products.
    /// </summary>
    private static PromotionCampaignProfitRow BuildCampaignRow(
        PromotionCampaign? campaign,
        PromotionCampaignStatistics statistics,
        decimal canonicalSpend,
        IReadOnlyDictionary<long, ProductProfitBasis> profitByNm,
        AdvertisingCalculationOptions options)
    {
        // The id comes from the campaign when it is present, otherwise from the statistics, else
        // it is 0.
        var campaignId = campaign?.Id ?? statistics?.AdvertId ?? 0L;
        // Without statistics, a freshly constructed record for the id stands in, so the rest of
        // the method reads its default figures.
        var stats = statistics ?? new PromotionCampaignStatistics { AdvertId = campaignId };
        // When no set of complete-statistics ids is given, every campaign counts as complete. When
        // the set exists but lacks the id, metric availability becomes None, and the profit and
        // economics flags turn false.
        var hasStatistics = options.CampaignsWithCompleteStatistics?.Contains(campaignId) ?? true;
        // Canonical expense spend wins when it is positive; otherwise the spend reported in the
        // statistics is used.
        var spend = canonicalSpend > 0m ? canonicalSpend : stats.Spend;
        // Empty when there is no campaign, which leaves IsAssociatedConversion false for every
        // product.
        var campaignNmIds = campaign?.NmIds.ToHashSet() ?? [];
        var rawProductSpend = stats.Products.Sum(x => x.Spend);
        var productOrders = stats.Products.Sum(x => x.Orders);
        // The campaign-wide conversion rate, passed to each product's economics as its baseline.
        var baselineCr = Divide(stats.Orders, stats.Clicks);

        var products = stats.Products.Select(product =>
        {
            var profit = profitByNm.GetValueOrDefault(product.NmId);
            var allocatedSpend = AllocateSpend(product, spend, rawProductSpend, productOrders, stats.Products.Count);
            var observedFunnel = options.CardFunnelByNmId.GetValueOrDefault(product.NmId);
            // A card funnel with orders supplies its own buyout rate, clamped to 0..1. Otherwise
            // the historical rate from the profit basis is used, or 0 when the product has no
            // basis.
            var buyoutRate = observedFunnel?.Orders > 0
                ? Math.Clamp(observedFunnel.BuyoutRate, 0m, 1m)
                : profit?.ExpectedBuyoutRate ?? 0m;
            // With an observed buyout rate, profit per sold unit is scaled by it; for example, 100
            // per sold unit at a 0.8 buyout gives 80 per order. Without one, the basis profit per
            // order is used as is. A funnel with no profit basis gives 0.
            var profitPerOrder = observedFunnel?.Orders > 0 && profit is not null
                ? profit.ProfitPerSoldUnit * buyoutRate
                : profit?.ExpectedProfitPerOrder ?? 0m;
            var profitBeforeAds = profitPerOrder * product.Orders;
            // Forecast sales and buyout revenue scale orders and revenue by the chosen buyout
            // rate, and AdProfit subtracts the allocated share of spend. IsAssociatedConversion
            // marks products the campaign did not list, but only when the campaign lists any.
            // StockUnits stays null for NmIds that are absent from the stock map.
            return new PromotionProductProfitRow
            {
                NmId = product.NmId,
                Metrics = hasStatistics
                    ? AdvertisingMetricAvailability.Traffic | AdvertisingMetricAvailability.Baskets |
                      AdvertisingMetricAvailability.Conversions | AdvertisingMetricAvailability.Spend
                    : AdvertisingMetricAvailability.None,
                Name = product.Name,
                VendorCode = profit?.VendorCode ?? "",
                BrandName = profit?.BrandName ?? "",
                Category = profit?.Category ?? "",
                Views = product.Views,
                Clicks = product.Clicks,
                Baskets = product.Baskets,
                Orders = product.Orders,
                Revenue = product.Revenue,
                Spend = allocatedSpend,
                ExpectedProfitPerOrder = profitPerOrder,
                ExpectedBuyoutRate = buyoutRate,
                AveragePriceBeforeSpp = profit?.AveragePriceBeforeSpp ?? 0m,
                AveragePriceAfterSpp = profit?.AveragePriceAfterSpp ?? 0m,
                SppRate = profit?.SppRate ?? 0m,
                ForecastSales = product.Orders * buyoutRate,
                ForecastBuyoutRevenue = product.Revenue * buyoutRate,
                ProfitBeforeAds = profitBeforeAds,
                AdProfit = profitBeforeAds - allocatedSpend,
                HasProfitData = hasStatistics && (profit?.HasCompleteCost ?? false),
                HasBuyoutData = observedFunnel?.Orders > 0,
                IsBuyoutAdjustedProfit = true,
                StockUnits = options.StockUnitsByNmId.TryGetValue(product.NmId, out var stocks) ? stocks : null,
                DailySalesRate = profit?.DailySalesRate ?? 0m,
                CardFunnel = options.CardFunnelByNmId.GetValueOrDefault(product.NmId),
                Economics = AdvertisingEconomicsPolicy.Calculate(
                    profitBeforeAds: profitBeforeAds,
                    revenue: product.Revenue,
                    spend: allocatedSpend,
                    orders: product.Orders,
                    clicks: product.Clicks,
                    views: product.Views,
                    hasEconomics: hasStatistics && (profit?.HasCompleteCost ?? false),
                    targetProfitShare: options.TargetProfitShare,
                    baselineConversionRate: baselineCr),
                IsAssociatedConversion = campaignNmIds.Count > 0 && !campaignNmIds.Contains(product.NmId)
            };
        }).OrderByDescending(x => x.Spend)
        .ThenByDescending(x => x.Orders).ToArray();

        // Compared with the campaign spend below to report the part that no product received.
        var productSpend = products.Sum(x => x.Spend);
        var productProfit = products.Sum(x => x.ProfitBeforeAds);
        // Orders of products with profit data. These must cover at least all campaign orders
        // before day rows and campaign economics are flagged as having profit data.
        var ordersWithProfit = products.Where(x => x.HasProfitData).Sum(x => x.Orders);
        var rawDailySpend = stats.Days.Sum(x => x.Spend);
        // Average profit per campaign order, divided by the campaign's own order total rather than
        // by the sum of product orders.
        var expectedProfitPerOrder = Divide(productProfit, stats.Orders);
        // Order-weighted buyout rate. Example: 10 orders at 0.9 and 30 at 0.5 give (9 + 15) / 40 =
        // 0.6.
        var expectedBuyoutRate = Divide(
            products.Sum(x => x.ForecastSales),
            products.Sum(x => x.Orders));

        var days = stats.Days.Select(day =>
            {
                // Each day gets its share of campaign spend. When no day reports spend, the share
                // falls back to the day's orders over the campaign's orders.
                var allocatedSpend = AllocateSegmentSpend(
                    day.Spend,
                    day.Orders,
                    spend,
                    rawDailySpend,
                    stats.Orders,
                    stats.Days.Count);
                // HasBuyoutData needs at least one product, and every product must have an
                // observed buyout. Forecast profit applies the campaign-average profit per order
                // to the day's orders and subtracts the day's share of spend.
                return new PromotionDailyProfitRow
                {
                    Date = day.Date,
                    HasBuyoutData = products.Length > 0 && products.All(product => product.HasBuyoutData),
                    Metrics = hasStatistics
                        ? AdvertisingMetricAvailability.Traffic | AdvertisingMetricAvailability.Baskets |
                          AdvertisingMetricAvailability.Conversions | AdvertisingMetricAvailability.Spend
                        : AdvertisingMetricAvailability.None,
                    HasProfitData = hasStatistics && products.Any(p => p.HasProfitData) &&
                                    ordersWithProfit >= stats.Orders,
                    Views = day.Views,
                    Clicks = day.Clicks,
                    Baskets = day.Baskets,
                    Orders = day.Orders,
                    Revenue = day.Revenue,
                    Spend = allocatedSpend,
                    ForecastSales = day.Orders * expectedBuyoutRate,
                    ForecastProfitAfterAds = day.Orders * expectedProfitPerOrder - allocatedSpend
                };
            }).OrderBy(day => day.Date)
            .ToArray();

        // Platform spends are the base for sharing campaign spend between platforms, using the
        // same tiers as the days.
        var platformSpend = stats.Platforms.Sum(x => x.Spend);
        var platforms = stats.Platforms.Select(platform => new PromotionPlatformProfitRow
        {
            PlatformType = platform.PlatformType,
            Views = platform.Views,
            Clicks = platform.Clicks,
            Baskets = platform.Baskets,
            Orders = platform.Orders,
            Revenue = platform.Revenue,
            Spend = AllocateSegmentSpend(
                platform.Spend,
                platform.Orders,
                spend,
                platformSpend,
                stats.Orders,
                stats.Platforms.Count)
        })
            .ToArray();

        // UnallocatedSpend is the part of campaign spend that no product received, floored at 0.
        // ProductCount prefers the campaign's listed NmIds over the product rows. Platforms are
        // emptied for campaigns without complete statistics. Campaign economics use a baseline
        // conversion rate of 0, and the fallback name is built from the id.
        var result = new PromotionCampaignProfitRow
        {
            CampaignId = campaignId,
            HasBuyoutData = products.Length > 0 && products.All(product => product.HasBuyoutData),
            Metrics = hasStatistics
                ? AdvertisingMetricAvailability.Traffic | AdvertisingMetricAvailability.Baskets |
                  AdvertisingMetricAvailability.Conversions | AdvertisingMetricAvailability.Spend
                : AdvertisingMetricAvailability.None,
            CampaignName = string.IsNullOrWhiteSpace(campaign?.Name) ? $"Кампания {campaignId}" : campaign.Name,
            Status = campaign?.Status ?? 0,
            PaymentType = campaign?.PaymentType ?? "",
            BidType = campaign?.BidType ?? "",
            PlacementTypes = ResolveCampaignPlacements(campaign),
            ProductCount = campaign?.NmIds.Count ?? products.Length,
            Views = stats.Views,
            Clicks = stats.Clicks,
            Baskets = stats.Baskets,
            Orders = stats.Orders,
            Revenue = stats.Revenue,
            Spend = spend,
            ProfitBeforeAds = productProfit,
            AdProfit = productProfit - spend,
            Romi = Divide(productProfit - spend, spend),
            Drr = Divide(spend, stats.Revenue),
            Ctr = Divide(stats.Clicks, stats.Views),
            Cpc = Divide(spend, stats.Clicks),
            Cpm = Divide(spend * 1000m, stats.Views),
            ClickToBasketRate = Divide(stats.Baskets, stats.Clicks),
            BasketToOrderRate = Divide(stats.Orders, stats.Baskets),
            Cr = Divide(stats.Orders, stats.Clicks),
            Cpl = Divide(spend, stats.Baskets),
            Cpo = Divide(spend, stats.Orders),
            ForecastSales = products.Sum(x => x.ForecastSales),
            ForecastBuyoutRevenue = products.Sum(x => x.ForecastBuyoutRevenue),
            Cps = Divide(spend, products.Sum(x => x.ForecastSales)),
            Economics = AdvertisingEconomicsPolicy.Calculate(
                profitBeforeAds: productProfit,
                revenue: stats.Revenue,
                spend: spend,
                orders: stats.Orders,
                clicks: stats.Clicks,
                views: stats.Views,
                hasEconomics: hasStatistics && products.Any(x => x.HasProfitData) &&
                                      ordersWithProfit >= stats.Orders,
                targetProfitShare: options.TargetProfitShare,
                baselineConversionRate: 0m),
            AverageSearchBidRubles = AverageBid(campaign, true),
            AverageRecommendationsBidRubles = AverageBid(campaign, false),
            DirectOrders = products.Where(x => !x.IsAssociatedConversion).Sum(x => x.Orders),
            AssociatedOrders = products.Where(x => x.IsAssociatedConversion).Sum(x => x.Orders),
            DirectBaskets = products.Where(x => !x.IsAssociatedConversion).Sum(x => x.Baskets),
            AssociatedBaskets = products.Where(x => x.IsAssociatedConversion).Sum(x => x.Baskets),
            DirectRevenue = products.Where(x => !x.IsAssociatedConversion).Sum(x => x.Revenue),
            AssociatedRevenue = products.Where(x => x.IsAssociatedConversion).Sum(x => x.Revenue),
            OrdersWithProfitData = ordersWithProfit,
            UnallocatedSpend = Math.Max(0m, spend - productSpend),
            Products = products,
            Days = days,
            Platforms = hasStatistics ? platforms : [],
            CreatedAt = campaign?.CreatedAt,
            UpdatedAt = campaign?.UpdatedAt,
            StartedAt = campaign?.StartedAt,
            AveragePosition = WeightedPosition(stats)
        };
        return result;
    }

    /// <summary>
    /// Averages reported positions, weighting each by the views of the same NmId on the same date
    /// from DailyProducts. Positions of 0 or below, and positions without matching views, are
    /// ignored; 0 is returned when nothing remains. Example: position 2 with 100 views and position
    /// 6 with 300 views give (200 + 1800) / 400 = 5.
    /// </summary>
    private static decimal WeightedPosition(PromotionCampaignStatistics statistics)
    {
        var views = statistics.DailyProducts.GroupBy(row => (row.Date, row.NmId))
            .ToDictionary(group => group.Key, group => group.Sum(row => row.Views));
        var weighted = statistics.Positions
            .Where(row => row.AveragePosition > 0m)
            .Select(row => (row.AveragePosition, Views: views.GetValueOrDefault((row.Date, row.NmId))))
            .Where(row => row.Views > 0)
            .ToArray();
        var weight = weighted.Sum(row => row.Views);
        return weight > 0 ? weighted.Sum(row => row.AveragePosition * row.Views) / weight : 0m;
    }

    /// <summary>
    /// Averages the positive search or recommendations bids across the campaign's products and
    /// converts kopecks to rubles by dividing by 100; for example, bids of 150 and 250 give 2.00. A
    /// missing campaign or no positive bid yields 0.
    /// </summary>
    private static decimal AverageBid(PromotionCampaign? campaign, bool search)
    {
        if (campaign is null)
            return 0m;
        var bids = campaign.ProductBids.Select(bid => search ? bid.SearchBidKopecks : bid.RecommendationsBidKopecks)
            .Where(kopecks => kopecks > 0)
            .ToArray();
        return bids.Length == 0 ? 0m : (decimal)bids.Average() / 100m;
    }

    /// <summary>
    /// Shares campaign spend among products in three tiers: by each product's reported spend when
    /// any exists, else by orders, else all of it to a lone product. Example: a campaign spend of
    /// 1000 with product spends of 30 and 70 gives 300 and 700, whatever total the statistics
    /// report. Several products with neither spend nor orders each get 0, and the whole amount
    /// shows as unallocated.
    /// </summary>
    private static decimal AllocateSpend(
        PromotionProductStatistics product,
        decimal campaignSpend,
        decimal rawProductSpend,
        int productOrders,
        int productCount)
    {
        if (campaignSpend == 0m || productCount == 0)
            return 0m;
        if (rawProductSpend > 0m)
            return campaignSpend * product.Spend / rawProductSpend;
        if (productOrders > 0)
            return campaignSpend * product.Orders / productOrders;
        return productCount == 1 ? campaignSpend : 0m;
    }

    /// <summary>
    /// Explicit placement flags win: if either one is set, only the flags equal to true are listed,
    /// which can give an empty list. Otherwise a missing campaign or the bid type "unified" means
    /// both placements. Any other type lists the placements that have a positive bid on some
    /// product, falling back to both when none does.
    /// </summary>
    private static IReadOnlyCollection<string> ResolveCampaignPlacements(PromotionCampaign? campaign)
    {
        if (campaign?.SearchPlacementEnabled is not null || campaign?.RecommendationsPlacementEnabled is not null)
        {
            var values = new List<string>();
            if (campaign.SearchPlacementEnabled == true)
                values.Add("search");
            if (campaign.RecommendationsPlacementEnabled == true)
                values.Add("recommendations");
            return values;
        }
        if (campaign is null || campaign.BidType == "unified")
            return ["search", "recommendations"];
        var placements = new List<string>();
        if (campaign.ProductBids.Any(x => x.SearchBidKopecks > 0))
            placements.Add("search");
        if (campaign.ProductBids.Any(x => x.RecommendationsBidKopecks > 0))
            placements.Add("recommendations");
        return placements.Count > 0 ? placements : ["search", "recommendations"];
    }

    /// <summary>
    /// Uses the same tiers as AllocateSpend for days and platforms. However, the orders fallback
    /// divides by campaign orders rather than by the sum of segment orders, so the shares add up to
    /// the campaign spend only when the segments cover exactly the campaign's orders.
    /// </summary>
    private static decimal AllocateSegmentSpend(
        decimal segmentSpend,
        int segmentOrders,
        decimal campaignSpend,
        decimal rawSegmentSpend,
        int campaignOrders,
        int segmentCount)
    {
        if (campaignSpend == 0m || segmentCount == 0)
            return 0m;
        if (rawSegmentSpend > 0m)
            return campaignSpend * segmentSpend / rawSegmentSpend;
        if (campaignOrders > 0)
            return campaignSpend * segmentOrders / campaignOrders;
        return segmentCount == 1 ? campaignSpend : 0m;
    }

    /// <summary>
    /// Flattens every report item into its barcode rows and drops rows whose NmId is 0 or below. It
    /// then builds one basis per NmId from the summed units and profit of its barcodes. Prices,
    /// SppRate, vendor code, brand and category come from the item of the group's first barcode
    /// row.
    /// </summary>
    private static IReadOnlyDictionary<long, ProductProfitBasis> BuildProductProfitMap(
        ProfitabilityReport report,
        int daysInPeriod)
    {
        return report.Items
            .SelectMany(item => item.BarcodeRows.Select(barcode => new { Item = item, Barcode = barcode }))
            .Where(x => x.Barcode.NmId > 0)
            .GroupBy(x => x.Barcode.NmId)
            .Select(group =>
            {
                // Units include returns and serve as the base for profit per order and the buyout
                // rate. Example: 8 sold, 2 returned and a profit of 400 give 40 per order, 50 per
                // sold unit and a 0.8 buyout.
                var units = group.Sum(x => x.Barcode.SoldUnits + x.Barcode.ReturnedUnits);
                var representative = group.Select(x => x.Item).First();
                var soldUnits = group.Sum(x => x.Barcode.SoldUnits);
                // The price after SppRate is the average sale price times one minus the rate; for
                // example, 1000 at 0.25 gives 750.
                return new ProductProfitBasis
                {
                    NmId = group.Key,
                    HasCompleteCost = soldUnits > 0m && group.All(x => x.Barcode.HasCompleteCost),
                    ProfitPerSoldUnit = Divide(group.Sum(x => x.Barcode.Profit), soldUnits),
                    ExpectedProfitPerOrder = Divide(group.Sum(x => x.Barcode.Profit), units),
                    ExpectedBuyoutRate = Divide(soldUnits, units),
                    DailySalesRate = daysInPeriod <= 0 ? 0m : soldUnits / daysInPeriod,
                    AveragePriceBeforeSpp = representative.AverageSalePrice,
                    AveragePriceAfterSpp = representative.AverageSalePrice * (1m - representative.SppRate),
                    SppRate = representative.SppRate,
                    VendorCode = representative.VendorCode,
                    BrandName = representative.BrandName,
                    Category = representative.Category
                };
            })
            .ToDictionary(x => x.NmId);
    }

    /// <summary>
    /// Folds several statistics records for one advert id into one. Top-level figures are summed;
    /// products are merged by NmId, daily product rows by date and NmId, days by date and platforms
    /// by type, each summing every counter. The first non-blank name in a group is kept, and
    /// positions are concatenated without merging. Its only caller passes a non-empty GroupBy
    /// group.
    /// </summary>
    private static PromotionCampaignStatistics MergeStatistics(IEnumerable<PromotionCampaignStatistics> rows)
    {
        var statistics = rows.ToArray();
        return new PromotionCampaignStatistics
        {
            AdvertId = statistics[0].AdvertId,
            Views = statistics.Sum(x => x.Views),
            Clicks = statistics.Sum(x => x.Clicks),
            Baskets = statistics.Sum(x => x.Baskets),
            Orders = statistics.Sum(x => x.Orders),
            Revenue = statistics.Sum(x => x.Revenue),
            Spend = statistics.Sum(x => x.Spend),
            Products = statistics.SelectMany(x => x.Products).GroupBy(x => x.NmId)
                .Select(group => new PromotionProductStatistics
                {
                    NmId = group.Key,
                    Name = group.Select(x => x.Name).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "",
                    Views = group.Sum(x => x.Views),
                    Clicks = group.Sum(x => x.Clicks),
                    Baskets = group.Sum(x => x.Baskets),
                    Orders = group.Sum(x => x.Orders),
                    Revenue = group.Sum(x => x.Revenue),
                    Spend = group.Sum(x => x.Spend)
                }).ToArray(),
            DailyProducts = statistics.SelectMany(x => x.DailyProducts)
                .GroupBy(x => (x.Date, x.NmId))
                .Select(group => new PromotionDailyProductStatistics
                {
                    Date = group.Key.Date,
                    NmId = group.Key.NmId,
                    Name = group.Select(x => x.Name).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "",
                    Views = group.Sum(x => x.Views),
                    Clicks = group.Sum(x => x.Clicks),
                    Baskets = group.Sum(x => x.Baskets),
                    Orders = group.Sum(x => x.Orders),
                    Revenue = group.Sum(x => x.Revenue),
                    Spend = group.Sum(x => x.Spend)
                }).ToArray(),
            Days = statistics.SelectMany(x => x.Days).GroupBy(x => x.Date)
                .Select(group => new PromotionDailyStatistics
                {
                    Date = group.Key,
                    Views = group.Sum(x => x.Views),
                    Clicks = group.Sum(x => x.Clicks),
                    Baskets = group.Sum(x => x.Baskets),
                    Orders = group.Sum(x => x.Orders),
                    Revenue = group.Sum(x => x.Revenue),
                    Spend = group.Sum(x => x.Spend)
                }).ToArray(),
            Platforms = statistics.SelectMany(x => x.Platforms).GroupBy(x => x.PlatformType)
                .Select(group => new PromotionPlatformStatistics
                {
                    PlatformType = group.Key,
                    Views = group.Sum(x => x.Views),
                    Clicks = group.Sum(x => x.Clicks),
                    Baskets = group.Sum(x => x.Baskets),
                    Orders = group.Sum(x => x.Orders),
                    Revenue = group.Sum(x => x.Revenue),
                    Spend = group.Sum(x => x.Spend)
                }).ToArray(),
            Positions = statistics.SelectMany(x => x.Positions).ToArray()
        };
    }

    /// <summary>
    /// Returns 0 instead of throwing on a zero denominator, so every ratio in the report is 0 when
    /// its base is empty.
    /// </summary>
    private static decimal Divide(decimal numerator, decimal denominator) =>
        denominator == 0m ? 0m : numerator / denominator;
}
