/*
 * Keeps track of a downloaded update and starts the helper that installs it. The launcher checks
 * the staged files and copies the updater into the run directory. It then writes a request that
 * describes this process and starts the copy with the run id. The store keeps a small pointer file
 * that names the pending run. Reading the pointer re-checks the signed manifest for that run, and
 * a pointer that fails to load is deleted.
 */
using System.Diagnostics;
using SelmeBex.Domain.Updates;

namespace SelmeBex.Services.Updates;

public sealed class UpdateLaunchService : IUpdateLauncher
{
    private readonly InstallationVerifier _verifier;
    private readonly UpdatePaths _paths;

    public UpdateLaunchService(UpdatePaths paths, InstallationVerifier verifier)
    {
        _paths = paths;
        _verifier = verifier;
    }

    public async Task LaunchAsync(Guid runId, SignedRelease release, string currentVersion,
        bool startInTray, CancellationToken cancellationToken)
    {
        var run = _paths.Run(runId);
        var stage = Path.Combine(run, "stage");
        // The returned inventory supplies the expected hash for the updater copy below.
        var inventory = await _verifier.VerifyAsync(
            stage, release.Version, release.InventorySHA256, cancellationToken);
        var helper = Path.Combine(run, UpdatePackagePolicy.UpdaterFile);
        // The destination is checked before anything is written to it, so the copy never goes
        // through an existing entry at that path.
        UpdatePaths.RejectLinks(helper);
        File.Copy(Path.Combine(stage, UpdatePackagePolicy.UpdaterFile), helper, true);
        // The copy is hashed again after it leaves the stage. Single throws unless the inventory
        // has exactly one entry for the updater file.
        if (!await InstallationVerifier.FileHashEqualsAsync(
            helper,
            inventory.Files.Single(f => f.Path == UpdatePackagePolicy.UpdaterFile).SHA256,
            cancellationToken))
        {
            throw new InvalidDataException("Установщик повреждён.");
        }

        using var current = Process.GetCurrentProcess();
        // The process id and its UTC start time in ticks, taken together, tell this process apart
        // from a later one that reuses the same id.
        var request = new UpdateInstallRequest(current.Id,
            current.StartTime.ToUniversalTime().Ticks, currentVersion, startInTray);
        // The request is written before the helper starts, because the helper is given only the
        // run id.
        await File.WriteAllTextAsync(
            UpdatePaths.FileIn(run, "request.json"),
            System.Text.Json.JsonSerializer.Serialize(
                request, UpdateStateJsonContext.Default.UpdateInstallRequest),
            cancellationToken);
        var start = new ProcessStartInfo(helper)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = run
        };
        // The "N" format gives 32 hex digits with no hyphens.
        start.ArgumentList.Add(runId.ToString("N"));
        // The handle is disposed at once, without waiting for the helper to exit, so LaunchAsync
        // returns as soon as the helper has started.
        using var process = Process.Start(start) ?? throw new IOException("Не удалось запустить обновление.");
    }
}

public sealed class PendingUpdateStore
{
    private readonly UpdatePaths _paths;
    private readonly SignedUpdateVerifier _signatures;

    public PendingUpdateStore(UpdatePaths paths, SignedUpdateVerifier signatures)
    {
        _paths = paths;
        _signatures = signatures;
    }

    private string Pointer { get => UpdatePaths.FileIn(_paths.Root, "Updates/pending.json"); }

    /// <summary>
    /// Returns null when there is no pointer. An IO, format, access or JSON failure deletes the
    /// pointer and also returns null, so a broken pointer is not read again.
    /// </summary>
    public async Task<PendingUpdate?> ReadAsync(string currentVersion,
        CancellationToken cancellationToken)
    {
        var pointer = Pointer;
        if (!File.Exists(pointer))
        {
            return null;
        }

        try
        {
            // The size is capped before reading, so an oversized file is never loaded into memory.
            if (new FileInfo(pointer).Length > 4096)
            {
                throw new InvalidDataException("Некорректное обновление.");
            }

            var bytes = await File.ReadAllBytesAsync(pointer, cancellationToken);
            var reference = System.Text.Json.JsonSerializer.Deserialize(
                bytes, UpdateStateJsonContext.Default.PendingUpdateReference);
            // Only schema 1 is accepted, and an empty run id counts as invalid.
            if (reference is null || reference.Schema != 1 ||
                reference.RunId == Guid.Empty)
            {
                throw new InvalidDataException("Некорректное обновление.");
            }

            var manifestPath = UpdatePaths.FileIn(_paths.Run(reference.RunId), "release.manifest.json");
            // If the manifest is missing, Length throws FileNotFoundException, which is an
            // IOException, so the pointer is dropped.
            if (new FileInfo(manifestPath).Length > UpdatePackagePolicy.MaxManifestSize)
            {
                throw new InvalidDataException("Манифест слишком большой.");
            }

            var manifest = await File.ReadAllBytesAsync(manifestPath, cancellationToken);
            var release = _signatures.ReadRelease(
                manifest, "stable", "x64",
                currentVersion);
            // The raw manifest bytes are returned along with the parsed release.
            return new PendingUpdate(reference.RunId, release, manifest, reference.Attempted);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            File.Delete(pointer);
            return null;
        }
    }

    public async Task SaveAsync(Guid runId, bool attempted, CancellationToken cancellationToken)
    {
        var pointer = Pointer;
        Directory.CreateDirectory(Path.GetDirectoryName(pointer)!);
        // The random suffix keeps concurrent saves from sharing a temporary file.
        var temporary = pointer + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary,
                System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                    new PendingUpdateReference(1, runId, attempted),
                    UpdateStateJsonContext.Default.PendingUpdateReference),
                cancellationToken);
            // Moving with overwrite replaces the whole pointer in one step. After the move
            // succeeds, the Delete in finally finds nothing to remove.
            File.Move(temporary, pointer, true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// With no expected run the pointer is always deleted. With one, the pointer is deleted only
    /// when it names that run. An oversized pointer is left in place.
    /// </summary>
    public void Clear(Guid? expectedRun = null)
    {
        var pointer = Pointer;
        if (!File.Exists(pointer))
        {
            return;
        }

        if (expectedRun is not null)
        {
            if (new FileInfo(pointer).Length > 4096)
            {
                return;
            }
            var bytes = File.ReadAllBytes(pointer);
            var reference = System.Text.Json.JsonSerializer.Deserialize(
                bytes, UpdateStateJsonContext.Default.PendingUpdateReference);
            if (reference is null || reference.RunId != expectedRun.Value)
            {
                return;
            }
        }

        File.Delete(pointer);
    }
}
