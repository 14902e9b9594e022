using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelmeBex.Domain.Updates;
using SelmeBex.Services.Updates;

namespace SytaBex.App.Tests.Services.Core;

public sealed class UpdateCoordinatorTests : IDisposable
{
    private readonly RSA _key = RSA.Create(2048);
    private readonly string _root = Directory.CreateTempSubdirectory("sytabex-update-").FullName;

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task Coordinator_StagesASignedReleaseAndRefusesAForgedSignatureOrAFailingHash()
    {
        var (package, inventoryHash) = Package("app 1.1.0");
        var release = Release(package, inventoryHash);

        var genuine = await RunAsync("genuine", Sign(_key, release), package);
        Assert.True(genuine.Snapshot.ReadyToInstall);
        Assert.Equal("1.1.0", genuine.Snapshot.AvailableVersion);
        Assert.True(File.Exists(Path.Combine(genuine.Paths.Root, "Updates", "pending.json")));

        using var other = RSA.Create(2048);
        var forged = await RunAsync("forged", Sign(other, release), package);
        Assert.Null(forged.Snapshot.AvailableVersion);
        Assert.Equal("Не удалось проверить обновления. Проверьте интернет и повторите.", forged.Snapshot.Message);
        Assert.False(File.Exists(Path.Combine(forged.Paths.Root, "Updates", "policy.manifest.json")));

        var swapped = package.ToArray();
        swapped[swapped.Length / 2] ^= 1;
        var badPackage = await RunAsync("package", Sign(_key, release), swapped);
        var badInventory = await RunAsync("inventory", Sign(_key, release with { InventorySHA256 = new string('0', 64) }), package);
        foreach (var refused in new[] { badPackage, badInventory })
        {
            Assert.False(refused.Snapshot.ReadyToInstall);
            Assert.Equal("Не удалось загрузить обновление. Повторите попытку.", refused.Snapshot.Message);
            Assert.Empty(Directory.EnumerateFileSystemEntries(refused.Paths.Runs));
            Assert.False(File.Exists(Path.Combine(refused.Paths.Root, "Updates", "pending.json")));
        }
    }

    /// <summary>Runs one check against a feed serving the envelope and the package, then waits for the background download.</summary>
    private async Task<(AppUpdateSnapshot Snapshot, UpdatePaths Paths)> RunAsync(string name, byte[] envelope, byte[] package)
    {
        var paths = new UpdatePaths(Path.Combine(_root, name));
        var verifier = new SignedUpdateVerifier(_key.ExportSubjectPublicKeyInfoPem());
        var images = new InstallationVerifier(verifier, "stable", "x64");
        using var http = new HttpClient(new Feed(envelope, package));
        await using var updates = new AppUpdateCoordinator(new UpdateFeedClient(http, verifier), verifier, images,
            new UpdatePackageStager(verifier, images), new UpdateLaunchService(paths, images), paths,
            Directory.CreateDirectory(Path.Combine(_root, name + "-app")).FullName, "1.0.0", allowDeveloperBuild: true);
        await updates.CheckAsync();
        var clock = Stopwatch.StartNew();
        while (updates.Snapshot is { ReadyToInstall: false } snapshot && !snapshot.Message.StartsWith("Не удалось") && clock.Elapsed < TimeSpan.FromSeconds(20))
            await Task.Delay(20);
        return (updates.Snapshot, paths);
    }

    private static SignedRelease Release(byte[] package, string inventoryHash) =>
        new(1, "release", "SytaBex", "stable", "x64", "1.1.0", "1.0.0", false, DateTimeOffset.UtcNow.AddHours(-1),
            "SytaBex-1.1.0.zip", package.Length, Convert.ToHexString(SHA256.HashData(package)), inventoryHash);

    /// <summary>A release zip with both executables and their signed inventory; returns it and the inventory's hash.</summary>
    private (byte[] Package, string InventoryHash) Package(string app)
    {
        var files = new Dictionary<string, byte[]>
        {
            ["SytaBex.App.exe"] = Encoding.UTF8.GetBytes(app),
            ["SytaBex.Updater.exe"] = Encoding.UTF8.GetBytes("updater 1.1.0"),
        };
        var inventory = Sign(_key, new InstallationInventory(1, "inventory", "SytaBex", "stable", "x64", "1.1.0",
            files.Select(file => new UpdateFile(file.Key, file.Value.Length, Convert.ToHexString(SHA256.HashData(file.Value)))).ToList()));
        files["installation.manifest.json"] = inventory;
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, bytes) in files)
            {
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(bytes);
            }
        return (buffer.ToArray(), Convert.ToHexString(SHA256.HashData(inventory)));
    }

    private static byte[] Sign<T>(RSA key, T payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        var signature = key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return JsonSerializer.SerializeToUtf8Bytes(new SignedUpdateEnvelope(Convert.ToBase64String(bytes), Convert.ToBase64String(signature)));
    }

    private sealed class Feed(byte[] envelope, byte[] package) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var path = request.RequestUri!.AbsolutePath;
            HttpContent? content = path == "/api/v1/updates/manifest"
                ? new StringContent("{\"signed_manifest\":" + Encoding.UTF8.GetString(envelope) + "}", Encoding.UTF8, "application/json")
                : path == "/downloads/SytaBex-1.1.0.zip" ? new ByteArrayContent(package) : null;
            return Task.FromResult(new HttpResponseMessage(content is null ? HttpStatusCode.NotFound : HttpStatusCode.OK) { Content = content });
        }
    }
}
