/*
 * Turns raw Wildberries and Ozon account snapshots into per-product metric rows and profitability
 * reports. For Wildberries, finance rows are first converted to roubles using the snapshot's
 * currency rate for each row's operation date. They are then passed with unit costs, external
 * expenses, paid storage and store settings into ProfitabilityCalculator. Sales-funnel history
 * supplies order counts only when it covers every day of the period, and it also adds products
 * that have no finance rows. Advertising snapshots enter twice: as external expense entries inside
 * the profitability calculation, and as direct additions to funnel-only products. For Ozon, the
 * code either delegates to the Excel-style calculator when a profitability context is given or
 * sums the financial inputs per product.
 */
using System.Globalization;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Domain.Marketplaces;

/// <summary>Calculates normalised product analytics from marketplace account facts.</summary>
public static class MarketplaceRawAnalyticsCalculator
{
    /// <summary>Рассчитывает только расходную часть WB до включения внешней рекламы.</summary>
    public static ProfitabilityReport CalculateWildberriesProfitabilityBeforeAdvertising(
        MarketplaceRawAnalyticsSnapshot snapshot,
        MarketplaceProfitabilityContext profitability)
    {
        // Both arguments are dereferenced below, so a null argument fails here with
        // ArgumentNullException instead of deeper inside the calculation.
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(profitability);
        // Only the snapshot's Wildberries finance rows and paid storage are read below, so a
        // snapshot from any other marketplace is rejected rather than producing an empty or
        // misleading report.
        if (snapshot.Marketplace != MarketplaceKind.Wildberries)
        {
            throw new ArgumentException("Расчёт прибыльности WB требует снимок Wildberries.", nameof(snapshot));
        }

        // Each finance row is converted to roubles first, so every amount the calculator sums is
        // in one currency.
        RealizationRecord[] rows = snapshot.WbFinanceRows.Select(row => ConvertFinanceRow(snapshot, row)).ToArray();
        // Unlike CalculateWildberries, no advertising expense entries are added to the store's
        // external expenses, and workbook storage is switched off, so paid storage comes only from
        // the snapshot.
        return new ProfitabilityCalculator().Calculate(
            rows,
            profitability.UnitCosts,
            ExternalExpenseAllocationPolicy.ForStore(profitability.ExternalExpenses, snapshot.StoreId),
            snapshot.WbPaidStorage,
            profitability.SettingsFor(snapshot.StoreId),
            profitability.ProductCatalog,
            profitability.ExternalExpenseAllocationBasis,
            useWorkbookStorage: false,
            useWorkbookRules: profitability.UseWbWorkbookRules,
            wbSelfBuyoutTotals: profitability.WbSelfBuyoutTotals,
            wbSelfBuyoutQuantities: profitability.WbSelfBuyoutQuantities);
    }

    /// <summary>Calculates the selected metrics.</summary>
    public static IReadOnlyList<MarketplaceProductMetric> Calculate(
        MarketplaceRawAnalyticsSnapshot snapshot,
        MarketplaceProfitabilityContext? profitability,
        bool useWorkbookStorage = false)
    {
        // Any marketplace kind other than Wildberries or Ozon yields an empty list rather than an
        // exception.
        return snapshot.Marketplace switch
        {
            MarketplaceKind.Wildberries => CalculateWildberries(snapshot, profitability, useWorkbookStorage),
            MarketplaceKind.Ozon => CalculateOzon(snapshot, profitability),
            _ => Array.Empty<MarketplaceProductMetric>()
        };
    }

