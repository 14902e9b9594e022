/*
 * Checks that an installed application directory matches its signed inventory. The inventory file
 * is read with a size limit, optionally matched against a known SHA-256 and version, and parsed
 * through the signature verifier for the configured channel and architecture. Every listed file
 * must then exist with the listed size and hash, and any file on disk that is neither listed nor
 * the inventory itself fails the check. All paths go through UpdatePaths, so entries outside the
 * directory or behind reparse points also throw InvalidDataException.
 */
using System.IO;
using System.Security.Cryptography;
using SelmeBex.Domain.Updates;

namespace SelmeBex.Services.Updates;

public sealed class InstallationVerifier(SignedUpdateVerifier signatures, string channel, string arch)
{
    public async Task<InstallationInventory> ReadInventoryAsync(string directory, CancellationToken cancellationToken)
    {
        var path = UpdatePaths.FileIn(directory, UpdatePackagePolicy.InventoryFile);
        // The size is checked before the whole file is read into memory, so an oversized inventory
        // is rejected without loading it.
        if (new FileInfo(path).Length > UpdatePackagePolicy.MaxManifestSize) throw new InvalidDataException("Состав установки слишком большой.");
        return signatures.ReadInventory(await File.ReadAllBytesAsync(path, cancellationToken), channel, arch);
    }

    public async Task<InstallationInventory> VerifyAsync(string directory, string? expectedVersion = null,
        string? inventoryHash = null, CancellationToken cancellationToken = default)
    {
        // The directory and its ancestors are checked for links before anything is read. Walk
        // later checks each entry inside it.
        UpdatePaths.RejectLinks(directory);
        var path = UpdatePaths.FileIn(directory, UpdatePackagePolicy.InventoryFile);
        if (new FileInfo(path).Length > UpdatePackagePolicy.MaxManifestSize) throw new InvalidDataException("Состав установки слишком большой.");
        var bytes = await File.ReadAllBytesAsync(path, cancellationToken);
        // The hash is taken over the exact bytes that are parsed next, so the content checked is
        // the content used.
        if (inventoryHash != null && !HashEquals(bytes, inventoryHash))
            throw new InvalidDataException("Подменён состав обновления.");
        var inventory = signatures.ReadInventory(bytes, channel, arch);
        // Both sides go through ParseVersion, so versions are compared as parsed values rather
        // than as raw strings.
        if (expectedVersion != null && UpdatePackagePolicy.ParseVersion(inventory.Version) !=
            UpdatePackagePolicy.ParseVersion(expectedVersion)) throw new InvalidDataException("Версия установки не совпадает.");
        // ToDictionary throws if two listed paths differ only in letter case, because the keys
        // ignore case.
        var expected = inventory.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        foreach (var file in inventory.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var local = UpdatePaths.FileIn(directory, file.Path);
            // The cheap existence and length checks run first, so a file whose size already
            // differs is never hashed.
            if (!File.Exists(local) || new FileInfo(local).Length != file.Size ||
                !await FileHashEqualsAsync(local, file.SHA256, cancellationToken))
                throw new InvalidDataException("Файлы приложения изменены или повреждены.");
        }
        foreach (var extra in Walk(directory))
        {
            // Separators are turned into '/' to match the inventory keys, so "bin\a.dll" becomes
            // "bin/a.dll".
            var relative = Path.GetRelativePath(directory, extra).Replace('\\', '/');
            // The inventory file itself is allowed even though it is not one of the listed files.
            if (relative != UpdatePackagePolicy.InventoryFile && !expected.ContainsKey(relative))
                throw new InvalidDataException("В установке есть посторонние файлы.");
        }
        return inventory;
    }

    private static IEnumerable<string> Walk(string directory)
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            // Each entry is checked for links before it is descended into or returned, so a linked
            // folder is never followed.
            UpdatePaths.RejectLinks(entry);
            if (Directory.Exists(entry))
                foreach (var child in Walk(entry)) yield return child;
            else yield return entry;
        }
    }

    public static bool HashEquals(ReadOnlySpan<byte> bytes, string expected) =>
        Convert.ToHexString(SHA256.HashData(bytes)).Equals(expected, StringComparison.OrdinalIgnoreCase);

    public static async Task<bool> FileHashEqualsAsync(string path, string expected, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }
}
