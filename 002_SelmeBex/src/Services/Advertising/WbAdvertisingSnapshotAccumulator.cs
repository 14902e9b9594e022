/*
 * Folds a newly fetched Wildberries advertising snapshot into the accumulated one and returns a
 * new copy made with `with`, so neither input is modified. Merge picks a rule for each part of the
 * snapshot: campaigns are replaced by id, and membership snapshots are replaced per observed day
 * and campaign. Expenses, campaign statistics and keyword rows are replaced only inside the
 * source's From–To window and kept outside it, while the history bounds only ever widen.
 * MergeCatalog applies just the campaign and membership rules. The class is static and holds no
 * state, so calls do not depend on one another.
 */
using System.Globalization;
using SelmeBex.Domain.Promotion;

namespace SelmeBex.Services.Advertising;

/// <summary>
/// Анализ рекламной истории Wildberries устроен как союз по явным границам:
/// отчеты периода замещают исходное вычисление в перекрытии, наблюдения
/// сохраняются независимо, а отсутствие отчета не меняет историческую оценку.
/// </summary>
internal static class WbAdvertisingSnapshotAccumulator
{
    /// <summary>
    /// Touches only the campaign list and membership history; statistics, expenses and every date
    /// bound keep the values in current. Because observedAt always has a value here, the membership
    /// history gains entries for that day, provided campaigns is not null.
    /// </summary>
    public static WbApiRefreshSnapshot MergeCatalog(
        WbApiRefreshSnapshot current,
        IReadOnlyList<PromotionCampaign> campaigns,
        DateTimeOffset observedAt) => current with
    {
        AdvertisingCampaigns = MergeCampaigns(current.AdvertisingCampaigns, campaigns),
        AdvertisingMembershipHistory = MergeMembershipHistory(current.AdvertisingMembershipHistory, campaigns, observedAt),
    };

    /// <summary>
    /// The source's window becomes the active window, while the history bounds widen to cover both
    /// snapshots. Keyword fields change only when the source carries keyword statistics.
    /// AdvertisingKeywordError, however, is always taken from the source, so a null there clears
    /// any earlier error.
    /// </summary>
    public static WbApiRefreshSnapshot Merge(
        WbApiRefreshSnapshot current,
        WbApiRefreshSnapshot source,
        DateTimeOffset? observedAt = null)
    {
        var sourceFrom = source.AdvertisingFrom;
        var sourceTo = source.AdvertisingTo;
        // When no history bound has been stored yet, the active window stands in for it. Example:
        // history null, AdvertisingFrom 1 Mar, source 5–10 Mar gives HistoryFrom = Earlier(1 Mar,
        // 5 Mar) = 1 Mar.
        var overallFrom = current.AdvertisingHistoryFrom ?? current.AdvertisingFrom;
        var overallTo = current.AdvertisingHistoryTo ?? current.AdvertisingTo;
        // A null list means keyword statistics were not fetched in this refresh, whereas an empty
        // list counts as a refresh that found no rows.
        var refreshedKeywords = source.AdvertisingKeywordDailyStatistics is not null;
        // Coverage for the source falls back to current's campaigns when the source has no
        // campaign list. Both coverage sets are computed from the inputs, not from the merged
        // copy.
        var merged = current with
        {
            AdvertisingCampaigns = MergeCampaigns(current.AdvertisingCampaigns, source.AdvertisingCampaigns),
            AdvertisingMembershipHistory = MergeMembershipHistory(current.AdvertisingMembershipHistory, source.AdvertisingCampaigns, observedAt),
            AdvertisingExpenses = MergeExpenses(current.AdvertisingExpenses, source.AdvertisingExpenses, sourceFrom, sourceTo),
            AdvertisingStatistics = MergeStatistics(current.AdvertisingStatistics, source.AdvertisingStatistics, sourceFrom, sourceTo),
            AdvertisingFrom = sourceFrom,
            AdvertisingTo = sourceTo,
            AdvertisingHistoryFrom = Earlier(overallFrom, sourceFrom),
            AdvertisingHistoryTo = Later(overallTo, sourceTo),
            AdvertisingStatisticsCoverage = OzonAdvertisingHistory.MergeCoverage(
                Coverage(current),
                Coverage(source, current.AdvertisingCampaigns)),
            AdvertisingKeywordDailyStatistics = refreshedKeywords
            ? MergeKeywords(
                current.AdvertisingKeywordDailyStatistics,
                source.AdvertisingKeywordDailyStatistics,
                source.AdvertisingKeywordFrom ?? sourceFrom,
                source.AdvertisingKeywordTo ?? sourceTo)
            : current.AdvertisingKeywordDailyStatistics,
            AdvertisingKeywordFrom = refreshedKeywords
            ? Earlier(current.AdvertisingKeywordFrom, source.AdvertisingKeywordFrom ?? sourceFrom)
            : current.AdvertisingKeywordFrom,
            AdvertisingKeywordTo = refreshedKeywords
            ? Later(current.AdvertisingKeywordTo, source.AdvertisingKeywordTo ?? sourceTo)
            : current.AdvertisingKeywordTo,
            AdvertisingKeywordPeriodWasLimited = refreshedKeywords
            ? source.AdvertisingKeywordPeriodWasLimited
            : current.AdvertisingKeywordPeriodWasLimited,
            AdvertisingKeywordError = source.AdvertisingKeywordError
        };

        return merged;
    }

