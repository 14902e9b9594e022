using System.Net;
using SelmeBex.Services.Licensing;
using SytaBex.App.Tests.TestSupport;

namespace SytaBex.App.Tests.Jobs.Program;

/// <summary>
/// The licence services joined as LicensingComposition joins them, against a licence server stand-in that refuses
/// every request. The device and the network monitor are given: Windows' own read the registry and a WinRT event.
/// </summary>
internal sealed class LicenceStandIn : IAsyncDisposable
{
    public const string Refusal = "Лицензия не найдена.";

    public LicenceStandIn(string dataRoot)
    {
        Account = new LicenseAccountService(
            new LicenseApiClient(new HttpClient(Server), "https://license.example", () => true),
            new LicenseSessionStore(dataRoot),
            new LicenseDevice(new string('A', 64), "Windows 10", "1.0.0", "PC"));
        Access = new LicenseAccessCoordinator(Account, new Online());
    }

    public StubHttpHandler Server { get; } = new(_ =>
        StubHttpHandler.Json($$"""{"error":"{{Refusal}}","code":"license_not_found"}""", HttpStatusCode.Forbidden));

    public LicenseAccountService Account { get; }
    public LicenseAccessCoordinator Access { get; }

    /// <summary>LicensingComposition.CanRunWork without its update gate.</summary>
    public bool CanRunWork => Access.Snapshot.CanUseApplication && Account.CanUseApplication;

    public ValueTask DisposeAsync() => Access.DisposeAsync();

    private sealed class Online : ILicenseNetworkMonitor
    {
        public bool IsInternetAvailable => true;
        public event EventHandler? Changed { add { } remove { } }
        public void Dispose() { }
    }
}
