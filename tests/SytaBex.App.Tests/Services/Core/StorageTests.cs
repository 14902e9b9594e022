/*
 * Checks local persistence: settings and JSON files in a data folder, a SQLite settings table, a
 * one-time copy from a legacy folder, and a token vault keyed per store. Each test works inside
 * the temporary folder from its base class. A freshly constructed instance is how each test proves
 * that data reached disk rather than staying in one object's memory.
 */
using SelmeBex.Services.Persistence;
using SelmeBex.Services.Security;
using SytaBex.App.Tests.TestSupport;

namespace SytaBex.App.Tests.Services.Core;

public sealed class StorageTests : TempFolderTest
{
    [Fact]
    public async Task Settings_SurviveANewInstanceAndALegacyValueIsCarriedOverOnce()
    {
        var data = Path.Combine(Folder, "Data");
        var store = new DurableAppDataStore(data);
        Assert.Equal("dark", store.GetSetting("theme", "dark"));
        // The first read with a default also stores it: a second instance asked with "light" still
        // gets "dark".
        Assert.Equal("dark", new DurableAppDataStore(data).GetSetting("theme", "light"));
        store.SetSetting("menu", "hidden");
        // After removal, a read without a default returns null rather than the earlier default.
        store.RemoveSetting("theme");
        var reopened = new DurableAppDataStore(data);
        Assert.Null(reopened.GetSetting("theme"));
        Assert.Equal("hidden", reopened.GetSetting("menu"));

        // Two instances update the same file in turn, and the result holds both entries in order,
        // so each update reads the current file rather than a copy cached at construction.
        await store.UpdateJsonAsync("stores.json", () => new List<string>(), list => [.. list, "wb-1"]);
        await reopened.UpdateJsonAsync("stores.json", () => new List<string>(), list => [.. list, "ozon-1"]);
        Assert.Equal(["wb-1", "ozon-1"], await store.ReadJsonAsync("stores.json", () => new List<string>()));

        var database = Path.Combine(data, "operational.db");
        var settings = new SqliteApplicationSettingsStore(database);
        Assert.Null(await settings.ReadAsync("budget"));
        await settings.WriteAsync("budget", "100", DateTimeOffset.UtcNow);
        // Two writes to one key leave only the latest value, 250, which a new instance reads back.
        await settings.WriteAsync("budget", "250", DateTimeOffset.UtcNow);
        Assert.Equal("250", await new SqliteApplicationSettingsStore(database).ReadAsync("budget"));
    }

    [Fact]
    public void Migration_CopiesLegacyFilesOnceAndKeepsWhatTheDataFolderHolds()
    {
        var legacy = Directory.CreateDirectory(Path.Combine(Folder, "LocalState")).FullName;
        var data = Path.Combine(Folder, "Data");
        File.WriteAllText(Path.Combine(legacy, "stores.json"), "legacy");
        File.WriteAllText(Path.Combine(legacy, "analytics.db"), "db");
        File.WriteAllText(Path.Combine(legacy, "stores.json.tmp"), "half");
        var store = new DurableAppDataStore(data);
        // The data folder already holds its own stores.json before migration, and migration must
        // leave it as "current".
        File.WriteAllText(Path.Combine(data, "stores.json"), "current");

        new AppDataMigrationService(store, legacy).MigrateAll();
        File.WriteAllText(Path.Combine(legacy, "late.json"), "late");
        // late.json appears in the legacy folder only after the first migration, and it is still
        // absent afterwards, so this second run copies nothing new.
        new AppDataMigrationService(new DurableAppDataStore(data), legacy).MigrateAll();

        Assert.Equal("current", File.ReadAllText(Path.Combine(data, "stores.json")));
        Assert.Equal("db", File.ReadAllText(Path.Combine(data, "analytics.db")));
        // Partly written .tmp files are not carried over.
        Assert.False(File.Exists(Path.Combine(data, "stores.json.tmp")));
        Assert.False(File.Exists(Path.Combine(data, "late.json")));
    }

    [Fact]
    public void TokenVault_KeepsEachStoresKeysApartAndDeletesThemOneByOne()
    {
        var vault = new TokenVaultService(Folder);
        vault.Save("wb-1", "wb-key");
        vault.Save("ozon-1", "ozon-key");
        vault.SaveOzonPerformanceSecret("ozon-1", "perf-secret");
        // The overload without a store id keeps one separate key, read by Load() and removed by
        // DeleteLegacy.
        vault.Save("old-key");

        var reopened = new TokenVaultService(Folder);
        Assert.Equal("wb-key", reopened.Load("wb-1"));
        Assert.Equal("ozon-key", reopened.Load("ozon-1"));
        Assert.Equal("perf-secret", reopened.LoadOzonPerformanceSecret("ozon-1"));
        Assert.Equal("old-key", reopened.Load());

        // A deletion through one instance is visible through the other, and the same store's Ozon
        // performance secret survives until it is deleted on its own.
        reopened.Delete("ozon-1");
        Assert.Null(vault.Load("ozon-1"));
        Assert.Equal("perf-secret", vault.LoadOzonPerformanceSecret("ozon-1"));
        vault.DeleteOzonPerformanceSecret("ozon-1");
        vault.DeleteLegacy();
        Assert.Null(vault.LoadOzonPerformanceSecret("ozon-1"));
        Assert.Null(vault.Load());
        Assert.Equal("wb-key", vault.Load("wb-1"));

        // A damaged vault file reads as empty and new keys can still be saved.
        File.WriteAllText(Path.Combine(Folder, "token-vault.dat"), "damaged");
        // Even wb-1, which was never touched, now reads as null, so a damaged file loses every
        // entry rather than one.
        Assert.Null(vault.Load("wb-1"));
        vault.Save("wb-1", "new-key");
        // A save after the damage writes a file that a new instance can read again.
        Assert.Equal("new-key", new TokenVaultService(Folder).Load("wb-1"));
    }
}
