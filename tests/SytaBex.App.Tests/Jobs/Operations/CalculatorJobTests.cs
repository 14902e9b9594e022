using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.UnitEconomics;
using SelmeBex.Services;
using SelmeBex.Services.UnitEconomics;
using SelmeBex.ViewModels;

namespace SytaBex.App.Tests.Jobs.Operations;

[Collection(OperationsCollection.Name)]
public sealed class CalculatorJobTests
{
    /// <summary>
    /// CalculatorPage's three view models as App.xaml.cs builds them, driven as the page does:
    /// categories from the synced reference data set the commissions, the calculation is saved to
    /// the history, a second save under another name adds an entry, and opening the first on a new
    /// page restores both calculators' results.
    /// </summary>
    [Fact]
    public async Task CategoryCommissionsApplied_SavedCalculationReopensWithSameResults()
    {
        using var app = new OperationsApp();
        StoreCatalogService.SaveStore("oz-1", "Ozon", null, MarketplaceKind.Ozon, clientId: "7");
        var wbStore = StoreCatalogService.SaveStore("wb-1", "WB", null);
        await app.References.SaveWbCategoriesAsync(wbStore.Id, [new WbCategoryCommission
            { ParentName = "Одежда", SubjectId = 5, SubjectName = "Платья", FbwCommissionRate = 0.195m, FbsCommissionRate = 0.21m }], DateTimeOffset.UtcNow);
        await app.References.SaveOzonCategoriesAsync("oz-1", [new OzonCategoryCommission
            { DescriptionCategoryId = 9, TypeId = 3, Name = "Тестовые платья", FboCommissionRate = 0.17m, AcquiringRate = 0.015m }], DateTimeOffset.UtcNow);

        var (wb, ozon, history) = Page(app);
        await history.LoadAsync();
        await wb.LoadCategoriesAsync();
        await ozon.LoadCategoriesAsync();
        wb.SelectedCategory = Assert.Single(wb.Categories);
        ozon.SelectedCategory = Assert.Single(ozon.Categories);
        wb.ListPrice = 2400;
        Assert.Equal((19.5, 17, 1.5), (wb.CommissionPercent, ozon.CommissionPercent, ozon.AcquiringPercent));
        await history.SaveAsync(ozon.CaptureState(wb.CaptureState(new CalculatorSavedCalculation { Name = "Платье" })));
        // The page saves again with the opened entry's id: under another name that is a second entry.
        await history.SaveAsync(new CalculatorSavedCalculation { Id = history.OpenedCalculation!.Id, Name = "Пальто" });
        Assert.Equal(["Пальто", "Платье"], history.SavedCalculations.Select(entry => entry.Name).Order());
        Assert.Equal("Пальто", history.OpenedCalculation.Name);

        var (wb2, ozon2, history2) = Page(app);
        history2.CalculationApplyRequested += entry => { wb2.ApplyState(entry); ozon2.ApplyState(entry); };
        await history2.LoadAsync();
        Assert.NotEqual(wb.ProfitPerUnit, wb2.ProfitPerUnit);
        history2.Open(history2.SavedCalculations.Single(entry => entry.Name == "Платье"));

        Assert.Equal((wb.ProfitPerUnit, wb.Margin, wb.TotalWithholdings), (wb2.ProfitPerUnit, wb2.Margin, wb2.TotalWithholdings));
        Assert.Equal((ozon.ProfitPerUnit, ozon.Roi), (ozon2.ProfitPerUnit, ozon2.Roi));
        Assert.Equal((2400, 19.5, 17), (wb2.ListPrice, wb2.CommissionPercent, ozon2.CommissionPercent));
    }

    private static (WbUnitCalculatorViewModel, OzonUnitCalculatorViewModel, CalculatorHistoryViewModel) Page(OperationsApp app)
    {
        var database = new UnitEconomicsDatabaseService(app.Analytics, app.References);
        return (new WbUnitCalculatorViewModel(database, app.Preferences),
            new OzonUnitCalculatorViewModel(database, app.Preferences, new OzonCommissionTariffCatalog()),
            new CalculatorHistoryViewModel(app.Preferences));
    }
}
