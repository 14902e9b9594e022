/*
 * Runs the update coordinator four times against a stub feed, each run in its own folder. A
 * correctly signed release is staged as pending. A signature from a different key, a package with
 * one flipped bit, and a release carrying a replaced inventory hash are each refused with a user
 * message and leave no staged files. SignedReleases supplies the signer and verifier, and RunAsync
 * wires the coordinator's collaborators around them and polls until staging settles.
 */
using System.Diagnostics;
using SelmeBex.Domain.Updates;
using SelmeBex.Services.Updates;
using SytaBex.App.Tests.TestSupport;

namespace SytaBex.App.Tests.Services.Core;

public sealed class UpdateCoordinatorTests : TempFolderTest
{
    private readonly SignedReleases _releases = new();

    public override void Dispose()
    {
        // The releases helper is disposed before the base class removes the temporary folder.
        _releases.Dispose();
        base.Dispose();
    }

    [Fact]
    public async Task Coordinator_StagesASignedReleaseAndRefusesAForgedSignatureOrAFailingHash()
    {
        var (package, envelope, release) = _releases.Release("1.1.0");

        var genuine = await RunAsync("genuine", envelope, package);
        Assert.True(genuine.Snapshot.ReadyToInstall);
        Assert.Equal("1.1.0", genuine.Snapshot.AvailableVersion);
        Assert.True(File.Exists(Path.Combine(genuine.Paths.Root, "Updates", "pending.json")));

        using var other = new SignedReleases();
        // The release is signed by another SignedReleases instance, whose key this verifier does
        // not accept, so the check fails before any policy manifest is written.
        var forged = await RunAsync("forged", other.Sign(release), package);
        Assert.Null(forged.Snapshot.AvailableVersion);
        Assert.Equal("Не удалось проверить обновления. Проверьте интернет и повторите.", forged.Snapshot.Message);
        Assert.False(File.Exists(Path.Combine(forged.Paths.Root, "Updates", "policy.manifest.json")));

        var swapped = package.ToArray();
        // Flipping the lowest bit of the middle byte keeps the length but changes the content, so
        // the package no longer matches its signed release.
        swapped[swapped.Length / 2] ^= 1;
        var badPackage = await RunAsync("package", envelope, swapped);
        var badInventory = await RunAsync("inventory", _releases.Sign(release with { InventorySHA256 = new string('0', 64) }), package);
        foreach (var refused in new[] { badPackage, badInventory })
        {
            Assert.False(refused.Snapshot.ReadyToInstall);
            Assert.Equal("Не удалось загрузить обновление. Повторите попытку.", refused.Snapshot.Message);
            // A refused download leaves the runs folder empty as well as writing no pending
            // marker.
            Assert.Empty(Directory.EnumerateFileSystemEntries(refused.Paths.Runs));
            Assert.False(File.Exists(Path.Combine(refused.Paths.Root, "Updates", "pending.json")));
        }
    }

    /// <summary>Runs one check against a feed serving the envelope and the package, then waits for the background download.</summary>
    private async Task<(AppUpdateSnapshot Snapshot, UpdatePaths Paths)> RunAsync(string name, byte[] envelope, byte[] package)
    {
        // Each run gets its own subfolder, so staged files from one run cannot satisfy another.
        var paths = new UpdatePaths(Path.Combine(Folder, name));
        var verifier = _releases.Verifier;
        var images = new InstallationVerifier(verifier, "stable", "x64");
        using var http = new HttpClient(SignedReleases.Feed(envelope, package, "1.1.0"));
        // The installed version is 1.0.0 and the feed offers 1.1.0, so the check finds an update
        // to download.
        await using var updates = new AppUpdateCoordinator(new UpdateFeedClient(http, verifier), verifier, images,
            new UpdatePackageStager(verifier, images), new UpdateLaunchService(paths, images), paths,
            Directory.CreateDirectory(Path.Combine(Folder, name + "-app")).FullName, "1.0.0", allowDeveloperBuild: true);
        await updates.CheckAsync();
        var clock = Stopwatch.StartNew();
        // The download continues after CheckAsync returns, so the loop polls every 20 ms until
        // staging is ready, a message starting with the failure prefix appears, or 20 seconds
        // pass.
        while (updates.Snapshot is { ReadyToInstall: false } snapshot && !snapshot.Message.StartsWith("Не удалось") && clock.Elapsed < TimeSpan.FromSeconds(20))
            await Task.Delay(20);
        return (updates.Snapshot, paths);
    }
}
