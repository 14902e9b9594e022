/*
 * Lists every metric key a formula may use, with its display name and unit, and fills those keys
 * with values derived from a profitability report's totals. Empty builds a case-insensitive
 * dictionary with one entry per distinct key, each set to a given value. FromReport starts from
 * that dictionary with zeros and overwrites the keys it can derive. Keys it never sets, such as
 * the advertising, stock and funnel ones, stay 0. The result fits
 * MetricExpressionEvaluator.Evaluate as its variable map.
 */
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Domain.Insights;

/// <summary>
/// Key is the identifier written in formulas; Unit falls back to Number when a catalog entry omits
/// it.
/// </summary>
public sealed record MetricVariableDescriptor(string Key, string Name, MetricUnit Unit = MetricUnit.Number);

public static class MetricVariableCatalog
{
    /// <summary>
    /// Several entries describe the same underlying total under different keys, for example revenue
    /// and realisation; FromReport gives such synonyms equal values.
    /// </summary>
    public static IReadOnlyList<MetricVariableDescriptor> All { get; } =
    [
        new("averagePriceAfterSPP", "Средняя цена после СПП", MetricUnit.Rubles),
        new("averagePriceBeforeSPP", "Средняя цена до СПП", MetricUnit.Rubles),
        new("realisation", "Реализация", MetricUnit.Rubles),
        new("sales", "Продажи", MetricUnit.Pieces),
        new("toTransfer", "К перечислению", MetricUnit.Rubles),
        new("returns", "Возвраты", MetricUnit.Pieces),
        new("costOfSales", "Себестоимость продаж", MetricUnit.Rubles),
        new("fines", "Штрафы", MetricUnit.Rubles),
        new("compensationForSubstitutedGoods", "Компенсация подменённого товара", MetricUnit.Rubles),
        new("reimbursementOfTransportationCosts", "Возмещение перевозки", MetricUnit.Rubles),
        new("paymentForMarriageAndLostGoods", "Оплата брака и утраченного товара", MetricUnit.Rubles),
        new("averageLogisticsCost", "Средняя логистика на единицу", MetricUnit.Rubles),
        new("logistics", "Логистика", MetricUnit.Rubles),
        new("storage", "Хранение", MetricUnit.Rubles),
        new("rejectionsAndReturns", "Отказы и возвраты", MetricUnit.Pieces),
        new("totalSales", "Сумма продаж", MetricUnit.Rubles),
        new("averageRedemption", "Средний процент выкупа", MetricUnit.Percent),
        new("averageProfitPerPiece", "Средняя прибыль на единицу", MetricUnit.Rubles),
        new("tax", "Налог", MetricUnit.Rubles),
        new("profit", "Прибыль", MetricUnit.Rubles),
        new("profitWithoutExpense", "Прибыль без внешних расходов", MetricUnit.Rubles),
        new("roi", "ROI", MetricUnit.Percent),
        new("marginality", "Маржинальность", MetricUnit.Percent),
        new("advertisingExpense", "Расходы на рекламу", MetricUnit.Rubles),
        new("advertisingExpenseBonus", "Бонусные расходы на рекламу", MetricUnit.Rubles),
        new("advertisingExpenseSum", "Все расходы на рекламу", MetricUnit.Rubles),
        new("drr", "ДРР", MetricUnit.Percent),
        new("drrBonus", "ДРР бонусами", MetricUnit.Percent),
        new("drrSum", "Общий ДРР", MetricUnit.Percent),
        new("drrz", "ДРР по заказам", MetricUnit.Percent),
        new("acceptanceSum", "Платная приёмка", MetricUnit.Rubles),
        new("otherDeduction", "Прочие удержания", MetricUnit.Rubles),
        new("expense", "Все расходы", MetricUnit.Rubles),
        new("orders", "Заказы", MetricUnit.Rubles),
        new("ordersCount", "Количество заказов", MetricUnit.Pieces),
        new("commission", "Комиссия маркетплейса", MetricUnit.Rubles),
        new("compensation", "Компенсации", MetricUnit.Rubles),
        new("totalPaid", "Итого выплачено", MetricUnit.Rubles),
        new("commissionAcquiring", "Эквайринг", MetricUnit.Rubles),
        new("mpDiscount", "Скидка маркетплейса", MetricUnit.Rubles),
        new("nominalCommission", "Номинальная комиссия", MetricUnit.Rubles),
        new("refunds", "Возвраты в рублях", MetricUnit.Rubles),
        new("stockBalance", "Остатки всего", MetricUnit.Pieces),
        new("stockBalanceInWh", "Остатки на складах", MetricUnit.Pieces),
        new("stockBalanceInWayToClient", "В пути к клиенту", MetricUnit.Pieces),
        new("stockBalanceInWayFromClient", "В пути от клиента", MetricUnit.Pieces),
        new("capitalizationByPrice", "Капитализация по цене", MetricUnit.Rubles),
        new("capitalizationByCost", "Капитализация по себестоимости", MetricUnit.Rubles),
        new("daysCount", "Количество дней", MetricUnit.Pieces),
        new("order_sum", "Сумма заказов", MetricUnit.Rubles),
        new("buyouts", "Выкупы", MetricUnit.Pieces),
        new("buyout_sum", "Сумма выкупов", MetricUnit.Rubles),
        new("opens", "Переходы в карточку", MetricUnit.Pieces),
        new("carts", "Добавления в корзину", MetricUnit.Pieces),
        new("wishlists", "Добавления в избранное", MetricUnit.Pieces),
        new("stock", "Остаток", MetricUnit.Pieces),
        new("price", "Цена до скидок", MetricUnit.Rubles),
        new("discount_price", "Цена со скидкой", MetricUnit.Rubles),
        new("spp", "СПП", MetricUnit.Percent),
        new("open_to_cart", "Конверсия карточка → корзина", MetricUnit.Percent),
        new("cart_to_order", "Конверсия корзина → заказ", MetricUnit.Percent),
        new("buyout_rate", "Процент выкупа", MetricUnit.Percent),
        new("revenue", "Выручка", MetricUnit.Rubles),
        new("cost", "Себестоимость", MetricUnit.Rubles),
        new("margin", "Маржинальность (старое имя)", MetricUnit.Percent),
    ];

