/*
 * Serializes and paces each store's calls to the WB promotion API. Each trimmed store id gets its
 * own StoreState with two one-at-a-time gates: one for expense history, and one shared by
 * current-day and range statistics. Expense periods are requested at least 1.1 s apart. Statistics
 * requests start at least 21 s after the previous one finished. A retry time carried by
 * AdvertisingRequestDeferredException is stored, and later calls fail at once with that time until
 * it passes, while current-day statistics are cached for three minutes and merged across calls
 * that ask for different campaign sets.
 */
using System.Collections.Concurrent;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Api;

namespace SelmeBex.Services.Advertising;

public sealed class WbPromotionStatisticsGateway
{
    /// <summary>
    /// Gap between the end of one statistics request and the start of the next for the same store;
    /// expense requests use their own 1.1 s spacing.
    /// </summary>
    private static readonly TimeSpan MinimumRequestInterval = TimeSpan.FromSeconds(21);
    /// <summary>
    /// Cache age is measured against the caller-supplied now, not the system clock.
    /// </summary>
    private static readonly TimeSpan CurrentDayCacheDuration = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Keys are trimmed store ids compared ordinally, so " a" and "a" share state but "A" does not.
    /// </summary>
    private readonly ConcurrentDictionary<string, StoreState> _states = new(StringComparer.Ordinal);

    public async Task<IReadOnlyList<PromotionExpense>> GetExpensesRangeAsync(
        WbApiClient api,
        string storeId,
        string token,
        DateOnly from,
        DateOnly to,
        CancellationToken cancellationToken)
    {
        var state = GetState(storeId);
        await state.ExpensesGate.WaitAsync(cancellationToken);
        try
        {
            // A deferral recorded by an earlier call blocks the whole range before any period is
            // sent.
            if (state.ExpensesNotBefore is { } notBefore && notBefore > DateTimeOffset.UtcNow)
            {
                throw new AdvertisingRequestDeferredException(notBefore, "WB ограничил запросы расходов этого магазина.");
            }

            var rows = new List<PromotionExpense>();
            // Periods are fetched in order and their rows are appended; if any period fails, no
            // rows are returned.
            foreach (var period in PromotionHistoryPeriodSplitter.Split(from, to, PromotionHistoryPeriodSplitter.WbMaximumDaysPerRequest))
            {
                if (state.LastExpensesRequestAt is { } lastRequestAt)
                {
                    // Example: a last request at 10:00:00.500 checked at 10:00:01.000 gives a 600
                    // ms delay.
                    var wait = lastRequestAt.AddMilliseconds(1_100) - DateTimeOffset.UtcNow;
                    if (wait > TimeSpan.Zero)
                    {
                        await Task.Delay(wait, cancellationToken);
                    }
                }

                try
                {
                    rows.AddRange(await api.GetPromotionExpensesAsync(token, period.Item1, period.Item2, cancellationToken));
                }
                finally
                {
                    // Stamped even when the call throws, so the next period or caller still keeps
                    // the spacing.
                    state.LastExpensesRequestAt = DateTimeOffset.UtcNow;
                }
            }

            return rows;
        }
        catch (AdvertisingRequestDeferredException exception)
        {
            // Stored so later calls are refused until RetryAt without contacting the API.
            state.ExpensesNotBefore = exception.RetryAt;
            throw;
        }
        finally
        {
            state.ExpensesGate.Release();
        }
    }

