/*
 * Progress states of the initial store synchronisation, including scheduled retry.
 */
namespace SelmeBex.Services.Synchronization;

public enum InitialStoreSyncProgressState
{
    Waiting,
    Running,
    Failed,
    RetryScheduled,
    Completed
}
