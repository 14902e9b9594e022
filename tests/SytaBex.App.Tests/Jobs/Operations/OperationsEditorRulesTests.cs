/*
 * Checks the input rules of three editors, each over a fresh OperationsApp with one WB card:
 * external expenses on the costs page, the campaign budget deposit dialog, and the supply workbook
 * page. Each test walks through refused inputs and checks the exact message. It also checks that
 * nothing reached preferences, HTTP or the file, then supplies the missing piece and checks that
 * the editor accepts.
 */
using System.Net;
using SelmeBex.ViewModels;
using SytaBex.App.Tests.TestSupport;

namespace SytaBex.App.Tests.Jobs.Operations;

/// <summary>The editors' own checks on the operations pages: what they refuse, and that a refusal saves or sends nothing.</summary>
[Collection(OperationsCollection.Name)]
public sealed class OperationsEditorRulesTests
{
    [Fact]
    public async Task ExternalExpense_NegativeAmountOldYearAndIncompleteSelfBuyoutRefused()
    {
        using var app = new OperationsApp();
        await app.AddWbStoreAsync(OperationsApp.Card(101, "2000000000011"));
        var costs = CostsJobTests.Costs(app);
        await costs.ReloadAsync();
        costs.AddExternalExpense();
        var expense = Assert.Single(costs.ExternalExpenses);
        // Status is empty after a successful save, which the last check relies on.
        async Task<string> SaveAsync() { await costs.SaveAsync(); return costs.Status; }

        expense.Category = "Аренда";
        expense.Amount = -100;
        Assert.Equal("Ошибка: Сумма внешнего расхода: укажите неотрицательное число.", await SaveAsync());
        (expense.Amount, expense.Year) = (5000, 2019);
        Assert.Equal("Ошибка: Год внешнего расхода должен быть от 2020 до 9999.", await SaveAsync());
        (expense.Year, expense.MonthIndex, expense.Category) = (2025, 2, "Самовыкупы");
        Assert.Equal("Ошибка: Для самовыкупа выберите один товар WB или Ozon из каталога магазина.", await SaveAsync());
        costs.BeginArticleSelection(expense);
        // The only option is card 101.
        Assert.Single(costs.ExpenseArticleOptions).IsSelected = true;
        costs.ApplyArticleSelection();
        Assert.Equal("Ошибка: Количество самовыкупов должен быть положительным целым числом.", await SaveAsync());
        // None of the refused saves wrote anything.
        Assert.Equal("", (await app.Preferences.LoadAsync()).ExternalExpensesText);

        expense.SelfBuyoutUnits = 3;
        Assert.Equal("", await SaveAsync());
        // The saved line carries the year, MonthIndex 2 as 3, vendor code ART-101, the category,
        // store wb-1 and the 3 units.
        Assert.Equal("2025;3;ART-101;Самовыкупы;0;wb-1;3", (await app.Preferences.LoadAsync()).ExternalExpensesText);
    }

    /// <summary>
    /// Whole positive rubles only; a refusal by WB leaves the form open for another try, an
    /// unconfirmed charge locks it so the same deposit is not sent twice.
    /// </summary>
    [Fact]
    public async Task BudgetDeposit_AmountAndSourceChecked_UnconfirmedChargeLocksForm()
    {
        // answer is captured by the lambda below, so assigning it again later changes what the
        // stub returns.
        var answer = StubHttpHandler.Json("""{"error":"Недостаточно средств на счёте"}""", HttpStatusCode.BadRequest);
        using var app = new OperationsApp(_ => answer);
        await app.AddWbStoreAsync(OperationsApp.Card(101, "2000000000011"));
        var deposit = new WbCampaignBudgetDepositViewModel(app.Budgets(), "wb-1", 77, "Платья", "Магазин WB", "нет данных");

        // A fractional, a zero and a negative amount all get the same message.
        foreach (var amount in new[] { "1500,50", "0", "-5" })
        {
            deposit.AmountText = amount;
            Assert.False(await deposit.SubmitAsync());
            Assert.Equal("Введите положительную сумму в целых рублях, без копеек.", deposit.Error);
        }
        (deposit.AmountText, deposit.SourceIndex) = ("1 500", 3);
        Assert.False(await deposit.SubmitAsync());
        Assert.Equal("Выберите источник списания.", deposit.Error);
        // None of the refusals so far sent a request.
        Assert.Empty(app.Http.Requests);

        deposit.SourceIndex = 1;
        Assert.False(await deposit.SubmitAsync());
        // WB's 400 answer with an error text is shown, and the form stays open for another try.
        Assert.StartsWith("Не хватает средств", deposit.Error);
        Assert.True(deposit.CanSubmit);
        answer = StubHttpHandler.Json("{}");
        // An empty answer confirms nothing: the submit fails, and both submitting and editing
        // lock.
        Assert.False(await deposit.SubmitAsync());
        Assert.False(deposit.CanSubmit || deposit.CanEdit);
        // Only the refused request and the unconfirmed one were sent.
        Assert.Equal(2, app.Http.Requests.Count);
    }

    [Fact]
    public async Task SupplyWorkbook_NeedsASheetAndASelectedPositiveQuantity()
    {
        using var app = new OperationsApp();
        await app.AddWbStoreAsync(OperationsApp.Card(101, "2000000000011"));
        var (supply, _) = await SupplyJobTests.LoadedPageAsync(app);
        var row = Assert.Single(supply.Items);

        // A selected row with a quantity of 0 still blocks creation.
        supply.EditQuantities(() => row.IsSelected = true);
        Assert.Equal("Выберите товары, у которых «К поставке» больше нуля.", supply.CreateBlockMessage);
        supply.EditQuantities(() => row.QuantityToSupply = 5);
        (supply.IncludeFulfillment, supply.IncludeBuyer) = (false, false);
        Assert.Equal("Отметьте хотя бы один лист.", supply.CreateBlockMessage);
        var file = Path.Combine(app.Data.RootDirectory, "поставка.xlsx");
        await supply.CreateWorkbookAsync(file);
        Assert.Equal("Выберите строки с количеством больше нуля и хотя бы один лист Excel.", supply.Status);
        // The refused create leaves no file and no path.
        Assert.False(File.Exists(file) || supply.LastWorkbookPath is not null);

        supply.IncludeBuyer = true;
        Assert.True(supply.CanCreate);
    }
}
