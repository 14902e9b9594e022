/*
 * Drives the settings view model over a ReportWorld as the settings page would. It adds a
 * Wildberries store from a token that carries its expiry, then adds and renames an Ozon store. It
 * checks that a failed sync status reaches the view model's rows and that deleting a store removes
 * its key from the vault. It then checks that an unreadable stored list makes the next save fail,
 * and that theme and menu choices take effect. The progress service is begun over the current
 * stores before the view model is built, so a newly saved store can become its current one.
 */
using System.Text;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services;
using SelmeBex.Services.Security;
using SelmeBex.Services.Synchronization;
using SelmeBex.ViewModels;

namespace SytaBex.App.Tests.Jobs.Reports;

[Collection(ReportWorld.Name)]
public sealed class SettingsJobTests
{
    /// <summary>
    /// Builds a three-part token whose middle part is a JSON payload with "exp" in Unix seconds,
    /// base64-encoded with its padding trimmed. The test reads this expiry back from the saved
    /// store.
    /// </summary>
    private static string WbToken(DateTimeOffset expires) => "e30." +
        Convert.ToBase64String(Encoding.UTF8.GetBytes($$"""{"exp":{{expires.ToUnixTimeSeconds()}}}""")).TrimEnd('=') + ".sig";

    [Fact]
    public async Task Settings_AddRenameAndRemoveStores_KeepTheKeysInTheVault()
    {
        using var world = new ReportWorld();
        using var progress = new InitialStoreSyncProgressService(world.Statuses);
        progress.Begin(StoreCatalogService.GetStores());
        using var settings = new SettingsViewModel(world.Preferences, new TokenVaultService(), world.Statuses, progress);
        await settings.InitializeAsync();
        Assert.True(settings.HasNoStores);

        var expires = DateTimeOffset.UtcNow.AddDays(60);
        settings.BeginAddStore(MarketplaceKind.Wildberries);
        settings.Token = WbToken(expires);
        Assert.True(settings.SaveCurrentStore(), settings.Status);
        var wb = Assert.Single(StoreCatalogService.GetStores());
        // Compared in whole seconds, since the token's payload holds only seconds.
        Assert.Equal(("Wildberries", expires.ToUnixTimeSeconds()), (wb.Name, wb.TokenExpiresAt?.ToUnixTimeSeconds()));
        Assert.Equal(WbToken(expires), new TokenVaultService().Load(wb.Id));
        Assert.Equal($"Ключ действителен до {expires.ToLocalTime():dd.MM.yyyy HH:mm}.", settings.ApiKeyStatusText);
        Assert.True(settings.IsApiKeyStatusSuccess);
        // Saving the new store makes it the store the initial sync progress is tracking.
        Assert.Equal(wb.Id, progress.Current?.StoreId);

        settings.BeginAddStore(MarketplaceKind.Ozon);
        settings.ClientId = "42";
        settings.Token = "ozon-key";
        Assert.True(settings.SaveCurrentStore(), settings.Status);
        Assert.True(settings.RenameSelectedStore("Озон Главный"));
        // Index 1 relies on the catalog listing stores in the order they were added.
        var ozon = StoreCatalogService.GetStores()[1];
        Assert.Equal(("Озон Главный", "42", "ozon-key"), (ozon.Name, ozon.ClientId, new TokenVaultService().Load(ozon.Id)));
        world.Statuses.MarkFailed(ozon, "Каталог Ozon", DateTimeOffset.UtcNow, "HTTP 403");
        // The view model rebuilds its rows on the context it was made on.
        for (var wait = 0; wait < 100 && settings.ApiSynchronizationStatuses.Count == 0; wait++) await Task.Delay(20);
        var status = Assert.Single(settings.ApiSynchronizationStatuses);
        Assert.Equal(("Озон Главный", "Каталог Ozon", "Ошибка"), (status.StoreName, status.Source, status.StateText));

        settings.DeleteSelectedStore();
        Assert.Null(new TokenVaultService().Load(ozon.Id));
        Assert.Equal([wb.Id], StoreCatalogService.GetStores().Select(store => store.Id));
        // Once the Ozon store is deleted, selection falls back to the remaining Wildberries store.
        Assert.Equal(wb.Id, settings.SelectedStore?.Id);

        // A stored list that cannot be read fails the next save instead of being overwritten by it.
        const string unreadable = """[{"Id":"old","Name":"Старый","HistoryYears":"2"}]""";
        world.Data.SetSetting("SytaBex.Wildberries.Stores", unreadable);
        settings.BeginAddStore(MarketplaceKind.Ozon);
        settings.ClientId = "43";
        settings.Token = "ozon-key-2";
        Assert.False(settings.SaveCurrentStore());
        Assert.Equal(unreadable, world.Data.GetSetting("SytaBex.Wildberries.Stores"));

        // The theme index is the AppThemePreference value cast to int, and setting it applies the
        // theme at once.
        settings.ThemeIndex = (int)AppThemePreference.Light;
        Assert.Equal(AppThemePreference.Light, AppThemeService.Current);
        var menu = new NavigationMenuSettingsViewModel(new NavigationMenuVisibilityService());
        menu.Initialize();
        menu.Sections.Single(section => section.Tag == "bidder").IsVisible = false;
        // A fresh service reads the hidden tag back, so hiding the section is stored immediately.
        Assert.Equal(["bidder"], new NavigationMenuVisibilityService().GetHiddenTags());
    }
}
