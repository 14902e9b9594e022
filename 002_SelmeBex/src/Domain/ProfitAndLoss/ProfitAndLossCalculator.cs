/*
 * Builds a profit and loss statement that sets a current period's dashboard metrics beside a
 * previous period's, and first reconciles the stored USN, tax and profit totals.
 * NormalizeExcelTotals and CalculateUsn produce a USN figure, either from the aggregate tax base
 * or store by store, and write Usn, Tax and Profit into a record copy. Calculate then reads those
 * fields along with payout, cost, expenses and marketplace deductions to build one value per
 * metric in a fixed order. Money rows carry a share of revenue and missing-workbook flags, while
 * Percent rows hold bare ratios. Every ratio goes through Divide, so a zero denominator yields 0
 * instead of throwing.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Domain.ProfitAndLoss;

/// <summary>
/// Calculates a side-by-side profit and loss statement for two dashboard periods.
/// </summary>
public static class ProfitAndLossCalculator
{
    /// <summary>
    /// Recomputes USN from the tax base and the configured tax rate.
    /// Keeps the stored per-product breakdown intact and only reconciles the aggregate totals.
    /// </summary>
    public static MarketplaceDashboardMetrics NormalizeExcelTotals(MarketplaceDashboardMetrics metrics, ProfitabilitySettings settings)
    {
        ArgumentNullException.ThrowIfNull(metrics);
        ArgumentNullException.ThrowIfNull(settings);
        // A negative configured rate is clamped to zero; e.g. a tax base of 100000 at rate 0.06
        // gives USN 6000, which the decimal overload then folds into Tax and Profit.
        return NormalizeExcelTotals(metrics, metrics.TaxBase * Math.Max(0m, settings.TaxRate));
    }
    /// <summary>
    /// Calculates USN per store with the tax rate resolved for each store.
    /// </summary>
    public static decimal CalculateUsn(IReadOnlyCollection<MarketplaceProductMetric> products, Func<string, decimal> resolveTaxRate)
    {
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(resolveTaxRate);
        // Products are grouped by StoreId with ordinal comparison, so ids differing only in case
        // count as separate stores, and resolveTaxRate is called once per distinct store with
        // negative rates clamped to zero. Example: store A with tax bases 1000 and 500 at 0.06
        // gives 90, store B with 2000 at 0.15 gives 300, total 390; an empty collection gives 0.
        return products
            .GroupBy(product => product.StoreId, StringComparer.Ordinal)
            .Sum(group => group.Sum(product => product.TaxBase) * Math.Max(0m, resolveTaxRate(group.Key)));
    }

    /// <summary>
    /// Takes an already computed USN and returns a copy of the record via a with-expression, so
    /// every other member, including the per-product breakdown, is carried over unchanged. Profit
    /// uses the same formula as CalculateNetProfit.
    /// </summary>
    public static MarketplaceDashboardMetrics NormalizeExcelTotals(MarketplaceDashboardMetrics metrics, decimal usn)
    {
        ArgumentNullException.ThrowIfNull(metrics);
        // Tax is VAT plus USN floored at zero; e.g. VAT -500 with USN 200 gives Tax 0 rather than
        // -300, so a negative VAT lowers tax but never below zero.
        var tax = Math.Max(0m, metrics.Vat + usn);
        return metrics with { Usn = usn, Tax = tax, Profit = metrics.Payout - metrics.CostOfGoods - tax - metrics.OwnExpenses };
    }

    /// <summary>
    /// The advertising-in-payout amounts are subtracted from AdvertisingTotal, and the Wb
    /// compensation amounts are only read for a period whose HasOzonData is true.
    /// </summary>
    public static ProfitAndLossStatement Calculate(
        MarketplaceDashboardMetrics current,
        MarketplaceDashboardMetrics? previous = null,
        decimal currentAdvertisingInPayout = 0m,
        decimal previousAdvertisingInPayout = 0m,
        decimal currentWbDefectCompensation = 0m,
        decimal previousWbDefectCompensation = 0m,
        decimal currentWbDamageCompensation = 0m,
        decimal previousWbDamageCompensation = 0m)
    {
        ArgumentNullException.ThrowIfNull(current);
        // A null previous period becomes a freshly constructed metrics object, so every
        // previous-column expression below can be evaluated without null checks.
        previous ??= new MarketplaceDashboardMetrics();
        var currentNetProfit = CalculateNetProfit(current);
        var previousNetProfit = CalculateNetProfit(previous);
        // Advertising already taken inside the payout is removed from the advertising row; e.g.
        // AdvertisingTotal 10000 with 3000 in payout shows 7000.
        var currentAdvertising = current.AdvertisingTotal - currentAdvertisingInPayout;
        var previousAdvertising = previous.AdvertisingTotal - previousAdvertisingInPayout;
        // Other external expenses is whatever ExternalExpenses leaves after that advertising
        // figure; continuing the example, ExternalExpenses 12000 minus 7000 gives 5000.
        var currentOtherExternal = current.ExternalExpenses - currentAdvertising;
        var previousOtherExternal = previous.ExternalExpenses - previousAdvertising;

        // Array order is the row order of the statement. Returns and MarketplaceDiscount are
        // negated to show as reductions. AverageCheck, AveragePriceAfterMarketplaceDiscount and
        // AverageLogisticsPerUnit omit the metrics arguments, so they get no share of sales and no
        // missing flags. With Ozon data, a compensation row is twice the Wb part minus the stored
        // total: Wb 300 and stored 1000 give -400. ROI divides by cost plus own expenses minus
        // self-buyout expenses, and profit per unit divides by sales plus compensation units.
        var values = new[]
        {
            Money(ProfitAndLossMetric.Sales, current.EffectiveSalesAmount, previous.EffectiveSalesAmount, current, previous),
            Money(ProfitAndLossMetric.Returns, -current.ReturnAmount, -previous.ReturnAmount, current, previous),
            Money(ProfitAndLossMetric.Revenue, current.Revenue, previous.Revenue, current, previous),
            Money(ProfitAndLossMetric.AverageCheck, Divide(current.Revenue, current.SalesUnits), Divide(previous.Revenue, previous.SalesUnits)),
            Money(ProfitAndLossMetric.AveragePriceAfterMarketplaceDiscount, Divide(current.Revenue - current.MarketplaceDiscount, current.SalesUnits), Divide(previous.Revenue - previous.MarketplaceDiscount, previous.SalesUnits)),
            Money(ProfitAndLossMetric.MarketplaceDiscount, -current.MarketplaceDiscount, -previous.MarketplaceDiscount, current, previous),
            Percent(ProfitAndLossMetric.MarketplaceDiscountRate, Divide(current.MarketplaceDiscount, RevenueBase(current)), Divide(previous.MarketplaceDiscount, RevenueBase(previous))),
            Percent(ProfitAndLossMetric.BuyoutRate, current.BuyoutRate, previous.BuyoutRate),
            Money(ProfitAndLossMetric.BuyerCashback, current.BuyerCashback, previous.BuyerCashback, current, previous),
            Percent(ProfitAndLossMetric.CashbackRate, Divide(current.BuyerCashback, RevenueBase(current)), Divide(previous.BuyerCashback, RevenueBase(previous))),
            Money(ProfitAndLossMetric.MarketplaceDeductions, current.Revenue - current.Payout, previous.Revenue - previous.Payout, current, previous),
            Percent(ProfitAndLossMetric.MarketplaceDeductionsRate, Divide(current.Revenue - current.Payout, RevenueBase(current)), Divide(previous.Revenue - previous.Payout, RevenueBase(previous))),
            Expense(ProfitAndLossMetric.Commission, current.Commission, previous.Commission, current, previous),
            Percent(ProfitAndLossMetric.CommissionRate, Divide(current.Commission, RevenueBase(current)), Divide(previous.Commission, RevenueBase(previous))),
            Expense(ProfitAndLossMetric.FactCommission, current.FactCommission, previous.FactCommission, current, previous),
            Expense(ProfitAndLossMetric.NominalCommission, current.NominalCommission, previous.NominalCommission, current, previous),
            Money(ProfitAndLossMetric.MarketplaceReward, current.WbReward, previous.WbReward, current, previous),
            Expense(ProfitAndLossMetric.Acquiring, current.Acquiring, previous.Acquiring, current, previous),
            Percent(ProfitAndLossMetric.AcquiringRate, Divide(current.Acquiring, RevenueBase(current)), Divide(previous.Acquiring, RevenueBase(previous))),
            Expense(ProfitAndLossMetric.Logistics, current.Logistics, previous.Logistics, current, previous),
            Percent(ProfitAndLossMetric.LogisticsRate, Divide(current.Logistics, RevenueBase(current)), Divide(previous.Logistics, RevenueBase(previous))),
            Expense(ProfitAndLossMetric.Storage, current.Storage, previous.Storage, current, previous),
            Percent(ProfitAndLossMetric.StorageRate, Divide(current.Storage, RevenueBase(current)), Divide(previous.Storage, RevenueBase(previous))),
            Expense(ProfitAndLossMetric.Acceptance, current.Acceptance, previous.Acceptance, current, previous),
            Percent(ProfitAndLossMetric.AcceptanceRate, Divide(current.Acceptance, RevenueBase(current)), Divide(previous.Acceptance, RevenueBase(previous))),
            Expense(ProfitAndLossMetric.OtherDeductions, current.Deductions, previous.Deductions, current, previous),
            Percent(ProfitAndLossMetric.OtherDeductionsRate, Divide(current.Deductions, RevenueBase(current)), Divide(previous.Deductions, RevenueBase(previous))),
            Expense(ProfitAndLossMetric.Penalties, current.Penalties, previous.Penalties, current, previous),
            Expense(ProfitAndLossMetric.RewardCorrections, current.RewardCorrections, previous.RewardCorrections, current, previous),
            Expense(ProfitAndLossMetric.WbPromotion, current.WbPromotion, previous.WbPromotion, current, previous),
            Expense(ProfitAndLossMetric.Transit, current.Transit, previous.Transit, current, previous),
            Expense(ProfitAndLossMetric.SupplyChange, current.SupplyChange, previous.SupplyChange, current, previous),
            Expense(ProfitAndLossMetric.Jam, current.Jam, previous.Jam, current, previous),
            Expense(ProfitAndLossMetric.Utilization, current.UtilizationDeduction, previous.UtilizationDeduction, current, previous),
            Expense(ProfitAndLossMetric.ReviewWriteoff, current.ReviewWriteoff, previous.ReviewWriteoff, current, previous),
            Expense(ProfitAndLossMetric.OtherWbDeductions, current.OtherWbDeductions, previous.OtherWbDeductions, current, previous),
            Money(ProfitAndLossMetric.CompensationWithPoints, current.CompensationWithPoints, previous.CompensationWithPoints, current, previous),
            Money(ProfitAndLossMetric.CompensationWithoutPoints, current.CompensationWithoutPoints, previous.CompensationWithoutPoints, current, previous),
            Money(ProfitAndLossMetric.DefectCompensation, current.HasOzonData ? 2m * currentWbDefectCompensation - current.DefectCompensation : current.DefectCompensation, previous.HasOzonData ? 2m * previousWbDefectCompensation - previous.DefectCompensation : previous.DefectCompensation, current, previous),
            Money(ProfitAndLossMetric.DamageCompensation, current.HasOzonData ? 2m * currentWbDamageCompensation - current.DamageCompensation : current.DamageCompensation, previous.HasOzonData ? 2m * previousWbDamageCompensation - previous.DamageCompensation : previous.DamageCompensation, current, previous),
            Expense(ProfitAndLossMetric.AccruedCashback, current.AccruedCashback, previous.AccruedCashback, current, previous),
            Expense(ProfitAndLossMetric.LoyaltyCommission, current.LoyaltyParticipation, previous.LoyaltyParticipation, current, previous),
            Expense(ProfitAndLossMetric.LoyaltyParticipation, current.LoyaltyParticipation + current.AccruedCashback, previous.LoyaltyParticipation + previous.AccruedCashback, current, previous),
            Percent(ProfitAndLossMetric.LoyaltyProgramRate, Divide(current.LoyaltyParticipation + current.AccruedCashback, RevenueBase(current)), Divide(previous.LoyaltyParticipation + previous.AccruedCashback, RevenueBase(previous))),
            Expense(ProfitAndLossMetric.PaymentSchedule, current.PaymentSchedule, previous.PaymentSchedule, current, previous),
            Expense(ProfitAndLossMetric.UnreconciledDeductions, UnreconciledDeductions(current), UnreconciledDeductions(previous), current, previous),
            Money(ProfitAndLossMetric.Payout, current.Payout, previous.Payout, current, previous),
            Expense(ProfitAndLossMetric.CostOfGoods, current.CostOfGoods, previous.CostOfGoods, current, previous),
            Percent(ProfitAndLossMetric.CostRate, Divide(current.CostOfGoods, RevenueBase(current)), Divide(previous.CostOfGoods, RevenueBase(previous))),
            Money(ProfitAndLossMetric.GrossProfit, current.Payout - current.CostOfGoods, previous.Payout - previous.CostOfGoods, current, previous),
            Money(ProfitAndLossMetric.ProfitWithoutOperatingExpenses, current.Payout - current.CostOfGoods - current.Tax, previous.Payout - previous.CostOfGoods - previous.Tax, current, previous),
            Percent(ProfitAndLossMetric.MarginWithoutOperatingExpenses, Divide(current.Payout - current.CostOfGoods - current.Tax, RevenueBase(current)), Divide(previous.Payout - previous.CostOfGoods - previous.Tax, RevenueBase(previous))),
            Expense(ProfitAndLossMetric.Advertising, currentAdvertising, previousAdvertising, current, previous),
            Expense(ProfitAndLossMetric.OtherExternalExpenses, currentOtherExternal, previousOtherExternal, current, previous),
            Expense(ProfitAndLossMetric.OperatingExpenses, current.OwnExpenses, previous.OwnExpenses, current, previous),
            Money(ProfitAndLossMetric.ProfitBeforeTax, current.Payout - current.CostOfGoods - current.OwnExpenses, previous.Payout - previous.CostOfGoods - previous.OwnExpenses, current, previous),
            Money(ProfitAndLossMetric.TaxBase, current.TaxBase, previous.TaxBase, current, previous),
            Expense(ProfitAndLossMetric.Vat, current.Vat, previous.Vat, current, previous),
            Expense(ProfitAndLossMetric.Usn, current.Usn, previous.Usn, current, previous),
            Expense(ProfitAndLossMetric.Tax, current.Tax, previous.Tax, current, previous),
            Percent(ProfitAndLossMetric.TaxRate, Divide(current.Tax, RevenueBase(current)), Divide(previous.Tax, RevenueBase(previous))),
            Percent(ProfitAndLossMetric.ExternalExpensesRate, Divide(current.OwnExpenses, RevenueBase(current)), Divide(previous.OwnExpenses, RevenueBase(previous))),
            Money(ProfitAndLossMetric.NetProfit, currentNetProfit, previousNetProfit, current, previous),
            Percent(ProfitAndLossMetric.Margin, Divide(currentNetProfit, RevenueBase(current)), Divide(previousNetProfit, RevenueBase(previous))),
            Percent(ProfitAndLossMetric.Roi, Divide(currentNetProfit, current.CostOfGoods + current.OwnExpenses - current.SelfBuyoutExpenses), Divide(previousNetProfit, previous.CostOfGoods + previous.OwnExpenses - previous.SelfBuyoutExpenses)),
            Money(ProfitAndLossMetric.AverageProfitPerUnit, Divide(currentNetProfit, current.SalesUnits + current.CompensationUnits), Divide(previousNetProfit, previous.SalesUnits + previous.CompensationUnits), current, previous),
            Money(ProfitAndLossMetric.AverageLogisticsPerUnit, current.AverageLogisticsPerUnit, previous.AverageLogisticsPerUnit)
        };

        // The reconciliation differences repeat the UnreconciledDeductions row values so the
        // statement exposes them outside the row list as well.
        return new()
        {
            Values = values,
            CurrentReconciliationDifference = UnreconciledDeductions(current),
            PreviousReconciliationDifference = UnreconciledDeductions(previous)
        };
    }

    /// <summary>
    /// Reads the Tax field rather than the stored Profit, so a metrics object that was not
    /// normalized still gets a net profit consistent with its tax.
    /// </summary>
    private static decimal CalculateNetProfit(MarketplaceDashboardMetrics metrics)
        => metrics.Payout - metrics.CostOfGoods - metrics.Tax - metrics.OwnExpenses;

    /// <summary>
    /// Revenue minus Payout is everything the marketplace kept; subtracting the itemised
    /// deductions, with defect and damage compensation counted back as credits, leaves the amount
    /// no line explains. Example: revenue 100000, payout 70000 and itemised net 28000 give 2000.
    /// </summary>
    private static decimal UnreconciledDeductions(MarketplaceDashboardMetrics metrics)
        => metrics.Revenue - metrics.Payout - (metrics.Commission + metrics.Acquiring + metrics.Logistics
            + metrics.Storage + metrics.Acceptance + metrics.Deductions + metrics.Penalties
            + metrics.RewardCorrections + metrics.LoyaltyParticipation + metrics.AccruedCashback
            + metrics.PaymentSchedule - metrics.DefectCompensation - metrics.DamageCompensation);

    /// <summary>
    /// Produces exactly the same row as Money; only the call site distinguishes expense rows from
    /// other ruble rows.
    /// </summary>
    private static ProfitAndLossValue Expense(
        ProfitAndLossMetric metric,
        decimal current,
        decimal previous,
        MarketplaceDashboardMetrics? currentMetrics,
        MarketplaceDashboardMetrics? previousMetrics)
        => Money(metric, current, previous, currentMetrics, previousMetrics);

    /// <summary>
    /// Ruble row: share of sales is null when no metrics are passed and 0 when revenue is zero;
    /// missing flags are computed per period independently.
    /// </summary>
    private static ProfitAndLossValue Money(
        ProfitAndLossMetric metric,
        decimal current,
        decimal previous,
        MarketplaceDashboardMetrics? currentMetrics = null,
        MarketplaceDashboardMetrics? previousMetrics = null)
        => new()
        {
            Metric = metric,
            Unit = ProfitAndLossUnit.Rubles,
            Current = current,
            Previous = previous,
            CurrentMissing = MissingWorkbookValue(metric, currentMetrics),
            PreviousMissing = MissingWorkbookValue(metric, previousMetrics),
            CurrentShareOfSales = currentMetrics is null ? null : Divide(current, RevenueBase(currentMetrics)),
            PreviousShareOfSales = previousMetrics is null ? null : Divide(previous, RevenueBase(previousMetrics))
        };

    private static bool MissingWorkbookValue(ProfitAndLossMetric metric, MarketplaceDashboardMetrics? metrics)
    {
        // Flags apply only to periods with Wb workbook data; the `or` patterns bind to `is` before
        // && and ||, so a cost error marks cost and profit-derived rows, and a tax error marks
        // TaxBase, Usn and Tax.
        return metrics is not null && metrics.HasWbWorkbookData
            && ((metrics.HasWorkbookCostError && metric is ProfitAndLossMetric.CostOfGoods or ProfitAndLossMetric.GrossProfit
                    or ProfitAndLossMetric.ProfitWithoutOperatingExpenses or ProfitAndLossMetric.ProfitBeforeTax
                    or ProfitAndLossMetric.NetProfit or ProfitAndLossMetric.AverageProfitPerUnit)
                || (metrics.HasWorkbookTaxError && metric is ProfitAndLossMetric.TaxBase or ProfitAndLossMetric.Usn
                    or ProfitAndLossMetric.Tax));
    }

    /// <summary>
    /// Percent rows carry no share of sales or missing flags; ratios from Divide are fractions
    /// (0.25 rather than 25).
    /// </summary>
    private static ProfitAndLossValue Percent(ProfitAndLossMetric metric, decimal current, decimal previous) => new()
    {
        Metric = metric, Unit = ProfitAndLossUnit.Percent, Current = current, Previous = previous
    };

    /// <summary>
    /// A zero denominator returns 0, so a period with no revenue or no units shows 0 for its ratios
    /// and averages.
    /// </summary>
    private static decimal Divide(decimal numerator, decimal denominator) => denominator == 0 ? 0 : numerator / denominator;

    /// <summary>
    /// Revenue is the single denominator for every share-of-sales and rate figure, so changing the
    /// base here changes all of them together.
    /// </summary>
    private static decimal RevenueBase(MarketplaceDashboardMetrics metrics) => metrics.Revenue;
}
