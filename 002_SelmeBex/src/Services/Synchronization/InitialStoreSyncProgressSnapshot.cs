/*
 * Immutable, aggregated progress of an initial store synchronization, produced by
 * InitialStoreSyncSnapshotBuilder. It carries source counts, timing and estimates, failure
 * details, background sources and a per-store breakdown. The tracker reads IsStartupComplete,
 * FailedSourceCount and FailedSources to decide on its completion notification.
 */
namespace SelmeBex.Services.Synchronization;

public sealed record InitialStoreSyncProgressSnapshot
{
    public required string StoreId { get; init; }
    public required string StoreName { get; init; }
    public required string MarketplaceName { get; init; }
    public required InitialStoreSyncProgressState State { get; init; }
    public required int ExpectedSourceCount { get; init; }
    public required int FinishedSourceCount { get; init; }
    public required int FailedSourceCount { get; init; }
    /// <summary>
    /// Unlike the other counts this is optional and is 0 unless set.
    /// </summary>
    public int ReadySourceCount { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }
    public required int ActiveSourceCount { get; init; }
    public required double ProgressPercent { get; init; }
    public required DateTimeOffset StartedAt { get; init; }
    public required TimeSpan Elapsed { get; init; }
    public TimeSpan? EstimatedRemaining { get; init; }
    public DateTimeOffset? EstimatedCompletionAt { get; init; }
    public string CurrentSource { get; init; } = "";
    public string CurrentMessage { get; init; } = "";
    public string FailedSource { get; init; } = "";
    public IReadOnlyList<string> FailedSources { get; init; } = Array.Empty<string>();
    public string ErrorMessage { get; init; } = "";
    public bool HasAccessFailure { get; init; }
    public bool IsStartupComplete { get; init; }
    public IReadOnlyList<ApiSynchronizationStatus> BackgroundSources { get; init; } = Array.Empty<ApiSynchronizationStatus>();
    public IReadOnlyList<InitialStoreSyncStoreProgress> Stores { get; init; } = Array.Empty<InitialStoreSyncStoreProgress>();
    /// <summary>
    /// Clamped at zero. For example, 8 expected and 3 finished gives 5, while 5 expected and 7
    /// finished gives 0.
    /// </summary>
    public int RemainingSourceCount => Math.Max(0, ExpectedSourceCount - FinishedSourceCount);
}
