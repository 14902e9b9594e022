/*
 * Tests the self-buyout totals. SRID matching ignores case. Expenses in another category, or with
 * an empty SRID, get no key. Returns subtract from sales. An SRID with no realization rows still
 * gets its expense amount. The input records keep their retail amounts.
 */
using SelmeBex.Domain.Profitability;

namespace SytaBex.App.Tests.Domain;

public sealed class WbSelfBuyoutCalculatorTests
{
    [Fact]
    public void Totals_MatchesExpensesToSridWithoutChangingRealization()
    {
        var records = new[]
        {
            Row("sale-a", 1000m),
            Row("sale-b", 300m),
        };
        var expenses = new[]
        {
            Expense("self-a", 150m, "SALE-A"),
            Expense("self-b", 50m, "sale-b"),
            Expense("manual", 25m, "sale-b", "Реклама"),
            Expense("manual-without-link", 75m, string.Empty),
        };

        var totals = WbSelfBuyoutCalculator.Totals(records, expenses);

        Assert.Equal(1000m, Assert.Single(records.Where(row => row.Srid == "sale-a")).RetailAmount);
        // Net sales of 1000 for sale-a plus the 150 expense give 1150. The key keeps the expense's
        // casing, SALE-A.
        Assert.Equal(1150m, totals["SALE-A"]);
        // 300 plus 50 gives 350; the 25 advertising entry on the same SRID is expected to be left
        // out.
        Assert.Equal(350m, totals["sale-b"]);
        Assert.False(totals.ContainsKey("manual"));
        Assert.False(totals.ContainsKey(string.Empty));
    }

    [Fact]
    public void Totals_ReturnReduceOriginalRetailAmountInsteadOfIncreasingThem()
    {
        var records = new[]
        {
            Row("sale", 1000m),
            Row("sale", 300m, "Возврат"),
        };
        var expenses = new[] { Expense("self-return", 50m, "sale") };

        var totals = WbSelfBuyoutCalculator.Totals(records, expenses);

        // A 1000 sale minus a 300 return gives 700, and adding the 50 expense makes 750.
        Assert.Equal(750m, totals["sale"]);
        Assert.Equal(1000m, records.Single(row => row.DocTypeName == "Продажа").RetailAmount);
        Assert.Equal(300m, records.Single(row => row.DocTypeName == "Возврат").RetailAmount);
    }

    [Fact]
    public void Totals_SelfBuyoutWithoutMatchingSaleStillHasExplicitProfitabilityTotal()
    {
        var totals = WbSelfBuyoutCalculator.Totals(
            [Row("sale", 1000m)],
            [Expense("returned-self-buyout", 200m, "return-srid")]);

        // No realization row shares this SRID, so the total is the 200 expense alone, and an SRID
        // with no expense gets no key.
        Assert.Equal(200m, totals["return-srid"]);
        Assert.DoesNotContain("sale", totals.Keys);
    }

    /// <summary>
    /// Defaults to a sale document, so the row counts positively toward the totals.
    /// </summary>
    private static RealizationRecord Row(string srid, decimal retailAmount, string docType = "Продажа") =>
        new() { Srid = srid, RetailAmount = retailAmount, DocTypeName = docType };

    /// <summary>
    /// Defaults to the self-buyout category of one WB store; the id only names the entry in the test.
    /// </summary>
    private static ExternalExpenseEntry Expense(
        string id,
        decimal amount,
        string srid,
        string category = ExternalExpenseCategories.SelfBuyouts)
    {
        _ = id;
        return new ExternalExpenseEntry
        {
            Year = 2026,
            Month = 4,
            StoreIds = ["wb"],
            Amount = amount,
            Category = category,
            WbSelfBuyoutSrid = srid,
        };
    }
}
