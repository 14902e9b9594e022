/*
 * Builds the costs page view model the way the app does and checks a cost round trip. The exported
 * template is filled in with ClosedXML, imported, saved, and read back by a fresh view model. A
 * later negative cost is refused, and the stored cost stays. OperationsEditorRulesTests reuses the
 * Costs builder.
 */
using ClosedXML.Excel;
using SelmeBex.Services;
using SelmeBex.Services.Profitability;
using SelmeBex.Services.Supplies;
using SelmeBex.ViewModels;

namespace SytaBex.App.Tests.Jobs.Operations;

[Collection(OperationsCollection.Name)]
public sealed class CostsJobTests
{
    /// <summary>As App.xaml.cs builds it for CostsPage.</summary>
    internal static CostsViewModel Costs(OperationsApp app) => new(
        app.Preferences, app.Catalog, app.Tables, new SupplyWorkbookService(), new SimpleXlsxTableReader(),
        new SupplyAcceptanceService(SupplyAcceptanceSqliteStore.CreateDefault(app.Data), app.Tokens, app.Wb()),
        app.OzonSupplySource());

    /// <summary>
    /// The cost book is exported, filled in and imported; the cost is saved and a new page reads it
    /// back. A negative cost is refused and the saved one stays.
    /// </summary>
    [Fact]
    public async Task CostFilledInExportedWorkbook_IsSavedAndReadBack_NegativeCostRefused()
    {
        using var app = new OperationsApp();
        await app.AddWbStoreAsync(OperationsApp.Card(101, "2000000000011"));
        var costs = Costs(app);
        await costs.ReloadAsync();

        using var template = new MemoryStream();
        await costs.ExportTemplateAsync(template, costs.TemplateFileName);
        using var filled = new MemoryStream();
        using (var book = new XLWorkbook(template))
        {
            // Row 2 of the barcode sheet holds the single card: the nm id in column 1 and the
            // barcode in column 4.
            var sheet = book.Worksheet(CostsWorkbookService.BarcodeSheetName);
            Assert.Equal(("101", "2000000000011"), (sheet.Cell(2, 1).GetString(), sheet.Cell(2, 4).GetString()));
            // Column 7 of that row takes the cost, 450.
            sheet.Cell(2, 7).Value = 450;
            book.SaveAs(filled);
        }
        // SaveAs leaves the stream at its end, so it is rewound before the import reads it.
        filled.Position = 0;
        Assert.True(await costs.ImportFromWorkbookAsync(filled), costs.Status);
        // One card with one size gives one updated row.
        Assert.Equal("Обновлено строк: 1.", costs.ConsumeImportSummary());

        // A new view model shows that the cost was stored, not only held in memory.
        var reopened = Costs(app);
        await reopened.ReloadAsync();
        var size = Assert.Single(Assert.Single(reopened.BarcodeProducts).Barcodes);
        Assert.Equal(450, size.UnitCost);

        size.UnitCost = -5;
        // SaveAsync reports the refusal through Status rather than by throwing.
        await reopened.SaveAsync();
        Assert.Equal("Ошибка: Себестоимость: укажите неотрицательное число.", reopened.Status);
        // The stored text still has 450 for nm 101 and its barcode.
        Assert.Contains(";101;2000000000011;450", (await app.Preferences.LoadAsync()).UnitCostsText);
    }
}