    /// <summary>
    /// Replaces only entries for the same day and a refreshed campaign id, so each campaign keeps
    /// at most one snapshot per day from one call, plus all earlier days. The result is ordered by
    /// day and then by campaign id.
    /// </summary>
    private static IReadOnlyList<WbCampaignMembershipSnapshot> MergeMembershipHistory(
        IReadOnlyList<WbCampaignMembershipSnapshot> current,
        IReadOnlyList<PromotionCampaign>? campaigns,
        DateTimeOffset? observedAt)
    {
        // Without a campaign list or an observation time there is nothing to record, so the
        // history passes through unchanged.
        if (campaigns is null || observedAt is null)
            return current;

        // Сегодняшний снимок заменяет только себя. Любые более ранние наблюдения
        // остаются.
        var day = DateOnly.FromDateTime(observedAt.Value.ToOffset(TimeSpan.FromHours(3)).DateTime);
        // The day is taken at a fixed UTC+3 offset. Example: 22:30 UTC on the 1st is 01:30 on the
        // 2nd at +3, so the snapshot is stored under the 2nd.
        var refreshedIds = campaigns.Select(campaign => campaign.Id).ToHashSet();
        return current
            .Where(snapshot => snapshot.ObservedOn != day || !refreshedIds.Contains(snapshot.CampaignId))
            .Concat(campaigns
                .Where(campaign => campaign.Id > 0)
                .Select(campaign => new WbCampaignMembershipSnapshot
                {
                    CampaignId = campaign.Id,
                    ObservedOn = day,
                    UpdatedAt = campaign.UpdatedAt,
                    NmIds = campaign.NmIds.Where(id => id > 0).Distinct().ToArray(),
                }))
            .OrderBy(snapshot => snapshot.ObservedOn)
            .ThenBy(snapshot => snapshot.CampaignId)
            .ToArray();
    }

    /// <summary>
    /// Source campaigns overwrite current ones with the same id, and campaigns with non-positive
    /// ids are dropped from both lists. Current must not repeat a positive id, because ToDictionary
    /// throws on a repeated key. A repeated id in the source leaves the last occurrence.
    /// </summary>
    private static IReadOnlyList<PromotionCampaign> MergeCampaigns(
        IReadOnlyList<PromotionCampaign> current,
        IReadOnlyList<PromotionCampaign>? source)
    {
        // A null source means the catalog was not fetched, so current is kept as is.
        if (source is null)
            return current;

        var byId = (current ?? [])
            .Where(campaign => campaign.Id > 0)
            .ToDictionary(campaign => campaign.Id);
        foreach (var campaign in source.Where(campaign => campaign.Id > 0))
            byId[campaign.Id] = campaign;
        return byId.Values.OrderBy(campaign => campaign.Id).ToArray();
    }

