/*
 * Exercises the supply Excel page through its two view models, which LoadedPageAsync builds and
 * loads as the page does, over an OperationsApp with one WB card. The end-to-end test sets a
 * fulfilment task on the single size in the product settings table, then saves and exports the
 * settings template. It then sets a quantity on the supply row and checks that the generated
 * supply workbook row holds the quantity, the task and the product name. A second test checks one
 * recommendation case of SupplyQuantityCalculator. RowOf finds a worksheet row by its barcode
 * cell.
 */
using ClosedXML.Excel;
using SelmeBex.Domain.SupplyExcel;
using SelmeBex.Services;
using SelmeBex.Services.Api;
using SelmeBex.Services.Security;
using SelmeBex.Services.SupplyExcel;
using SelmeBex.ViewModels;
using SelmeBex.ViewModels.DataTable;

namespace SytaBex.App.Tests.Jobs.Operations;

[Collection(OperationsCollection.Name)]
public sealed class SupplyJobTests
{
    /// <summary>
    /// SupplyExcelPage: the product settings editor gives a size its fulfilment task, the settings
    /// workbook carries it, and the supply workbook holds the size with the quantity set on the page
    /// and that task.
    /// </summary>
    /// <summary>SupplyExcelPage's two view models as App.xaml.cs builds them, loaded as the page does.</summary>
    internal static async Task<(SupplyExcelViewModel, SupplyProductDataViewModel)> LoadedPageAsync(OperationsApp app)
    {
        var configuration = SupplyExcelConfigurationStore.CreateDefault(app.Data);
        var supply = new SupplyExcelViewModel(new OzonSupplyApiService(app.Client()),
            new SupplyPlanningDataService(app.Analytics, new WarehouseBookService(), app.Snapshots, app.References, app.Preferences, app.Images),
            new TokenVaultService(), new SupplyWorkbookService(), app.Preferences,
            new SupplyAvailabilityHistoryService("wb-supply-availability", "Склад WB", "supply-availability-history.json", _ => true, app.Data),
            new SupplyAvailabilityHistoryService("ozon-supply-availability", "Кластеры Ozon", "ozon-supply-availability-history-v2.json", _ => false, app.Data),
            configuration, app.Tables, app.Analytics);
        // Calculation settings load first, then Initialize, then LoadAsync; the product groups are
        // then built from the Items that LoadAsync filled.
        await supply.LoadCalculationSettingsAsync();
        supply.Initialize();
        await supply.LoadAsync();
        supply.SetProductGroups(SupplyProductTableGroup.Create(supply.Items));
        return (supply, new SupplyProductDataViewModel(configuration, app.Catalog,
            new SupplyProductSettingsWorkbookService(new SupplyWorkbookService(), new SimpleXlsxTableReader()), app.Tables));
    }

    [Fact]
    public async Task QuantityAndFulfilmentTask_EndUpInSettingsAndSupplyWorkbooks()
    {
        using var app = new OperationsApp();
        var store = await app.AddWbStoreAsync(OperationsApp.Card(101, "2000000000011"));
        var (supply, productData) = await LoadedPageAsync(app);
        var row = Assert.Single(supply.Items);
        Assert.Equal("2000000000011", row.Barcode);

        // The settings view model starts over the rows the supply view model loaded, so its table
        // has cells for that size.
        await productData.InitializeAsync(supply.Items, store.Id);
        // Single fails unless exactly one cell carries the fulfillment_tz field, which holds here
        // because one card with one barcode was added.
        productData.Table.Rows.SelectMany(tableRow => tableRow.Cells).OfType<SupplyProductDataCell>()
            .Single(cell => cell.Field == "fulfillment_tz").Value = "Упаковать в пакет";
        await productData.SaveAsync();
        using (var settings = new MemoryStream())
        {
            // The template is exported to a memory stream and read back; the row found by barcode
            // must contain the task saved just before.
            await productData.ExportTemplateAsync(settings, productData.TemplateFileName);
            Assert.Contains("Упаковать в пакет", RowOf(new XLWorkbook(settings).Worksheet(1), "2000000000011"));
        }

        // Quantity and selection change inside EditQuantities, so the workbook receives 12 units
        // of a selected row.
        supply.EditQuantities(() => { row.QuantityToSupply = 12; row.IsSelected = true; });
        var file = Path.Combine(app.Data.RootDirectory, "поставка.xlsx");
        await supply.CreateWorkbookAsync(file);

        Assert.Equal(file, supply.LastWorkbookPath);
        using var workbook = new XLWorkbook(file);
        // The row on «Для фулфилмента» must carry 12, the task from the settings workbook, and the
        // card name «Товар 101».
        var cells = RowOf(workbook.Worksheet("Для фулфилмента"), "2000000000011");
        Assert.Contains("12", cells);
        Assert.Contains("Упаковать в пакет", cells);
        Assert.Contains("Товар 101", cells);
    }

    /// <summary>
    /// One unit a day over 30 days asks for 30; 10 on hand and 10 already on the way leave 10 to
    /// supply.
    /// </summary>
    [Fact]
    public void Recommendation_CountsIncomingSupplyAsStock()
    {
        // All four day counts are 30, so stock and incoming supply, both 10, are the only inputs
        // that vary the result.
        var recommendation = SupplyQuantityCalculator.Calculate(new SupplyRecommendationInput
        {
            Orders = 30, AnalysisDays = 30, AvailableDays = 30, CoverageDays = 30, StockQuantity = 10, IncomingSupply = 10
        });

        Assert.Equal(10, recommendation.SuggestedQuantity);
    }

    /// <summary>
    /// Single fails when the barcode is in no row or in several; every used cell of the row comes
    /// back as text, so Contains checks any column.
    /// </summary>
    private static IReadOnlyList<string> RowOf(IXLWorksheet sheet, string barcode) => sheet.RowsUsed()
        .Single(row => row.CellsUsed().Any(cell => cell.GetString() == barcode))
        .CellsUsed().Select(cell => cell.GetString()).ToArray();
}
