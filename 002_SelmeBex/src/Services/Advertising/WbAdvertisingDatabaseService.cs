/*
 * Builds a Wildberries advertising snapshot for one store and date range from the stored API
 * refresh snapshot, merged with any saved advertising history chunks. ReadAsync works out which
 * campaigns have statistics covering the range, clamps the range to the period the data spans, and
 * then trims expenses, campaign statistics and keyword rows to that range. When statistics or a
 * usable period are missing, CreateCatalogOnlySnapshotAsync returns campaigns, stock and card
 * funnels without statistics. Profitability and card funnels are read from the analytics store,
 * and the remaining helpers only reshape rows already loaded.
 */
using System.Globalization;
using SelmeBex.Domain.Integrations;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.Promotion;
using SelmeBex.Domain.SupplyExcel;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Advertising;

/// <summary>
/// Reads stored Wildberries data and assembles advertising snapshots without calling the
/// marketplace itself.
/// </summary>
public sealed class WbAdvertisingDatabaseService(
    OperationalSnapshotService operationalStore,
    MarketplaceAnalyticsStore analyticsStore,
    UserPreferencesService preferencesService,
    AdvertisingHistoryStore? history = null)
{
    private readonly OperationalSnapshotService _operationalStore = operationalStore;
    private readonly MarketplaceAnalyticsStore _analyticsStore = analyticsStore;
    private readonly UserPreferencesService _preferencesService = preferencesService;
    /// <summary>
    /// Optional; when absent, no history chunks are read and campaign coverage rests only on the
    /// refresh snapshot.
    /// </summary>
    private readonly AdvertisingHistoryStore? _history = history;

    /// <summary>
    /// Returns null for stores on another marketplace and when no snapshot or campaign list is
    /// stored; otherwise always returns a snapshot, statistics-bearing or catalog-only.
    /// </summary>
    public async Task<WbAdvertisingDatabaseSnapshot?> ReadAsync(
        StoreProfile store,
        DateOnly requestedFrom,
        DateOnly requestedTo,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (store.Marketplace != MarketplaceKind.Wildberries) return null;
        // A reversed range is swapped rather than rejected, so 10..5 is read as 5..10.
        if (requestedFrom > requestedTo) (requestedTo,requestedFrom)=(requestedFrom,requestedTo);
        var source = await _operationalStore.LoadWildberriesSourceAsync<WbApiRefreshSnapshot>(
            store.Id,cancellationToken).ConfigureAwait(false);
        // A missing campaign list ends the read before any history is loaded.
        if (source?.AdvertisingCampaigns is null)return null;
        var chunks=_history is null?Array.Empty<AdvertisingHistoryChunk>()
            : await _history.ReadAsync(store.Id,store.Marketplace,requestedFrom,requestedTo,
            cancellationToken,false,false);
        source=AdvertisingHistoryComposer.Wildberries(source,chunks);
        // A campaign is kept only when its coverage spans the requested range; coverage comes from
        // history chunks listing its id, the snapshot's own coverage rows, and the latest
        // statistics window unless the status is -1, 4 or 8.
        var campaigns=(source.AdvertisingCampaigns?? Array.Empty<PromotionCampaign>()).Where(campaign=>
        {
            // Ids are compared as invariant-culture strings because chunks and coverage rows store
            // campaign ids as text.
            var id=campaign.Id.ToString(CultureInfo.InvariantCulture);
            var coverage=chunks.Where(chunk=>chunk.CampaignIds.Contains(id))
                .Select(chunk=>new AdvertisingHistoryCoverage(id,chunk.From,chunk.To))
                .Concat(source.AdvertisingStatisticsCoverage.Where(row=>row.CampaignId==id)).ToList();
            if(source.AdvertisingFrom is {} advertisingFrom && source.AdvertisingTo is {} advertisingTo &&
               source.AdvertisingStatistics is not null && campaign.Status is not (-1 or 4 or 8))
                coverage.Add(new AdvertisingHistoryCoverage(id,advertisingFrom,advertisingTo));
            return OzonAdvertisingHistory.Covers(coverage,id,requestedFrom,requestedTo);
        });
        var campaignHashSet=campaigns.Select(campaign=>campaign.Id).ToHashSet();
        var period=source.AdvertisingFrom;
        var periodTo=source.AdvertisingTo;
        // Without a separate history period, the latest statistics window is taken as the
        // available period.
        var historyPeriod=source.AdvertisingHistoryFrom??period;
        var historyPeriodTo=source.AdvertisingHistoryTo??periodTo;
        if(source.AdvertisingExpenses is null || source.AdvertisingStatistics is null ||
           historyPeriod is not {} availableFrom || historyPeriodTo is not {} availableTo)
        {
            return await CreateCatalogOnlySnapshotAsync(store,source,requestedFrom,requestedTo,cancellationToken)
                .ConfigureAwait(false);
        }
        // Clamps the request to the available period: requesting 1..31 with data for 5..20 gives
        // 5..20.
        var (from,to)=(
            requestedFrom<availableFrom?availableFrom:requestedFrom,
            requestedTo>availableTo?availableTo:requestedTo);
        // A request outside the data, such as 1..3 against 5..20, clamps to 5..3 and falls back to
        // the catalog-only snapshot.
        if(from>to)
            return await CreateCatalogOnlySnapshotAsync(store,source,requestedFrom,requestedTo,cancellationToken)
                .ConfigureAwait(false);
        // Expenses with no date are dropped along with those outside the clamped range.
        var expenses=source.AdvertisingExpenses
            .Where(expense=>expense.Date is {} date && date>=from && date<=to).ToArray();
        // True only when the clamped range equals the latest statistics window exactly;
        // SliceStatistics uses it to decide whether stored platform totals may be kept.
        var includesLatestPlatformWindow=period==from && periodTo==to;
        var statistics=source.AdvertisingStatistics.Select(statistic=>SliceStatistics(statistic,from,to,includesLatestPlatformWindow)).ToArray();
        var daily=(source.AdvertisingKeywordDailyStatistics ?? Array.Empty<PromotionKeywordDailyStatistic>())
            .Where(row=>row.Date>=from && row.Date<=to).ToArray();
        var profitability=await ReadProfitabilityAsync(store,from,to,cancellationToken).ConfigureAwait(false);
        // CoversRequestedPeriod holds only when no clamping happened and every stored campaign
        // passed the coverage filter.
        return new WbAdvertisingDatabaseSnapshot
        {
            StoreId=store.Id,
            From=from,
            To=to,
            CoversRequestedPeriod=from==requestedFrom && to==requestedTo &&
                campaignHashSet.Count==(source.AdvertisingCampaigns?.Count??0),
            CampaignsWithCompleteStatistics=campaignHashSet,
            HasStatisticsForPeriod=true,
            RefreshedAt=source.RefreshedAt.GetValueOrDefault(WbApiDataSource.Advertising),
            Campaigns=(source.AdvertisingCampaigns??Array.Empty<PromotionCampaign>()).ToArray(),
            Expenses=expenses,
            Statistics=statistics,
            Profitability=profitability,
            KeywordStatisticsByCampaign=AggregateKeywords(daily),
            KeywordDailyStatistics=daily,
            KeywordPeriodWasLimited=source.AdvertisingKeywordPeriodWasLimited,
            KeywordError=source.AdvertisingKeywordError,
            StockUnitsByNmId=BuildStockUnits(source.Stocks),
            CardFunnelByNmId=await ReadCardFunnelsAsync(store.Id,source.SalesAnalytics,from,to,cancellationToken)
        };
    }

    /// <summary>
    /// Used when no statistics can be served; the original request is kept as the period, the
    /// campaign set is empty and no expenses, statistics or keywords are filled in.
    /// </summary>
    private async Task<WbAdvertisingDatabaseSnapshot?> CreateCatalogOnlySnapshotAsync(
        StoreProfile store,
        WbApiRefreshSnapshot source,
        DateOnly requestedFrom,
        DateOnly requestedTo,
        CancellationToken cancellationToken)
    {
        var profitability=await ReadProfitabilityAsync(store,requestedFrom,requestedTo,cancellationToken).ConfigureAwait(false);
        return new WbAdvertisingDatabaseSnapshot
        {
            StoreId=store.Id,
            From=requestedFrom,
            To=requestedTo,
            CoversRequestedPeriod=false,
            CampaignsWithCompleteStatistics=new HashSet<long>(),
            HasStatisticsForPeriod=false,
            RefreshedAt=source.RefreshedAt.GetValueOrDefault(WbApiDataSource.Advertising),
            Campaigns=(source.AdvertisingCampaigns??Array.Empty<PromotionCampaign>()).ToArray(),
            Profitability=profitability,
            StockUnitsByNmId=BuildStockUnits(source.Stocks),
            CardFunnelByNmId=await ReadCardFunnelsAsync(
                store.Id,source.SalesAnalytics,requestedFrom,requestedTo,cancellationToken)
        };
    }

    /// <summary>
    /// Stored rows are placed before the current snapshot's rows, so for each product the last
    /// record and the last row per date come from the current data. Only days inside the range that
    /// have funnel data are kept, and a product survives only with a row for every day, e.g. 1..7
    /// needs seven days.
    /// </summary>
    private async Task<IReadOnlyDictionary<long,AdvertisingCardFunnel>> ReadCardFunnelsAsync(
        string storeId,IReadOnlyList<SalesFunnelProductHistory>? current,DateOnly from,DateOnly to,
        CancellationToken token)
    {
        var stored=_analyticsStore.SalesFunnelHistory is { } historyStore
            ? await historyStore.LoadAsync(storeId,from,to,token)
            : Array.Empty<SalesFunnelProductHistory>();
        return BuildCardFunnels(stored.Concat(current??Array.Empty<SalesFunnelProductHistory>())
            .GroupBy(row=>row.NmId).Select(group=>group.Last() with {
                Days=[.. group.SelectMany(row=>row.Days)
                    .Where(day=>day.Date>=from && day.Date<=to && day.HasFunnel)
                    .GroupBy(day=>day.Date).Select(days=>days.Last())]
            }).Where(row=>row.Days.Count==to.DayNumber-from.DayNumber+1).ToArray(),from,to);
    }

    /// <summary>
    /// Drops products with NmId of zero or below and sums each product's daily clicks, baskets,
    /// orders, revenue and buyouts over the range; null input gives an empty dictionary.
    /// </summary>
    private static IReadOnlyDictionary<long,AdvertisingCardFunnel> BuildCardFunnels(
        IReadOnlyList<SalesFunnelProductHistory>? histories,DateOnly from,DateOnly to) => histories?.Where(history=>history.NmId>0)
        .GroupBy(history=>history.NmId).Select(group=>{
            var days=group.SelectMany(history=>history.Days).Where(day=>day.Date>=from && day.Date<=to).ToArray();
            return new AdvertisingCardFunnel{NmId=group.Key,Clicks=days.Sum(day=>day.OpenCount),
                Baskets=days.Sum(day=>day.CartCount),Orders=days.Sum(day=>day.OrderCount),
                Revenue=days.Sum(day=>day.OrderSum),BuyoutUnits=days.Sum(day=>day.BuyoutCount),
                BuyoutRevenue=days.Sum(day=>day.BuyoutSum)};
        }).ToDictionary(funnel=>funnel.NmId) ?? [];

    /// <summary>
    /// Sums quantity per product with negatives counted as zero, so 5, -2 and 3 give 8; null input
    /// gives an empty dictionary.
    /// </summary>
    private static IReadOnlyDictionary<long,int> BuildStockUnits(
        IReadOnlyList<SupplyStockRecord>? stocks) => stocks?.Where(stock=>stock.NmId>0)
        .GroupBy(stock=>(long)stock.NmId).ToDictionary(group=>group.Key,
            group=>group.Sum(stock=>Math.Max(0,stock.Quantity))) ?? [];

    /// <summary>
    /// Returns an empty report unless the stored reports are complete for the range and keep a raw
    /// snapshot; user preferences are loaded on each call to build the calculation context.
    /// </summary>
    private async Task<ProfitabilityReport> ReadProfitabilityAsync(
        StoreProfile store,DateOnly from,DateOnly to,CancellationToken cancellationToken)
    {
        var stored=await _analyticsStore.ReadAsync(store,from,to,cancellationToken)
            .ConfigureAwait(false);
        if (!MarketplaceReportCoverage.IsComplete(stored) || stored.RawSnapshot is null) return EmptyProfitability();
        var context=MarketplaceProfitabilityContextFactory.Create(
            await _preferencesService.LoadAsync().ConfigureAwait(false),new[]{store});
        return MarketplaceRawAnalyticsCalculator.CalculateWildberriesProfitabilityBeforeAdvertising(
            stored.RawSnapshot,context);
    }

    /// <summary>
    /// Cuts one campaign's statistics to the range and recomputes its totals and per-product sums
    /// from the remaining daily rows.
    /// </summary>
    private static PromotionCampaignStatistics SliceStatistics(
        PromotionCampaignStatistics source,DateOnly from,DateOnly to,bool includePlatforms)
    {
        var days=source.Days.Where(day=>day.Date>=from && day.Date<=to).ToArray();
        var dailyProducts=source.DailyProducts.Where(day=>day.Date>=from && day.Date<=to).ToArray();
        var products=dailyProducts.GroupBy(row=>row.NmId).Select(group=>new PromotionProductStatistics{
            NmId=group.Key,Name=group.Select(row=>row.Name)
                .FirstOrDefault(name=>!string.IsNullOrWhiteSpace(name))??"",
            Views=group.Sum(row=>row.Views),Clicks=group.Sum(row=>row.Clicks),
            Baskets=group.Sum(row=>row.Baskets),Orders=group.Sum(row=>row.Orders),
            Revenue=group.Sum(row=>row.Revenue),Spend=group.Sum(row=>row.Spend)
        }).ToArray();
        // Totals come from daily rows when any fall in the range; with none, they are summed from
        // the per-product rows instead.
        var totals=days.Length==0
            ? (products.Sum(row=>row.Views),products.Sum(row=>row.Clicks),
                products.Sum(row=>row.Baskets),products.Sum(row=>row.Orders),
                products.Sum(row=>row.Revenue),products.Sum(row=>row.Spend))
            : (days.Sum(row=>row.Views),days.Sum(row=>row.Clicks),
                days.Sum(row=>row.Baskets),days.Sum(row=>row.Orders),
                days.Sum(row=>row.Revenue),days.Sum(row=>row.Spend));
        // When daily platform rows exist and every active day in the range (any views, clicks,
        // spend or orders) has one, Platforms is the stored total if includePlatforms is set and
        // empty otherwise; in all other cases it is aggregated from the in-range daily platform
        // rows.
        return source with {
            Views=totals.Item1,
            Clicks=totals.Item2,
            Baskets=totals.Item3,
            Orders=totals.Item4,
            Revenue=totals.Item5,
            Spend=totals.Item6,
            Products=products,
            DailyProducts=dailyProducts,
            Days=days,
            DailyPlatforms=source.DailyPlatforms.Where(row=>row.Date>=from && row.Date<=to).ToArray(),
            Platforms=source.DailyPlatforms.Count>0 && days.Where(day=>day.Views!=0 || day.Clicks!=0 || day.Spend!=0 || day.Orders!=0)
            .All(day=>source.DailyPlatforms.Any(platform=>platform.Date==day.Date))
            ? includePlatforms ? source.Platforms : []
            : PromotionPlatformHistory.Aggregate(
                source.DailyPlatforms.Where(row=>row.Date>=from && row.Date<=to)),
            Positions=source.Positions.Where(row=>row.Date>=from && row.Date<=to).ToArray()
        };
    }

    /// <summary>
    /// Rows merge by campaign, product and query trimmed and upper-cased, so " shoes" and "SHOES"
    /// count as one keyword; each campaign's keywords are ordered by spend, then orders, both
    /// descending.
    /// </summary>
    private static IReadOnlyDictionary<long,IReadOnlyList<PromotionKeywordStatistic>>
        AggregateKeywords(IReadOnlyCollection<PromotionKeywordDailyStatistic> daily)
    {
        return daily.GroupBy(row=>new{row.Statistic.CampaignId,row.Statistic.NmId,Query=row.Statistic.Query.Trim().ToUpperInvariant()})
            .Select(group=>AggregateKeyword(group.First().Statistic,group.Select(row=>row.Statistic).ToArray()))
            .GroupBy(row=>row.CampaignId).ToDictionary(group=>group.Key,
                group=>(IReadOnlyList<PromotionKeywordStatistic>)group.OrderByDescending(row=>row.Spend)
                    .ThenByDescending(row=>row.Orders).ToArray());
    }

    /// <summary>
    /// Fields not summed here are kept from the first row of the group.
    /// </summary>
    private static PromotionKeywordStatistic AggregateKeyword(
        PromotionKeywordStatistic source,
        IReadOnlyCollection<PromotionKeywordStatistic> rows)
    {
        var views=rows.Sum(row=>row.Views);
        var clicks=rows.Sum(row=>row.Clicks);
        var spend=rows.Sum(row=>row.Spend);
        // Position is averaged only over rows that report one, weighted by views: position 2 with
        // 100 views and 4 with 300 views give (200 + 1200) / 400 = 3.5. If those rows have no
        // views a plain average is used, and with none the result is 0.
        var positioned=rows.Where(row=>row.AveragePosition>0).ToArray();
        var positionedViews=positioned.Sum(row=>row.Views);
        // Metric flags are combined with AND, so a metric stays available only when every merged
        // row has it; CPC and CPM are 0 when clicks or views are 0.
        return source with{
            Views=views,
            Metrics=rows.Aggregate(AdvertisingMetricAvailability.All,(flags,row)=>flags&row.Metrics),
            Clicks=clicks,Baskets=rows.Sum(row=>row.Baskets),Orders=rows.Sum(row=>row.Orders),
            Spend=spend,Cpc=clicks==0?0:spend/clicks,Cpm=views==0?0:spend*1000/views,
            AveragePosition=positioned.Length==0?0:positionedViews>0
                ?positioned.Sum(row=>row.AveragePosition*row.Views)/positionedViews
                :positioned.Average(row=>row.AveragePosition)};
    }

    /// <summary>
    /// Returned when stored reports cannot support a profitability calculation for the range.
    /// </summary>
    private static ProfitabilityReport EmptyProfitability() => new()
        {Items=Array.Empty<ProfitabilityResultRow>(),Totals=new ProfitabilityTotals()};
}
