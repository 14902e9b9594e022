/*
 * Applies automatic minus-query management to one campaign. It normalizes the automation setting
 * and skips campaigns that are not manual-bid CPM or that have no products. It then loads a
 * cluster snapshot, lets PromotionClusterAutomationPolicy decide the changes and sends each change
 * to the API. A snapshot combines 30 days of keyword statistics, the current minus queries and the
 * cluster query lists. These are fetched in parallel and cached per campaign and product set for
 * ten minutes. One semaphore guards both the cache and the statistics throttle, so snapshot loads
 * are serialized, start at least six seconds apart, and are dropped for a campaign once changes
 * are applied to it.
 */
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Api;

namespace SelmeBex.Services.Advertising;

public sealed class WbSearchClusterAutomationService(WbApiClient api) : IDisposable
{
    private static readonly TimeSpan SnapshotCacheDuration = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan StatisticsRequestInterval = TimeSpan.FromSeconds(6);
    private readonly WbApiClient _api = api;
    private readonly SemaphoreSlim _snapshotGate = new(1, 1);
    private readonly Dictionary<SnapshotKey, SnapshotCacheEntry> _cache = [];
    /// <summary>
    /// Earliest system time the next snapshot load may start; MinValue lets the first load run at
    /// once.
    /// </summary>
    private DateTimeOffset _nextStatisticsRequestAt = DateTimeOffset.MinValue;

    public async Task<WbSearchClusterAutomationResult> ApplyAsync(
        string token,
        PromotionCampaign campaign,
        PromotionAutomationSetting source,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        PromotionAutomationSetting setting = PromotionAutomationEngine.Normalize(source);
        if (!setting.AutoClusterManagementEnabled)
        {
            // With automation disabled, a default result without status text is returned.
            return new();
        }
        if (!string.Equals(campaign.BidType, "manual", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(campaign.PaymentType, "cpm", StringComparison.OrdinalIgnoreCase))
        {
            return new() { Status = "Автоматизация кластеров доступна для кампаний с ручной ставкой CPM." };
        }
        // Ids come from both the campaign list and its product bids, with non-positive ids and
        // duplicates dropped and at most 50 kept; for example, NmIds [5,7] with bids for 7 and 9
        // give [5,7,9].
        long[] nmIds = campaign.NmIds
            .Concat(campaign.ProductBids.Select(product => product.NmId))
            .Where(nmId => nmId > 0)
            .Distinct()
            .Take(50)
            .ToArray();
        if (nmIds.Length == 0)
        {
            return new() { Status = "В кампании нет товаров для анализа кластеров." };
        }

        ClusterSnapshot snapshot = await GetSnapshotAsync(token, campaign.Id, nmIds, now, cancellationToken).ConfigureAwait(false);
        PromotionClusterAutomationDecision decision = PromotionClusterAutomationPolicy.Evaluate(
            campaign.Id,
            setting,
            snapshot.Statistics,
            snapshot.CurrentMinus,
            snapshot.ClusterLists);
        if (decision.Changes.Count == 0)
        {
            return new() { SnapshotChanged = decision.SnapshotChanged, ObservedClusterKeys = decision.ObservedClusterKeys, Status = decision.Summary };
        }
        PromotionClusterMinusChange[] changes = decision.Changes.ToArray();
        // Changes are sent one by one, pausing 250 ms between calls but not after the last.
        for (int index = 0; index < changes.Length; index++)
        {
            PromotionClusterMinusChange change = changes[index];
            await _api.SetPromotionMinusQueriesAsync(token, change.CampaignId, change.NmId, change.Queries, cancellationToken).ConfigureAwait(false);
            if (index + 1 < changes.Length)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
            }
        }
        await _snapshotGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Keys are copied first because removing entries while enumerating the dictionary's
            // Keys would throw; entries for every product set of this campaign are cleared.
            foreach (SnapshotKey key in _cache.Keys.Where(key => key.CampaignId == campaign.Id).ToArray())
            {
                _cache.Remove(key);
            }
        }
        finally
        {
            _snapshotGate.Release();
        }
        return new()
        {
            Changed = true,
            SnapshotChanged = decision.SnapshotChanged,
            ObservedClusterKeys = decision.ObservedClusterKeys,
            Status = decision.Summary
        };
    }

    private async Task<ClusterSnapshot> GetSnapshotAsync(
        string token,
        long campaignId,
        IReadOnlyCollection<long> nmIds,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // Sorting makes the same id set in any order map to one key; for example, [9,5,7] becomes
        // "5,7,9".
        SnapshotKey key = new(campaignId, string.Join(",", nmIds.OrderBy(nmId => nmId)));
        await _snapshotGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Cache age is measured against the caller's now, not the system clock; cache hits
            // skip the throttle entirely.
            if (_cache.TryGetValue(key, out SnapshotCacheEntry? cached) && now - cached.LoadedAt < SnapshotCacheDuration)
            {
                return cached.Snapshot;
            }
            // The wait happens while holding the gate, so other callers queue behind it; if the
            // previous load started 2 s ago, this one waits about 4 s.
            TimeSpan delay = _nextStatisticsRequestAt - DateTimeOffset.Now;
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
            // The next slot is reserved before the requests start, so spacing counts from request
            // start and still applies if they fail.
            _nextStatisticsRequestAt = DateTimeOffset.Now.Add(StatisticsRequestInterval);
            DateOnly toDate = DateOnly.FromDateTime(now.LocalDateTime.Date);
            // The window covers 30 days ending today, using now converted to the machine's local
            // date.
            DateOnly fromDate = toDate.AddDays(-29);
            Task<IReadOnlyList<PromotionKeywordStatistic>> statisticsTask = _api.GetPromotionKeywordStatisticsAsync(token, campaignId, nmIds, fromDate, toDate, cancellationToken);
            Task<IReadOnlyList<PromotionMinusQueryList>> minusTask = _api.GetPromotionMinusQueriesAsync(token, campaignId, nmIds, cancellationToken);
            Task<IReadOnlyList<PromotionClusterQueryList>> listsTask = _api.GetPromotionClusterQueryListsAsync(token, campaignId, nmIds, cancellationToken);
            // If any of the three reads faults, WhenAll throws and nothing is cached.
            await Task.WhenAll(statisticsTask, minusTask, listsTask).ConfigureAwait(false);
            ClusterSnapshot snapshot = new(await statisticsTask, await minusTask, await listsTask);
            // The entry is stamped with the caller's now to match the age check above.
            _cache[key] = new(now, snapshot);
            return snapshot;
        }
        finally
        {
            _snapshotGate.Release();
        }
    }

    public void Dispose() => _snapshotGate.Dispose();

    private sealed record SnapshotKey(long CampaignId, string NmIds);
    private sealed record ClusterSnapshot(
        IReadOnlyList<PromotionKeywordStatistic> Statistics,
        IReadOnlyList<PromotionMinusQueryList> CurrentMinus,
        IReadOnlyList<PromotionClusterQueryList> ClusterLists);
    private sealed record SnapshotCacheEntry(DateTimeOffset LoadedAt, ClusterSnapshot Snapshot);
}
