/*
 * Converts one full-statistics row from the WB promotion API into a PromotionCampaignStatistics by
 * flattening its day, app and product levels into several views: whole-period products, per-day
 * products, per-day totals, per-day platforms and booster positions. Any entry whose date
 * ParsePromotionDate turns into the default value is dropped from the dated views. Null
 * collections at any level count as empty. Where a day or app metric is zero, it is rebuilt from
 * the level below it.
 */
using SelmeBex.Domain.Promotion;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient : IDisposable
{
    /// <summary>
    /// Pure and static: it reads only the DTO and the date parser, so it can be called for each row
    /// on its own.
    /// </summary>
    private static PromotionCampaignStatistics MapPromotionStatistics(PromotionFullStatDto row)
    {
        // A null Days list yields empty Products, DailyProducts, Days and DailyPlatforms, while
        // the campaign totals still come from the row.
        var days = row.Days ?? [];
        // Groups across all days and apps, so one NmId seen on two platforms on three days becomes
        // one entry with all six rows summed. Entries with NmId of zero or less are skipped.
        var products = days.SelectMany(day => day.Apps ?? [])
            .SelectMany(app => app.Nms ?? [])
            .Where(item => item.NmId > 0)
            .GroupBy(item => item.NmId)
            .Select(group => new PromotionProductStatistics
            {
                NmId = group.Key,
                // WB can return an empty name for one product in an otherwise valid multi-product campaign.
                Name = group.Select(item => item.Name).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? "",
                Views = group.Sum(item => item.Views),
                Clicks = group.Sum(item => item.Clicks),
                Baskets = group.Sum(item => item.Atbs),
                Orders = group.Sum(item => item.Orders),
                Revenue = group.Sum(item => item.SumPrice),
                Spend = group.Sum(item => item.Sum)
            })
            .ToArray();
        // Same sums as the product list, but keyed by (date, NmId). The result is ordered by date,
        // then NmId, so callers can rely on that order.
        var dailyProducts = days.SelectMany(day => (day.Apps ?? []).SelectMany(app => app.Nms ?? []).Select(product => new
            {
                Date = ParsePromotionDate(day.Date),
                Product = product
            }))
            .Where(item => item.Date != default && item.Product.NmId > 0)
            .GroupBy(item => (item.Date, item.Product.NmId))
            .Select(group => new PromotionDailyProductStatistics
            {
                Date = group.Key.Date,
                NmId = group.Key.NmId,
                Name = group.Select(item => item.Product.Name).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? "",
                Views = group.Sum(item => item.Product.Views),
                Clicks = group.Sum(item => item.Product.Clicks),
                Baskets = group.Sum(item => item.Product.Atbs),
                Orders = group.Sum(item => item.Product.Orders),
                Revenue = group.Sum(item => item.Product.SumPrice),
                Spend = group.Sum(item => item.Product.Sum)
            })
            .OrderBy(item => item.Date)
            .ThenBy(item => item.NmId)
            .ToArray();
        // Some daily WB payloads omit top-level metrics. Fall back to the
        // app totals, and to the product totals where an app total is missing too.
        var dailyStatistics = days
            .Select(day =>
            {
                // A zero day metric is treated as missing. For example, day.Views 0 with app
                // A.Views 10 and app B.Views 0 whose products have 3 and 4 views gives 10 + 7 =
                // 17.
                var dayApps = day.Apps ?? [];
                // The date is parsed before filtering, so days with an unparseable date are built
                // and then discarded. Day entries that share a date are not merged.
                return new PromotionDailyStatistics
                {
                    Date = ParsePromotionDate(day.Date),
                    Views = day.Views != 0 ? day.Views : dayApps.Sum(app => app.Views == 0 ? (app.Nms ?? []).Sum(nm => nm.Views) : app.Views),
                    Clicks = day.Clicks != 0 ? day.Clicks : dayApps.Sum(app => app.Clicks == 0 ? (app.Nms ?? []).Sum(nm => nm.Clicks) : app.Clicks),
                    Baskets = day.Atbs != 0 ? day.Atbs : dayApps.Sum(app => app.Atbs == 0 ? (app.Nms ?? []).Sum(nm => nm.Atbs) : app.Atbs),
                    Orders = day.Orders != 0 ? day.Orders : dayApps.Sum(app => app.Orders == 0 ? (app.Nms ?? []).Sum(nm => nm.Orders) : app.Orders),
                    Revenue = day.SumPrice != 0 ? day.SumPrice : dayApps.Sum(app => app.SumPrice != 0 ? app.SumPrice : (app.Nms ?? []).Sum(nm => nm.SumPrice)),
                    Spend = day.Sum != 0 ? day.Sum : dayApps.Sum(app => app.Sum != 0 ? app.Sum : (app.Nms ?? []).Sum(nm => nm.Sum))
                };
            })
            .Where(day => day.Date != default)
            .OrderBy(day => day.Date)
            .ToArray();

        // Keyed by (date, AppType) with the same zero-to-product fallback as the daily totals.
        // These fallback sums include products with NmId of zero or less, which the product lists
        // leave out. The result is not sorted.
        var dailyPlatforms = days
            .SelectMany(day =>
                (day.Apps ?? []).Select(app => new
                {
                    Date = ParsePromotionDate(day.Date),
                    App = app
                }))
            .Where(item => item.Date != default)
            .GroupBy(item => (item.Date, item.App.AppType))
            .Select(group => new PromotionDailyPlatformStatistics
            (
                group.Key.Date,
                new PromotionPlatformStatistics
                {
                    PlatformType = group.Key.AppType,
                    Views = group.Sum(item => item.App.Views == 0 ? (item.App.Nms ?? []).Sum(nm => nm.Views) : item.App.Views),
                    Clicks = group.Sum(item => item.App.Clicks == 0 ? (item.App.Nms ?? []).Sum(nm => nm.Clicks) : item.App.Clicks),
                    Baskets = group.Sum(item => item.App.Atbs == 0 ? (item.App.Nms ?? []).Sum(nm => nm.Atbs) : item.App.Atbs),
                    Orders = group.Sum(item => item.App.Orders == 0 ? (item.App.Nms ?? []).Sum(nm => nm.Orders) : item.App.Orders),
                    Revenue = group.Sum(item => item.App.SumPrice == 0 ? (item.App.Nms ?? []).Sum(nm => nm.SumPrice) : item.App.SumPrice),
                    Spend = group.Sum(item => item.App.Sum == 0 ? (item.App.Nms ?? []).Sum(nm => nm.Sum) : item.App.Sum)
                }))
            .ToArray();
        // Campaign-level totals are copied from the row as sent, with no fallback. Positions keep
        // every booster entry with a usable date, whatever its NmId.
        return new PromotionCampaignStatistics
        {
            AdvertId = row.AdvertId,
            Views = row.Views,
            Clicks = row.Clicks,
            Baskets = row.Atbs,
            Orders = row.Orders,
            Revenue = row.SumPrice,
            Spend = row.Sum,
            Products = products,
            DailyProducts = dailyProducts,
            Days = dailyStatistics,
            Platforms = PromotionPlatformHistory.Aggregate(dailyPlatforms),
            DailyPlatforms = dailyPlatforms,
            Positions = (row.BoosterStats ?? []).Select(position => new PromotionPositionStatistics
            {
                Date = ParsePromotionDate(position.Date),
                NmId = position.NmId,
                AveragePosition = position.AveragePosition
            }).Where(position => position.Date != default).ToArray()
        };
    }
}