    /// <summary>
    /// When the source has no complete window, a non-null source replaces the list outright.
    /// Otherwise dated current expenses survive only outside the window. Example: window 5–10 Mar
    /// keeps a 4 Mar expense and drops a 7 Mar one, which the source supplies instead.
    /// </summary>
    private static IReadOnlyList<PromotionExpense> MergeExpenses(
        IReadOnlyList<PromotionExpense> current,
        IReadOnlyList<PromotionExpense>? source,
        DateOnly? sourceFrom,
        DateOnly? sourceTo)
    {
        if (source is null || sourceFrom is not { } from || sourceTo is not { } to)
            return source ?? current;

        // Expenses without a date cannot be placed inside or outside the window, so they are
        // dropped only for campaigns that appear in the source.
        var refreshedCampaigns = source.Select(expense => expense.AdvertId).ToHashSet();
        // DateOnly.MaxValue as the sort key puts undated expenses after all dated ones.
        return (current ?? [])
            .Where(expense => expense.Date is not { } date
                ? !refreshedCampaigns.Contains(expense.AdvertId)
                : date < from || date > to)
            .Concat(source)
            .OrderBy(expense => expense.Date ?? DateOnly.MaxValue)
            .ThenBy(expense => expense.AdvertId)
            .ThenBy(expense => expense.PaymentType, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Every positive campaign id from either side is merged, in ascending order. A campaign
    /// missing from the source still passes through MergeCampaignStatistics with no source rows,
    /// which removes its in-window days.
    /// </summary>
    private static IReadOnlyList<PromotionCampaignStatistics> MergeStatistics(
        IReadOnlyList<PromotionCampaignStatistics> current,
        IReadOnlyList<PromotionCampaignStatistics>? source,
        DateOnly? sourceFrom,
        DateOnly? sourceTo)
    {
        if (source is null || sourceFrom is not { } from || sourceTo is not { } to)
            return source ?? current;

        var currentRows = current ?? [];
        return currentRows
            .Select(row => row.AdvertId)
            .Concat(source.Select(row => row.AdvertId))
            .Where(id => id > 0)
            .Distinct()
            .Order()
            .ToArray()
            .Select(id => MergeCampaignStatistics(
                id,
                currentRows.Where(row => row.AdvertId == id).ToArray(),
                source.Where(row => row.AdvertId == id).ToArray(),
                from,
                to))
            .ToArray();
    }

    /// <summary>
    /// Each dated series keeps current rows outside [sourceFrom, sourceTo] and source rows inside
    /// it, then sums rows that share a key. The campaign totals are taken from the daily rows when
    /// there are any.
    /// </summary>
    private static PromotionCampaignStatistics MergeCampaignStatistics(
        long campaignId,
        IReadOnlyCollection<PromotionCampaignStatistics> current,
        IReadOnlyCollection<PromotionCampaignStatistics> source,
        DateOnly sourceFrom,
        DateOnly sourceTo)
    {
        var days = current
            .SelectMany(row => row.Days)
            .Where(row => row.Date < sourceFrom || row.Date > sourceTo)
            .Concat(source.SelectMany(row => row.Days).Where(row => row.Date >= sourceFrom && row.Date <= sourceTo))
            .GroupBy(row => row.Date)
            .Select(group => new PromotionDailyStatistics
            {
                Date = group.Key,
                Views = group.Sum(row => row.Views),
                Clicks = group.Sum(row => row.Clicks),
                Baskets = group.Sum(row => row.Baskets),
                Orders = group.Sum(row => row.Orders),
                Revenue = group.Sum(row => row.Revenue),
                Spend = group.Sum(row => row.Spend),
            })
            .OrderBy(row => row.Date)
            .ToArray();
        // Rows are keyed by date and product, and the name is the first non-blank one in the
        // group.
        var dailyProducts = current
            .SelectMany(row => row.DailyProducts)
            .Where(row => row.Date < sourceFrom || row.Date > sourceTo)
            .Concat(source.SelectMany(row => row.DailyProducts).Where(row => row.Date >= sourceFrom && row.Date <= sourceTo))
            .GroupBy(row => (row.Date, row.NmId))
            .Select(group => new PromotionDailyProductStatistics
            {
                Date = group.Key.Date,
                NmId = group.Key.NmId,
                Name = FirstName(group.Select(row => row.Name)),
                Views = group.Sum(row => row.Views),
                Clicks = group.Sum(row => row.Clicks),
                Baskets = group.Sum(row => row.Baskets),
                Orders = group.Sum(row => row.Orders),
                Revenue = group.Sum(row => row.Revenue),
                Spend = group.Sum(row => row.Spend),
            })
            .OrderBy(row => row.Date)
            .ThenBy(row => row.NmId)
            .ToArray();
        // Свежие ежедневные товарные строки имеют приоритет над прежней таблицей,
        // потому что сегодняшний отчет полностью замещает данный день.  Пустое
        // число оставляет историю ранее сохраненных периодов доступной.
        var products = dailyProducts.Length > 0
            ? dailyProducts
                .GroupBy(row => row.NmId)
                .Select(group => new PromotionProductStatistics
                {
                    NmId = group.Key,
                    Name = FirstName(group.Select(row => row.Name)),
                    Views = group.Sum(row => row.Views),
                    Clicks = group.Sum(row => row.Clicks),
                    Baskets = group.Sum(row => row.Baskets),
                    Orders = group.Sum(row => row.Orders),
                    Revenue = group.Sum(row => row.Revenue),
                    Spend = group.Sum(row => row.Spend),
                })
                .OrderBy(row => row.NmId)
                .ToArray()
            : AggregateProducts(source.Count > 0 ? source : current);
        // Positions sharing a date and product get a plain arithmetic mean, not weighted by views.
        // Example: 4.0 and 6.0 give 5.0.
        var positions = current
            .SelectMany(row => row.Positions)
            .Where(row => row.Date < sourceFrom || row.Date > sourceTo)
            .Concat(source.SelectMany(row => row.Positions).Where(row => row.Date >= sourceFrom && row.Date <= sourceTo))
            .GroupBy(row => (row.Date, row.NmId))
            .Select(group => new PromotionPositionStatistics
            {
                Date = group.Key.Date,
                NmId = group.Key.NmId,
                AveragePosition = group.Average(row => row.AveragePosition),
            })
            .OrderBy(row => row.Date)
            .ThenBy(row => row.NmId)
            .ToArray();
        // Platform rows by day are only filtered and sorted, with no grouping, so two rows for the
        // same day and platform both remain.
        var dailyPlatforms = current
            .SelectMany(row => row.DailyPlatforms)
            .Where(row => row.Date < sourceFrom || row.Date > sourceTo)
            .Concat(source.SelectMany(row => row.DailyPlatforms).Where(row => row.Date >= sourceFrom && row.Date <= sourceTo))
            .OrderBy(row => row.Date)
            .ToArray();
        // Platform totals carry no dates, so they cannot be windowed; the source's rows replace
        // them whenever the source has any rows for this campaign.
        var platforms = AggregatePlatforms(source.Count > 0 ? source : current);
        // Example: days with 100 and 50 views give 150. With no daily rows, the totals fall back
        // to summing the product rows.
        var views = days.Length > 0 ? days.Sum(row => row.Views) : products.Sum(row => row.Views);
        var clicks = days.Length > 0 ? days.Sum(row => row.Clicks) : products.Sum(row => row.Clicks);
        var baskets = days.Length > 0 ? days.Sum(row => row.Baskets) : products.Sum(row => row.Baskets);
        var orders = days.Length > 0 ? days.Sum(row => row.Orders) : products.Sum(row => row.Orders);
        var revenue = days.Length > 0 ? days.Sum(row => row.Revenue) : products.Sum(row => row.Revenue);
        var spend = days.Length > 0 ? days.Sum(row => row.Spend) : products.Sum(row => row.Spend);
        return new PromotionCampaignStatistics
        {
            AdvertId = campaignId,
            Views = views,
            Clicks = clicks,
            Baskets = baskets,
            Orders = orders,
            Revenue = revenue,
            Spend = spend,
            Products = products,
            DailyProducts = dailyProducts,
            Days = days,
            Platforms = platforms,
            DailyPlatforms = dailyPlatforms,
            Positions = positions,
        };
    }

    /// <summary>
    /// Sums the product rows of all given campaign rows per NmId and keeps the first non-blank
    /// name, ordered by NmId.
    /// </summary>
    private static PromotionProductStatistics[] AggregateProducts(
        IReadOnlyCollection<PromotionCampaignStatistics> rows) => rows
        .SelectMany(row => row.Products)
        .GroupBy(row => row.NmId)
        .Select(group => new PromotionProductStatistics
        {
            NmId = group.Key,
            Name = FirstName(group.Select(row => row.Name)),
            Views = group.Sum(row => row.Views),
            Clicks = group.Sum(row => row.Clicks),
            Baskets = group.Sum(row => row.Baskets),
            Orders = group.Sum(row => row.Orders),
            Revenue = group.Sum(row => row.Revenue),
            Spend = group.Sum(row => row.Spend),
        })
        .OrderBy(row => row.NmId)
        .ToArray();

    /// <summary>
    /// Sums platform rows per PlatformType across the given rows, ordered by that type.
    /// </summary>
    private static PromotionPlatformStatistics[] AggregatePlatforms(
        IReadOnlyCollection<PromotionCampaignStatistics> rows) => rows
        .SelectMany(row => row.Platforms)
        .GroupBy(row => row.PlatformType)
        .Select(group => new PromotionPlatformStatistics
        {
            PlatformType = group.Key,
            Views = group.Sum(row => row.Views),
            Clicks = group.Sum(row => row.Clicks),
            Baskets = group.Sum(row => row.Baskets),
            Orders = group.Sum(row => row.Orders),
            Revenue = group.Sum(row => row.Revenue),
            Spend = group.Sum(row => row.Spend),
        })
        .OrderBy(row => row.PlatformType)
        .ToArray();

    /// <summary>
    /// Keeps current keyword rows outside the window and source rows inside it, collapsing rows
    /// whose query differs only by case or surrounding spaces.
    /// </summary>
    private static IReadOnlyList<PromotionKeywordDailyStatistic> MergeKeywords(
        IReadOnlyList<PromotionKeywordDailyStatistic> current,
        IReadOnlyList<PromotionKeywordDailyStatistic> source,
        DateOnly? sourceFrom,
        DateOnly? sourceTo)
    {
        // Without a window there is no boundary to split on, so the source list replaces current
        // entirely.
        if (sourceFrom is not { } from || sourceTo is not { } to)
            return source;

        return (current ?? [])
            .Where(row => row.Date < from || row.Date > to)
            .Concat(source.Where(row => row.Date >= from && row.Date <= to))
            // Wildberries возвращает фразы без учета регистра.  Оставляем один
            // ключ, чтобы копии различия в оформлении не завышали аудит.
            .GroupBy(row => (row.Date, row.Statistic.CampaignId, row.Statistic.NmId, Query: row.Statistic.Query.Trim().ToUpperInvariant()))
            .Select(group => group.Last())
            .OrderBy(row => row.Date)
            .ThenBy(row => row.Statistic.CampaignId)
            .ThenBy(row => row.Statistic.NmId)
            .ThenBy(row => row.Statistic.Query, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns the stored coverage entries, plus, when statistics and a full window are present,
    /// one entry per campaign covering that window. Each such entry is keyed by the campaign id
    /// written with the invariant culture.
    /// </summary>
    private static IEnumerable<AdvertisingHistoryCoverage> Coverage(
        WbApiRefreshSnapshot snapshot,
        IReadOnlyList<PromotionCampaign>? fallbackCampaigns = null)
    {
        var all = snapshot.AdvertisingStatisticsCoverage.AsEnumerable();
        // Without statistics or a complete window, no period can be attributed, so only the stored
        // entries are returned.
        if (snapshot.AdvertisingStatistics is null
            || snapshot.AdvertisingFrom is not { } from
            || snapshot.AdvertisingTo is not { } to)
        {
            return all;
        }

        // Старые снимки знали покрытие только целиком. Считаем каждую
        // известную интересующую кампанию покрытой конкретным периодом, чтобы
        // отсутствие данных за другой день не создавало фальшивую дату.
        var campaignIds = (snapshot.AdvertisingCampaigns ?? fallbackCampaigns ?? [])
            .Where(campaign => campaign.Status is not (-1 or 4 or 8))
            .Select(campaign => campaign.Id)
            .Concat(snapshot.AdvertisingStatistics.Select(row => row.AdvertId))
            .Distinct();
        return all.Concat(campaignIds
            .Select(id => new AdvertisingHistoryCoverage(id.ToString(CultureInfo.InvariantCulture), from, to)));
    }

    /// <summary>
    /// Returns the first name that is not null, empty or whitespace, or an empty string when there
    /// is none.
    /// </summary>
    private static string FirstName(IEnumerable<string> names) =>
        names.FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? "";

    /// <summary>
    /// Null means an unknown bound, so the other side wins and two nulls give null. Example:
    /// Earlier(5 Mar, 1 Mar) is 1 Mar.
    /// </summary>
    private static DateOnly? Earlier(DateOnly? left, DateOnly? right) =>
        left is null ? right : (right is null || left.Value <= right.Value ? left : right);

    /// <summary>
    /// Same null rule as Earlier, but returns the later date; for example, Later(5 Mar, null) is 5
    /// Mar.
    /// </summary>
    private static DateOnly? Later(DateOnly? left, DateOnly? right) =>
        left is null ? right : (right is null || left.Value >= right.Value ? left : right);
}
