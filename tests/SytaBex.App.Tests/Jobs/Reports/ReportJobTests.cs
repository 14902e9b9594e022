using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Profitability;
using SelmeBex.ViewModels;

namespace SytaBex.App.Tests.Jobs.Reports;

/// <summary>
/// The report pages over one seeded Ozon store. The dashboard and P&L view models build brushes and
/// font weights (WinRT) while they publish, so their tests drive the services beneath them.
/// </summary>
[Collection(ReportWorld.Name)]
public sealed class ReportJobTests
{
    private static DateTimeOffset Day(DateOnly date) => date.ToDateTime(TimeOnly.MinValue);

    [Fact]
    public async Task Dashboard_ComparesThePeriodWithThePreviousOne()
    {
        using var world = new ReportWorld();
        var (store, from, to) = await world.SeedOzonStoreAsync();
        var summary = new MarketplaceSummaryReportService(world.Analytics,
            new OzonReportContextReader(world.Analytics, world.Cards, world.SupplyCosts), world.Snapshots, world.DailyMetrics);
        var context = MarketplaceProfitabilityContextFactory.Create(await world.Preferences.LoadAsync(), [store]);

        var months = await summary.LoadAsync([store], from.AddDays(-10), to, MarketplaceSummaryGrouping.Month, context,
            false, false, DateTimeOffset.Now, CancellationToken.None);
        var report = MarketplaceDashboardCalculator.Calculate(months.Periods[1].Products, months.Periods[0].Products, [], 10);

        Assert.Equal((from, to), (months.Periods[1].Period.From, months.Periods[1].Period.To));
        Assert.Equal((10000m, 5, 8000m, 4000m), (report.Current.Revenue, report.Current.Orders, report.Current.Payout, report.Current.Profit));
        Assert.Equal((4000m, 2, 3000m, 1000m), (report.Previous.Revenue, report.Previous.Orders, report.Previous.Payout, report.Previous.Profit));
    }

    [Fact]
    public async Task Profitability_CalculatesTheActiveStoreFromSqlite()
    {
        using var world = new ReportWorld();
        var (_, from, to) = await world.SeedOzonStoreAsync();
        using var profitability = new ProfitabilityViewModel(
            new ProfitabilityDatabaseService(world.Analytics, world.PaidStorage, world.Snapshots, world.SupplyCosts),
            world.Preferences, world.Tokens, new InsightsDataService());
        await profitability.InitializeAsync();
        profitability.DateFrom = Day(from);
        profitability.DateTo = Day(to);

        await profitability.RunAsync();

        Assert.True(profitability.LastRunSucceeded, profitability.Status);
        var row = Assert.Single(profitability.Items);
        Assert.Equal(("CH-1", 10000m, 8000m, 4000m, 4000m), (row.VendorCode, row.Revenue, row.PaymentToAccount, row.CostOfGoods, row.Profit));
        Assert.Equal(Day(from), (await world.Preferences.LoadAsync()).DateFrom);
    }

    [Fact]
    public async Task ProfitAndLoss_StatesThePeriodAgainstThePreviousOne()
    {
        using var world = new ReportWorld();
        var (store, from, to) = await world.SeedOzonStoreAsync();
        using var data = new ProfitAndLossDataService(world.Analytics, world.Preferences, new ProfitAndLossCostContextService(world.SupplyCosts));

        var result = await data.LoadAsync(StoreCatalogService.GetStores(), StoreCatalogService.GetStores(), from, to, false);

        Assert.True(result.IsOzonOnly);
        Assert.Equal((10000m, 4000m), (result.CurrentMetrics.Revenue, result.CurrentMetrics.Profit));
        Assert.Equal((4000m, 1000m), (result.PreviousMetrics.Revenue, result.PreviousMetrics.Profit));
        Assert.Equal((0, 0), (result.ActiveSynchronizationCount, result.ErrorCount));
    }
}
