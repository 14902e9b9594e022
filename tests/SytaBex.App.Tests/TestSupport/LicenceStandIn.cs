using System.Net;
using SelmeBex.Services.Licensing;

namespace SytaBex.App.Tests.TestSupport;

/// <summary>
/// The licence services joined as LicensingComposition joins them, against a licence server stand-in that refuses
/// every request. The device and the network monitor are given: Windows' own read the registry and a WinRT event.
/// </summary>
internal sealed class LicenceStandIn : IAsyncDisposable
{
    public const string Refusal = "Лицензия не найдена.";

    public LicenceStandIn(string dataRoot) : this(new LicenseSessionStore(dataRoot)) { }

    public LicenceStandIn(ILicenseSessionStore sessions, bool online = true, StubHttpHandler? server = null)
    {
        Server = server ?? Refusing(Refusal, "license_not_found");
        Account = new LicenseAccountService(
            new LicenseApiClient(new HttpClient(Server), "https://license.example", () => online),
            sessions,
            new LicenseDevice(new string('A', 64), "Windows 10", "1.0.0", "PC"));
        Access = new LicenseAccessCoordinator(Account, new Network(online));
    }

    public StubHttpHandler Server { get; }

    public LicenseAccountService Account { get; }
    public LicenseAccessCoordinator Access { get; }

    /// <summary>LicensingComposition.CanRunWork without its update gate.</summary>
    public bool CanRunWork => Access.Snapshot.CanUseApplication && Account.CanUseApplication;

    /// <summary>A licence server that refuses every request with this error and code.</summary>
    public static StubHttpHandler Refusing(string error, string code) =>
        new(_ => StubHttpHandler.Json($$"""{"error":"{{error}}","code":"{{code}}"}""", HttpStatusCode.Forbidden));

    public ValueTask DisposeAsync() => Access.DisposeAsync();

    private sealed class Network(bool online) : ILicenseNetworkMonitor
    {
        public bool IsInternetAvailable => online;
        public event EventHandler? Changed { add { } remove { } }
        public void Dispose() { }
    }
}
