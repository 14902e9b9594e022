/*
 * Enriches a campaign profit row with buyout-adjusted profit forecasts built from marketplace
 * economics rows for the campaign's store. It first derives a store-wide buyout rate and gross
 * margin. It then matches each campaign product to an economics row and a catalog item by SKU
 * string, and records a per-SKU margin for products whose economics are usable. Campaign totals
 * sum the product results, or, for "ALL_SKU_PROMO" campaigns, apply the store margin and buyout
 * rate to campaign revenue. Day rows read the per-SKU margins, which are filled in while products
 * are mapped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.Promotion;

public static class OzonCampaignEconomicsMapper
{
    public static PromotionCampaignProfitRow Apply(
        PromotionCampaignProfitRow campaign,
        IReadOnlyList<OzonAdProductStatistics> statistics,
        IReadOnlyList<MarketplaceProductMetric> economics,
        IReadOnlyList<OzonProductCatalogItem> catalog)
    {
        // Rows with an empty StoreId count as belonging to every store.
        var storeEconomics = economics.Where(row =>
            row.StoreId.Length == 0 || row.StoreId == campaign.StoreId).ToArray();
        // Ordered quantity is units plus cancellations, each floored at zero; Units 8 and
        // Cancellations 2 give 10.
        var orderedQuantity = storeEconomics.Where(static row => row.HasFinancialData)
            .Sum(static row => Math.Max(0m, row.Units) + Math.Max(0, row.Cancellations));
        // Buyout quantity is units minus returns, floored at zero, so Returns 1 gives 7 and a
        // store buyout rate of 0.7.
        var buyoutQuantity = storeEconomics.Where(static row => row.HasFinancialData)
            .Sum(static row => Math.Max(0m, row.Units - row.Returns));
        var hasStoreBuyoutRate = orderedQuantity > 0m;
        var storeBuyoutRate = hasStoreBuyoutRate ? Math.Clamp(buyoutQuantity / orderedQuantity, 0m, 1m) : 0m;
        var revenueEconomics = storeEconomics.Where(static row => row.Revenue > 0m).ToArray();
        var financialEconomics = revenueEconomics.Where(HasFinancialEconomics).ToArray();
        // Revenue basis covers every positive-revenue row, while margin basis covers only rows
        // passing HasFinancialEconomics. Coverage is the share of revenue backed by usable
        // economics: 1000 of 1250 gives 0.8.
        var revenueBasis = revenueEconomics.Sum(static row => row.Revenue);
        var marginBasis = financialEconomics.Sum(static row => row.Revenue);
        // Advertising is added back to Profit, so the margin is measured before ad costs.
        var grossProfitBasis = financialEconomics.Sum(static row => row.Profit + row.Advertising);
        var storeMarginReliable = marginBasis > 0m;
        var storeMargin = storeMarginReliable ? grossProfitBasis / marginBasis : 0m;
        var storeEconomicsRevenueCoverage = revenueBasis > 0m ? marginBasis / revenueBasis : 0m;
        var assumedZeroCostCount = financialEconomics.Count(static row => !row.HasUnitCost);
        // Maps SKU to the buyout-adjusted gross profit rate for products whose economics were
        // usable; the day rows below read it.
        var margins = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var products = campaign.Products.Select(product =>
        {
            var sku = product.NmId.ToString(CultureInfo.InvariantCulture);
            // Only the first economics row with this SKU is used; later duplicates are ignored.
            var metric = storeEconomics.FirstOrDefault(row => row.ProductId == sku);
            var catalogItem = catalog.FirstOrDefault(row => row.Skus.Contains(sku, StringComparer.Ordinal));
            var productMetricsAvailable = product.HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions);
            var hasOrderedRevenue = product.Orders > 0 || product.Revenue != 0m;
            var orderedQuantity = metric?.HasFinancialData == true
                ? Math.Max(0m, metric.Units) + Math.Max(0, metric.Cancellations)
                : 0m;
            // A product with its own ordered quantity uses its own buyout rate; otherwise it falls
            // back to the store rate, if one exists.
            var productHasBuyoutRate = orderedQuantity > 0m || hasStoreBuyoutRate;
            var productBuyoutRate = orderedQuantity > 0m
                ? Math.Clamp(Math.Max(0m, metric!.Units - metric.Returns) / orderedQuantity, 0m, 1m)
                : storeBuyoutRate;
            // A product with no orders and zero revenue qualifies on metric availability alone,
            // and its profit stays zero. An active product also needs a usable economics row and
            // some buyout rate.
            var canUseEconomics = productMetricsAvailable &&
                                   (!hasOrderedRevenue || metric is not null && HasFinancialEconomics(metric) && productHasBuyoutRate);
            // With Profit 150, Advertising 50 and Revenue 1000 the rate is 0.2. With buyout 0.7
            // the stored margin is 0.14, and product revenue 500 yields gross profit 70.
            var grossProfitRate = canUseEconomics && hasOrderedRevenue
                ? (metric!.Profit + metric.Advertising) / metric.Revenue
                : 0m;
            var buyoutAdjustedGrossProfitRate = grossProfitRate * productBuyoutRate;
            if (canUseEconomics)
            {
                margins[sku] = buyoutAdjustedGrossProfitRate;
            }

            var grossProfit = product.Revenue * grossProfitRate * productBuyoutRate;
            return product with
            {
                VendorCode = catalogItem?.OfferId ?? metric?.Article ?? product.VendorCode,
                BrandName = metric?.Brand ?? product.BrandName,
                Category = catalogItem?.Category ?? metric?.Category ?? product.Category,
                HasProfitData = canUseEconomics,
                HasBuyoutData = hasOrderedRevenue && productHasBuyoutRate,
                AssumesZeroUnitCost = canUseEconomics && hasOrderedRevenue &&
                                      metric?.HasUnitCost == false,
                IsBuyoutAdjustedProfit = hasOrderedRevenue && productHasBuyoutRate,
                ExpectedBuyoutRate = hasOrderedRevenue ? productBuyoutRate : 0m,
                ForecastSales = product.Orders * productBuyoutRate,
                ForecastBuyoutRevenue = product.Revenue * productBuyoutRate,
                ExpectedProfitPerOrder = product.Orders > 0
                    ? grossProfit / product.Orders
                    : 0m,
                ProfitBeforeAds = grossProfit,
                AdProfit = grossProfit - product.Spend,
                Economics = AdvertisingEconomicsPolicy.Calculate(
                    grossProfit,
                    product.Revenue,
                    product.Spend,
                    product.Orders,
                    product.Clicks,
                    product.Views,
                    canUseEconomics,
                    0.30m,
                    0m)
            };
        }).ToArray();

        // Products with any orders or revenue are the ones whose figures must reconcile with
        // campaign totals.
        var availableProducts = products.Where(static p => p.Orders > 0 || p.Revenue != 0m)
            .ToArray();
        var allSkuCampaign = campaign.AdvObjectType == "ALL_SKU_PROMO";
        // For "ALL_SKU_PROMO" campaigns, the result is complete when the campaign has no activity,
        // or when store buyout and margin exist and revenue is positive. Otherwise, every active
        // product needs profit data, and their orders and revenue must equal the campaign totals
        // exactly.
        var complete = campaign.HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions) &&
            (allSkuCampaign
                ? campaign.Orders == 0 && campaign.Revenue == 0m ||
                  hasStoreBuyoutRate && storeMarginReliable && campaign.Revenue > 0m
                : availableProducts.All(static p => p.HasProfitData) &&
                  availableProducts.Sum(static p => p.Orders) == campaign.Orders &&
                  availableProducts.Sum(static p => p.Revenue) == campaign.Revenue);
        // "ALL_SKU_PROMO" campaigns use store-wide figures, since product rows may not cover all
        // advertised SKUs.
        var grossProfit = allSkuCampaign
            ? campaign.Revenue * storeMargin * storeBuyoutRate
            : products.Sum(static p => p.ProfitBeforeAds);
        var forecastBuyoutRevenue = allSkuCampaign
            ? campaign.Revenue * storeBuyoutRate
            : products.Sum(static p => p.ForecastBuyoutRevenue);

        // Coverage is reported as 1 outside "ALL_SKU_PROMO", because product economics are then
        // checked one by one. ROMI is zero when spend is zero.
        return campaign with
        {
            Products = products,
            HasBuyoutData = complete && campaign.Orders > 0,
            StoreEconomicsRevenueCoverage = allSkuCampaign
                ? storeEconomicsRevenueCoverage
                : 1m,
            AssumedZeroCostProductCount = allSkuCampaign
                ? assumedZeroCostCount
                : products.Count(static product => product.AssumesZeroUnitCost),
            ForecastBuyoutRevenue = forecastBuyoutRevenue,
            OrdersWithProfitData = allSkuCampaign && complete
                ? campaign.Orders
                : products.Where(static p => p.HasProfitData).Sum(static p => p.Orders),
            ProfitBeforeAds = grossProfit,
            AdProfit = grossProfit - campaign.Spend,
            Romi = campaign.Spend == 0m ? 0m : (grossProfit - campaign.Spend) / campaign.Spend,
            Economics = AdvertisingEconomicsPolicy.Calculate(
                grossProfit,
                campaign.Revenue,
                campaign.Spend,
                campaign.Orders,
                campaign.Clicks,
                campaign.Views,
                complete,
                0.30m,
                0m),
            Days = campaign.Days.Select(day =>
            {
                // Statistics rows are matched to the day by exact date.
                var dayStatistics = statistics.Where(row => row.Date == day.Date).ToArray();
                // A day has profit data only if the campaign is complete, the day has spend and
                // conversion metrics, and every SKU active that day has a recorded margin.
                var canUseEconomics = complete && day.HasMetric(AdvertisingMetricAvailability.Spend | AdvertisingMetricAvailability.Conversions) &&
                                      (allSkuCampaign ||
                                       dayStatistics.Where(static row => row.Orders > 0 || row.Revenue != 0m)
                                           .All(row => margins.ContainsKey(row.Sku)));
                // Each SKU's revenue is multiplied by its stored margin; SKUs without a margin add
                // zero.
                var forecastGrossProfit = allSkuCampaign
                    ? day.Revenue * storeMargin * storeBuyoutRate
                    : dayStatistics.Sum(row => row.Revenue * margins.GetValueOrDefault(row.Sku));
                return day with
                {
                    HasProfitData = canUseEconomics,
                    ForecastProfitAfterAds = forecastGrossProfit - day.Spend
                };
            }).ToArray()
        };
    }

    /// <summary>
    /// An economics row is usable only with financial and profitability data, positive revenue, and
    /// no workbook cost or tax error.
    /// </summary>
    private static bool HasFinancialEconomics(MarketplaceProductMetric row) =>
        row is not null &&
        row.HasFinancialData &&
        row.HasProfitabilityData &&
        row.Revenue > 0m &&
        !row.HasWorkbookCostError &&
        !row.HasWorkbookTaxError;
}
