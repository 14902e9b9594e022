/*
 * Contract for starting an update run for a signed release from the current version, optionally in
 * the tray.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SelmeBex.Domain.Updates;

namespace SelmeBex.Services.Updates
{
    public interface IUpdateLauncher
    {
        Task LaunchAsync(Guid runId, SignedRelease release, string currentVersion, bool startInTray, CancellationToken cancellationToken);
    }
}
