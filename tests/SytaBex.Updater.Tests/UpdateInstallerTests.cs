/*
 * Tests the updater's install, verification and release checks against installations signed with
 * an RSA key made for each test. WriteInstallation lays out the two executables and a signed
 * inventory and returns the inventory's hash. Release puts that hash into a signed release record,
 * which ties the staged folder to it. Installs move between the current folder and a staged folder
 * inside a run folder given by UpdatePaths over a temporary root, and the last test starts the
 * updater program itself to check its exit codes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelmeBex.Domain.Updates;
using SelmeBex.Services.Updates;

namespace SytaBex.Updater.Tests;

public sealed class UpdateInstallerTests : IDisposable
{
    private readonly RSA _key = RSA.Create(2048);
    /// <summary>
    /// Each test instance gets its own root, which Dispose deletes together with everything under
    /// it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("sytabex-updater-").FullName;

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task InstallAsync_PutsTheStagedVersionInPlaceAndKeepsNothingOfThePreviousOne()
    {
        var paths = new UpdatePaths(_root);
        WriteInstallation(paths.Current, "1.0.0");
        var runId = Guid.NewGuid();
        // InstallAsync is given only runId, so the staged 1.1.0 is placed in the stage subfolder
        // of that run's folder.
        var stage = Path.Combine(paths.Run(runId), "stage");
        var inventoryHash = WriteInstallation(stage, "1.1.0");
        string? started = null;

        // The start callback records which folder was launched and reports success.
        await new UpdateInstaller(paths, Verifier()).InstallAsync(runId, Release("1.1.0", inventoryHash),
            directory => { started = directory; return Task.FromResult(true); }, CancellationToken.None);

        Assert.Equal(paths.Current, started);
        Assert.Equal("app 1.1.0", File.ReadAllText(Path.Combine(paths.Current, "SytaBex.App.exe")));
        Assert.False(Directory.Exists(stage));
    }

    [Fact]
    public async Task InstallAsync_RestoresThePreviousVersionWhenTheNewOneDoesNotStart()
    {
        var paths = new UpdatePaths(_root);
        WriteInstallation(paths.Current, "1.0.0");
        var runId = Guid.NewGuid();
        var inventoryHash = WriteInstallation(Path.Combine(paths.Run(runId), "stage"), "1.1.0");

        // When the start reports false, InstallAsync is expected to throw IOException after
        // putting 1.0.0 back, and to keep the staged copy as failed in the run folder.
        await Assert.ThrowsAsync<IOException>(() => new UpdateInstaller(paths, Verifier()).InstallAsync(runId,
            Release("1.1.0", inventoryHash), _ => Task.FromResult(false), CancellationToken.None));

        Assert.Equal("app 1.0.0", File.ReadAllText(Path.Combine(paths.Current, "SytaBex.App.exe")));
        Assert.True(Directory.Exists(Path.Combine(paths.Run(runId), "failed")));
    }

    [Fact]
    public async Task VerifyAsync_RefusesChangedFilesForeignFilesAndAForgedSignature()
    {
        var directory = Path.Combine(_root, "install");
        WriteInstallation(directory, "1.0.0");
        // A fresh installation passes, including the check against version 1.0.0.
        await Verifier().VerifyAsync(directory, "1.0.0");

        // An extra file that the inventory does not list fails verification.
        File.WriteAllText(Path.Combine(directory, "extra.dll"), "x");
        await Assert.ThrowsAsync<InvalidDataException>(() => Verifier().VerifyAsync(directory));
        File.Delete(Path.Combine(directory, "extra.dll"));

        // Changed contents in a listed file also fail verification.
        File.WriteAllText(Path.Combine(directory, "SytaBex.App.exe"), "app 9.9.9");
        await Assert.ThrowsAsync<InvalidDataException>(() => Verifier().VerifyAsync(directory));

        using var other = RSA.Create(2048);
        var forged = new InstallationVerifier(new SignedUpdateVerifier(other.ExportSubjectPublicKeyInfoPem()), "stable", "x64");
        // The installation is rewritten as valid for _key, so the failure under the other key
        // comes from the signature alone.
        WriteInstallation(directory, "1.0.0");
        await Assert.ThrowsAsync<InvalidDataException>(() => forged.VerifyAsync(directory));
    }

    [Fact]
    public void ReadRelease_RefusesADowngradeAndAPackageOutsideTheRunFolder()
    {
        var verifier = new SignedUpdateVerifier(_key.ExportSubjectPublicKeyInfoPem());
        // Any 64-character hash works here, because ReadRelease receives only the signed record
        // and never the package.
        var hash = new string('a', 64);
        Assert.Equal("1.1.0", verifier.ReadRelease(Sign(Release("1.1.0", hash)), "stable", "x64", "1.0.0").Version);
        // Three releases are refused: 0.9.0 because it is older than the current 1.0.0, a package
        // path that climbs out with ../, and an x64 release read as arm64.
        Assert.Throws<InvalidDataException>(() => verifier.ReadRelease(Sign(Release("0.9.0", hash)), "stable", "x64", "1.0.0"));
        Assert.Throws<InvalidDataException>(() => verifier.ReadRelease(Sign(Release("1.1.0", hash) with { PackageFile = "../x.zip" }), "stable", "x64", "1.0.0"));
        Assert.Throws<InvalidDataException>(() => verifier.ReadRelease(Sign(Release("1.1.0", hash)), "stable", "arm64", "1.0.0"));
    }

    [Fact]
    public async Task Updater_RefusesBadArgumentsAndAStartOutsideItsRunFolder()
    {
        // Exit code 2 is expected for an argument that is not a run id, and 3 for a freshly made
        // id in the 32-digit N format for which nothing was prepared.
        Assert.Equal(2, await RunUpdater("not-a-run-id"));
        Assert.Equal(3, await RunUpdater(Guid.NewGuid().ToString("N")));
    }

    private static async Task<int> RunUpdater(string argument)
    {
        // Starts the assembly that holds UpdatePaths through the dotnet host, directly rather than
        // through the shell, and returns its exit code once it ends.
        var start = new System.Diagnostics.ProcessStartInfo("dotnet") { UseShellExecute = false };
        start.ArgumentList.Add(typeof(UpdatePaths).Assembly.Location);
        start.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(start)!;
        await process.WaitForExitAsync();
        return process.ExitCode;
    }

    private InstallationVerifier Verifier() =>
        new(new SignedUpdateVerifier(_key.ExportSubjectPublicKeyInfoPem()), "stable", "x64");

    private static SignedRelease Release(string version, string inventoryHash) =>
        new(1, "release", "SytaBex", "stable", "x64", version, "1.0.0", false, DateTimeOffset.UtcNow.AddHours(-1),
            "SytaBex-" + version + ".zip", 1024, new string('b', 64), inventoryHash);

    /// <summary>Writes both executables and their signed inventory; returns the inventory file's hash.</summary>
    private string WriteInstallation(string directory, string version)
    {
        Directory.CreateDirectory(directory);
        var files = new List<UpdateFile>();
        foreach (var (name, text) in new[] { ("SytaBex.App.exe", "app " + version), ("SytaBex.Updater.exe", "updater " + version) })
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            File.WriteAllBytes(Path.Combine(directory, name), bytes);
            files.Add(new UpdateFile(name, bytes.Length, Convert.ToHexString(SHA256.HashData(bytes))));
        }
        var manifest = Sign(new InstallationInventory(1, "inventory", "SytaBex", "stable", "x64", version, files));
        File.WriteAllBytes(Path.Combine(directory, "installation.manifest.json"), manifest);
        // The hash is taken over the signed manifest bytes as written, so a release built with it
        // points to this exact file.
        return Convert.ToHexString(SHA256.HashData(manifest));
    }

    private byte[] Sign<T>(T payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        var signature = _key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return JsonSerializer.SerializeToUtf8Bytes(new SignedUpdateEnvelope(Convert.ToBase64String(bytes), Convert.ToBase64String(signature)));
    }
}