    /// <summary>Формирует удобную для диагностики базу распределения внешних расходов.</summary>
    public static IReadOnlyList<ExternalExpenseAllocationBasisRow> BuildExternalExpenseAllocationBasis(
        MarketplaceRawAnalyticsSnapshot snapshot,
        MarketplaceProfitabilityContext profitability)
    {
        // For Wildberries the full calculator runs only to read its allocation basis. The external
        // expenses are cut down to self-buyout entries, paid storage is empty, and each basis row
        // is stamped with the snapshot's store id. Ozon builds its basis directly from its inputs,
        // and any other marketplace returns an empty list.
        return snapshot.Marketplace switch
        {
            MarketplaceKind.Wildberries => new ProfitabilityCalculator().Calculate(
                snapshot.WbFinanceRows.Select(row => ConvertFinanceRow(snapshot, row)).ToArray(),
                profitability.UnitCosts,
                ExternalExpenseAllocationPolicy.ForStore(profitability.ExternalExpenses, snapshot.StoreId).Where(expense => expense.IsWbSelfBuyout || expense.IsConfiguredSelfBuyout).ToArray(),
                Array.Empty<PaidStorageRecord>(),
                profitability.SettingsFor(snapshot.StoreId),
                useWorkbookRules: profitability.UseWbWorkbookRules,
                wbSelfBuyoutTotals: profitability.WbSelfBuyoutTotals,
                wbSelfBuyoutQuantities: profitability.WbSelfBuyoutQuantities).ExternalExpenseAllocationBasis
                .Select(row => row with { StoreId = snapshot.StoreId })
                .ToArray(),
            MarketplaceKind.Ozon => OzonExcelProfitabilityCalculator.BuildExternalExpenseAllocationBasis(snapshot.OzonInputs),
            _ => Array.Empty<ExternalExpenseAllocationBasisRow>()
        };
    }

