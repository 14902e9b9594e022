/*
 * Seeds one Ozon store in a ReportWorld and adds one daily metric row for product 111, two days
 * into the seeded range. It then loads the operational page over the same dates. The insights view
 * model exports a workbook to the downloads folder. The test checks the operational row and the
 * second row of the «Рука на пульсе» sheet.
 */
using ClosedXML.Excel;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services;
using SelmeBex.Services.Operational;
using SelmeBex.Services.Profitability;
using SelmeBex.ViewModels;

namespace SytaBex.App.Tests.Jobs.Reports;

[Collection(ReportWorld.Name)]
public sealed class OperationalJobTests
{
    [Fact]
    public async Task Operational_ShowsTheDailyFiguresAndInsightsExportsThem()
    {
        using var world = new ReportWorld();
        var (store, from, to) = await world.SeedOzonStoreAsync();
        // The batch spans the seeded range and holds one row of 3 orders worth 1500, marked with
        // Orders availability.
        await world.DailyMetrics.SaveBatchAsync(store.Id, MarketplaceKind.Ozon, new MarketplaceDailyMetricsBatch
        {
            From = from, To = to, Availability = DailyMetricAvailability.Orders,
            Rows = [new MarketplaceDailyMetric { StoreId = store.Id, Marketplace = MarketplaceKind.Ozon, ProductId = "111", ProductName = "Чайник",
                Date = from.AddDays(2), Orders = 3, Units = 3, Revenue = 1500, Availability = DailyMetricAvailability.Orders }]
        }, DateTimeOffset.UtcNow);
        // Dates are set in the initializer, so they are in place before InitializeAsync loads the
        // page.
        using var operational = new OperationalViewModel(world.Operational, new OperationalMetricCustomizationService(world.Data),
            new InsightsDataService(), world.Catalog, world.Analytics, world.Preferences, world.Tables)
        {
            DateFrom = from.ToDateTime(TimeOnly.MinValue),
            DateTo = to.ToDateTime(TimeOnly.MinValue)
        };
        using var profitability = new ProfitabilityViewModel(
            new ProfitabilityDatabaseService(world.Analytics, world.PaidStorage, world.Snapshots, world.SupplyCosts),
            world.Preferences, world.Tokens, new InsightsDataService());
        // Insights is built over the same operational and profitability view models, so it exports
        // what they hold.
        var insights = new InsightsViewModel(operational, profitability, new InsightsDataService(), new SupplyWorkbookService());

        await operational.InitializeAsync();
        await insights.InitializeAsync();
        await insights.ExportAsync();

        var row = Assert.Single(operational.Items);
        // Orders and order sum match the daily metric row, while payout 8000 and profit 4000 match
        // the seeded store.
        Assert.Equal(("111", 3, 1500m, 8000m, 4000m), (row.ProductId, row.Orders, row.OrderSum, row.MarketplacePayout, row.Profit));
        // Exactly one file matching the export name pattern must exist in the downloads folder.
        using var workbook = new XLWorkbook(Assert.Single(Directory.GetFiles(world.Downloads, "SytaBex_аналитика*.xlsx")));
        var cells = workbook.Worksheet("Рука на пульсе").Row(2);
        // Cells 1, 2, 4 and 5 hold product id, name, orders and order sum; the numbers are read as
        // doubles.
        Assert.Equal(("111", "Чайник", 3d, 1500d),
            (cells.Cell(1).GetString(), cells.Cell(2).GetString(), cells.Cell(4).GetDouble(), cells.Cell(5).GetDouble()));
    }
}
