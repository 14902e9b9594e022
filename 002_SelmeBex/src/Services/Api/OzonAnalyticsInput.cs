/*
 * Merges one month's analytics row, finance aggregate and the previously stored row for one SKU of
 * a store into an OzonProfitabilityInput. Build takes unit counts, the revenue split and every
 * deduction from the finance aggregate whenever one exists, and falls back to analytics otherwise.
 * Brand, category and photo come only from the previous row. Missing sources resolve to zero,
 * empty strings or an empty breakdown list.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Api;

public sealed record OzonAnalyticsInput(
    int Orders,
    int Units,
    int Returns,
    int Cancellations,
    decimal Revenue,
    string ProductName);

public static class OzonProfitabilityInputFactory
{
    public static OzonProfitabilityInput Build(
        StoreProfile store,
        OzonFinanceKey key,
        OzonAnalyticsInput? analytic,
        OzonFinanceAggregate? financial,
        OzonProfitabilityInput? previous = null)
    {
        // Заказная выручка остается канонической аналитической метрикой. Ozon не добавляет
        // агрегированные финансовые начисления на уровне товара, поэтому денежные удержания
        // берутся из финансового отчёта, а заказы и заказную выручку не дублируют.
        var orderRevenue = analytic?.Revenue ?? 0;
        // A finance aggregate alone switches buyouts, returns and cancellations to finance counts,
        // even when those counts are zero; analytics counts are used only when no aggregate
        // exists.
        var hasFinancialData = financial is not null;
        var buyouts = hasFinancialData
            ? financial!.SoldUnits
            : analytic?.Units ?? 0;
        var returns = hasFinancialData
            ? financial!.ReturnedUnits
            : analytic?.Returns ?? 0;
        var cancellations = hasFinancialData
            ? financial!.NotBuyoutUnits
            : analytic?.Cancellations ?? 0;
        // Without finance data, a negative analytics revenue such as -500 goes wholly to
        // ReturnRevenue (-500) with OrderRevenue 0, while RealizationAmount keeps -500. Orders and
        // OrderAmount fall back to the previous row only when analytics is absent.
        return new OzonProfitabilityInput
        {
            StoreId = store.Id,
            StoreName = store.Name,
            ProductId = key.Sku,
            ProductName = FirstNotEmpty(analytic?.ProductName, financial?.ProductName, previous?.ProductName, key.Sku == "__OZON_UNALLOCATED__" ? "Удержания Ozon без SKU" : ""),
            Article = FirstNotEmpty(previous?.Article, key.Sku),
            Brand = previous?.Brand ?? "",
            Category = previous?.Category ?? "",
            PhotoUrl = previous?.PhotoUrl ?? "",
            PeriodStart = new DateOnly(key.Year, key.Month, 1),
            Orders = analytic?.Orders ?? previous?.Orders ?? 0,
            Units = buyouts,
            Buyouts = buyouts,
            Returns = returns,
            Cancellations = cancellations,
            UtilizationUnits = financial?.UtilizationUnits ?? 0,
            UtilizationDeduction = financial?.UtilizationDeduction ?? 0,
            OrderAmount = analytic is not null ? orderRevenue : previous?.OrderAmount ?? 0,
            OrderRevenue = hasFinancialData ? financial!.OrderRevenue : Math.Max(0, orderRevenue),
            ReturnRevenue = hasFinancialData ? financial!.ReturnRevenue : Math.Min(0, orderRevenue),
            RealizationAmount = hasFinancialData ? financial!.RealizationAmount : orderRevenue,
            MarketplaceDiscount = financial?.MarketplaceDiscount ?? 0,
            Coinvestment = financial?.Coinvestment ?? 0,
            Commission = financial?.Commission ?? 0,
            Acquiring = financial?.Acquiring ?? 0,
            Logistics = financial?.Logistics ?? 0,
            DeliveryLogistics = financial?.DeliveryLogistics ?? 0,
            ReturnLogistics = financial?.ReturnLogistics ?? 0,
            Storage = financial?.Storage ?? 0,
            Advertising = financial?.Advertising ?? 0,
            OtherExpenses = financial?.OtherExpenses ?? 0,
            Compensation = financial?.Compensation ?? 0,
            CompensationWithPoints = financial?.CompensationWithPoints ?? 0,
            CompensationWithoutPoints = financial?.CompensationWithoutPoints ?? 0,
            Payout = financial?.Payout ?? 0,
            HasFinancialData = hasFinancialData,
            Breakdowns = financial?.Breakdowns.ToItems() ?? []
        };
    }

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, trimmed: ("  ", " Mug ")
    /// yields "Mug", and "" comes back when every value is blank.
    /// </summary>
    private static string FirstNotEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
}