    private static IReadOnlyList<MarketplaceProductMetric> CalculateWildberries(
        MarketplaceRawAnalyticsSnapshot snapshot,
        MarketplaceProfitabilityContext? profitability,
        bool useWorkbookStorage)
    {
        // Funnel entries with a non-positive NmId are dropped, because matching and ProductId
        // below rely on the NmId as text.
        var funnel = snapshot.WbSalesFunnel.Where(product => product.NmId > 0).ToArray();
        // This is decided once for the whole snapshot. When it is false, funnel data neither
        // replaces order counts of financial products nor adds operational-only products.
        var funnelCoversSelectedPeriod = FunnelCoversPeriod(funnel, snapshot.From, snapshot.To);
        // The profitability path needs both a context and at least one finance row. Without
        // either, or when the report has no items, control falls through to the funnel-only
        // mapping at the end.
        if (profitability is not null && snapshot.WbFinanceRows.Count > 0)
        {
            var rows = snapshot.WbFinanceRows.Select(row => ConvertFinanceRow(snapshot, row)).ToArray();
            // Advertising entries are built from the converted rows so their vendor codes resolve
            // against the same finance data, then concatenated with the store's configured
            // external expenses.
            var advertisingExpenses = BuildAdvertisingExpenses(snapshot, rows);
            // Breakdowns come from the same converted rows and are looked up per product when each
            // metric is built.
            var breakdowns = WbMarketplaceMetricBreakdownCalculator.Calculate(rows);
            var report = new ProfitabilityCalculator().Calculate(
                rows,
                profitability.UnitCosts,
                ExternalExpenseAllocationPolicy.ForStore(profitability.ExternalExpenses, snapshot.StoreId).Concat(advertisingExpenses).ToArray(),
                snapshot.WbPaidStorage,
                profitability.SettingsFor(snapshot.StoreId),
                profitability.ProductCatalog,
                profitability.ExternalExpenseAllocationBasis,
                useWorkbookStorage,
                profitability.UseWbWorkbookRules,
                profitability.WbSelfBuyoutTotals,
                profitability.WbSelfBuyoutQuantities);
            // An empty report does not return an empty list; it falls through to the funnel-only
            // mapping below.
            if (report.Items.Count > 0)
            {
                var financialProducts = report.Items.Select(item =>
                {
                    // item.NmIds may contain several ids. Only the first all-digit token is used,
                    // both for funnel matching and as ProductId.
                    var productId = FirstProductId(item.NmIds);
                    // A funnel product matches by NmId text or, failing that, by case-insensitive
                    // vendor code; FirstOrDefault keeps the first match. When the funnel does not
                    // cover the period, funnelProduct is null and every count below falls back to
                    // finance data.
                    var funnelProduct = funnelCoversSelectedPeriod
                        ? funnel.FirstOrDefault(product =>
                            !string.IsNullOrWhiteSpace(productId) && product.NmId.ToString(CultureInfo.InvariantCulture) == productId
                            || !string.IsNullOrWhiteSpace(item.VendorCode) && string.Equals(product.VendorCode, item.VendorCode, StringComparison.OrdinalIgnoreCase))
                        : null;
                    // Fallback orders are sold plus cancellation units, clamped at zero; for
                    // example SoldUnits 5 with CancellationUnits -7 gives 0 rather than -2.
                    var orders = funnelProduct?.Days.Sum(day => day.OrderCount) ?? Convert.ToInt32(Math.Max(0, item.SoldUnits + item.CancellationUnits));
                    // Fallback buyouts are the item's net units, clamped at zero.
                    var buyouts = funnelProduct?.Days.Sum(day => day.BuyoutCount) ?? Convert.ToInt32(Math.Max(0, item.NetUnits));
                    // Funnel order sums are converted day by day at that day's rate. Without a
                    // funnel match, the finance SalesAmount is used as the order amount.
                    var orderAmount = funnelProduct?.Days.Sum(day => day.OrderSum * Rate(snapshot, funnelProduct.CurrencyCode, day.Date)) ?? item.SalesAmount;
                    // Under workbook rules, cost completeness comes from the item. Otherwise a
                    // product counts as costed when it has no net units or a nonzero cost of
                    // goods. A tax error is flagged only when costs are incomplete and the store's
                    // tax mode is income minus expenses. OtherExpenses is deductions plus
                    // penalties plus acceptance plus cashback.
                    return new MarketplaceProductMetric
                    {
                        StoreId = snapshot.StoreId,
                        StoreName = snapshot.StoreName,
                        Marketplace = MarketplaceKind.Wildberries,
                        ProductId = string.IsNullOrWhiteSpace(productId) ? item.VendorCode : productId,
                        ProductName = string.IsNullOrWhiteSpace(item.Title) ? funnelProduct?.Title ?? item.VendorCode : item.Title,
                        Article = item.VendorCode,
                        Brand = item.BrandName,
                        Category = item.Category,
                        PhotoUrl = item.PhotoUrl,
                        Orders = orders,
                        Units = Convert.ToInt32(Math.Max(0, item.SoldUnits + item.ReturnedUnits)),
                        Buyouts = buyouts,
                        Returns = Convert.ToInt32(Math.Max(0, item.ReturnedUnits)),
                        Cancellations = Convert.ToInt32(Math.Max(0, item.CancellationUnits)),
                        SalesUnits = item.NetUnits,
                        CompensationUnits = item.CompensationUnits, DefectUnits = item.DefectUnits, DamageUnits = item.DamageUnits,
                        OrderAmount = orderAmount,
                        Revenue = item.Revenue,
                        SalesAmount = item.SalesAmount,
                        BuyoutAmount = item.BuyoutAmount,
                        ReturnAmount = item.ReturnAmount,
                        RealizationAmount = item.RealizationAmount,
                        Commission = item.Commission,
                        FactCommission = item.FactCommission,
                        NominalCommission = item.NominalCommission,
                        WbReward = item.WbReward,
                        Acquiring = item.Acquiring,
                        Logistics = item.Logistics,
                        DeliveryLogistics = item.DeliveryLogistics,
                        ReturnLogistics = item.ReturnLogistics,
                        LogisticsCorrection = item.LogisticsCorrection,
                        SellerReturn = item.SellerReturn,
                        Storage = item.Storage,
                        Acceptance = item.Acceptance,
                        Advertising = item.AdvertisingExpenses,
                        Deductions = item.Deductions,
                        Penalties = item.Penalties,
                        MarketplaceDiscount = item.SppAmount,
                        WbDeductions = item.WbDeductions, LoyaltyParticipation = item.LoyaltyParticipation, AccruedCashback = item.AccruedCashback, BuyerCashback = item.BuyerCashback, RewardCorrections = item.RewardCorrections, PaymentSchedule = item.PaymentSchedule, WbPromotion = item.WbPromotion, Transit = item.Transit, SupplyChange = item.SupplyChange, Jam = item.Jam, ReviewWriteoff = item.ReviewWriteoff, UtilizationDeduction = item.UtilizationDeduction, OtherWbDeductions = item.OtherWbDeductions,
                        OtherExpenses = item.Deductions + item.Penalties + item.Acceptance + item.Cashback,
                        CompensationWithPoints = item.CompensationWithPoints,
                        CompensationWithoutPoints = item.CompensationWithoutPoints,
                        DefectCompensation = item.DefectCompensation,
                        DamageCompensation = item.DamageCompensation,
                        Payout = item.PaymentToAccount,
                        CostOfGoods = item.CostOfGoods,
                        UnitCost = item.UnitCost,
                        ExternalExpenses = item.ExternalExpenses,
                        Vat = item.Vat, Usn = item.Usn, Tax = item.Tax, TaxBase = item.TaxBase,
                        Profit = item.Profit,
                        ProfitPerUnit = item.ProfitPerUnit,
                        Margin = item.Margin,
                        Roi = item.Roi,
                        HasFinancialData = true,
                        HasProfitabilityData = true,
                        HasUnitCost = profitability.UseWbWorkbookRules ? item.HasCompleteCost : item.NetUnits == 0 || item.CostOfGoods != 0,
                        IsWbWorkbookReport = profitability.UseWbWorkbookRules,
                        HasWorkbookCostError = profitability.UseWbWorkbookRules && !item.HasCompleteCost,
                        HasWorkbookTaxError = profitability.UseWbWorkbookRules && !item.HasCompleteCost && profitability.SettingsFor(snapshot.StoreId).TaxMode == TaxCalculationMode.IncomeMinusExpenses,
                        TrendPoints = item.WeeklyTrend
                            .Select(point => new MarketplaceProductTrendPoint(point.PeriodStart, point.Label, point.Revenue, point.NetUnits, point.Profit, point.Margin))
                            .ToArray(),
                        SizeMetrics = item.BarcodeRows.Select(row => new MarketplaceProductSizeMetric
                        {
                            Size = row.SizeText,
                            HasWorkbookCostError = profitability.UseWbWorkbookRules && !row.HasCompleteCost,
                            Barcode = row.Barcode,
                            SoldUnits = row.SoldUnits, ReturnedUnits = row.ReturnedUnits, CancellationUnits = row.CancellationUnits, NetUnits = row.NetUnits,
                            CompensationUnits = row.CompensationUnits,
                            DefectUnits = row.DefectUnits,
                            DamageUnits = row.DamageUnits,
                            BuyoutAmount = row.BuyoutAmount, ReturnAmount = row.ReturnAmount, Revenue = row.Revenue,
                            SppAmount = row.SppAmount, BuyerCashback = row.BuyerCashback, AccruedCashback = row.AccruedCashback,
                            LoyaltyParticipation = row.LoyaltyParticipation, Commission = row.Commission, Acquiring = row.Acquiring,
                            DeliveryLogistics = row.DeliveryLogistics, ReturnLogistics = row.ReturnLogistics,
                            LogisticsCorrection = row.LogisticsCorrection, SellerReturn = row.SellerReturn, Logistics = row.Logistics,
                            DefectCompensation = row.DefectCompensation, DamageCompensation = row.DamageCompensation,
                            Penalties = row.Penalties, RewardCorrections = row.RewardCorrections, Storage = row.Storage,
                            Acceptance = row.Acceptance, PaymentSchedule = row.PaymentSchedule, WbPromotion = row.WbPromotion,
                            Transit = row.Transit, SupplyChange = row.SupplyChange, Jam = row.Jam, ReviewWriteoff = row.ReviewWriteoff,
                            UtilizationDeduction = row.UtilizationDeduction, OtherWbDeductions = row.OtherWbDeductions,
                            WbDeductions = row.WbDeductions, RealizationAmount = row.RealizationAmount, Vat = row.Vat, TaxBase = row.TaxBase, Usn = row.Usn,
                            Payout = row.PaymentToAccount,
                            UnitCost = row.UnitCost,
                            CostOfGoods = row.CostOfGoods,
                            ExternalExpenses = row.ExternalExpenses, WbSelfBuyoutExpenses = row.SelfBuyoutExpenses,
                            ExternalCosts = row.ExternalCosts,
                            Tax = row.Tax,
                            Profit = row.Profit, ProfitPerUnit = row.ProfitPerUnit, Margin = row.Margin, Roi = row.Roi
                        }).ToArray(),
                        Breakdowns = breakdowns.GetForProduct(item.VendorCode, item.NmIds)
                    };
                }).ToArray();
                // Funnel products with no financial row are appended as operational-only metrics.
                // A match is ProductId equal to the NmId text or Article equal to a non-blank
                // vendor code, both case-insensitive, so no product is listed twice.
                var operationalProducts = funnelCoversSelectedPeriod
                    ? funnel.Where(product => !financialProducts.Any(financial =>
                            string.Equals(financial.ProductId, product.NmId.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
                            || !string.IsNullOrWhiteSpace(product.VendorCode)
                            && string.Equals(financial.Article, product.VendorCode, StringComparison.OrdinalIgnoreCase)))
                        .Select(product => MapWildberriesFunnelProduct(snapshot, product))
                    : Enumerable.Empty<MarketplaceProductMetric>();
                // Financial rows already carry advertising from the calculator. The helper skips
                // rows with financial data and adds advertising only to the funnel-only rows.
                return ApplyAdvertisingToOperationalProducts(financialProducts.Concat(operationalProducts).ToArray(), snapshot.WbAdvertisingExpenses);
            }
        }

        // Reached without a context, without finance rows, or with an empty report. Every funnel
        // product is mapped from funnel counts alone, even when the funnel does not cover the
        // whole period.
        return ApplyAdvertisingToOperationalProducts(
            funnel.Select(product => MapWildberriesFunnelProduct(snapshot, product)).ToArray(),
            snapshot.WbAdvertisingExpenses);
    }

    /// <summary>
    /// Builds a metric from funnel counts alone. Units equal orders, and returns are approximated
    /// as orders minus buyouts, clamped at zero. Every amount field is the converted order sum; for
    /// example 10 orders and 7 buyouts give Returns 3 and SalesUnits 7.
    /// </summary>
    private static MarketplaceProductMetric MapWildberriesFunnelProduct(
        MarketplaceRawAnalyticsSnapshot snapshot,
        SalesFunnelProductHistory product)
    {
        var orders = product.Days.Sum(day => day.OrderCount);
        var buyouts = product.Days.Sum(day => day.BuyoutCount);
        // Each day's order sum is multiplied by the rate for that exact date; a missing rate
        // leaves the sum unconverted, because Rate returns 1.
        var orderAmount = product.Days.Sum(day => day.OrderSum * Rate(snapshot, product.CurrencyCode, day.Date));
        return new MarketplaceProductMetric
        {
            StoreId = snapshot.StoreId,
            StoreName = snapshot.StoreName,
            Marketplace = MarketplaceKind.Wildberries,
            ProductId = product.NmId.ToString(CultureInfo.InvariantCulture),
            ProductName = product.Title,
            Article = product.VendorCode,
            Brand = product.BrandName,
            Orders = orders,
            Units = orders,
            Buyouts = buyouts,
            Returns = Math.Max(0, orders - buyouts),
            SalesUnits = buyouts,
            OrderAmount = orderAmount,
            Revenue = orderAmount,
            SalesAmount = orderAmount,
            RealizationAmount = orderAmount
        };
    }

    /// <summary>
    /// True only when the distinct in-range dates, taken across all funnel products, equal the
    /// number of calendar days in the inclusive range. Products may each cover different days; only
    /// their union counts. For example, the 1st to the 7th expects 7 days, so six distinct dates
    /// give false.
    /// </summary>
    private static bool FunnelCoversPeriod(
        IReadOnlyCollection<SalesFunnelProductHistory> funnel,
        DateOnly from,
        DateOnly to)
    {
        // Default dates or an inverted range mean the period is unknown, so the funnel is treated
        // as not covering it.
        if (from == default || to == default || from > to)
        {
            return false;
        }

        // DayNumber difference plus one counts both ends; a single-day period expects 1.
        var expectedDays = to.DayNumber - from.DayNumber + 1;
        // Days may be null here, so a product without day data contributes no dates instead of
        // throwing.
        var datedDayCount = funnel
            .SelectMany(product => product.Days ?? Array.Empty<SalesFunnelDay>())
            .Select(day => day.Date)
            .Where(date => date >= from && date <= to)
            .Distinct()
            .Count();
        return datedDayCount == expectedDays;
    }

    private static IReadOnlyList<MarketplaceProductMetric> CalculateOzon(
        MarketplaceRawAnalyticsSnapshot snapshot,
        MarketplaceProfitabilityContext? profitability)
    {
        // With a context, the Excel-style calculator produces the metrics, and
        // OzonDashboardOrderData.Apply then combines them with the snapshot. The manual summation
        // below is skipped.
        if (profitability is not null)
        {
            return OzonDashboardOrderData.Apply(
                OzonExcelProfitabilityCalculator.Calculate(snapshot.OzonInputs, profitability),
                snapshot);
        }

        // Each input is normalised by OzonFinancialInputPolicy.ForCalculation, inputs without
        // movement are dropped, and the rest are grouped by ProductId case-insensitively.
        return snapshot.OzonInputs
            .Select(OzonFinancialInputPolicy.ForCalculation)
            .Where(input => input.HasMovement)
            .GroupBy(input => input.ProductId, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var rows = group.ToArray();
                // GroupBy never yields an empty group, so rows[0] exists. Store, article, brand
                // and category are taken from that first row, while the name is the first
                // non-blank one.
                var first = rows[0];
                // Buyouts repeat Units, and SalesUnits are units minus returns. Return revenue is
                // summed as absolute values. Advertising is also reported as WbPromotion,
                // compensation as DamageCompensation, and OtherWbDeductions as other expenses
                // minus utilisation deductions.
                return new MarketplaceProductMetric
                {
                    StoreId = first.StoreId,
                    StoreName = first.StoreName,
                    Marketplace = MarketplaceKind.Ozon,
                    ProductId = first.ProductId,
                    ProductName = rows.Select(row => row.ProductName).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "",
                    Article = first.Article,
                    Brand = first.Brand,
                    Category = first.Category,
                    Orders = rows.Sum(row => row.Orders),
                    Units = rows.Sum(row => row.Units),
                    Buyouts = rows.Sum(row => row.Units),
                    Returns = rows.Sum(row => row.Returns),
                    Cancellations = rows.Sum(row => row.Cancellations),
                    SalesUnits = rows.Sum(row => row.Units - row.Returns),
                    OrderAmount = rows.Sum(row => row.OrderAmount),
                    Revenue = rows.Sum(row => row.Revenue),
                    SalesAmount = rows.Sum(row => row.Revenue),
                    ReturnAmount = rows.Sum(row => Math.Abs(row.ReturnRevenue)),
                    RealizationAmount = rows.Sum(row => row.RealizationAmount),
                    Commission = rows.Sum(row => row.Commission),
                    FactCommission = rows.Sum(row => row.Commission),
                    Acquiring = rows.Sum(row => row.Acquiring),
                    Logistics = rows.Sum(row => row.Logistics),
                    Storage = rows.Sum(row => row.Storage),
                    Advertising = rows.Sum(row => row.Advertising),
                    OtherExpenses = rows.Sum(row => row.OtherExpenses),
                    Deductions = rows.Sum(row => row.OtherExpenses),
                    WbPromotion = rows.Sum(row => row.Advertising),
                    UtilizationDeduction = rows.Sum(row => row.UtilizationDeduction),
                    OtherWbDeductions = rows.Sum(row => row.OtherExpenses - row.UtilizationDeduction),
                    DamageCompensation = rows.Sum(row => row.Compensation),
                    Compensation = rows.Sum(row => row.Compensation),
                    CompensationWithPoints = rows.Sum(row => row.CompensationWithPoints),
                    CompensationWithoutPoints = rows.Sum(row => row.CompensationWithoutPoints),
                    Payout = rows.Sum(row => row.Payout),
                    HasFinancialData = rows.Any(row => row.HasFinancialData),
                    Breakdowns = MarketplaceMetricBreakdowns.Merge(rows.SelectMany(row => row.Breakdowns))
                };
            })
            .ToArray();
    }