    public async Task<IReadOnlyList<PromotionCampaignStatistics>> GetCurrentDayAsync(
        WbApiClient api,
        string storeId,
        string token,
        IReadOnlyCollection<long> campaignIds,
        DateOnly date,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // Normalizes the ids, e.g. {5, 0, 3, 5} becomes [3, 5].
        var ids = campaignIds
            .Where(id => id > 0)
            .Distinct()
            .OrderBy(id => id)
            .ToArray();
        if (ids.Length == 0)
        {
            return [];
        }

        var state = GetState(storeId);
        await state.Gate.WaitAsync(cancellationToken);
        var requested = false;
        try
        {
            var cache = state.Current;
            // A hit needs the same date, an age under three minutes, and every requested id
            // already loaded; loaded {3, 5} serves [3] but not [3, 7].
            if (cache is not null
                && cache.Date == date
                && now - cache.LoadedAt < CurrentDayCacheDuration
                && ids.All(cache.CampaignIds.Contains))
            {
                // Ids that were loaded but returned no rows simply yield nothing here.
                return cache.Statistics.Where(row => ids.Contains(row.AdvertId)).ToArray();
            }

            await WaitForLimitAsync(state, cancellationToken);
            // Set only after the limit check passes, so a deferral thrown there does not stamp a
            // completion time.
            requested = true;
            var fresh = await api.GetPromotionStatisticsAsync(token, ids, date, date, null, cancellationToken);
            state.LastRequestCompletedAt = DateTimeOffset.UtcNow;
            // Rows of other campaigns from the same date are kept and the requested ids take the
            // fresh rows; a different date discards everything.
            var retained = cache is not null && cache.Date == date
                ? cache.Statistics.Where(row => !ids.Contains(row.AdvertId)).ToArray()
                : Array.Empty<PromotionCampaignStatistics>();
            var merged = retained.Concat(fresh).ToArray();
            var merge = state.Current;
            var cachedIds = merge is not null && merge.Date == date
                ? merge.CampaignIds
                : Enumerable.Empty<long>();
            // Requested ids count as loaded even when they returned no rows, and LoadedAt resets
            // for the retained rows too.
            var mergedIds = cachedIds.Concat(ids).Distinct().ToHashSet();
            state.Current = new CurrentStatisticsCache(date, now, mergedIds, merged);
            // Returns only the fresh rows, not the merged cache.
            return fresh;
        }
        catch (AdvertisingRequestDeferredException exception)
        {
            state.NotBefore = exception.RetryAt;
            throw;
        }
        finally
        {
            // Also stamps a failed API call, so the next request still waits the full interval.
            if (requested)
            {
                state.LastRequestCompletedAt = DateTimeOffset.UtcNow;
            }

            state.Gate.Release();
        }
    }

    public async Task<IReadOnlyList<PromotionCampaignStatistics>> GetRangeAsync(
        WbApiClient api,
        string storeId,
        string token,
        IReadOnlyCollection<long> campaignIds,
        DateOnly from,
        DateOnly to,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // Returns without taking the gate or sending a request; unlike the current-day path, ids
        // are passed through unfiltered.
        if (from > to || campaignIds.Count == 0) return [];
        var state = GetState(storeId);
        await state.Gate.WaitAsync(cancellationToken);
        var requested = false;
        try
        {
            await WaitForLimitAsync(state, cancellationToken);
            requested = true;
            var result = await api.GetPromotionStatisticsRangeAsync(
                token,
                campaignIds,
                from,
                to,
                null,
                cancellationToken);
            state.LastRequestCompletedAt = DateTimeOffset.UtcNow;
            return result;
        }
        catch (AdvertisingRequestDeferredException exception)
        {
            state.NotBefore = exception.RetryAt;
            throw;
        }
        finally
        {
            if (requested) state.LastRequestCompletedAt = DateTimeOffset.UtcNow;
            state.Gate.Release();
        }
    }

    private StoreState GetState(string storeId) => _states.GetOrAdd(storeId.Trim(), _ => new StoreState());

    private static async Task WaitForLimitAsync(StoreState state, CancellationToken cancellationToken)
    {
        // Throws instead of waiting, leaving the caller to reschedule for the retry time.
        if (state.NotBefore is { } blockedUntil && blockedUntil > DateTimeOffset.UtcNow)
        {
            throw new AdvertisingRequestDeferredException(blockedUntil, "WB ограничил запросы статистики этого магазина.");
        }

        if (state.LastRequestCompletedAt is not { } lastRequestAt)
        {
            return;
        }

        // Example: completed at 12:00:00 and checked at 12:00:05 gives a 16 s delay.
        var wait = lastRequestAt + MinimumRequestInterval - DateTimeOffset.UtcNow;
        if (wait > TimeSpan.Zero) await Task.Delay(wait, cancellationToken);
    }

    /// <summary>
    /// Each mutable property is read and written only while the gate of its request kind is held.
    /// </summary>
    private sealed class StoreState
    {
        public SemaphoreSlim Gate { get; } = new(1, 1);
        public SemaphoreSlim ExpensesGate { get; } = new(1, 1);
        public DateTimeOffset? LastExpensesRequestAt { get; set; }
        public DateTimeOffset? ExpensesNotBefore { get; set; }
        public DateTimeOffset? LastRequestCompletedAt { get; set; }
        public DateTimeOffset? NotBefore { get; set; }
        public CurrentStatisticsCache? Current { get; set; }
    }

    /// <summary>
    /// Holds one day's statistics together with the set of campaign ids already fetched for that
    /// day.
    /// </summary>
    private sealed record CurrentStatisticsCache(
        DateOnly Date,
        DateTimeOffset LoadedAt,
        IReadOnlySet<long> CampaignIds,
        IReadOnlyList<PromotionCampaignStatistics> Statistics);
}
