/*
 * Checks that the licence gate stays closed whenever the licence server refuses, across three runs
 * that share one refusing stub server. The first run uses an empty file-backed session store. The
 * second uses an in-memory store holding an active licence that expires in thirty days. The third
 * uses that same stored licence with the network reported as offline. The shared stub's request
 * log shows which endpoint each run reached, so the offline run compares request counts before and
 * after instead of looking for a path.
 */
using SelmeBex.Services.Licensing;
using SytaBex.App.Tests.TestSupport;

namespace SytaBex.App.Tests.Services.Core;

public sealed class LicenseGateTests : TempFolderTest
{
    /// <summary>
    /// One stub serves all three runs, so its request list accumulates across them; path checks
    /// therefore use Contains, not equality.
    /// </summary>
    private readonly StubHttpHandler _server = LicenceStandIn.Refusing("Лицензия отозвана.", "license_revoked");

    [Fact]
    public async Task Gate_StaysClosedWhenTheServerRefusesEvenWithAStoredActiveLicence()
    {
        await using (var licence = new LicenceStandIn(new LicenseSessionStore(Folder), server: _server))
        {
            var gate = licence.Access;
            await gate.CheckAsync();
            Assert.False(gate.Snapshot.CanUseApplication);
            Assert.False(licence.Account.CanUseApplication);
            Assert.Equal("Лицензия не подтверждена", gate.Snapshot.Heading);
            Assert.Equal("Лицензия отозвана.", gate.Snapshot.Message);
        }
        // With no stored session, the gate reaches the plans endpoint before the refusal closes
        // it.
        Assert.Contains("/api/v1/plans", Paths());

        var stored = new LicenseSession
        {
            Email = "seller@example.com", AccessToken = "access", RefreshToken = "refresh", SelectedLicenseId = "lic-1",
            License = new AccountLicense { LicenseId = "lic-1", Status = "active", ExpiresAt = DateTimeOffset.UtcNow.AddDays(30) }
        };
        await using (var licence = new LicenceStandIn(new MemorySessionStore(stored), server: _server))
        {
            var gate = licence.Access;
            await gate.CheckAsync();
            Assert.False(gate.Snapshot.CanUseApplication);
            Assert.False(licence.Account.CanUseApplication);
            Assert.Equal("Лицензия отозвана.", gate.Snapshot.Message);
        }
        // A stored session leads the gate to the heartbeat endpoint instead, and the server's
        // refusal overrides the locally stored active status.
        Assert.Contains("/api/v1/license/heartbeat", Paths());

        // Offline the gate closes without asking the server.
        var requests = Paths().Count;
        await using (var licence = new LicenceStandIn(new MemorySessionStore(stored), online: false, _server))
        {
            var gate = licence.Access;
            await gate.CheckAsync();
            Assert.False(gate.Snapshot.CanUseApplication);
            Assert.Equal("Нет интернета", gate.Snapshot.Heading);
        }
        // An unchanged request count proves the offline run sent nothing.
        Assert.Equal(requests, Paths().Count);
    }

    private List<string> Paths()
    {
        // Copies the recorded paths under the list's lock and returns a snapshot that callers can
        // count or search after the lock is released.
        lock (_server.Requests) return [.. _server.Requests.Select(sent => sent.Uri.AbsolutePath)];
    }

    /// <summary>
    /// The primary-constructor parameter is the store's only state: Save overwrites it and Clear
    /// sets it to null.
    /// </summary>
    private sealed class MemorySessionStore(LicenseSession? session) : ILicenseSessionStore
    {
        public LicenseSession? Load() => session;
        public void Save(LicenseSession value) => session = value;
        public void Clear() => session = null;
    }
}
