/*
 * Loads per-day search-keyword statistics for ad campaigns through WbApiClient, either for one
 * keyword or for every product of a set of cpm and cpc campaigns. Both paths first cut the
 * requested dates down to at most 30 days. They then send each request through one gate that runs
 * calls one at a time and at least six seconds apart, and that gate state is shared by every call
 * on the same instance. Aggregate merges the returned rows by summing the counters, recomputing
 * CPC and CPM from the sums and weighting position by views.
 */
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Api;

namespace SelmeBex.Services.Advertising;

/// <summary>
/// Реализует загрузку daily-статистики ключевых фраз Поиска WB: запросы
/// выполняются по одному с паузой между ними, период ограничивается
/// последними 30 днями. Состояние ограничителя относится к текущему
/// экземпляру сервиса.
/// </summary>
public sealed class WbKeywordDailyAnalyticsService
{
    /// <summary>
    /// Minimum gap between the starts of two API calls from this instance, enforced in
    /// LoadBatchAsync.
    /// </summary>
    private static readonly TimeSpan RequestInterval = TimeSpan.FromSeconds(6);
    private readonly WbApiClient _api;
    /// <summary>
    /// Lets only one request at a time read and move _nextRequestAt; MinValue makes the first call
    /// go out with no wait.
    /// </summary>
    private readonly SemaphoreSlim _requestGate = new(1, 1);
    private DateTimeOffset _nextRequestAt = DateTimeOffset.MinValue;

    public WbKeywordDailyAnalyticsService(WbApiClient api) => _api = api;

    /// <summary>
    /// Keeps the rows for the keyword's product whose trimmed query matches in the current culture,
    /// ignoring case, and merges them per date with the keyword supplying ids and query text; the
    /// newest date comes first, and the list is empty if nothing matches.
    /// </summary>
    public async Task<IReadOnlyList<PromotionKeywordDailyStatistic>> LoadAsync(
        string token,
        PromotionKeywordStatistic keyword,
        DateOnly from,
        DateOnly to,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(keyword);
        // Swaps reversed dates and keeps only the last 30 days of a longer range; the progress
        // text reports which case applied.
        var period = NormalizePeriod(from, to);
        progress?.Report(period.wasLimited
            ? "Загружаю кластер по дням за последние 30 дней выбранного периода…"
            : "Загружаю кластер по дням…");
        var batch = await LoadBatchAsync(
            token,
            [new PromotionKeywordStatisticsRequestItem(keyword.CampaignId, keyword.NmId)],
            period.from,
            period.to,
            cancellationToken);
        return batch
            .Where(row => row.Statistic.NmId == keyword.NmId
                          && string.Equals(
                              row.Statistic.Query.Trim(),
                              keyword.Query.Trim(),
                              StringComparison.CurrentCultureIgnoreCase))
            .GroupBy(row => row.Date)
            .Select(group => new PromotionKeywordDailyStatistic
            {
                Date = group.Key,
                Statistic = Aggregate(keyword, group.Select(row => row.Statistic).ToArray())
            })
            .OrderByDescending(row => row.Date)
            .ToArray();
    }