    /// <summary>
    /// Every converted row is labelled RUB, with the resolved source code kept in
    /// SourceCurrencyCode and the applied rate in CurrencyRate. The source code is the row's
    /// CurrencyCode or, when blank, its SourceCurrencyCode, normalised with RUB as the default.
    /// </summary>
    internal static RealizationRecord ConvertFinanceRow(MarketplaceRawAnalyticsSnapshot snapshot, RealizationRecord row)
    {
        var code = StoreCurrencyPolicy.NormalizeOrDefault(string.IsNullOrWhiteSpace(row.CurrencyCode) ? row.SourceCurrencyCode : row.CurrencyCode, "RUB");
        // The rate is looked up for the row's own operation date, falling back to the snapshot's
        // period end when no date field parses.
        var operationDate = ResolveOperationDate(row, snapshot.To);
        var rate = Rate(snapshot, code, operationDate);
        // A rate of exactly 1 covers both roubles and a missing rate entry, and leaves every
        // amount unchanged.
        if (rate == 1m)
        {
            return row with { CurrencyCode = "RUB", SourceCurrencyCode = code, CurrencyRate = 1m };
        }

        // Each monetary field is multiplied by the rate; for example a USD row at rate 90 with
        // RetailAmount 10 becomes 900.
        return row with
        {
            CurrencyCode = "RUB",
            SourceCurrencyCode = code,
            CurrencyRate = rate,
            RetailAmount = row.RetailAmount * rate,
            RetailPriceWithDisc = row.RetailPriceWithDisc * rate,
            WbReward = row.WbReward * rate,
            SalesCommission = row.SalesCommission * rate,
            DeliveryService = row.DeliveryService * rate,
            ForPay = row.ForPay * rate,
            AcquiringFee = row.AcquiringFee * rate,
            Deduction = row.Deduction * rate,
            Penalty = row.Penalty * rate,
            PaidStorage = row.PaidStorage * rate,
            PaidAcceptance = row.PaidAcceptance * rate,
            AdditionalPayment = row.AdditionalPayment * rate,
            CashbackAmount = row.CashbackAmount * rate,
            CashbackDiscount = row.CashbackDiscount * rate,
            CashbackCommissionChange = row.CashbackCommissionChange * rate,
            PaymentSchedule = row.PaymentSchedule * rate
        };
    }

