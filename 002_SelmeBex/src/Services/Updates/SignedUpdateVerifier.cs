using SelmeBex.Domain.Updates;

namespace SelmeBex.Services.Updates;

public sealed class InstallationVerifier(SignedUpdateVerifier signatures, string channel, string arch)
{
    public async Task<InstallationInventory> ReadInventoryAsync(string directory, CancellationToken cancellationToken)
    {
        // Caps the read at 4 MiB (4,194,304 bytes) before loading the whole file. A missing file
        // throws FileNotFoundException, which is an IOException.
        var manifest = UpdatePaths.FileIn(directory, "installation.manifest.json");
        if (new FileInfo(manifest).Length > 4 * 1024 * 1024)
            throw new InvalidDataException("Состав установки слишком большой.");
        return signatures.ReadInventory(await File.ReadAllBytesAsync(manifest, cancellationToken), channel, arch);
    }

    public async Task<InstallationInventory> VerifyAsync(string directory, string? expectedVersion = null, string? inventoryHash = null, CancellationToken cancellationToken = default)
    {
        UpdatePaths.RejectLinks(directory);
        var manifest = UpdatePaths.FileIn(directory, "installation.manifest.json");
        if (new FileInfo(manifest).Length > 4 * 1024 * 1024)
            throw new InvalidDataException("Состав установки слишком большой.");
        var manifestBytes = await File.ReadAllBytesAsync(manifest, cancellationToken);
        // The raw manifest bytes are checked against the hash pinned by the release before
        // parsing, so a validly signed but different inventory is still refused.
        if (inventoryHash is not null && !HashEquals(manifestBytes, inventoryHash))
            throw new InvalidDataException("Подменён состав обновления.");
        var inventory = signatures.ReadInventory(manifestBytes, channel, arch);
        if (expectedVersion is not null && UpdatePackagePolicy.ParseVersion(inventory.Version) != UpdatePackagePolicy.ParseVersion(expectedVersion))
            throw new InvalidDataException("Версия установки не совпадает.");
        // ToDictionary throws on duplicate keys, so an inventory that lists the same path twice,
        // even in different case, fails here.
        var expected = inventory.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        foreach (var file in inventory.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = UpdatePaths.FileIn(directory, file.Path);
            // The checks short-circuit in order: a missing file or a wrong length is rejected
            // before any hashing is done.
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size || !await FileHashEqualsAsync(path, file.SHA256, cancellationToken))
                throw new InvalidDataException("Файлы приложения изменены или повреждены.");
        }
        // Каждый entry проходит RejectLinks до Exists-проверки: иначе битый reparse point
        // пройдёт как обычный файл, и его target unhandled IOException уронит caller.
        foreach (var entry in Walk(directory))
        {
            var relative = Path.GetRelativePath(directory, entry).Replace('\\', '/');
            if (relative != "installation.manifest.json" && !expected.ContainsKey(relative))
                throw new InvalidDataException("В установке есть посторонние файлы.");
        }
        return inventory;
    }

    /// <summary>
    /// Yields files only. Directories are descended into but never returned, so an empty directory
    /// is never reported.
    /// </summary>
    private static IEnumerable<string> Walk(string directory)
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            UpdatePaths.RejectLinks(entry);
            if (Directory.Exists(entry))
            {
                foreach (var nested in Walk(entry)) yield return nested;
            }
            else yield return entry;
        }
    }
    public static bool HashEquals(ReadOnlySpan<byte> bytes, string expected)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).Equals(expected, StringComparison.OrdinalIgnoreCase);
    public static async Task<bool> FileHashEqualsAsync(string path, string expected, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hash).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }
}
public sealed record PendingUpdate(Guid RunId, SignedRelease Release, byte[] Envelope, bool Attempted);
public sealed record PendingUpdateReference(int Schema, Guid RunId, bool Attempted = false);
public sealed class PendingUpdateStore(UpdatePaths paths, SignedUpdateVerifier signatures)
{
    private string Pointer => UpdatePaths.FileIn(paths.Root, "Updates/pending.json");
    public async Task<PendingUpdate?> ReadAsync(string currentVersion, CancellationToken cancellationToken)
    {
        var pointer = Pointer;
        if (!File.Exists(pointer)) return null;
        try
        {
            if (new FileInfo(pointer).Length > 4096) throw new InvalidDataException("Некорректное обновление.");
            var bytes = await File.ReadAllBytesAsync(pointer, cancellationToken);
            var reference = System.Text.Json.JsonSerializer.Deserialize<PendingUpdateReference>(bytes);
            if (reference is null || reference.Schema != 1 || reference.RunId == Guid.Empty)
                throw new InvalidDataException("Некорректное обновление.");
            var manifest = UpdatePaths.FileIn(paths.Run(reference.RunId), "release.manifest.json");
            if (new FileInfo(manifest).Length > 4 * 1024 * 1024) throw new InvalidDataException("Манифест слишком большой.");
            var signed = await File.ReadAllBytesAsync(manifest, cancellationToken);
            return new(reference.RunId, signatures.ReadRelease(signed, "stable", "x64", currentVersion), signed, reference.Attempted);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Any unreadable or invalid pointer is removed, so one bad file does not fail every
            // later start.
            File.Delete(pointer);
            return null;
        }
    }

