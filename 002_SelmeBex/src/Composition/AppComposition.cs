/*
 * Builds the licensing and update object graphs that the app shell uses, plus a separate path that
 * tries to install a staged update at startup. `LicensingComposition` receives the update view
 * model and a delegate reporting whether updates allow work, and combines that delegate with its
 * own license state in `CanRunWork`. `UpdatesComposition` owns one `HttpClient` that the feed
 * client uses, and disposes it only after the coordinator. Both classes capture the current
 * thread's `DispatcherQueue` to marshal view-model callbacks, so they must be constructed on a
 * thread that has one. After construction they expect `Start`, and `DisposeAsync` at shutdown.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SelmeBex.Controls;
using SelmeBex.Domain.Updates;
using SelmeBex.Services.Connectivity;
using SelmeBex.Services.Licensing;
using SelmeBex.Services.Onboarding;
using SelmeBex.Services.Persistence;
using SelmeBex.Services.Updates;
using SelmeBex.ViewModels;
using Microsoft.UI.Dispatching;

namespace SelmeBex.Composition;

public sealed class LicensingComposition : IAsyncDisposable
{
    private readonly LicenseAccountService _account;
    private readonly LicenseAccessCoordinator _access;
    private readonly Func<bool> _updatesAllowWork;

    public LicenseAccessViewModel Access { get; }
    public OnboardingViewModel Onboarding { get; }
    /// <summary>
    /// True only when the update delegate, the access coordinator's snapshot and the account
    /// service all allow use; all three are read again on every access.
    /// </summary>
    public bool CanRunWork => _updatesAllowWork() && _access.Snapshot.CanUseApplication &&
                              _account.CanUseApplication;

    public LicensingComposition(
        DurableAppDataStore data,
        HttpClient http,
        AppUpdateViewModel updates,
        Func<bool> updatesAllowWork)
    {
        _updatesAllowWork = updatesAllowWork;
        // When the environment variable is unset, the endpoint falls back to the built-in default.
        var endpoint = Environment.GetEnvironmentVariable("SYTABEX_LICENSE_API_URL") ??
                       "https://license-api.example";
        // A single monitor feeds both the API client, through a delegate read at call time, and
        // the access coordinator.
        var network = new WindowsLicenseNetworkMonitor();
        _account = new LicenseAccountService(
            new LicenseApiClient(http, endpoint, () => network.IsInternetAvailable),
            new LicenseSessionStore(data.RootDirectory),
            LicenseDeviceIdentity.Read(
                data.RootDirectory,
                typeof(App).Assembly.GetName().Version?.ToString() ?? "1.0.0"));
        _access = new LicenseAccessCoordinator(_account, network);
        // View-model callbacks are queued onto this dispatcher; the bool that `TryEnqueue` returns
        // is ignored.
        var dispatcher = DispatcherQueue.GetForCurrentThread();
        Access = new LicenseAccessViewModel(
            _access,
            action => dispatcher.TryEnqueue(() => action()));
        // The store count is taken through a delegate, so the catalog is read each time the
        // service calls it, not once here.
        Onboarding = new OnboardingViewModel(
            new OnboardingService(
                data,
                () => SelmeBex.Services.StoreCatalogService.GetStores().Count),
            Access,
            updates);
    }

    /// <summary>
    /// Each call builds a new dialog and view model, passing the onboarding pending flag as it is
    /// at that moment.
    /// </summary>
    public LicenseDialog CreateDialog() => new(new LicenseViewModel(_account, Onboarding.IsPending));

    public void Start()
    {
        // `InitializeAsync` is not awaited, so the access coordinator starts while onboarding may
        // still be initializing.
        Onboarding.InitializeAsync();
        _access.Start();
    }

    /// <summary>
    /// Both view models are disposed before the coordinator they were built on is disposed
    /// asynchronously.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Onboarding.Dispose();
        Access.Dispose();
        await _access.DisposeAsync();
    }
}

public sealed class UpdatesComposition : IAsyncDisposable
{
    private readonly HttpClient _http;
    private readonly AppUpdateCoordinator _updates;

    public AppUpdateViewModel ViewModel { get; }
    public bool CanRunWork => _updates.Snapshot.CanRunWork;

    public UpdatesComposition()
    {
        // Redirects are turned off, and every request made through this client is bounded by a
        // 30-second timeout.
        _http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false
        })
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        // This one verifier, holding an embedded PEM public key, is shared by the feed client, the
        // coordinator, the installation verifier and the stager.
        var verifier = new SignedUpdateVerifier("-----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAtaBLWv1WC4aO7FzVEZPv\nwIE/CaO431LPcrAmlVun60sTrYDN+xhePnV9nzT6CAn21C++bVtb5haScITisj8N\nymtKVmEfyk5d6XoN6tqAgcAJHs/v2TgfSEIt7EEFKCzBDLwc4IKLsk604fBPuvKX\nDkc4PbKxM79eZWa8bEAgCa/e04PdHTl8gsIXAoGPBjYD/YI4Ox0O1bHqbz3SACJ7\nVVQKUHvAXAzojMo7PzHLtXgMnzY5MuZ+l/3yqMNYCO+wPGdWVFbiuhJiFk4IfvNF\noBmb/ynP1XxEfJUVB/9A4FiLKNrqXLj+z/UoNHPi0uYtzaxL9v0kYz/vUVqGISug\nAM6YRsJ0/xa/NgLyEX4YLLO9DeKm0y53nc96ozOkzcei97MkQ7yMFwpSvpOr3Q9M\nS8jr4tb6lEs0n3W+LXyLpHv7mPIky9tvv/SbOtK//w4g7enCE33klfUEyUKSEdoI\nBNVCoYCAcK94OCIwYS8LU7QrFXbPLTYOjjMPawQgv4aZAgMBAAE=\n-----END PUBLIC KEY-----");
        var paths = UpdatePaths.ForCurrentUser();
        var images = new InstallationVerifier(verifier, "stable", "x64");
        _updates = new AppUpdateCoordinator(
            new UpdateFeedClient(_http, verifier),
            verifier,
            images,
            new UpdatePackageStager(verifier, images),
            new UpdateLaunchService(paths, images),
            paths,
            AppContext.BaseDirectory,
            typeof(App).Assembly.GetName().Version?.ToString() ?? "1.0.0",
            false);

        var dispatcher = DispatcherQueue.GetForCurrentThread();
        ViewModel = new AppUpdateViewModel(
            _updates,
            action => dispatcher.TryEnqueue(() => action()));
    }

    public AppUpdateDialog CreateDialog() => new(ViewModel);

    public void Start()
    {
        _updates.MarkShellReady();
        _updates.Start();
    }

    public async ValueTask DisposeAsync()
    {
        ViewModel.Dispose();
        await _updates.DisposeAsync();
        // The client is disposed last because the coordinator's feed client uses it until the
        // coordinator has been disposed.
        _http.Dispose();
    }
}

public static class UpdateStartupComposition
{
    public static Task<bool> TryInstallAsync(bool startInTray)
    {
        // Builds its own verifier, paths and launch service, independent of any
        // `UpdatesComposition` instance.
        var verifier = new SignedUpdateVerifier("-----BEGIN PUBLIC KEY-----\nMIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAtaBLWv1WC4aO7FzVEZPv\nwIE/CaO431LPcrAmlVun60sTrYDN+xhePnV9nzT6CAn21C++bVtb5haScITisj8N\nymtKVmEfyk5d6XoN6tqAgcAJHs/v2TgfSEIt7EEFKCzBDLwc4IKLsk604fBPuvKX\nDkc4PbKxM79eZWa8bEAgCa/e04PdHTl8gsIXAoGPBjYD/YI4Ox0O1bHqbz3SACJ7\nVVQKUHvAXAzojMo7PzHLtXgMnzY5MuZ+l/3yqMNYCO+wPGdWVFbiuhJiFk4IfvNF\noBmb/ynP1XxEfJUVB/9A4FiLKNrqXLj+z/UoNHPi0uYtzaxL9v0kYz/vUVqGISug\nAM6YRsJ0/xa/NgLyEX4YLLO9DeKm0y53nc96ozOkzcei97MkQ7yMFwpSvpOr3Q9M\nS8jr4tb6lEs0n3W+LXyLpHv7mPIky9tvv/SbOtK//w4g7enCE33klfUEyUKSEdoI\nBNVCoYCAcK94OCIwYS8LU7QrFXbPLTYOjjMPawQgv4aZAgMBAAE=\n-----END PUBLIC KEY-----");
        var paths = UpdatePaths.ForCurrentUser();
        var images = new InstallationVerifier(verifier, "stable", "x64");
        var service = new UpdateStartupService(
            new PendingUpdateStore(paths, verifier),
            images,
            new UpdateLaunchService(paths, images),
            paths);
        // Passes `CancellationToken.None`, so the install attempt cannot be cancelled from here;
        // the service's bool result is returned unchanged.
        return service.TryInstallAsync(
            typeof(SelmeBex.App).Assembly.GetName().Version?.ToString() ?? "1.0.0",
            AppContext.BaseDirectory,
            startInTray,
            CancellationToken.None);
    }
}
