using System.IO.Compression;
using SelmeBex.Domain.Updates;

namespace SelmeBex.Services.Updates;

/// <summary>
/// Unpacks a downloaded release package into a run's stage folder. Nothing is written before the
/// package hash and the signed inventory inside it are checked, only files the inventory lists
/// are unpacked, and the finished stage is verified once more as a whole.
/// </summary>
public sealed class UpdatePackageStager(SignedUpdateVerifier signatures, InstallationVerifier installation)
{
    public async Task StageAsync(string package, string stage, SignedRelease release, CancellationToken cancellationToken)
    {
        if (new FileInfo(package).Length != release.PackageSize ||
            !await InstallationVerifier.FileHashEqualsAsync(package, release.PackageSHA256, cancellationToken))
            throw new InvalidDataException("Загруженный пакет повреждён.");

        using var archive = ZipFile.OpenRead(package);
        var manifest = archive.GetEntry(UpdatePackagePolicy.InventoryFile) ?? throw new InvalidDataException("В пакете нет состава установки.");
        byte[] manifestBytes;
        using (var buffer = new MemoryStream())
        {
            await using (var input = manifest.Open())
                await CopyBoundedAsync(input, buffer, UpdatePackagePolicy.MaxManifestSize, cancellationToken);
            manifestBytes = buffer.ToArray();
        }
        if (!InstallationVerifier.HashEquals(manifestBytes, release.InventorySHA256))
            throw new InvalidDataException("Подменён состав обновления.");
        var inventory = signatures.ReadInventory(manifestBytes, release.Channel, release.Arch);
        if (UpdatePackagePolicy.ParseVersion(inventory.Version) != UpdatePackagePolicy.ParseVersion(release.Version))
            throw new InvalidDataException("Версия пакета не совпадает.");
        var files = inventory.Files.ToDictionary(file => UpdatePackagePolicy.ValidatePath(file.Path), StringComparer.OrdinalIgnoreCase);
        if (!files.ContainsKey(UpdatePackagePolicy.EntryPoint) || !files.ContainsKey(UpdatePackagePolicy.UpdaterFile) ||
            files.Values.Sum(file => file.Size) > UpdatePackagePolicy.MaxInstalledSize)
            throw new InvalidDataException("Некорректный состав обновления.");

        UpdatePaths.RejectLinks(stage);
        if (Directory.Exists(stage))
            throw new IOException("Каталог подготовки обновления уже существует.");
        Directory.CreateDirectory(stage);
        await File.WriteAllBytesAsync(UpdatePaths.FileIn(stage, UpdatePackagePolicy.InventoryFile), manifestBytes, cancellationToken);
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Folder entries carry no data; the inventory itself was written above.
            if (entry.FullName.EndsWith('/') || entry.FullName == UpdatePackagePolicy.InventoryFile)
                continue;
            if (!files.TryGetValue(entry.FullName, out var file))
                throw new InvalidDataException("В пакете есть посторонние файлы.");
            var target = UpdatePaths.FileIn(stage, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using var input = entry.Open();
            await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
            await CopyBoundedAsync(input, output, file.Size, cancellationToken);
        }
        // Checks every listed file's size and hash and refuses missing or unlisted files.
        await installation.VerifyAsync(stage, release.Version, release.InventorySHA256, cancellationToken);
    }

    /// <summary>
    /// Copies at most limit bytes and throws once the input holds more. progress gets the bytes
    /// copied so far after each block.
    /// </summary>
    public static async Task<long> CopyBoundedAsync(Stream input, Stream output, long limit, CancellationToken cancellationToken,
        Action<long>? progress = null)
    {
        var buffer = new byte[81920];
        long total = 0;
        int count;
        while ((count = await input.ReadAsync(buffer, cancellationToken)) > 0)
        {
            total += count;
            if (total > limit)
                throw new InvalidDataException("Размер данных обновления превышает допустимый.");
            await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
            progress?.Invoke(total);
        }
        return total;
    }
}
