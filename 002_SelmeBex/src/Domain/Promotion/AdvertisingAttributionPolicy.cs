/*
 * Applies an advertising attribution mode to a profitability report. Mode All passes the report
 * through untouched. Any other mode rebuilds each campaign from only its products not flagged as
 * associated conversions: it re-sums counts and money, recomputes every ratio through a zero-safe
 * divide, and asks AdvertisingEconomicsPolicy for fresh economics. The rebuilt campaigns are
 * re-sorted, and the report totals are summed again from them, so totals always match the rows the
 * caller sees.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelmeBex.Domain.Promotion;

public static class AdvertisingAttributionPolicy
{
    public static string ModeText(AdvertisingAttributionMode mode) =>
        mode == AdvertisingAttributionMode.DirectOnly
            ? "Только прямые конверсии"
            : "Прямые и ассоциированные";

    /// <summary>
    /// All returns the same report instance. DirectOnly drops associated-conversion
    /// products from every campaign and recomputes the totals from the rebuilt rows.
    /// </summary>
    public static AdvertisingProfitabilityReport Apply(
        AdvertisingProfitabilityReport report,
        AdvertisingAttributionMode mode)
    {
        ArgumentNullException.ThrowIfNull(report);
        // Only All short-circuits; every other mode value goes through the rebuild, not just
        // DirectOnly.
        if (mode == AdvertisingAttributionMode.All) return report;

        // The sort by spend descending, then name, applies to unchanged campaigns too, so row
        // order can differ from the input report even when nothing was filtered.
        var campaigns = report.Campaigns
            .Select(RebuildCampaign)
            .OrderByDescending(campaign => campaign.Spend)
            .ThenBy(campaign => campaign.CampaignName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        return report with { Campaigns = campaigns, Totals = RebuildTotals(campaigns) };
    }

    private static PromotionCampaignProfitRow RebuildCampaign(PromotionCampaignProfitRow campaign)
    {
        var products = campaign.Products
            .Where(product => !product.IsAssociatedConversion)
            .ToArray();
        // When no product was dropped, the original row is returned with all its stored fields,
        // including associated figures and unallocated spend.
        if (products.Length == campaign.Products.Count) return campaign;

        var views = products.Sum(product => product.Views);
        var clicks = products.Sum(product => product.Clicks);
        var baskets = products.Sum(product => product.Baskets);
        var orders = products.Sum(product => product.Orders);
        var revenue = products.Sum(product => product.Revenue);
        var spend = products.Sum(product => product.Spend);
        var profitBeforeAds = products.Sum(product => product.ProfitBeforeAds);
        var forecastSales = products.Sum(product => product.ForecastSales);
        var forecastBuyoutRevenue = products.Sum(product => product.ForecastBuyoutRevenue);
        // Ad profit is profit before ads minus spend; for example 5000 and 1200 give 3800, and
        // ROMI becomes 3800 / 1200 ≈ 3.17.
        var adProfit = profitBeforeAds - spend;
        var updated = campaign with
                      {
                          Products = products,
                          Views = views, Clicks = clicks, Baskets = baskets, Orders = orders,
                          Revenue = revenue, Spend = spend, ProfitBeforeAds = profitBeforeAds,
                          AdProfit = adProfit, Romi = Divide(adProfit, spend),
                          Drr = Divide(spend, revenue), Ctr = Divide(clicks, views),
                          Cpc = Divide(spend, clicks), Cpm = Divide(spend * 1000m, views),
                          ClickToBasketRate = Divide(baskets, clicks), BasketToOrderRate = Divide(orders, baskets),
                          Cr = Divide(orders, clicks), Cpl = Divide(spend, baskets), Cpo = Divide(spend, orders),
                          Cps = Divide(spend, forecastSales), ForecastSales = forecastSales,
                          ForecastBuyoutRevenue = forecastBuyoutRevenue,
                          DirectOrders = orders, AssociatedOrders = 0,
                          DirectRevenue = revenue, AssociatedRevenue = 0m
                      };
        updated = updated with { OrdersWithProfitData = products
            .Where(product => product.HasProfitData)
            .Sum(product => product.Orders) };
        // Spend is now the plain sum of product spend, so no unallocated remainder is carried
        // over.
        updated = updated with { UnallocatedSpend = 0m };
        // Economics keep the campaign's own target profit share and count as having profit data if
        // any remaining product does.
        updated = updated with
                  {
                      Economics = AdvertisingEconomicsPolicy.Calculate(
                          profitBeforeAds, revenue, spend, orders, clicks, views,
                          products.Any(product => product.HasProfitData),
                          campaign.Economics.TargetProfitShare)
                  };
        return updated;
    }

    private static AdvertisingProfitabilityTotals RebuildTotals(
        IReadOnlyCollection<PromotionCampaignProfitRow> campaigns)
    {
        var orders = campaigns.Sum(campaign => campaign.Orders);
        var revenue = campaigns.Sum(campaign => campaign.Revenue);
        var spend = campaigns.Sum(campaign => campaign.Spend);
        var profitBeforeAds = campaigns.Sum(campaign => campaign.ProfitBeforeAds);
        // Ad profit is summed from the campaigns' stored values rather than derived again, so
        // untouched campaigns contribute their original figure.
        var adProfit = campaigns.Sum(campaign => campaign.AdProfit);
        var views = campaigns.Sum(campaign => campaign.Views);
        var clicks = campaigns.Sum(campaign => campaign.Clicks);
        var baskets = campaigns.Sum(campaign => campaign.Baskets);
        var forecastSales = campaigns.Sum(campaign => campaign.ForecastSales);

        // The share comes from the first campaign in spend order, the highest spender, with 0.30
        // as the fallback when the list is empty.
        var targetProfitShare = campaigns.Count == 0
            ? 0.30m
            : campaigns.First().Economics.TargetProfitShare;
        var totals = new AdvertisingProfitabilityTotals
                     {
                         Orders = orders, Revenue = revenue, Spend = spend,
                         ProfitBeforeAds = profitBeforeAds, AdProfit = adProfit, Views = views,
                         Clicks = clicks, Baskets = baskets,
                         ForecastSales = forecastSales,
                         ForecastBuyoutRevenue = campaigns.Sum(campaign => campaign.ForecastBuyoutRevenue),
                         OrdersWithProfitData = campaigns.Sum(campaign => campaign.OrdersWithProfitData),
                         HasEconomics = campaigns.Any(campaign => campaign.Economics.HasEconomics),
                         TargetProfitShare = targetProfitShare
                     };
        // Ratios are taken from the summed figures, not averaged per campaign: spend 100 on 10
        // clicks plus spend 300 on 90 clicks gives a CPC of 400 / 100 = 4.
        return totals with
               {
                   Romi = Divide(adProfit, spend), Drr = Divide(spend, revenue), Ctr = Divide(clicks, views),
                   Cpc = Divide(spend, clicks), Cpm = Divide(spend * 1000m, views),
                   ClickToBasketRate = Divide(baskets, clicks), BasketToOrderRate = Divide(orders, baskets),
                   Cr = Divide(orders, clicks), Cpl = Divide(spend, baskets), Cpo = Divide(spend, orders),
                   Cps = Divide(spend, forecastSales)
               };
    }

    /// <summary>
    /// A zero denominator yields 0 instead of throwing, so campaigns with no views, clicks or
    /// orders show zero rates.
    /// </summary>
    private static decimal Divide(decimal numerator, decimal denominator)
        => denominator == 0m ? 0m : numerator / denominator;
}
