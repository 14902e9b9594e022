/*
 * Writes workbooks with the supply workbook writer, reads them back with the simple xlsx reader
 * and parses them with the costs workbook parser. One test checks that the generated product,
 * supply and expense templates read back into costs and expenses. The other checks that bad rows
 * and unrecognised workbooks are reported by sheet and row. RoundTrip is the shared path for both.
 */
using SelmeBex.Services;
using SelmeBex.Services.Profitability;

namespace SytaBex.App.Tests.Services.Data;

public sealed class CostsWorkbookRoundTripTests
{
    private static CostsWorkbookParseResult RoundTrip(IReadOnlyList<SupplyWorkbookService.WorkbookSheet> sheets)
    {
        using var stream = new MemoryStream();
        new SupplyWorkbookService().Write(stream, sheets);
        // The stream is rewound after writing so that the reader starts at the beginning of the
        // workbook.
        stream.Position = 0;
        return CostsWorkbookService.Parse(new SimpleXlsxTableReader().ReadSheets(stream));
    }

    [Fact]
    public void WrittenTemplates_ReadBackIntoCostsAndExpenses()
    {
        var result = RoundTrip([
            .. CostsWorkbookService.BuildProductSheets([
                new CostsWorkbookBarcodeRow(111, "Футболка", "42", "2000000000012", 350.5m, 40m, "Wildberries", "WB"),
                new CostsWorkbookBarcodeRow(111, "Футболка", "44", "2000000000029", 360m, 0m, "Wildberries", "WB"),
                new CostsWorkbookBarcodeRow(222, "Шорты", "S", "2000000000036", null, null, "Wildberries", "WB")]),
            .. CostsWorkbookService.BuildSupplySheets([
                new CostsWorkbookSupplyGoodRow(555, 111, "Футболка", "42", "2000000000012", 10, 300m, 25m)]),
            .. CostsWorkbookService.BuildExpenseSheets(
                [new CostsWorkbookExpenseRow(2025, 3, "A-1", "Реклама", 1234.5m, "WB", 2, "srid-1"),
                 new CostsWorkbookExpenseRow(2025, 4, "", "Аренда", 5000m)],
                CostsWorkbookService.ExpenseYearOptions(2025, []), ["Реклама", "Аренда"])]);

        Assert.Empty(result.Errors);
        // The marketplace columns read back empty, and a fulfilment cost of 0 reads back as null
        // while 40 is kept.
        Assert.Equal([
            new CostsWorkbookBarcodeRow(111, "Футболка", "42", "2000000000012", 350.5m, 40m, "", ""),
            new CostsWorkbookBarcodeRow(111, "Футболка", "44", "2000000000029", 360m, null, "", "")], result.Data.BarcodeCosts);
        // A barcode without a cost is left for the user, not an error.
        Assert.Equal("2000000000036", Assert.Single(result.Skipped).Barcode);
        // The supply row keeps the supply id, article, barcode and both amounts, but drops the
        // name and size.
        Assert.Equal([new CostsWorkbookSupplyRow(555, 111, "2000000000012", 300m, 25m)], result.Data.SupplyCosts);
        // The hidden lists sheet is not read as expenses; an empty buyout cell reads as zero.
        Assert.Equal([
            new CostsWorkbookExpenseRow(2025, 3, "A-1", "Реклама", 1234.5m, "WB", 2, "srid-1"),
            new CostsWorkbookExpenseRow(2025, 4, "", "Аренда", 5000m)], result.Data.ExternalExpenses);
        // The product templates fill barcode costs, never average costs.
        Assert.Empty(result.Data.AverageCosts);
    }

    [Fact]
    public void BadRowsAndForeignWorkbooks_AreReportedWithSheetAndRow()
    {
        var result = RoundTrip([
            new("Себестоимость", ["Артикул WB", "Название", "Себестоимость", "Фулфилмент"],
                [["123", "Свитер", "1 234,50", ""], ["abc", "Без артикула", "10", ""], ["456", "Дорогой", "-5", ""]]),
            new("Внешние расходы", ["Год", "Месяц", "Сумма"], [[2025, "март", 100], [2019, 1, 100], [2025, 13, 100]])]);

        Assert.Equal([new CostsWorkbookAverageRow(123, "Свитер", 1234.50m, 0m)], result.Data.AverageCosts);
        Assert.Equal(3, Assert.Single(result.Data.ExternalExpenses).Month);
        // The header is row 1 and data starts at row 2, so each sheet's second and third data rows
        // are reported as rows 3 and 4.
        Assert.Equal([("Себестоимость", 3), ("Себестоимость", 4), ("Внешние расходы", 3), ("Внешние расходы", 4)],
            result.Errors.Select(error => (error.Sheet, error.Row)));

        var foreign = RoundTrip([new("Лист", ["Дата", "Комментарий"], [["01.01.2025", "нет"]])]);
        // A workbook with no recognised sheet yields one error with an empty sheet name and row 0.
        Assert.Equal(("", 0), (Assert.Single(foreign.Errors).Sheet, foreign.Errors[0].Row));
    }
}
