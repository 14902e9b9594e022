/*
 * Tests the report services over stores seeded in a ReportWorld: the summary by week and by month,
 * a stored Ozon snapshot read back, dashboard figures, the profitability page and the P&L data.
 * Store profiles go through the static StoreCatalogService, and data goes through world.SeedAsync
 * or SeedOzonStoreAsync. Each test then builds a service or view model over the world and checks
 * totals. Dates are taken relative to today, so the seeded periods lie in past months.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Profitability;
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
    /// <summary>
    /// Midnight of the date. The unspecified-kind DateTime is converted implicitly to a
    /// DateTimeOffset with the local offset.
    /// </summary>
    private static DateTimeOffset Day(DateOnly date) => date.ToDateTime(TimeOnly.MinValue);

    /// <summary>
    /// The summary service over the world's analytics, Ozon context reader, snapshots and daily
    /// metrics, built fresh for each test.
    /// </summary>
    private static MarketplaceSummaryReportService Summary(ReportWorld world) => new(world.Analytics,
        new OzonReportContextReader(world.Analytics, world.Cards, world.SupplyCosts), world.Snapshots, world.DailyMetrics);

    /// <summary>A WB sale of one unit of nmID 222, ordered and sold on the given day.</summary>
    private static RealizationRecord WbSale(DateOnly day, decimal price) => new()
    {
        RrdId = day.DayNumber, NmId = 222, VendorCode = "V-1", DocTypeName = "Продажа", SellerOperName = "Продажа", Quantity = 1,
        RetailAmount = price, RetailPriceWithDisc = price, ForPay = price, Srid = $"s{day.DayNumber}",
        SaleDate = $"{day:yyyy-MM-dd}", OrderDate = $"{day:yyyy-MM-dd}", DateFrom = $"{day:yyyy-MM-dd}", DateTo = $"{day:yyyy-MM-dd}"
    };

    [Fact]
    public async Task Summary_CountsEachStoredDayOnceByWeeksAndByMonth()
    {
        using var world = new ReportWorld();
        var ozon = StoreCatalogService.SaveStore("ozon-1", "Озон", null, MarketplaceKind.Ozon, clientId: "42", taxSystem: "NoTax");
        var wb = StoreCatalogService.SaveStore("wb-1", "ВБ", null);
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The first day of the month two months back, so the whole month is past; to is that
        // month's last day.
        var from = new DateOnly(today.Year, today.Month, 1).AddMonths(-2);
        var to = from.AddMonths(1).AddDays(-1);
        // Two stored Ozon weeks from Wednesday to Tuesday, so each calendar week holds parts of them.
        var wednesday = from.AddDays(((int)DayOfWeek.Wednesday - (int)from.DayOfWeek + 7) % 7);
        // The offset runs from from's weekday to Wednesday, modulo 7. For a Friday it is (3 − 5 +
        // 7) % 7 = 5 days. Both seeded weeks run Wednesday to Tuesday and end by day 20, inside
        // the month.
        await world.SeedAsync(ozon, wednesday, wednesday.AddDays(6), ReportWorld.Kettle(from, orders: 1, units: 1, revenue: 2000, payout: 1500));
        await world.SeedAsync(ozon, wednesday.AddDays(7), wednesday.AddDays(13), ReportWorld.Kettle(from, orders: 3, units: 3, revenue: 5900, payout: 4500));
        // One WB sale of 3300 on the fourth day of the month.
        await world.SeedAsync(wb, from.AddDays(2), from.AddDays(8), new() { WbFinanceRows = [WbSale(from.AddDays(3), 3300)] });
        var context = MarketplaceProfitabilityContextFactory.Create(await world.Preferences.LoadAsync(), [ozon, wb]);

        // Both groupings are requested in one call and come back keyed by grouping.
        var groups = await Summary(world).LoadGroupsAsync([ozon, wb], from, to,
            [MarketplaceSummaryGrouping.Week, MarketplaceSummaryGrouping.Month], context, false, false, DateTimeOffset.Now, CancellationToken.None);

        decimal Revenue(MarketplaceSummaryGrouping grouping) =>
            Math.Round(groups[grouping].Periods.Sum(period => period.Products.Sum(product => product.Revenue)), 2);
        // 2000 + 5900 + 3300 = 11200; the weekly sum equals the monthly one only if each stored
        // day is counted once, even though the Ozon weeks straddle calendar weeks.
        Assert.Equal((11200m, 11200m), (Revenue(MarketplaceSummaryGrouping.Week), Revenue(MarketplaceSummaryGrouping.Month)));
    }

    /// <summary>
    /// An accrual without a currency, beside stored rates of two currencies, cannot be rebuilt, so
    /// the snapshot is read as it was stored.
    /// </summary>
    [Fact]
    public async Task StoredOzonSnapshot_BlankCurrencyWithSeveralRates_IsReadAsStored()
    {
        using var world = new ReportWorld();
        var ozon = StoreCatalogService.SaveStore("ozon-1", "Озон", null, MarketplaceKind.Ozon, clientId: "42");
        var day = DateOnly.FromDateTime(DateTime.Today).AddDays(-3);
        // The finance payload holds one accrual with a date and no currency, next to USD and EUR
        // rates for the same day.
        await world.SeedAsync(ozon, day, day, ReportWorld.Kettle(day, orders: 1, units: 1, revenue: 2000, payout: 1500) with
        {
            OzonFinancePayloads = [$$"""{"accruals":[{"date":"{{day:yyyy-MM-dd}}"}]}"""],
            CurrencyRates = [new() { CurrencyCode = "USD", Date = day, RublesPerUnit = 90 }, new() { CurrencyCode = "EUR", Date = day, RublesPerUnit = 100 }]
        });

        // Read from analytics storage for that single day.
        var period = await world.Analytics.ReadAsync(ozon, day, day);

        // The seeded revenue of 2000 comes back unchanged.
        Assert.Equal(2000m, Assert.Single(period.RawSnapshot!.OzonInputs).OrderRevenue);
    }

    [Fact]
    public async Task Dashboard_TakesWbOrdersFromSaleRowsWhenTheFunnelIsPartial()
    {
        using var world = new ReportWorld();
        var wb = StoreCatalogService.SaveStore("wb-1", "ВБ", null);
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Five months back, so all seven days fall in one past month.
        var from = new DateOnly(today.Year, today.Month, 1).AddMonths(-5);
        var to = from.AddDays(6);
        // The funnel reports one order of 1000 on the first day, while the finance rows hold two
        // sales of 1000 and 1500.
        await world.SeedAsync(wb, from, to, new()
        {
            WbSalesFunnel = [new SalesFunnelProductHistory { NmId = 222, Days = [new SalesFunnelDay { Date = from, OrderCount = 1, OrderSum = 1000 }] }],
            WbFinanceRows = [WbSale(from, 1000), WbSale(from.AddDays(2), 1500)]
        });
        var context = MarketplaceProfitabilityContextFactory.Create(await world.Preferences.LoadAsync(), [wb]);

        var month = await Summary(world).LoadAsync([wb], from, to, MarketplaceSummaryGrouping.Month, context,
            false, false, DateTimeOffset.Now, CancellationToken.None);

        var current = MarketplaceDashboardCalculator.Calculate(month.Periods[0].Products).Current;
        // Orders follow the sale rows: 2 orders and 1000 + 1500 = 2500, not the funnel's 1 and
        // 1000.
        Assert.Equal((2, 2500m), (current.Orders, current.OrderAmount));
    }

    [Fact]
    public async Task Dashboard_ComparesThePeriodWithThePreviousOne()
    {
        using var world = new ReportWorld();
        var (store, from, to) = await world.SeedOzonStoreAsync();
        var summary = new MarketplaceSummaryReportService(world.Analytics,
            new OzonReportContextReader(world.Analytics, world.Cards, world.SupplyCosts), world.Snapshots, world.DailyMetrics);
        var context = MarketplaceProfitabilityContextFactory.Create(await world.Preferences.LoadAsync(), [store]);

        // Starting ten days before from reaches into the previous month, so Periods holds two
        // months, the earlier one at index 0.
        var months = await summary.LoadAsync([store], from.AddDays(-10), to, MarketplaceSummaryGrouping.Month, context,
            false, false, DateTimeOffset.Now, CancellationToken.None);
        // The seeded month is passed as current and the one before it as previous.
        var report = MarketplaceDashboardCalculator.Calculate(months.Periods[1].Products, months.Periods[0].Products, [], 10);

        Assert.Equal((from, to), (months.Periods[1].Period.From, months.Periods[1].Period.To));
        // The seeded month gives revenue 10000, 5 orders, payout 8000 and profit 4000; the earlier
        // month gives 4000, 2, 3000 and 1000.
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
        // InitializeAsync runs before the dates are set, so the test's dates replace whatever it
        // loaded.
        await profitability.InitializeAsync();
        profitability.DateFrom = Day(from);
        profitability.DateTo = Day(to);

        await profitability.RunAsync();

        // Status is passed as the message if the run did not succeed.
        Assert.True(profitability.LastRunSucceeded, profitability.Status);
        var row = Assert.Single(profitability.Items);
        Assert.Equal(("CH-1", 10000m, 8000m, 4000m, 4000m), (row.VendorCode, row.Revenue, row.PaymentToAccount, row.CostOfGoods, row.Profit));
        // The run writes the chosen start date back to preferences.
        Assert.Equal(Day(from), (await world.Preferences.LoadAsync()).DateFrom);
    }

    [Fact]
    public async Task ProfitAndLoss_StatesThePeriodAgainstThePreviousOne()
    {
        using var world = new ReportWorld();
        var (store, from, to) = await world.SeedOzonStoreAsync();
        using var data = new ProfitAndLossDataService(world.Analytics, world.Preferences, new ProfitAndLossCostContextService(world.SupplyCosts));

        // Every catalog store is passed as both lists; with only the Ozon store seeded, the result
        // is Ozon-only.
        var result = await data.LoadAsync(StoreCatalogService.GetStores(), StoreCatalogService.GetStores(), from, to, false);

        Assert.True(result.IsOzonOnly);
        Assert.Equal((10000m, 4000m), (result.CurrentMetrics.Revenue, result.CurrentMetrics.Profit));
        Assert.Equal((4000m, 1000m), (result.PreviousMetrics.Revenue, result.PreviousMetrics.Profit));
        // No synchronization is running and no errors are recorded.
        Assert.Equal((0, 0), (result.ActiveSynchronizationCount, result.ErrorCount));
    }
}
