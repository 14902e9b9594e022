namespace SelmeBex.Services.Synchronization;

/// <summary>
/// Outcome of one source run as reported to ApiSynchronizationStatusService.Report. Its values
/// replace what the status service would otherwise derive from the state.
/// </summary>
public sealed record SyncSourceResult
{
    public required ApiSynchronizationState State { get; init; }
    public DateTimeOffset? LastSuccessAt { get; init; }
    public bool HasLocalData { get; init; }
    public string Error { get; init; } = "";
    public DateTimeOffset? NextRetryAt { get; init; }
}
