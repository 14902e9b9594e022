/*
 * Installs a signed release by swapping a staged directory into the live application location,
 * rolling back if anything fails, alongside records describing install requests and pending
 * updates. InstallAsync verifies the stage, takes an exclusive lock file, and blocks downgrades
 * using the current inventory. It then moves the current copy to a per-run backup, moves the stage
 * into place, verifies it again and asks the caller to start and confirm it. On any failure the
 * new copy goes to the run's "failed" directory and the backup is restored.
 */
using SelmeBex.Domain.Updates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelmeBex.Services.Updates;

public sealed record UpdateInstallRequest(
    int ProcessId,
    long ProcessStartTicks,
    string CurrentVersion,
    bool StartInTray = false);

public sealed record UpdateReady(Guid RunId, string Version, int ProcessId);

public sealed record PendingUpdate(Guid RunId, SignedRelease Release, byte[] Envelope, bool Attempted);

public sealed record PendingUpdateReference(
    int Schema,
    Guid RunId,
    bool Attempted = false);

public sealed class UpdateInstaller(
    UpdatePaths paths,
    InstallationVerifier verifier)
{
    private readonly UpdatePaths _paths = paths;
    private readonly InstallationVerifier _verifier = verifier;

    public async Task InstallAsync(
        Guid runId,
        SignedRelease release,
        Func<string, Task<bool>> startAndConfirm,
        CancellationToken cancellationToken)
    {
        UpdatePaths.RejectLinks(_paths.Root);
        var stage = Path.Combine(_paths.Run(runId), "stage");
        // The stage is verified before the live copy is touched, so a bad package fails with
        // nothing moved.
        await _verifier.VerifyAsync(
            stage,
            release.Version,
            release.InventorySHA256,
            cancellationToken);
        UpdatePaths.RejectLinks(_paths.Application);
        Directory.CreateDirectory(_paths.Application);
        var lockPath = Path.Combine(_paths.Application, "install.lock");
        UpdatePaths.RejectLinks(lockPath);
        // FileShare.None makes a concurrent install fail on opening the lock rather than race the
        // directory moves; the lock is held through any rollback.
        await using var installLock = new FileStream(
            lockPath,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
        // The backup name is unique per run ("N" gives the GUID without dashes).
        var backup = Path.Combine(_paths.Application, "backup-" + runId.ToString("N"));
        UpdatePaths.RejectLinks(_paths.Current);
        UpdatePaths.RejectLinks(backup);
        var hadPrevious = Directory.Exists(_paths.Current);
        InstallationInventory? previous = null;
        if (hadPrevious)
        {
            try
            {
                // An unreadable inventory leaves previous null, which skips the downgrade check.
                previous = await _verifier.ReadInventoryAsync(_paths.Current, cancellationToken);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException)
            {
                // Поврежденное или неизвестное текущее состояние должно исправлять новый подписанный релиз.
            }
        }
        // Only a strictly lower version is rejected, so reinstalling the same version passes.
        if (previous is not null &&
            UpdatePackagePolicy.ParseVersion(release.Version) <
            UpdatePackagePolicy.ParseVersion(previous.Version))
        {
            throw new InvalidDataException("Понижение установленной версии запрещено.");
        }

        if (hadPrevious)
        {
            Directory.Move(_paths.Current, backup);
        }
        try
        {
            Directory.Move(stage, _paths.Current);
            await _verifier.VerifyAsync(
                _paths.Current,
                release.Version,
                release.InventorySHA256,
                cancellationToken);
            // A false result is treated as a failure and goes through the same rollback.
            if (!await startAndConfirm(_paths.Current))
            {
                throw new IOException("Новая версия не запустилась. Выполнен откат.");
            }
        }
        catch
        {
            // Moving the failed copy out frees the live path for the backup; with no previous
            // install the live path is left empty, and the original exception is rethrown.
            if (Directory.Exists(_paths.Current))
            {
                Directory.Move(_paths.Current, Path.Combine(_paths.Run(runId), "failed"));
            }

            if (hadPrevious)
            {
                Directory.Move(backup, _paths.Current);
            }

            throw;
        }
    }
}