    public async Task<WbKeywordAnalyticsLoadResult> LoadCampaignsAsync(
        string token,
        IReadOnlyCollection<PromotionCampaign> campaigns,
        DateOnly from,
        DateOnly to,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(campaigns);
        var period = NormalizePeriod(from, to);
        // Only cpm and cpc campaigns are requested, each campaign paired with every positive nm id
        // from NmIds and ProductBids, with duplicates removed within each campaign and then across
        // the whole list.
        var requestItems = campaigns
            .Where(campaign => string.Equals(campaign.PaymentType, "cpm", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(campaign.PaymentType, "cpc", StringComparison.OrdinalIgnoreCase))
            .SelectMany(campaign => campaign.NmIds.Concat(campaign.ProductBids.Select(product => product.NmId))
                .Where(nmId => nmId > 0)
                .Distinct()
                .Select(nmId => new PromotionKeywordStatisticsRequestItem(campaign.Id, nmId)))
            .Distinct()
            .ToArray();
        // With nothing to request, no API call is made and only the period fields are set.
        if (requestItems.Length == 0)
            return new WbKeywordAnalyticsLoadResult { From = period.from, To = period.to, PeriodWasLimited = period.wasLimited };
        // Sends 100 items per request; for example, 250 items make batches of 100, 100 and 50, and
        // because of the gate the three calls start at least 12 seconds apart overall.
        var chunks = requestItems.Chunk(100).ToArray();
        var loaded = new List<PromotionKeywordDailyStatistic>();
        for (var index = 0; index < chunks.Length; index++)
        {
            // Checks for cancellation between batches, while the token passed down covers the wait
            // and the call inside each batch.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report($"Загружаю поисковые кластеры: пакет {index + 1:N0} из {chunks.Length:N0}…");
            loaded.AddRange(await LoadBatchAsync(token, chunks[index], period.from, period.to, cancellationToken));
        }

        var cpcCampaigns = campaigns.Where(c => c.PaymentType.Equals("cpc", StringComparison.OrdinalIgnoreCase))
            .Select(c => c.Id).ToHashSet();
        // CPC campaigns lose the Spend flag here. Aggregate ANDs the flags together, so any merged
        // group that contains such a row also reports no Spend.
        loaded = loaded.Select(row => !cpcCampaigns.Contains(row.Statistic.CampaignId)
            ? row
            : row with { Statistic = row.Statistic with { Metrics = row.Statistic.Metrics & ~AdvertisingMetricAvailability.Spend } }
        ).ToList();
        // Merges each campaign's rows across days for the same nm id and query, ignoring case and
        // surrounding spaces, and the first row of each group supplies the query text; the results
        // are ordered by spend, then orders, descending.
        var byCampaign = loaded
            .GroupBy(row => new { row.Statistic.CampaignId, row.Statistic.NmId, Query = row.Statistic.Query.Trim().ToUpperInvariant() })
            .Select(group => Aggregate(group.First().Statistic, group.Select(row => row.Statistic).ToArray()))
            .GroupBy(row => row.CampaignId)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<PromotionKeywordStatistic>)group
                .OrderByDescending(row => row.Spend).ThenByDescending(row => row.Orders).ToArray());
        return new WbKeywordAnalyticsLoadResult
        {
            From = period.from,
            To = period.to,
            PeriodWasLimited = period.wasLimited,
            StatisticsByCampaign = byCampaign,
            DailyStatistics = loaded
                .OrderBy(row => row.Date)
                .ThenBy(row => row.Statistic.CampaignId)
                .ThenBy(row => row.Statistic.NmId)
                .ThenBy(row => row.Statistic.Query, StringComparer.Ordinal)
                .ToArray()
        };
    }

    private async Task<IReadOnlyList<PromotionKeywordDailyStatistic>> LoadBatchAsync(
        string token,
        IReadOnlyCollection<PromotionKeywordStatisticsRequestItem> items,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken)
    {
        // Waiting happens inside the gate, so concurrent callers queue up and each one sees the
        // _nextRequestAt set by the call before it.
        await _requestGate.WaitAsync(cancellationToken);
        try
        {
            var delay = _nextRequestAt - DateTimeOffset.Now;
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, cancellationToken);
            // Set before the call, so the interval is counted from the start of a request and
            // still moves forward if the call throws.
            _nextRequestAt = DateTimeOffset.Now + RequestInterval;
            return await _api.GetPromotionKeywordDailyStatisticsAsync(token, items, from, to, cancellationToken);
        }
        finally
        {
            // Released in finally, so a failed or cancelled call does not block later ones.
            _requestGate.Release();
        }
    }

    private static (DateOnly from, DateOnly to, bool wasLimited) NormalizePeriod(DateOnly from, DateOnly to)
    {
        if (from > to) (from, to) = (to, from);
        // For example, 1 to 30 March differ by 29 and are kept as given; 1 to 31 March differ by
        // 30, so the start becomes 2 March and wasLimited is true.
        return to.DayNumber - from.DayNumber <= 29
            ? (from, to, false)
            : (to.AddDays(-29), to, true);
    }

    private static PromotionKeywordStatistic Aggregate(
        PromotionKeywordStatistic source,
        IReadOnlyCollection<PromotionKeywordStatistic> rows)
    {
        var views = rows.Sum(x => x.Views);
        var clicks = rows.Sum(x => x.Clicks);
        var spend = rows.Sum(x => x.Spend);
        return new PromotionKeywordStatistic
        {
            CampaignId = source.CampaignId,
            Metrics = rows.Aggregate(AdvertisingMetricAvailability.All, (flags, row) => flags & row.Metrics),
            NmId = source.NmId,
            Query = source.Query,
            Views = views,
            Clicks = clicks,
            Baskets = rows.Sum(x => x.Baskets),
            Orders = rows.Sum(x => x.Orders),
            Spend = spend,
            Cpc = clicks == 0 ? 0 : spend / clicks,
            Cpm = views == 0 ? 0 : spend * 1000 / views,
            AveragePosition = WeightedAveragePosition(rows)
        };
    }

    private static decimal WeightedAveragePosition(IReadOnlyCollection<PromotionKeywordStatistic> rows)
    {
        // Positions of zero or less are ignored, and the rest are weighted by views; for example,
        // position 4 with 100 views and position 10 with 300 views give (400 + 3000) / 400 = 8.5.
        // If the remaining rows have no views the plain average is used, and with none left the
        // result is 0.
        var positioned = rows.Where(x => x.AveragePosition > 0).ToArray();
        var totalWeight = positioned.Sum(x => x.Views);
        return positioned.Length == 0
            ? 0
            : totalWeight > 0
                ? positioned.Sum(x => x.AveragePosition * x.Views) / totalWeight
                : positioned.Average(x => x.AveragePosition);
    }
}