    public async Task SaveAsync(Guid runId, bool attempted, CancellationToken cancellationToken)
    {
        var pointer = Pointer;
        Directory.CreateDirectory(Path.GetDirectoryName(pointer)!);
        var temporary = pointer + '.' + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new PendingUpdateReference(1, runId, attempted)), cancellationToken);
            File.Move(temporary, pointer, true);
        }
        finally { File.Delete(temporary); }
    }
    public void Clear(Guid? expectedRun = null)
    {
        var pointer = Pointer;
        if (!File.Exists(pointer)) return;
        // With a run id, the pointer is deleted only if it names that run. An oversized pointer is
        // left in place.
        if (expectedRun is { } expected)
        {
            if (new FileInfo(pointer).Length > 4096) return;
            if (System.Text.Json.JsonSerializer.Deserialize<PendingUpdateReference>(File.ReadAllBytes(pointer)) is not { } reference
                || reference.RunId != expected) return;
        }
        File.Delete(pointer);
    }
}
public sealed record AvailableUpdate(SignedRelease Release, byte[] Envelope);
public sealed class UpdateFeedClient(HttpClient http, SignedUpdateVerifier signatures)
{
    private const string Origin = "https://app.vendor.example";
    public async Task<AvailableUpdate?> CheckAsync(string version, bool repair, CancellationToken cancellationToken)
    {
        var uri = new Uri($"{Origin}/api/v1/updates/manifest?channel=stable&arch=x64&version={Uri.EscapeDataString(version)}&repair={repair.ToString().ToLowerInvariant()}");
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        var bytes = new byte[8192]; int count;
        while ((count = await input.ReadAsync(bytes, cancellationToken)) > 0)
        {
            // The check runs before each write, so the buffer never grows past 4,194,304 bytes.
            if (buffer.Length + count > 4L * 1024 * 1024) throw new InvalidDataException("Ответ обновлений слишком большой.");
            buffer.Write(bytes,0,count);
        }
        using var document = System.Text.Json.JsonDocument.Parse(buffer.ToArray());
        if (!document.RootElement.TryGetProperty("signed_manifest", out var release) || release.ValueKind == System.Text.Json.JsonValueKind.Null) return null;
        // The envelope is the element's raw JSON text, re-encoded as UTF-8, and it is what gets
        // persisted and re-verified later.
        var releaseBytes = System.Text.Encoding.UTF8.GetBytes(release.GetRawText());
        var parsed = signatures.ReadRelease(releaseBytes, "stable", "x64", version);
        // A repair request accepts a release at the current version. Otherwise an equal version
        // means no update.
        if (!repair && UpdatePackagePolicy.ParseVersion(parsed.Version) == UpdatePackagePolicy.ParseVersion(version)) return null;
        return new(parsed, releaseBytes);
    }
    public async Task DownloadAsync(AvailableUpdate update, string destination, Action<double> progress, CancellationToken cancellationToken)
    {
        var uri = new Uri("https://app.vendor.example/downloads/" + Uri.EscapeDataString(update.Release.PackageFile));
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // This only applies when the server sends Content-Length. Without it, no early size check
        // is made.
        if (response.Content.Headers.ContentLength is { } length && length != update.Release.PackageSize) throw new InvalidDataException("Неверный размер обновления.");
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        // The scoped block closes the exclusive write handle before the hash check reopens the
        // file. CreateNew throws if the destination already exists.
        await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            await UpdatePackageStager.CopyBoundedAsync(input, output, update.Release.PackageSize, cancellationToken, bytes => progress(100.0 * bytes / update.Release.PackageSize));
        if (!await InstallationVerifier.FileHashEqualsAsync(destination, update.Release.PackageSHA256, cancellationToken)) throw new InvalidDataException("Загруженный пакет повреждён.");
    }
}
public sealed class UpdateInstaller(UpdatePaths paths, InstallationVerifier verifier)
{
    public async Task InstallAsync(Guid runId, SignedRelease release, Func<string, Task<bool>> startAndConfirm, CancellationToken cancellationToken)
    {
        UpdatePaths.RejectLinks(paths.Root);
        var stage = Path.Combine(paths.Run(runId), "stage");
        // The stage is fully verified before the current install is touched.
        await verifier.VerifyAsync(stage, release.Version, release.InventorySHA256, cancellationToken);
        UpdatePaths.RejectLinks(paths.Application); Directory.CreateDirectory(paths.Application);
        UpdatePaths.RejectLinks(Path.Combine(paths.Application, "install.lock"));
        // FileShare.None keeps any other installer out until this method returns and the stream is
        // disposed.
        await using var installLock = new FileStream(Path.Combine(paths.Application, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var backup = Path.Combine(paths.Application, "backup-" + runId.ToString("N"));
        UpdatePaths.RejectLinks(paths.Current); UpdatePaths.RejectLinks(backup);
        var hadPrevious = Directory.Exists(paths.Current);
        InstallationInventory? previous = null;
        // An unreadable previous inventory is ignored. In that case the downgrade check below is
        // skipped.
        if (hadPrevious) try { previous = await verifier.ReadInventoryAsync(paths.Current, cancellationToken); }
            catch (Exception exception) when (exception is IOException or InvalidDataException) { }
        if (previous is not null && UpdatePackagePolicy.ParseVersion(release.Version) < UpdatePackagePolicy.ParseVersion(previous.Version))
            throw new InvalidDataException("Понижение установленной версии запрещено.");
        // The current install must be moved out first because Directory.Move fails when the target
        // exists.
        if (hadPrevious) Directory.Move(paths.Current, backup);
        try
        {
            Directory.Move(stage, paths.Current);
            // Re-verified after the move, since the contents now live at a different path.
            await verifier.VerifyAsync(paths.Current, release.Version, release.InventorySHA256, cancellationToken);
            if (!await startAndConfirm(paths.Current)) throw new IOException("Новая версия не запустилась. Выполнен откат.");
        }
        catch
        {
            // The current directory may not exist if moving the stage failed. It has to be cleared
            // before the backup can be moved back, and cancellation also lands here.
            if (Directory.Exists(paths.Current)) Directory.Move(paths.Current, Path.Combine(paths.Run(runId), "failed"));
            if (hadPrevious) Directory.Move(backup, paths.Current);
            throw;
        }
    }
}
