/*
 * Drives the settings and report view models through their validation paths and checks the status
 * text each one sets. The settings test feeds incomplete stores and asserts that nothing reaches
 * the store catalog or the token vault. The reports test takes the profitability, P&L and
 * operational view models through four states: no store, a reversed period, unparsable costs, and
 * an export with nothing calculated.
 */
using System.Text;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Operational;
using SelmeBex.Services.Profitability;
using SelmeBex.Services.Synchronization;
using SelmeBex.ViewModels;

namespace SytaBex.App.Tests.Jobs.Reports;

/// <summary>The checks the settings and report view models make before they write or read anything.</summary>
[Collection(ReportWorld.Name)]
public sealed class ViewModelRuleTests
{
    [Fact]
    public async Task Settings_RefusesAnIncompleteStoreAndKeepsNothingOfIt()
    {
        using var world = new ReportWorld();
        // Built without a notification callback.
        using var progress = new InitialStoreSyncProgressService(world.Statuses);
        using var settings = new SettingsViewModel(world.Preferences, world.Tokens, world.Statuses, progress);
        // Loaded before the first BeginAddStore call.
        await settings.InitializeAsync();
        // A moment one day in the past, used both in the token's exp claim and in the expected
        // message.
        var expired = DateTimeOffset.UtcNow.AddDays(-1);
        // Each case is a marketplace, the edit made after opening a new store form, and the error
        // the status must show. The expired token has three dot-separated parts, and its middle
        // part is unpadded base64 JSON whose exp is the expired moment in Unix seconds. The
        // expected message shows that moment in local time.
        var cases = new (MarketplaceKind Marketplace, Action Edit, string Error)[]
        {
            (MarketplaceKind.Wildberries, () => { }, "Введите API-ключ магазина."),
            (MarketplaceKind.Wildberries, () => settings.Token = "a.b.c", "Не удалось прочитать срок действия токена WB. Вставьте токен целиком."),
            (MarketplaceKind.Wildberries, () => settings.Token = "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(
                $$"""{"exp":{{expired.ToUnixTimeSeconds()}}}""")).TrimEnd('=') + ".sig", $"Токен WB просрочен {expired.ToLocalTime():dd.MM.yyyy HH:mm}."),
            (MarketplaceKind.Ozon, () => settings.Token = "key", "Для Ozon укажите Client-Id."),
            (MarketplaceKind.Ozon, () => (settings.Token, settings.ClientId, settings.PerformanceClientId) = ("key", "42", "perf"),
                "Для рекламы Ozon заполните оба поля Performance API: Client ID и Client Secret."),
            (MarketplaceKind.Ozon, () => (settings.Token, settings.ClientId, settings.StoreTaxRatePercent) = ("key", "42", 150),
                "Ставки налога и НДС должны быть от 0 до 100%."),
        };
        foreach (var (marketplace, edit, error) in cases)
        {
            settings.BeginAddStore(marketplace);
            edit();
            // Every case must fail the save, and the status is the case's error behind the common
            // prefix.
            Assert.False(settings.SaveCurrentStore());
            Assert.Equal("Ошибка: " + error, settings.Status);
        }
        // After all the refusals no store exists and no token vault file was written, so a refused
        // save leaves nothing behind.
        Assert.Empty(StoreCatalogService.GetStores());
        Assert.False(File.Exists(Path.Combine(world.Data.RootDirectory, "token-vault.dat")));

        settings.BeginAddStore(MarketplaceKind.Ozon);
        (settings.Token, settings.ClientId) = ("key", "42");
        // The status is passed as the assertion message, so a refusal shows its reason.
        Assert.True(settings.SaveCurrentStore(), settings.Status);
        settings.BeginAddStore(MarketplaceKind.Ozon);
        // With one Ozon store saved, the next form proposes the second default name.
        Assert.Equal("Ozon 2", settings.StoreName);
    }

    [Fact]
    public async Task Reports_RefuseAMissingStoreABadPeriodOrBrokenCosts()
    {
        using var world = new ReportWorld();
        // All three view models are built before any store exists, so the first call on each meets
        // an empty catalog.
        using var profitability = new ProfitabilityViewModel(
            new ProfitabilityDatabaseService(world.Analytics, world.PaidStorage, world.Snapshots, world.SupplyCosts),
            world.Preferences, world.Tokens, new InsightsDataService());
        using var pnl = new ProfitAndLossViewModel(new ProfitAndLossDataService(world.Analytics, world.Preferences,
            new ProfitAndLossCostContextService(world.SupplyCosts)), new SupplyWorkbookService(), world.Preferences, StoreCatalogService.GetStores);
        using var operational = new OperationalViewModel(world.Operational, new OperationalMetricCustomizationService(world.Data), new InsightsDataService());

        // With no stores, each view model reports its own message instead of calculating anything.
        await profitability.RunAsync();
        Assert.Equal("Ошибка: Выберите магазин Wildberries или Ozon для расчёта прибыльности.", profitability.Status);
        pnl.Initialize();
        Assert.Equal("Добавьте магазин в настройках, чтобы построить P&L.", pnl.Status);
        await operational.InitializeAsync();
        Assert.Equal("Сначала добавьте магазин в настройках.", operational.Status);

        // From here on one store exists, so the next errors come from the period and the costs.
        StoreCatalogService.SaveStore("wb-1", "WB", null);
        (profitability.DateFrom, profitability.DateTo) = (DateTimeOffset.Now, DateTimeOffset.Now.AddDays(-1));
        // A DateFrom one day after DateTo is refused.
        await profitability.RunAsync();
        Assert.Equal("Ошибка: Дата начала не может быть позже даты окончания.", profitability.Status);
        (profitability.DateFrom, profitability.UnitCostsText) = (DateTimeOffset.Now.AddDays(-2), "111;дорого");
        // A cost for SKU 111 that is not a number fails the run.
        await profitability.RunAsync();
        Assert.StartsWith("Ошибка: ", profitability.Status);
        // The unparsable text is not saved, and preferences keep their empty value.
        Assert.Equal("", (await world.Preferences.LoadAsync()).UnitCostsText);

        pnl.MarketplaceFilterIndex = 2;
        // Filter index 2 matches none of the saved stores, so there is nothing to load.
        await pnl.LoadAsync();
        Assert.Equal("Ошибка P&L: Для выбранного фильтра нет магазинов.", pnl.Status);
        (pnl.MarketplaceFilterIndex, pnl.DateFrom) = (1, pnl.DateTo!.Value.AddDays(-31));
        // Filter index 1 with a start 31 days before the end is refused as too long a period.
        await pnl.LoadAsync();
        Assert.Equal("Ошибка P&L: Для одного P&L выберите период не больше 31 дня.", pnl.Status);
        // No P&L has been calculated, so nothing is exported and LastExportPath stays null.
        await pnl.ExportAsync(world.Downloads);
        Assert.Equal(("Сначала рассчитайте P&L: выгружать нечего.", null), (pnl.Status, pnl.LastExportPath));
    }
}
