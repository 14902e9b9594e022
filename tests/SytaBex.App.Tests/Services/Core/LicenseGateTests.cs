using System.Net;
using System.Text;
using SelmeBex.Services.Licensing;

namespace SytaBex.App.Tests.Services.Core;

public sealed class LicenseGateTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("sytabex-license-").FullName;
    private readonly RefusingServer _server = new();

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task Gate_StaysClosedWhenTheServerRefusesEvenWithAStoredActiveLicence()
    {
        var network = new Network();
        await using (var gate = Gate(new LicenseSessionStore(_root), network, out var account))
        {
            await gate.CheckAsync();
            Assert.False(gate.Snapshot.CanUseApplication);
            Assert.False(account.CanUseApplication);
            Assert.Equal("Лицензия не подтверждена", gate.Snapshot.Heading);
            Assert.Equal("Лицензия отозвана.", gate.Snapshot.Message);
        }
        Assert.Contains("/api/v1/plans", _server.Paths);

        var stored = new LicenseSession
        {
            Email = "seller@example.com", AccessToken = "access", RefreshToken = "refresh", SelectedLicenseId = "lic-1",
            License = new AccountLicense { LicenseId = "lic-1", Status = "active", ExpiresAt = DateTimeOffset.UtcNow.AddDays(30) }
        };
        await using (var gate = Gate(new MemorySessionStore(stored), network, out var account))
        {
            await gate.CheckAsync();
            Assert.False(gate.Snapshot.CanUseApplication);
            Assert.False(account.CanUseApplication);
            Assert.Equal("Лицензия отозвана.", gate.Snapshot.Message);
        }
        Assert.Contains("/api/v1/license/heartbeat", _server.Paths);

        // Offline the gate closes without asking the server.
        var requests = _server.Paths.Count;
        network.Online = false;
        await using (var gate = Gate(new MemorySessionStore(stored), network, out _))
        {
            await gate.CheckAsync();
            Assert.False(gate.Snapshot.CanUseApplication);
            Assert.Equal("Нет интернета", gate.Snapshot.Heading);
        }
        Assert.Equal(requests, _server.Paths.Count);
    }

    /// <summary>Joined as LicensingComposition joins them; the device is given since its registry read is Windows-only.</summary>
    private LicenseAccessCoordinator Gate(ILicenseSessionStore sessions, Network network, out LicenseAccountService account)
    {
        account = new LicenseAccountService(
            new LicenseApiClient(new HttpClient(_server), "https://license.example", () => network.IsInternetAvailable),
            sessions,
            new LicenseDevice(new string('A', 64), "Windows 10", "1.0.0", "PC"));
        return new LicenseAccessCoordinator(account, network);
    }

    private sealed class RefusingServer : HttpMessageHandler
    {
        public List<string> Paths { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            lock (Paths) Paths.Add(request.RequestUri!.AbsolutePath);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden)
            {
                Content = new StringContent("""{"error":"Лицензия отозвана.","code":"license_revoked"}""", Encoding.UTF8, "application/json")
            });
        }
    }

    private sealed class Network : ILicenseNetworkMonitor
    {
        public bool Online { get; set; } = true;
        public bool IsInternetAvailable => Online;
        public event EventHandler? Changed { add { } remove { } }
        public void Dispose() { }
    }

    private sealed class MemorySessionStore(LicenseSession? session) : ILicenseSessionStore
    {
        public LicenseSession? Load() => session;
        public void Save(LicenseSession value) => session = value;
        public void Clear() => session = null;
    }
}
