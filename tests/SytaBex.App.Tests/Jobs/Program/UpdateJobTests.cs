using SelmeBex.Domain.Updates;
using SelmeBex.Services;
using SelmeBex.Services.Persistence;
using SelmeBex.Services.Updates;
using SelmeBex.ViewModels;
using SytaBex.App.Tests.TestSupport;

namespace SytaBex.App.Tests.Jobs.Program;

public sealed class UpdateJobTests : TempFolderTest
{
    private readonly SignedReleases _releases = new();

    public override void Dispose()
    {
        _releases.Dispose();
        base.Dispose();
    }

    /// <summary>Job 1: the start hands a staged update to the updater before anything else is built, once.</summary>
    [Fact]
    public async Task Start_HandsAStagedUpdateToTheUpdaterOnce_KeepingTheTrayLaunch()
    {
        var verifier = _releases.Verifier;
        var paths = new UpdatePaths(Path.Combine(Folder, "SytaBex"));
        var images = new InstallationVerifier(verifier, "stable", "x64");
        var app = _releases.Install(Path.Combine(Folder, "app"), "1.0.0");
        // An earlier run downloaded and staged 1.1.0 as the update coordinator does.
        var (package, envelope, release) = _releases.Release("1.1.0");
        var runId = Guid.NewGuid();
        var run = Directory.CreateDirectory(paths.Run(runId)).FullName;
        await File.WriteAllBytesAsync(Path.Combine(run, "release.manifest.json"), envelope);
        await File.WriteAllBytesAsync(Path.Combine(run, "package.zip"), package);
        await new UpdatePackageStager(verifier, images).StageAsync(Path.Combine(run, "package.zip"), Path.Combine(run, "stage"), release, default);
        var pending = new PendingUpdateStore(paths, verifier);
        await pending.SaveAsync(runId, attempted: false, default);

        // Joined as UpdateStartupComposition joins them; the command line is the autostart entry's.
        var launcher = new RecordingLauncher();
        var startup = new UpdateStartupService(pending, images, launcher, paths);
        var inTray = WindowsStartupService.IsTrayLaunch(["SytaBex.App.exe", WindowsStartupService.TrayLaunchArgument]);

        Assert.True(await startup.TryInstallAsync("1.0.0", app, inTray, default));
        // Had the updater failed to start, the next launch opens the app instead of trying again.
        Assert.False(await startup.TryInstallAsync("1.0.0", app, inTray, default));
        Assert.Equal([(runId, "1.1.0", "1.0.0", true)], launcher.Launches);
        Assert.True((await pending.ReadAsync("1.0.0", default))!.Attempted);
    }

    /// <summary>Job 16: feed check, background download and staging, «Перезапустить» hands the run to the updater; release notes once.</summary>
    [Fact]
    public async Task Update_ViewModelStagesTheSignedReleaseAndRestartHandsItToTheUpdater()
    {
        var (package, envelope, _) = _releases.Release("1.1.0");
        var verifier = _releases.Verifier;
        var paths = new UpdatePaths(Path.Combine(Folder, "SytaBex"));
        var images = new InstallationVerifier(verifier, "stable", "x64");
        var launcher = new RecordingLauncher();
        using var http = new HttpClient(SignedReleases.Feed(envelope, package, "1.1.0"));
        // Joined as UpdatesComposition joins them, over an installed and signed 1.0.0.
        await using var updates = new AppUpdateCoordinator(new UpdateFeedClient(http, verifier), verifier, images,
            new UpdatePackageStager(verifier, images), launcher, paths,
            _releases.Install(Path.Combine(Folder, "app"), "1.0.0"), "1.0.0", false);
        using var viewModel = new AppUpdateViewModel(updates, action => action());

        await viewModel.CheckAsync();
        for (var wait = 0; wait < 500 && viewModel.ActionLabel != "Перезапустить"; wait++)
            await Task.Delay(20);
        Assert.Equal(("Версия 1.1.0", "Обновление готово. Установится при следующем запуске.", true),
            (viewModel.Version, viewModel.Message, viewModel.CanUseApplication));
        Assert.True(await viewModel.ActAsync());

        var launch = Assert.Single(launcher.Launches);
        Assert.Equal(("1.1.0", "1.0.0", false), (launch.Version, launch.CurrentVersion, launch.StartInTray));
        Assert.Equal("app 1.1.0", File.ReadAllText(Path.Combine(paths.Run(launch.RunId), "stage", "SytaBex.App.exe")));
        Assert.False(viewModel.CanUseApplication);

        // The new version shows its notes once.
        var data = new DurableAppDataStore(Path.Combine(Folder, "Data"));
        var notes = new AppReleaseNotesService(data, new Version(1, 1, 0)).GetPending()!;
        Assert.Equal("1.1.0.0", notes.Version);
        Assert.Equal(["Установлена новая версия SytaBex."], notes.Changes);
        new AppReleaseNotesService(data, new Version(1, 1, 0)).MarkShown(notes);
        Assert.Null(new AppReleaseNotesService(data, new Version(1, 1, 0)).GetPending());
    }
}

/// <summary>Stands where UpdateLaunchService starts SytaBex.Updater.exe: records each hand-over.</summary>
internal sealed class RecordingLauncher : IUpdateLauncher
{
    public List<(Guid RunId, string Version, string CurrentVersion, bool StartInTray)> Launches { get; } = [];

    public Task LaunchAsync(Guid runId, SignedRelease release, string currentVersion, bool startInTray, CancellationToken cancellationToken)
    {
        Launches.Add((runId, release.Version, currentVersion, startInTray));
        return Task.CompletedTask;
    }
}
