using System.ComponentModel;
using SelmeBex.Domain.Updates;

namespace SelmeBex.Services.Updates;

/// <summary>
/// At launch, hands a staged update that was not tried yet to the updater. The release must be
/// newer than the running version, or the same version when the running installation is damaged
/// (repair). True means the updater was started and the app should exit.
/// </summary>
public sealed class UpdateStartupService(
    PendingUpdateStore pending,
    InstallationVerifier installation,
    IUpdateLauncher launcher,
    UpdatePaths paths)
{
    public async Task<bool> TryInstallAsync(string version, string directory, bool startInTray, CancellationToken cancellationToken)
    {
        try
        {
            var update = await pending.ReadAsync(version, cancellationToken);
            // An attempted run is left for the update coordinator to report; it is never retried here.
            if (update is null || update.Attempted)
                return false;
            if (UpdatePackagePolicy.ParseVersion(update.Release.Version) <= UpdatePackagePolicy.ParseVersion(version) &&
                await IsIntactAsync(directory, version, cancellationToken))
            {
                pending.Clear(update.RunId);
                return false;
            }
            try
            {
                await installation.VerifyAsync(Path.Combine(paths.Run(update.RunId), "stage"), update.Release.Version,
                    update.Release.InventorySHA256, cancellationToken);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                pending.Clear(update.RunId);
                return false;
            }
            // Saved before launching, so a start that fails is not launched again on the next run.
            await pending.SaveAsync(update.RunId, attempted: true, cancellationToken);
            await launcher.LaunchAsync(update.RunId, update.Release, version, startInTray, cancellationToken);
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or Win32Exception)
        {
            return false;
        }
    }

    private async Task<bool> IsIntactAsync(string directory, string version, CancellationToken cancellationToken)
    {
        try
        {
            await installation.VerifyAsync(directory, version, null, cancellationToken);
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
    }
}