    /// <summary>
    /// After normalisation, RUB returns 1. Any other code takes the last rate entry whose date
    /// equals the given date exactly and whose normalised code matches. No nearest-date search is
    /// made, and when no entry matches, 1 is returned, so amounts stay in their source currency.
    /// </summary>
    internal static decimal Rate(MarketplaceRawAnalyticsSnapshot snapshot, string? currencyCode, DateOnly date)
    {
        var code = StoreCurrencyPolicy.NormalizeOrDefault(currencyCode, "RUB");
        if (!CbrConversionRequired(code))
        {
            return 1m;
        }

        return snapshot.CurrencyRates
            .LastOrDefault(item => item.Date == date
                && string.Equals(StoreCurrencyPolicy.NormalizeOrDefault(item.CurrencyCode, "RUB"), code, StringComparison.OrdinalIgnoreCase))
            ?.RublesPerUnit ?? 1m;
    }

    private static bool CbrConversionRequired(string code)
        => !string.Equals(code, "RUB", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tries ReportDate, SaleDate, CreateDate and DateTo in that order; the first value that parses
    /// wins. Each value is tried first as a date alone, then as a timestamp read as UTC when it has
    /// no offset. The date part of that timestamp's own clock time is used.
    /// </summary>
    private static DateOnly ResolveOperationDate(RealizationRecord row, DateOnly fallback)
    {
        foreach (var value in new[] { row.ReportDate, row.SaleDate, row.CreateDate, row.DateTo })
        {
            if (DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var date))
            {
                return date;
            }

            if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var timestamp))
            {
                return DateOnly.FromDateTime(timestamp.DateTime);
            }
        }

        return fallback;
    }

    /// <summary>
    /// Splits on commas, semicolons, spaces and line breaks and returns the first all-digit token,
    /// or an empty string; for example "abc, 12345;678" gives "12345".
    /// </summary>
    private static string FirstProductId(string value)
        => value.Split(new[] { ',', ';', ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(part => part.All(char.IsDigit)) ?? "";

    /// <summary>
    /// Turns advertising snapshots into external expense entries the profitability calculator can
    /// allocate by vendor code and month.
    /// </summary>
    private static IReadOnlyList<ExternalExpenseEntry> BuildAdvertisingExpenses(
        MarketplaceRawAnalyticsSnapshot snapshot,
        IReadOnlyCollection<RealizationRecord> financeRows)
    {
        // Maps NmId text to a vendor code, taking the first finance row for each NmId. Keys are
        // compared case-insensitively.
        var vendorByProduct = financeRows
            .Where(row => row.NmId > 0 && !string.IsNullOrWhiteSpace(row.VendorCode))
            .GroupBy(row => row.NmId.ToString(CultureInfo.InvariantCulture))
            .ToDictionary(group => group.Key, group => group.First().VendorCode, StringComparer.OrdinalIgnoreCase);
        // Funnel products only fill gaps, because TryAdd never overwrites, so finance vendor codes
        // take precedence.
        foreach (var product in snapshot.WbSalesFunnel
                     .Where(product => product.NmId > 0 && !string.IsNullOrWhiteSpace(product.VendorCode)))
        {
            vendorByProduct.TryAdd(product.NmId.ToString(CultureInfo.InvariantCulture), product.VendorCode);
        }

        // Each snapshot yields up to two entries, one for the paid amount and one for the bonus
        // amount; zero amounts produce null and are filtered out. Entries are grouped by year,
        // month, trimmed upper-case vendor code and bonus flag, and amounts are summed. The first
        // entry of each group supplies the remaining fields.
        return (snapshot.WbAdvertisingExpenses ?? Array.Empty<MarketplaceAdvertisingExpenseSnapshot>())
            .SelectMany(item => new[]
            {
                CreateAdvertisingExpense(item, item.Amount, false, vendorByProduct),
                CreateAdvertisingExpense(item, item.BonusAmount, true, vendorByProduct)
            })
            .Where(item => item is not null)
            .Select(item => item!)
            .GroupBy(item => (item.Year, item.Month, VendorCode: item.VendorCode?.Trim().ToUpperInvariant() ?? "", item.IsAdvertisingBonus))
            .Select(group =>
            {
                var first = group.First();
                return first with { Amount = group.Sum(item => item.Amount) };
            })
            .ToArray();
    }

    /// <summary>
    /// Returns null for a zero amount. VendorCode is null when the product id is not in the map,
    /// and such entries are grouped under an empty vendor key. The Russian category text separates
    /// bonus-funded from paid advertising.
    /// </summary>
    private static ExternalExpenseEntry? CreateAdvertisingExpense(
        MarketplaceAdvertisingExpenseSnapshot source,
        decimal amount,
        bool isBonus,
        IReadOnlyDictionary<string, string> vendorByProduct)
    {
        if (amount == 0)
        {
            return null;
        }

        return new ExternalExpenseEntry
        {
            Year = source.Date.Year,
            Month = source.Date.Month,
            VendorCode = vendorByProduct.GetValueOrDefault(source.ProductId),
            Category = isBonus ? "Реклама WB с бонусов" : "Реклама WB API",
            Amount = amount,
            IsAdvertisingBonus = isBonus,
            IsPeriodAmount = true
        };
    }

    /// <summary>
    /// Sums paid and bonus advertising per product id case-insensitively, skipping blank ids. The
    /// sums are added only to products without financial data, matched by ProductId. Both amounts
    /// also increase ExternalExpenses, so a funnel-only product shows its advertising as an
    /// expense.
    /// </summary>
    private static IReadOnlyList<MarketplaceProductMetric> ApplyAdvertisingToOperationalProducts(
        IReadOnlyList<MarketplaceProductMetric> products,
        IReadOnlyCollection<MarketplaceAdvertisingExpenseSnapshot> expenses)
    {
        var advertisingByProduct = (expenses ?? Array.Empty<MarketplaceAdvertisingExpenseSnapshot>())
            .Where(expense => !string.IsNullOrWhiteSpace(expense.ProductId))
            .GroupBy(expense => expense.ProductId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => (
                    Amount: group.Sum(expense => expense.Amount),
                    BonusAmount: group.Sum(expense => expense.BonusAmount)),
                StringComparer.OrdinalIgnoreCase);
        // With no usable advertising, the same list instance is returned unchanged.
        if (advertisingByProduct.Count == 0)
        {
            return products;
        }

        return products.Select(product =>
        {
            // Products with financial data are left as they are, as are products whose ProductId
            // has no advertising entry.
            if (product.HasFinancialData || !advertisingByProduct.TryGetValue(product.ProductId, out var advertising))
            {
                return product;
            }

            return product with
            {
                Advertising = product.Advertising + advertising.Amount,
                AdvertisingBonus = product.AdvertisingBonus + advertising.BonusAmount,
                ExternalExpenses = product.ExternalExpenses + advertising.Amount + advertising.BonusAmount
            };
        }).ToArray();
    }
}
