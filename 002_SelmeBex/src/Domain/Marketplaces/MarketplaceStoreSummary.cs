/*
 * Holds one store's sales and financial totals and turns them into display strings formatted for
 * the current culture, with the ruble sign appended to money values. Availability flags decide
 * whether each figure is shown, falls back to a dash, or shows the "нет цены" marker. The two
 * workbook error flags are left out of JSON serialization.
 */
namespace SelmeBex.Domain.Marketplaces;

using System.Globalization;
using System.Text.Json.Serialization;

public sealed record MarketplaceStoreSummary
{
    /// <summary>
    /// Checked before any availability flag by the profit and cost text, so it overrides
    /// profitability data for both.
    /// </summary>
    [JsonIgnore]
    public bool HasWorkbookCostError { get; init; }

    [JsonIgnore]
    public bool HasWorkbookTaxError { get; init; }

    public required StoreProfile Store { get; init; }

    public int Products { get; init; }

    public int Orders { get; init; }

    public int Units { get; init; }

    public int Buyouts { get; init; }

    public int Returns { get; init; }

    public int Cancellations { get; init; }

    public decimal Revenue { get; init; }

    public decimal MarketplaceExpenses { get; init; }

    public decimal ProfitBeforeCostAndTax { get; init; }

    public decimal Payout { get; init; }

    public decimal CostOfGoods { get; init; }

    public decimal OwnExpenses { get; init; }

    public decimal Tax { get; init; }

    public decimal Profit { get; init; }

    public bool HasFinancialData { get; init; }

    public bool HasProfitabilityData { get; init; }

    public int MissingCostProducts { get; init; }

    public string Error { get; init; } = "";

    public string StoreName => Store.Name;

    public string MarketplaceText => Store.MarketplaceText;

    public string ProductsText => Products.ToString("N0", CultureInfo.CurrentCulture);

    public string OrdersText => Orders.ToString("N0", CultureInfo.CurrentCulture);

    public string UnitsText => Units.ToString("N0", CultureInfo.CurrentCulture);

    public string RevenueText => Revenue.ToString("N2", CultureInfo.CurrentCulture) + " ₽";

    public string ExpensesText => HasFinancialData ? MarketplaceExpenses.ToString("N2", CultureInfo.CurrentCulture) + " ₽" : "—";

    public string PayoutText => HasFinancialData ? Payout.ToString("N2", CultureInfo.CurrentCulture) + " ₽" : "—";

    /// <summary>
    /// Falls through three tiers: the workbook cost marker, then net profit when profitability data
    /// exists, then profit before cost and tax when only financial data exists, and otherwise a
    /// dash.
    /// </summary>
    public string ProfitText => HasWorkbookCostError
        ? "нет цены"
        : HasProfitabilityData
            ? Profit.ToString("N2", CultureInfo.CurrentCulture) + " ₽"
            : HasFinancialData
                ? ProfitBeforeCostAndTax.ToString("N2", CultureInfo.CurrentCulture) + " ₽"
                : "—";

    public string CostText => HasWorkbookCostError
        ? "нет цены"
        : HasProfitabilityData
            ? CostOfGoods.ToString("N2", CultureInfo.CurrentCulture) + " ₽"
            : "—";

    public string TaxText => HasWorkbookTaxError
        ? "нет цены"
        : HasProfitabilityData
            ? Tax.ToString("N2", CultureInfo.CurrentCulture) + " ₽"
            : "—";

    public string OwnExpensesText => HasProfitabilityData
        ? OwnExpenses.ToString("N2", CultureInfo.CurrentCulture) + " ₽"
        : "—";

    /// <summary>
    /// Zero or negative orders give a dash, which avoids division by zero; for example, 45 buyouts
    /// of 60 orders gives 0.75, shown with one decimal as 75.0% in en-US.
    /// </summary>
    public string BuyoutRateText => Orders <= 0
        ? "—"
        : ((decimal)Buyouts / Orders).ToString("P1", CultureInfo.CurrentCulture);

    /// <summary>
    /// A non-blank Error replaces the status entirely; otherwise the missing-cost count is appended
    /// only when it is positive.
    /// </summary>
    public string StatusText => string.IsNullOrWhiteSpace(Error)
        ? MissingCostProducts <= 0
            ? "Данные загружены"
            : $"Данные загружены · без себестоимости: {MissingCostProducts:N0}"
        : Error;
}
