/*
 * Turns a signed JSON envelope into a typed update object, then checks that object against release
 * or inventory rules. Read decodes the base64 payload and signature and verifies an RSA-PSS
 * SHA-256 signature with the PEM key given to the constructor. Only after that does it deserialize
 * the payload. ReadRelease and ReadInventory call Read first and then apply their own checks.
 * Failed checks throw InvalidDataException.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelmeBex.Domain.Updates;

public sealed class SignedUpdateVerifier
{
    /// <summary>
    /// Shared by both deserializations, so the depth limit of 32 also applies to the envelope
    /// before its signature is checked.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { MaxDepth = 32 };
    private readonly string _publicKey;

    public SignedUpdateVerifier(string publicKey)
    {
        _publicKey = publicKey;
    }

    /// <summary>
    /// The 4 MiB limit applies twice: once to the envelope and again to the decoded payload. The
    /// filter below rewraps parse, base64, key-import and crypto failures. An InvalidDataException
    /// thrown inside the try passes through unchanged because the filter does not name it.
    /// </summary>
    public T Read<T>(ReadOnlySpan<byte> envelope) where T : class
    {
        if (envelope.Length > 4194304)
            throw new InvalidDataException("Манифест обновления слишком большой.");
        try
        {
            var signed = JsonSerializer.Deserialize<SignedUpdateEnvelope>(envelope, Json)
                ?? throw new InvalidDataException("Пустой манифест обновления.");
            var payload = Convert.FromBase64String(signed.Payload);
            var signature = Convert.FromBase64String(signed.Signature);
            using var rsa = RSA.Create();
            // The key is parsed on every call, so a malformed PEM appears here as a rewrapped
            // error rather than in the constructor.
            rsa.ImportFromPem(_publicKey);
            if (payload.Length > 4194304 ||
                !rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                throw new InvalidDataException("Подпись обновления недействительна.");
            return JsonSerializer.Deserialize<T>(payload, Json)
                ?? throw new InvalidDataException("Пустое обновление.");
        }
        catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException or CryptographicException)
        {
            throw new InvalidDataException("Подпись обновления недействительна.", ex);
        }
    }

    /// <summary>
    /// A release equal to the current version is allowed and a lower one is rejected.
    /// MinSupportedVersion must not exceed the release's own version. PackageSize must be 1 byte to
    /// 768 MiB, and ReleasedAt may be at most one day ahead of UTC now.
    /// </summary>
    public SignedRelease ReadRelease(ReadOnlySpan<byte> bytes, string channel, string arch, string currentVersion)
    {
        var release = Read<SignedRelease>(bytes);
        ValidateIdentity(release.Schema, release.Kind, "release", release.Product, release.Channel, release.Arch, channel, arch);
        if (UpdatePackagePolicy.ParseVersion(release.Version) < UpdatePackagePolicy.ParseVersion(currentVersion))
            throw new InvalidDataException("Понижение версии запрещено.");
        if (UpdatePackagePolicy.ParseVersion(release.MinSupportedVersion) > UpdatePackagePolicy.ParseVersion(release.Version) ||
            release.PackageSize is <= 0 or > 805306368L ||
            release.ReleasedAt == default || release.ReleasedAt > DateTimeOffset.UtcNow.AddDays(1))
            throw new InvalidDataException("Некорректные параметры обновления.");
        UpdatePackagePolicy.ValidatePath(release.PackageFile);
        // Beyond ValidatePath, the package must be a bare name with no '/' and a .zip extension in
        // any letter case.
        if (release.PackageFile.Contains('/') || !release.PackageFile.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Недопустимый пакет обновления.");
        UpdatePackagePolicy.RequireHash(release.PackageSHA256);
        UpdatePackagePolicy.RequireHash(release.InventorySHA256);
        return release;
    }

    public InstallationInventory ReadInventory(ReadOnlySpan<byte> bytes, string channel, string arch)
    {
        var inventory = Read<InstallationInventory>(bytes);
        ValidateIdentity(inventory.Schema, inventory.Kind, "inventory", inventory.Product, inventory.Channel, inventory.Arch, channel, arch);
        UpdatePackagePolicy.ParseVersion(inventory.Version);
        // At least two entries are needed because both executables checked after the loop must be
        // listed.
        if (inventory.Files is null || inventory.Files.Count is < 2 or > 8192)
            throw new InvalidDataException("Некорректный состав обновления.");
        // Case-insensitive, so paths differing only in letter case count as duplicates.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var file in inventory.Files)
        {
            if (file is null) throw new InvalidDataException("Некорректный состав обновления.");
            UpdatePackagePolicy.ValidatePath(file.Path);
            UpdatePackagePolicy.RequireHash(file.SHA256);
            if (file.Size is < 0 or > 2147483648L || !names.Add(file.Path) ||
                file.Path.Equals("installation.manifest.json", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Некорректный состав обновления.");
            total = checked(total + file.Size);
        }
        // Each file is capped at 2 GiB and so is the sum. For example, three 1 GiB files pass the
        // per-file check but total 3 GiB and are rejected.
        if (total > 2147483648L ||
            !names.Contains("SytaBex.App.exe") || !names.Contains("SytaBex.Updater.exe"))
            throw new InvalidDataException("Неполный пакет обновления.");
        return inventory;
    }

    /// <summary>
    /// Comparisons are ordinal and case-sensitive. Schema must be 1 and product "SytaBex", while
    /// kind, channel and arch must equal the expected values passed in.
    /// </summary>
    private static void ValidateIdentity(int schema, string kind, string expectedKind, string product,
        string channel, string arch, string expectedChannel, string expectedArch)
    {
        if (schema != 1 || kind != expectedKind || product != "SytaBex" ||
            channel != expectedChannel || arch != expectedArch)
            throw new InvalidDataException("Обновление предназначено для другого приложения или архитектуры.");
    }
}

/// <summary>
/// The signature covers the decoded payload bytes, not the envelope's JSON text.
/// </summary>
public sealed record SignedUpdateEnvelope([property: JsonPropertyName("payload")] string Payload,
    [property: JsonPropertyName("signature")] string Signature);

public sealed record UpdateFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string SHA256);
