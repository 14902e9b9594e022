/*
 * Starts an update launch for a signed release, given a run id, the current version and a
 * tray-start flag.
 */
using SelmeBex.Domain.Updates;

namespace SelmeBex.Services.Updates;

public interface IUpdateLauncher
{
    Task LaunchAsync(
        Guid runId,
        SignedRelease release,
        string currentVersion,
        bool startInTray,
        CancellationToken cancellationToken);
}
