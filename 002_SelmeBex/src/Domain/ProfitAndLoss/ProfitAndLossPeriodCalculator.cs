/*
 * Builds one profit-and-loss period from per-product marketplace metrics and store-level external
 * expenses, and turns a current and previous period into a statement. Calculate runs the dashboard
 * calculator twice: once over all products for the base metrics, and once over non-Ozon products
 * only. It then replaces the marketplace-specific fields with those Wildberries-side figures plus
 * Ozon sums read straight from the product fields. Tax is worked out per store, using settings
 * from the caller's resolver. Statement hands both periods to ProfitAndLossCalculator and passes
 * the result through OzonProfitAndLossMissingValues.Apply.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Domain.ProfitAndLoss;

public static class ProfitAndLossPeriodCalculator
{
    /// <summary>
    /// This overload uses no external expenses. It builds settings that set only TaxRate from the
    /// resolver, so every other setting keeps its ProfitabilitySettings initial value.
    /// </summary>
    public static ProfitAndLossPeriod Calculate(
        IReadOnlyCollection<MarketplaceProductMetric> products,
        Func<string, decimal> resolveTaxRate,
        int periodDays = 1)
    {
        // The resolver is checked here because the lambda below calls it only later, once per
        // store.
        ArgumentNullException.ThrowIfNull(resolveTaxRate);
        return Calculate(products, Array.Empty<ProfitAndLossStoreExpense>(), storeId => new ProfitabilitySettings { TaxRate = resolveTaxRate(storeId) }, periodDays);
    }

    public static ProfitAndLossPeriod Calculate(
        IReadOnlyCollection<MarketplaceProductMetric> products,
        IReadOnlyCollection<ProfitAndLossStoreExpense> expenses,
        Func<string, ProfitabilitySettings> resolveSettings,
        int periodDays = 1)
    {
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(expenses);
        ArgumentNullException.ThrowIfNull(resolveSettings);
        // Gets current-period dashboard metrics with an empty previous set and the caller's
        // periodDays. Only Current is used.
        var current = MarketplaceDashboardCalculator.Calculate(products, Array.Empty<MarketplaceProductMetric>(), null, periodDays).Current;
        // Covers non-Ozon products with a period of 1 day. Only its units, discount, deduction and
        // compensation fields are read below.
        var wildberriesOnly = MarketplaceDashboardCalculator.Calculate(products.Where(product => product.Marketplace != MarketplaceKind.Ozon).ToArray(), Array.Empty<MarketplaceProductMetric>(), null, 1).Current;
        var ozonProducts = products.Where(product => product.Marketplace == MarketplaceKind.Ozon).ToArray();
        // Stores are the case-insensitive union of store ids from products and expenses, so a
        // store with expenses but no products still gets taxed. Each store becomes a (TaxBase,
        // Usn, Tax) tuple.
        var stores = products.Select(product => product.StoreId)
            .Concat(expenses.Select(expense => expense.StoreId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(storeId =>
            {
                var storeProducts = products.Where(product => string.Equals(product.StoreId, storeId, StringComparison.OrdinalIgnoreCase)).ToArray();
                var storeExpenses = expenses.Where(expense => string.Equals(expense.StoreId, storeId, StringComparison.OrdinalIgnoreCase)).ToArray();
                var settings = resolveSettings(storeId);
                // In IncomeMinusExpenses mode, that store's external expenses reduce the base. For
                // example, a TaxBase of 1000, expenses of 200 and a rate of 0.15 give an Usn of
                // 800 × 0.15 = 120.
                var taxedIncome = storeProducts.Sum(product => product.TaxBase) - (settings.TaxMode == TaxCalculationMode.IncomeMinusExpenses ? storeExpenses.Sum(expense => expense.Amount) : 0m);
                var vatAmount = storeProducts.Sum(product => product.Vat);
                // The store's marketplace comes from its first product, else its first expense,
                // else Wildberries.
                var marketplace = storeProducts.FirstOrDefault()?.Marketplace ?? storeExpenses.FirstOrDefault()?.Marketplace ?? MarketplaceKind.Wildberries;
                var taxRate = settings.TaxRate;
                // Only the rate is clamped at zero, so a negative taxedIncome still gives a
                // negative usn here.
                var usn = taxedIncome * Math.Max(0m, taxRate);
                if (marketplace == MarketplaceKind.Ozon)
                {
                    // For Ozon no minimum tax applies. Usn may stay negative, and only the
                    // combined VAT + Usn is floored at zero.
                    return (TaxBase: taxedIncome, Usn: usn, Tax: Math.Max(0m, vatAmount + usn));
                }

                // On other marketplaces the USN itself is floored at zero before VAT is added.
                var calculatedUsn = Math.Max(0m, usn);
                if (marketplace != MarketplaceKind.Ozon && settings.TaxMode == TaxCalculationMode.IncomeMinusExpenses)
                {
                    var minimumTaxBase = storeProducts.Sum(product => product.RealizationAmount) - vatAmount;
                    // Minimum tax is (realization − VAT) × MinimumTaxRate, and the larger amount
                    // wins. For example, 10000 − 1000 at 0.01 gives 90, so an usn of 120 stays
                    // 120.
                    calculatedUsn = Math.Max(calculatedUsn, minimumTaxBase * Math.Max(0m, settings.MinimumTaxRate));
                }

                return (TaxBase: taxedIncome, Usn: calculatedUsn, Tax: vatAmount + calculatedUsn);
            })
            .ToArray();
        var storeTax = stores.Sum(store => store.Tax);
        var externalExpenses = expenses.Sum(expense => expense.Amount);
        // Own expenses combine the dashboard's own expenses with every external expense, whatever
        // its store.
        var ownExpenses = current.OwnExpenses + externalExpenses;
        return new ProfitAndLossPeriod
        {
            Metrics = current with
            {
                SalesUnits = (wildberriesOnly.SalesUnits + ozonProducts.Sum(product => product.SalesUnits)),
                CompensationUnits = (wildberriesOnly.CompensationUnits + ozonProducts.Sum(product => product.UtilizationUnits)),
                MarketplaceDiscount = wildberriesOnly.MarketplaceDiscount + ozonProducts.Sum(product => product.MarketplaceDiscount),
                Deductions = wildberriesOnly.Deductions + ozonProducts.Sum(product => product.OtherExpenses + product.Advertising + product.Compensation),
                OtherWbDeductions = wildberriesOnly.OtherWbDeductions + ozonProducts.Sum(product => product.OtherExpenses + product.Compensation - product.UtilizationDeduction),
                ExternalExpenses = current.ExternalExpenses + externalExpenses,
                OwnExpenses = ownExpenses,
                Advertising = current.Advertising + expenses.Where(expense => expense.IsAdvertising).Sum(expense => expense.Amount),
                TaxBase = stores.Sum(store => store.TaxBase),
                Usn = stores.Sum(store => store.Usn),
                Tax = storeTax,
                Profit = current.Payout - current.CostOfGoods - ownExpenses - storeTax
            },
            // Ozon advertising is part of the Ozon marketplace expense family.
            // Keep it in Расходы на МП rather than adding a separate advertising row.
            OzonAdvertising = ozonProducts.Sum(product => product.Advertising),
            HasOzonCostError = ozonProducts.Any(product => product.HasFinancialData && !product.HasUnitCost),
            HasOzonTaxError = ozonProducts.Any(product => product.HasFinancialData && !product.HasUnitCost && resolveSettings(product.StoreId).TaxMode == TaxCalculationMode.IncomeMinusExpenses),
            WbDefectCompensation = wildberriesOnly.DefectCompensation,
            WbDamageCompensation = wildberriesOnly.DamageCompensation
        };
    }

    /// <summary>
    /// Both periods must come from Calculate. Their Ozon advertising and Wildberries defect and
    /// damage compensation travel beside the metrics into the statement.
    /// </summary>
    public static ProfitAndLossStatement Statement(ProfitAndLossPeriod current, ProfitAndLossPeriod previous)
    {
        return OzonProfitAndLossMissingValues.Apply(
            ProfitAndLossCalculator.Calculate(
                current.Metrics,
                previous.Metrics,
                current.OzonAdvertising,
                previous.OzonAdvertising,
                current.WbDefectCompensation,
                previous.WbDefectCompensation,
                current.WbDamageCompensation,
                previous.WbDamageCompensation),
            current,
            previous);
    }
}
