/*
 * Immutable per-store snapshot of initial synchronization progress: state, expected, finished,
 * failed and ready source counts, percent, current source and failed source names.
 */
namespace SelmeBex.Services.Synchronization;

public sealed record InitialStoreSyncStoreProgress
{
    public required string StoreId { get; init; }

    public required string StoreName { get; init; }

    public required string MarketplaceName { get; init; }

    public required InitialStoreSyncProgressState State { get; init; }

    public required int ExpectedSourceCount { get; init; }

    public required int FinishedSourceCount { get; init; }

    public required int FailedSourceCount { get; init; }

    public int ReadySourceCount { get; init; }

    public DateTimeOffset? UpdatedAt { get; init; }

    public required double ProgressPercent { get; init; }

    public string CurrentSource { get; init; } = "";

    public IReadOnlyList<string> FailedSources { get; init; } = [];

    /// <summary>
    /// Clamped at zero, so finished above expected, e.g. 5 of 4, gives 0 rather than -1.
    /// </summary>
    public int RemainingSourceCount => Math.Max(0, ExpectedSourceCount - FinishedSourceCount);
}