    /// <summary>
    /// Distinct runs with the same ignore-case comparer first because ToDictionary throws on keys
    /// that collide under that comparer. Lookups are then case-insensitive, so ROI and roi reach
    /// one entry.
    /// </summary>
    public static Dictionary<string, decimal> Empty(decimal value = 0m) =>
        All.Select(x => x.Key).Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(x => x, _ => value,
            StringComparer.OrdinalIgnoreCase);

    // Переменные формулы считаются из той же модели прибыли, что и отчёт.
    public static Dictionary<string, decimal> FromReport(
        ProfitabilityReport report,
        DateOnly? from = null,
        DateOnly? to = null)
    {
        var totals = report.Totals;
        var values = Empty();
        // NetUnits serves as the sold count for every per-unit average below. customerUnits adds
        // sold and returned units and feeds ordersCount.
        var soldUnits = totals.NetUnits;
        var customerUnits = totals.SoldUnits + totals.ReturnedUnits;
        // Total expense combines four totals and feeds only the expense key.
        var expense = totals.CostOfGoods + totals.WbDeductions + totals.Tax + totals.ExternalExpenses;

        // The day count is inclusive when both bounds are given and ordered, so days 1 to 7 give
        // 7. Otherwise it falls back to seven days per weekly trend point, and to 1 when the trend
        // is empty, so it is never 0.
        var days = from is not null && to is not null && to >= from
            ? to.Value.DayNumber - from.Value.DayNumber + 1
            : Math.Max(1, report.WeeklyTrend.Count * 7);

        values["averagePriceAfterSPP"] = totals.AverageCheck;
        // Per-unit values return 0 when no net units were sold instead of dividing by zero; with
        // revenue 9000, an SPP amount of 1000 and 10 net units, the price before SPP is 1000.
        values["averagePriceBeforeSPP"] = soldUnits == 0 ? 0 : (totals.Revenue + totals.SppAmount) / soldUnits;
        values["realisation"] = totals.Revenue;
        values["sales"] = soldUnits;
        values["toTransfer"] = totals.PaymentToAccount;
        values["returns"] = totals.ReturnedUnits;
        values["costOfSales"] = totals.CostOfGoods;
        values["fines"] = totals.Penalties;
        values["averageLogisticsCost"] = soldUnits == 0 ? 0 : totals.Logistics / soldUnits;
        values["logistics"] = totals.Logistics;
        values["storage"] = totals.Storage;
        // rejectionsAndReturns and returns both take the returned unit count.
        values["rejectionsAndReturns"] = totals.ReturnedUnits;
        values["totalSales"] = totals.Revenue;
        values["averageRedemption"] = totals.BuyoutRate;
        values["averageProfitPerPiece"] = soldUnits == 0 ? 0 : totals.Profit / soldUnits;
        values["tax"] = totals.Tax;
        values["profit"] = totals.Profit;
        // Adds external expenses back to profit, so a profit of 5000 with 1200 of external
        // expenses gives 6200.
        values["profitWithoutExpense"] = totals.Profit + totals.ExternalExpenses;
        values["roi"] = totals.Roi;
        values["marginality"] = totals.Margin;
        values["acceptanceSum"] = totals.Acceptance;
        values["otherDeduction"] = totals.Deductions;
        values["expense"] = expense;
        // orders is set to revenue, so it always equals realisation, totalSales, order_sum,
        // buyout_sum and revenue.
        values["orders"] = totals.Revenue;
        values["ordersCount"] = customerUnits;
        values["commission"] = totals.Commission;
        values["totalPaid"] = totals.PaymentToAccount;
        values["commissionAcquiring"] = totals.Acquiring;
        values["mpDiscount"] = totals.SppAmount;
        // Returned money is estimated as returned units times the average check, so 3 returns at
        // an average check of 500 give 1500.
        values["refunds"] = totals.ReturnedUnits * totals.AverageCheck;
        values["daysCount"] = days;

        // Синонимы для формул, использующих другие имена показателей.
        values["order_sum"] = totals.Revenue;
        // buyouts uses SoldUnits, unlike sales, which uses NetUnits.
        values["buyouts"] = totals.SoldUnits;
        values["buyout_sum"] = totals.Revenue;
        values["spp"] = totals.SppRate;
        values["buyout_rate"] = totals.BuyoutRate;
        values["revenue"] = totals.Revenue;
        values["cost"] = totals.CostOfGoods;
        values["margin"] = totals.Margin;
        return values;
    }
}
