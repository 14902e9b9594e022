/*
 * Checks signed update metadata: the JSON envelope holds a base64 payload and a base64 signature,
 * and the signature is verified as RSA-PSS over SHA-256 with a PEM public key before the payload
 * is deserialized. ReadRelease and ReadInventory both go through Read, then apply identity checks
 * (schema, kind, product, channel, arch) and their own content rules. Rejections from these checks
 * surface as InvalidDataException. The records at the end define the JSON field names for each
 * document.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace SelmeBex.Domain.Updates;

public sealed class SignedUpdateVerifier
{
    /// <summary>
    /// PEM text, imported into a new RSA instance on each Read call.
    /// </summary>
    private readonly string publicKey;

    public SignedUpdateVerifier(string publicKey)
    {
        this.publicKey = publicKey;
    }

    public T Read<T>(ReadOnlySpan<byte> envelope, JsonTypeInfo<T> payloadType) where T : class
    {
        // Bounds the raw input before any parsing work is done.
        if (envelope.Length > UpdatePackagePolicy.MaxManifestSize)
        {
            throw new InvalidDataException("Манифест обновления слишком большой.");
        }
        try
        {
            var signed = JsonSerializer.Deserialize(envelope, UpdateManifestJsonContext.Default.SignedUpdateEnvelope)
                ?? throw new InvalidDataException("Пустой манифест обновления.");
            // Bad base64 here throws FormatException, which the filter below turns into
            // InvalidDataException.
            var payload = Convert.FromBase64String(signed.Payload);
            var signature = Convert.FromBase64String(signed.Signature);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKey);
            // The payload is only deserialized after this signature check passes, so no field of
            // an unsigned or altered payload reaches the caller.
            if (payload.Length > UpdatePackagePolicy.MaxManifestSize ||
                !rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            {
                throw new InvalidDataException("Подпись обновления недействительна.");
            }
            return JsonSerializer.Deserialize((ReadOnlySpan<byte>)payload, payloadType)
                ?? throw new InvalidDataException("Пустое обновление.");
        }
        catch (Exception error) when (error is JsonException or FormatException or ArgumentException or CryptographicException)
        {
            throw new InvalidDataException("Подпись обновления недействительна.", error);
        }
    }

    public SignedRelease ReadRelease(ReadOnlySpan<byte> bytes, string channel, string arch, string currentVersion)
    {
        var release = Read(bytes, UpdateManifestJsonContext.Default.SignedRelease);
        ValidateIdentity(release.Schema, release.Kind, "release", release.Product, release.Channel, release.Arch, channel, arch);
        // A release equal to the current version passes; only a strictly older one is rejected.
        if (UpdatePackagePolicy.ParseVersion(release.Version) < UpdatePackagePolicy.ParseVersion(currentVersion))
        {
            throw new InvalidDataException("Понижение версии запрещено.");
        }
        var minimum = UpdatePackagePolicy.ParseVersion(release.MinSupportedVersion);
        // Requires the minimum supported version not to exceed the release version, a package size
        // in 1..MaxPackageSize, and a non-default release time no more than one day ahead of the
        // local UTC clock.
        if (minimum > UpdatePackagePolicy.ParseVersion(release.Version) || release.PackageSize <= 0 ||
            release.PackageSize > UpdatePackagePolicy.MaxPackageSize ||
            release.ReleasedAt == default || release.ReleasedAt > DateTimeOffset.UtcNow.AddDays(1))
        {
            throw new InvalidDataException("Некорректные параметры обновления.");
        }
        UpdatePackagePolicy.ValidatePath(release.PackageFile);
        // Beyond ValidatePath, the package must be a bare name with no forward slash and a .zip
        // ending in any letter case.
        if (release.PackageFile.Contains('/') ||
            !release.PackageFile.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Недопустимый пакет обновления.");
        }
        // Both hashes must pass the same format check; the inventory hash links this release to an
        // inventory document.
        UpdatePackagePolicy.RequireHash(release.PackageSHA256);
        UpdatePackagePolicy.RequireHash(release.InventorySHA256);
        return release;
    }

    public InstallationInventory ReadInventory(ReadOnlySpan<byte> bytes, string channel, string arch)
    {
        var inventory = Read(bytes, UpdateManifestJsonContext.Default.InstallationInventory);
        ValidateIdentity(inventory.Schema, inventory.Kind, "inventory", inventory.Product, inventory.Channel, inventory.Arch, channel, arch);
        // The parsed value is not kept; only the parse itself is applied to the version string.
        UpdatePackagePolicy.ParseVersion(inventory.Version);
        // Between 2 and 8192 entries inclusive; the entry point and updater checked below need at
        // least two.
        if (inventory.Files is null || inventory.Files.Count is < 2 or > 8_192)
        {
            throw new InvalidDataException("Некорректный состав обновления.");
        }
        // Case-insensitive, so paths differing only in letter case count as duplicates.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var file in inventory.Files)
        {
            if (file is null)
            {
                throw new InvalidDataException("Некорректный состав обновления.");
            }
            UpdatePackagePolicy.ValidatePath(file.Path);
            UpdatePackagePolicy.RequireHash(file.SHA256);
            // Each entry needs a size in 0..MaxInstalledSize and a path not seen before, and the
            // inventory file may not list itself.
            if (file.Size is < 0 or > UpdatePackagePolicy.MaxInstalledSize ||
                !names.Add(file.Path) || file.Path.Equals(UpdatePackagePolicy.InventoryFile, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Некорректный состав обновления.");
            }
            // An overflow throws OverflowException, which is not turned into InvalidDataException
            // here.
            total = checked(total + file.Size);
        }
        // The sum is capped as well as each size, and the entry point and updater file must both
        // appear, matched ignoring case.
        if (total > UpdatePackagePolicy.MaxInstalledSize ||
            !names.Contains(UpdatePackagePolicy.EntryPoint) || !names.Contains(UpdatePackagePolicy.UpdaterFile))
        {
            throw new InvalidDataException("Неполный пакет обновления.");
        }
        return inventory;
    }

    /// <summary>
    /// Ordinal, case-sensitive comparisons; schema must be exactly 1 and the product a fixed
    /// literal.
    /// </summary>
    private static void ValidateIdentity(int schema, string kind, string expectedKind, string product,
        string channel, string arch, string expectedChannel, string expectedArch)
    {
        if (schema != 1 || kind != expectedKind ||
            product != "SytaBex" || channel != expectedChannel || arch != expectedArch)
        {
            throw new InvalidDataException("Обновление предназначено для другого приложения или архитектуры.");
        }
    }
}

public sealed record SignedUpdateEnvelope([property: JsonPropertyName("payload")] string Payload,
    [property: JsonPropertyName("signature")] string Signature);

public sealed record UpdateFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string SHA256);

/// <summary>
/// The signed description of one release: the package to download and the hash of the inventory it installs.
/// </summary>
public sealed record SignedRelease(
    [property: JsonPropertyName("schema")] int Schema,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("arch")] string Arch,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("min_supported_version")] string MinSupportedVersion,
    [property: JsonPropertyName("mandatory")] bool Mandatory,
    [property: JsonPropertyName("released_at")] DateTimeOffset ReleasedAt,
    [property: JsonPropertyName("package_file")] string PackageFile,
    [property: JsonPropertyName("package_size")] long PackageSize,
    [property: JsonPropertyName("package_sha256")] string PackageSHA256,
    [property: JsonPropertyName("inventory_sha256")] string InventorySHA256);

/// <summary>
/// The signed list of every file of one installed version (installation.manifest.json).
/// </summary>
public sealed record InstallationInventory(
    [property: JsonPropertyName("schema")] int Schema,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("arch")] string Arch,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("files")] IReadOnlyList<UpdateFile> Files);
