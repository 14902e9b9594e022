/*
 * Turns two maps of synchronization statuses, both keyed by store id and source, into one progress
 * snapshot for a store's startup sync. The statuses map holds live states and the finished map
 * holds final outcomes. BuildStore makes one row per store from that store's required sources, and
 * Build adds the rows up. Build then works out failures, active and background sources, and a time
 * estimate. ResolveState picks the state at both levels, and Ready counts only Succeeded or Cached
 * outcomes as usable.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Synchronization;

internal static class InitialStoreSyncSnapshotBuilder
{
    public static InitialStoreSyncProgressSnapshot Build(
        IReadOnlyList<StoreProfile> stores,
        IReadOnlyDictionary<(string StoreId, string Source), ApiSynchronizationStatus> statuses,
        IReadOnlyDictionary<(string StoreId, string Source), ApiSynchronizationStatus> finished,
        DateTimeOffset startedAt,
        DateTimeOffset now)
    {
        // Each store's row counts only the sources that StartupSyncPlan requires for that store,
        // so these sums cover required sources only.
        InitialStoreSyncStoreProgress[] rows = [.. stores.Select(store => BuildStore(store, statuses, finished))];
        int expected = rows.Sum(row => row.ExpectedSourceCount);
        int completed = rows.Sum(row => row.FinishedSourceCount);
        int ready = rows.Sum(row => row.ReadySourceCount);
        // The core keys are the required store and source pairs; other keys in the maps are not
        // counted as startup failures or active work.
        HashSet<(string StoreId, string Source)> coreKeys = stores
            .SelectMany(store => StartupSyncPlan.RequiredSources(store)
                .Select(source => (store.Id, source)))
            .ToHashSet();
        // A core source has failed when it has a finished outcome that is not Ready.
        ApiSynchronizationStatus[] failures = [.. finished
            .Where(item => coreKeys.Contains(item.Key) && !Ready(item.Value))
            .Select(item => item.Value)];
        ApiSynchronizationStatus[] active = [.. statuses
            .Where(item => coreKeys.Contains(item.Key) &&
                item.Value.State == ApiSynchronizationState.Running)
            .Select(item => item.Value)];
        // A source is background when it is not core, or when it is core and has already finished
        // Ready; only Running, Failed, Queued or RetryScheduled entries are kept.
        ApiSynchronizationStatus[] backgroundSources = [.. statuses
            .Where(item => (!coreKeys.Contains(item.Key) ||
                (finished.TryGetValue(item.Key, out ApiSynchronizationStatus? core) &&
                    Ready(core))) &&
                    item.Value.State is ApiSynchronizationState.Running
                        or ApiSynchronizationState.Failed
                        or ApiSynchronizationState.Queued
                        or ApiSynchronizationState.RetryScheduled)
            .Select(item => item.Value)];
        // A clock earlier than startedAt gives zero elapsed time, not a negative span.
        TimeSpan elapsed = now > startedAt ? now - startedAt : TimeSpan.Zero;
        int pendingSources = Math.Max(0, expected - completed);
        // The estimate is the average time per finished source, times the pending sources, divided
        // by the number of parallel active sources. For example, 60 s elapsed with 4 of 10 done
        // and 2 active gives 60×6/4/2 = 45 s. It is null until something has finished.
        TimeSpan? remaining = pendingSources == 0
            ? TimeSpan.Zero
            : completed <= 0 || elapsed <= TimeSpan.Zero
                ? null
                : TimeSpan.FromSeconds(
                    elapsed.TotalSeconds * pendingSources / completed /
                        Math.Max(1, active.Length));
        // The current status is the last running core status found in the map.
        ApiSynchronizationStatus? currentStatus = active.LastOrDefault();
        // A failure that needs user action is shown before any other failure.
        ApiSynchronizationStatus? failedStatus = failures
            .FirstOrDefault(item => ApiSynchronizationFailurePolicy.RequiresUserAction(item.Message)) ??
            failures.FirstOrDefault();
        // This scans every live status, core or not, so a background source that needs user action
        // also sets the flag.
        bool hasAccessFailure = statuses.Values.Any(item =>
            item.State is ApiSynchronizationState.Failed or ApiSynchronizationState.RetryScheduled &&
            ApiSynchronizationFailurePolicy.RequiresUserAction(item.Message));

        return new InitialStoreSyncProgressSnapshot
        {
            StoreId = stores.Count == 1 ? stores[0].Id : "",
            StoreName = stores.Count == 1
                ? stores[0].Name
                : $"{stores.Count} магазина",
            MarketplaceName = string.Join(", ",
                stores.Select(store => store.MarketplaceText).Distinct()),
            State = ResolveState(completed, expected, failures, active.Length),
            ExpectedSourceCount = expected,
            FinishedSourceCount = completed,
            ReadySourceCount = ready,
            FailedSourceCount = failures.Length,
            ActiveSourceCount = active.Length,
            ProgressPercent = expected == 0 ? 100 : ready * 100d / expected,
            StartedAt = startedAt,
            Elapsed = elapsed,
            EstimatedRemaining = remaining,
            EstimatedCompletionAt = remaining is null ? null : now + remaining.Value,
            CurrentSource = currentStatus?.Source ?? "",
            CurrentMessage = currentStatus?.Message ?? "",
            FailedSource = failedStatus?.Source ?? "",
            FailedSources = [.. failures.Select(item => item.Source)],
            ErrorMessage = failedStatus?.Message ?? "",
            Stores = rows,
            HasAccessFailure = hasAccessFailure,
            IsStartupComplete = completed >= expected,
            BackgroundSources = backgroundSources,
            UpdatedAt = Oldest(rows.Select(row => row.UpdatedAt))
        };
    }

    /// <summary>
    /// Builds one store's row. Missing finished entries become null and are dropped by OfType, so
    /// FinishedSourceCount counts only the sources that have an outcome.
    /// </summary>
    private static InitialStoreSyncStoreProgress BuildStore(
        StoreProfile store,
        IReadOnlyDictionary<(string StoreId, string Source), ApiSynchronizationStatus> statuses,
        IReadOnlyDictionary<(string StoreId, string Source), ApiSynchronizationStatus> finished)
    {
        IReadOnlyList<string> sources = StartupSyncPlan.RequiredSources(store);
        ApiSynchronizationStatus[] finishedStatuses = [.. sources
            .Select(source => finished.GetValueOrDefault((store.Id, source)))
            .OfType<ApiSynchronizationStatus>()];
        ApiSynchronizationStatus[] failures = [.. finishedStatuses.Where(item => !Ready(item))];
        // The active source is the first required source, in plan order, whose live state is
        // Running; it passes 0 or 1 to ResolveState.
        ApiSynchronizationStatus? active = sources
            .Select(source => statuses.GetValueOrDefault((store.Id, source)))
            .FirstOrDefault(item => item?.State == ApiSynchronizationState.Running);
        int ready = finishedStatuses.Count(Ready);
        return new InitialStoreSyncStoreProgress
        {
            StoreId = store.Id,
            StoreName = store.Name,
            MarketplaceName = store.MarketplaceText,
            ExpectedSourceCount = sources.Count,
            FinishedSourceCount = finishedStatuses.Length,
            ReadySourceCount = ready,
            FailedSourceCount = failures.Length,
            ProgressPercent = ready * 100d / sources.Count,
            State = ResolveState(finishedStatuses.Length, sources.Count, failures, active is null ? 0 : 1),
            CurrentSource = active?.Source ?? "",
            FailedSources = [.. failures.Select(item => item.Source)],
            UpdatedAt = Oldest(sources.Select(source =>
                statuses.GetValueOrDefault((store.Id, source))?.LastSuccessAt))
        };
    }

    /// <summary>
    /// Any failure wins: Failed if one needs user action, otherwise RetryScheduled. With no
    /// failures, the state is Running if work is unfinished and something is active, Waiting if
    /// nothing is active, and Completed once completed reaches expected. With expected 0, it is
    /// Completed.
    /// </summary>
    private static InitialStoreSyncProgressState ResolveState(
        int completed,
        int expected,
        IReadOnlyList<ApiSynchronizationStatus> failures,
        int active)
    {
        if (failures.Count > 0)
        {
            return failures.Any(item => ApiSynchronizationFailurePolicy.RequiresUserAction(item.Message))
                ? InitialStoreSyncProgressState.Failed
                : InitialStoreSyncProgressState.RetryScheduled;
        }
        return completed < expected
            ? active > 0
                ? InitialStoreSyncProgressState.Running
                : InitialStoreSyncProgressState.Waiting
            : InitialStoreSyncProgressState.Completed;
    }

    private static bool Ready(ApiSynchronizationStatus status) =>
        status.State is ApiSynchronizationState.Succeeded or ApiSynchronizationState.Cached;

    /// <summary>
    /// Null values are filtered out, and DefaultIfEmpty then adds a single null for an empty
    /// sequence. Min therefore returns null when no value exists and the earliest time otherwise.
    /// </summary>
    private static DateTimeOffset? Oldest(IEnumerable<DateTimeOffset?> values) =>
        values.Where(value => value.HasValue).DefaultIfEmpty().Min();
}
