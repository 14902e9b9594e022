/*
 * Produces installation folders and release packages signed with an RSA key made for each
 * instance, so that update code under test can check them through Verifier. Installation builds
 * the two executables and a signed inventory of them. Install writes that set to disk, and Release
 * zips it and signs a release record carrying the hashes of the package and the inventory. Feed
 * serves one signed manifest and its package through a stub handler.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelmeBex.Domain.Updates;
using SelmeBex.Services.Updates;

namespace SytaBex.App.Tests.TestSupport;

/// <summary>Signs installations and releases of SytaBex with a test key, as the release server does.</summary>
internal sealed class SignedReleases : IDisposable
{
    private readonly RSA _key = RSA.Create(2048);

    /// <summary>
    /// Built from the public half of _key, which is the pair to the private key that Sign uses.
    /// </summary>
    public SignedUpdateVerifier Verifier => new(_key.ExportSubjectPublicKeyInfoPem());

    public void Dispose() => _key.Dispose();

    /// <summary>Both executables and the signed inventory listing them.</summary>
    public Dictionary<string, byte[]> Installation(string version)
    {
        var files = new Dictionary<string, byte[]>
        {
            ["SytaBex.App.exe"] = Encoding.UTF8.GetBytes("app " + version),
            ["SytaBex.Updater.exe"] = Encoding.UTF8.GetBytes("updater " + version),
        };
        // The inventory list is built before the manifest entry is added, so it names only the two
        // executables, each with its length and its uppercase hex SHA-256.
        files["installation.manifest.json"] = Sign(new InstallationInventory(1, "inventory", "SytaBex", "stable", "x64", version,
            files.Select(file => new UpdateFile(file.Key, file.Value.Length, Convert.ToHexString(SHA256.HashData(file.Value)))).ToList()));
        return files;
    }

    public string Install(string directory, string version)
    {
        Directory.CreateDirectory(directory);
        foreach (var (name, bytes) in Installation(version))
            File.WriteAllBytes(Path.Combine(directory, name), bytes);
        return directory;
    }

    /// <summary>The release zip, its signed release envelope and the release itself.</summary>
    public (byte[] Package, byte[] Envelope, SignedRelease Release) Release(string version)
    {
        // PSS signatures are randomized, so each Installation call yields different manifest
        // bytes; the release therefore hashes the manifest from this same call, which is the one
        // placed inside the zip.
        var files = Installation(version);
        using var buffer = new MemoryStream();
        // The archive must be disposed before ToArray so that its central directory gets written,
        // and leaveOpen keeps the buffer usable after that.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, bytes) in files)
            {
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(bytes);
            }
        var package = buffer.ToArray();
        // Marked as published an hour ago, and carries the package's length and hash plus the hash
        // of the signed inventory.
        var release = new SignedRelease(1, "release", "SytaBex", "stable", "x64", version, "1.0.0", false,
            DateTimeOffset.UtcNow.AddHours(-1), $"SytaBex-{version}.zip", package.Length, Convert.ToHexString(SHA256.HashData(package)),
            Convert.ToHexString(SHA256.HashData(files["installation.manifest.json"])));
        return (package, Sign(release), release);
    }

    /// <summary>The update feed: the signed manifest and the package of one version; 404 for anything else.</summary>
    public static StubHttpHandler Feed(byte[] envelope, byte[] package, string version) => new(request => request.RequestUri!.AbsolutePath switch
    {
        "/api/v1/updates/manifest" => StubHttpHandler.Json("{\"signed_manifest\":" + Encoding.UTF8.GetString(envelope) + "}"),
        var path when path == $"/downloads/SytaBex-{version}.zip" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(package) },
        _ => new HttpResponseMessage(HttpStatusCode.NotFound),
    });

    public byte[] Sign<T>(T payload)
    {
        // The signature covers these exact bytes, which is why the envelope carries them
        // base64-encoded rather than serialized again.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        var signature = _key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return JsonSerializer.SerializeToUtf8Bytes(new SignedUpdateEnvelope(Convert.ToBase64String(bytes), Convert.ToBase64String(signature)));
    }
}
