/*
 * Turns Ozon period input rows into per-product profitability metrics. Inputs pass a financial
 * policy, and only rows with movement are kept. Each is wrapped in a mutable WorkRow carrying its
 * resolved unit cost. External expenses are then spread onto rows by order-revenue share, and
 * taxes are computed per store using that store's settings. Finally, rows are grouped by store and
 * model key into product metrics with size and monthly breakdowns, and catalog models not yet
 * covered are added as placeholder products. Allocation must precede taxes, because the
 * IncomeMinusExpenses base reads ExternalExpenses and CostOfGoods, which depend on values set
 * during allocation.
 */
using System.Globalization;

namespace SelmeBex.Domain.Marketplaces;

public static class OzonExcelProfitabilityCalculator
{
    /// <summary>
    /// The result is sorted by revenue descending, then by display name ignoring case under the
    /// current culture.
    /// </summary>
    public static IReadOnlyList<MarketplaceProductMetric> Calculate(
        IReadOnlyCollection<OzonProfitabilityInput> inputs,
        MarketplaceProfitabilityContext context)
    {
        // The model index serves two jobs: it supplies each row's model for card-level cost
        // lookup, and it supplies the key that merges variant rows into one product.
        var models = OzonProductModelIndex.Build(context.OzonModels);
        var rows = inputs
            .Select(OzonFinancialInputPolicy.ForCalculation)
            .Where(input => input.HasMovement)
            .Select(input =>
            {
                // Units that carry goods cost: sold minus returned plus utilized, e.g. 10 sold, 2
                // returned, 1 utilized gives 9.
                var costUnits = input.Units - input.Returns + input.UtilizationUnits;
                // A null result means no configured cost; the row then gets UnitCost 0 and
                // HasConfiguredUnitCost false.
                var cost = ResolveUnitCost(input, context.UnitCosts, models.ModelFor(input));
                return new WorkRow
                {
                    Input = input,
                    CostUnits = costUnits,
                    UnitCost = cost?.AppliedUnitCost ?? 0,
                    HasConfiguredUnitCost = cost is not null
                };
            })
            .ToArray();
        // Runs before the tax pass because allocation sets ExternalExpenses and SelfBuyoutUnits,
        // and both feed the IncomeMinusExpenses tax base through CostOfGoods.
        AllocateExternalExpenses(rows, context.ExternalExpenses, context.ExternalExpenseAllocationBasis);

        // Store IDs are grouped with ordinal comparison so each store's rows are taxed with that
        // store's own settings.
        foreach (var storeRows in rows.GroupBy(row => row.Input.StoreId, StringComparer.Ordinal))
            CalculateTaxes(storeRows.ToArray(), context.SettingsFor(storeRows.Key));

        // Rows without a model key fall back to their own ProductId, so an unmodeled SKU becomes a
        // product of its own; keys that differ only in case are merged.
        var metrics = rows
            .GroupBy(row => (row.Input.StoreId, ModelKey: models.ModelKeyFor(row.Input) ?? row.Input.ProductId),
                StringTupleComparer.OrdinalIgnoreCase)
            .Select(group => AggregateProduct(group, models))
            .ToArray();

        // Placeholder products for untouched catalog models are appended before sorting, so they
        // go through the same ordering as real products.
        return metrics.Concat(BuildCatalogOnlyProducts(metrics, context.OzonModels, rows))
            .OrderByDescending(row => row.Revenue)
            .ThenBy(row => row.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Builds empty metrics for catalog models whose key is not among the product IDs already
    /// produced. Store names come from the calculated rows, and the name is empty when that store
    /// had no rows.
    /// </summary>
    private static IReadOnlyList<MarketplaceProductMetric> BuildCatalogOnlyProducts(
        IReadOnlyCollection<MarketplaceProductMetric> products,
        IReadOnlyCollection<OzonProductModel> models,
        IReadOnlyCollection<WorkRow> rows)
    {
        // A null or empty model list yields no placeholders.
        if (models is not { Count: > 0 }) return [];
        var covered = products.Select(product => product.ProductId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The store name is taken from the first row seen for each store.
        var storeNames = rows.GroupBy(row => row.Input.StoreId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().Input.StoreName, StringComparer.Ordinal);
        return [.. models
            .Where(model => !string.IsNullOrWhiteSpace(model.ModelKey) &&
                            !covered.Contains(model.ModelKey))
            .Select(model => new MarketplaceProductMetric
            {
                StoreId = model.StoreId,
                StoreName = storeNames.GetValueOrDefault(model.StoreId, ""),
                Marketplace = MarketplaceKind.Ozon,
                ProductId = model.ModelKey,
                ProductName = model.Name,
                Article = model.OfferId,
                Brand = model.Brand,
                Category = model.Category,
                PhotoUrl = model.PrimaryImage,
                HasUnitCost = true
            })];
    }

    /// <summary>
    /// Sums every row of one store/model group into a single product metric, and also builds size
    /// and monthly trend breakdowns for it.
    /// </summary>
    private static MarketplaceProductMetric AggregateProduct(
        IGrouping<(string StoreId, string ProductId), WorkRow> group,
        OzonProductModelIndex models)
    {
        var rows = group.ToArray();
        // GroupBy never yields an empty group, so rows[0] always exists and provides store ID and
        // name.
        var first = rows[0].Input;
        // The model may be absent, for example when the key is a fallback product ID; names then
        // come from the rows alone.
        var model = models.Find(group.Key.ProductId);
        var revenue = rows.Sum(row => row.Input.Revenue);
        var payout = rows.Sum(row => row.Input.Payout);
        var cogs = rows.Sum(row => row.CostOfGoods);
        var external = rows.Sum(row => row.ExternalExpenses);
        var vat = rows.Sum(row => row.Vat);
        var usn = rows.Sum(row => row.Usn);
        var tax = MarketplaceProductReportTax.Tax(MarketplaceKind.Ozon, vat, usn);
        // Profit is payout minus goods cost, external expenses and tax, e.g. payout 1000, cost
        // 400, external 50, tax 60 gives 490.
        var profit = payout - cogs - external - tax;
        // The per-unit divisor counts utilization units as well, matching the units used for goods
        // cost.
        var units = rows.Sum(row => row.Input.Units - row.Input.Returns + row.Input.UtilizationUnits);
        var selfBuyout = rows.Sum(row => row.SelfBuyoutExpenses);
        // The ROI denominator excludes the self-buyout part of external expenses, e.g. cost 400
        // plus external 50, of which 20 is self-buyout, gives 430.
        var revenueBasedExternal = cogs + external - selfBuyout;
        // Descriptive fields prefer the catalog model value, then the first non-blank row value.
        // The reported Usn is floored at zero, while Tax and ReportTaxInputs use the raw sum,
        // which can be negative. UnitCost averages only rows with a positive cost and is 0 if none
        // have one. HasUnitCost requires every row to be covered.
        return new MarketplaceProductMetric
        {
            StoreId = first.StoreId,
            StoreName = first.StoreName,
            Marketplace = MarketplaceKind.Ozon,
            ProductId = group.Key.ProductId,
            ProductName = FirstNotEmpty(model?.Name, rows.Select(row => row.Input.ProductName).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))),
            Article = FirstNotEmpty(model?.OfferId, rows.Select(row => row.Input.Article).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))),
            Brand = FirstNotEmpty(model?.Brand, rows.Select(row => row.Input.Brand).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))),
            Category = FirstNotEmpty(model?.Category, rows.Select(row => row.Input.Category).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))),
            Orders = rows.Sum(row => row.Input.Orders),
            Units = rows.Sum(row => row.Input.Units),
            Buyouts = rows.Sum(row => row.Input.Units),
            Returns = rows.Sum(row => row.Input.Returns),
            Cancellations = rows.Sum(row => row.Input.Cancellations),
            UtilizationUnits = rows.Sum(row => row.Input.UtilizationUnits),
            SalesUnits = rows.Sum(row => row.Input.Units - row.Input.Returns),
            OrderAmount = rows.Sum(row => row.Input.OrderAmount),
            Revenue = revenue,
            SalesAmount = revenue,
            BuyoutAmount = rows.Sum(row => row.Input.OrderRevenue),
            ReturnAmount = rows.Sum(row => Math.Abs(row.Input.ReturnRevenue)),
            RealizationAmount = rows.Sum(row => Realization(row.Input)),
            Commission = rows.Sum(row => row.Input.Commission),
            FactCommission = rows.Sum(row => row.Input.Commission),
            Acquiring = rows.Sum(row => row.Input.Acquiring),
            Logistics = rows.Sum(row => row.Input.Logistics),
            DeliveryLogistics = rows.Sum(row => row.Input.DeliveryLogistics),
            ReturnLogistics = rows.Sum(row => row.Input.ReturnLogistics),
            Storage = rows.Sum(row => row.Input.Storage),
            Advertising = rows.Sum(row => row.Input.Advertising),
            MarketplaceDiscount = rows.Sum(row => row.Input.MarketplaceDiscount),
            Coinvestment = rows.Sum(row => row.Input.Coinvestment),
            OtherExpenses = rows.Sum(row => row.Input.OtherExpenses),
            Deductions = rows.Sum(row => row.Input.OtherExpenses),
            WbPromotion = rows.Sum(row => row.Input.Advertising),
            UtilizationDeduction = rows.Sum(row => row.Input.UtilizationDeduction),
            OtherWbDeductions = rows.Sum(row => row.Input.OtherExpenses - row.Input.UtilizationDeduction),
            DamageCompensation = rows.Sum(row => row.Input.Compensation),
            Compensation = rows.Sum(row => row.Input.Compensation),
            CompensationWithPoints = rows.Sum(row => row.Input.CompensationWithPoints),
            CompensationWithoutPoints = rows.Sum(row => row.Input.CompensationWithoutPoints),
            Payout = payout,
            WbDeductions = revenue - payout,
            CostOfGoods = cogs,
            UnitCost = rows.Where(row => row.UnitCost > 0).Select(row => row.UnitCost).DefaultIfEmpty(0).Average(),
            ExternalExpenses = external,
            SelfBuyoutExpenses = selfBuyout,
            Vat = vat,
            Usn = Math.Max(0, usn),
            ReportTaxInputs = [new ProductReportTaxInput(
                MarketplaceKind.Ozon,
                first.StoreId,
                vat,
                usn,
                null)],
            Tax = tax,
            TaxBase = rows.Sum(row => row.UsnBase),
            Profit = profit,
            ProfitPerUnit = Divide(profit, units),
            Margin = Divide(profit, revenue),
            Roi = Divide(profit, revenueBasedExternal),
            TrendPoints = rows.GroupBy(group => group.Input.PeriodStart)
                .OrderBy(group => group.Key)
                .Select(group =>
                {
                    // Each trend point covers one PeriodStart and applies the same profit formula
                    // as the product total, restricted to that period's rows.
                    var monthRevenue = group.Sum(row => row.Input.Revenue);
                    var monthProfit = group.Sum(row => row.Input.Payout) -
                                      group.Sum(row => row.CostOfGoods) -
                                      group.Sum(row => row.ExternalExpenses) -
                                      MarketplaceProductReportTax.Tax(
                                          MarketplaceKind.Ozon,
                                          group.Sum(row => row.Vat),
                                          group.Sum(row => row.Usn));
                    // The label uses Russian-culture month names, and the margin falls back to 0
                    // when the period's revenue is zero.
                    return new MarketplaceProductTrendPoint(
                        group.Key, group.Key.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("ru-RU")),
                        monthRevenue, group.Sum(row => row.Input.Units - row.Input.Returns), monthProfit,
                        monthRevenue == 0 ? 0 : monthProfit / monthRevenue);
                })
                .ToArray(),
            HasFinancialData = rows.Any(row => row.Input.HasFinancialData),
            HasProfitabilityData = rows.Any(row => row.Input.HasFinancialData),
            HasUnitCost = rows.All(row => row.HasUnitCost),
            HasOzonTaxCostError = rows.Any(row => row.HasTaxCostError),
            HasOzonOrdersWithoutAccruals = rows.Any(row =>
                !row.Input.HasFinancialData &&
                (row.Input.Orders != 0 || row.Input.OrderAmount != 0)),
            SizeMetrics = BuildSizeMetrics(rows, model),
            Breakdowns = MarketplaceMetricBreakdowns.Merge(rows.SelectMany(row => row.Input.Breakdowns))
        };
    }

    /// <summary>
    /// For each expense, picks the rows of the same year and month that match the expense's store
    /// and article. Each row receives OrderRevenue / denominator of the amount, e.g. denominator
    /// 2000, row order revenue 500, expense 100 gives 25. The denominator comes from the shared
    /// policy over the chosen basis, so rows outside the basis can still receive a share.
    /// </summary>
    private static void AllocateExternalExpenses(
        IReadOnlyCollection<WorkRow> rows,
        IReadOnlyCollection<Domain.Profitability.ExternalExpenseEntry> expenses,
        IReadOnlyCollection<Domain.Profitability.ExternalExpenseAllocationBasisRow>? externalExpenseAllocationBasis)
    {
        // A basis built from the current rows, used for period-amount expenses or when the caller
        // supplies none.
        var candidateBasis = BuildExternalExpenseAllocationBasis(rows.Select(row => row.Input));
        foreach (var expense in expenses)
        {
            var directRows = rows
                .Where(row => row.Input.PeriodStart.Year == expense.Year &&
                              row.Input.PeriodStart.Month == expense.Month &&
                              MatchesArticle(row.Input, expense))
                .ToArray();
            // A caller-supplied basis applies only to expenses that are not period amounts.
            var basis = !expense.IsPeriodAmount && externalExpenseAllocationBasis is not null
                ? externalExpenseAllocationBasis
                : candidateBasis;
            var denominator = Domain.Profitability.ExternalExpenseAllocationPolicy.Denominator(expense, basis);
            // A zero denominator skips the expense entirely, so none of its amount reaches any
            // row.
            if (denominator == 0) continue;
            foreach (var row in directRows)
            {
                var share = row.Input.OrderRevenue / denominator;
                var amount = share * expense.Amount;
                row.ExternalExpenses += amount;
                // Self-buyout expenses are also tracked separately, along with a proportional
                // share of self-buyout units; those units later reduce the units charged for goods
                // cost.
                if (!expense.IsConfiguredSelfBuyout) continue;
                row.SelfBuyoutExpenses += amount;
                row.SelfBuyoutUnits += share * expense.SelfBuyoutUnits;
            }
        }
    }

    /// <summary>
    /// Groups rows with financial data by year, month, store, and trimmed article, product ID and
    /// name, summing OrderRevenue per group. MatchProductAliases is set on every row produced.
    /// </summary>
    public static IReadOnlyList<Domain.Profitability.ExternalExpenseAllocationBasisRow>
        BuildExternalExpenseAllocationBasis(IEnumerable<OzonProfitabilityInput> inputs) =>
        inputs.Where(input => input.HasFinancialData)
            .GroupBy(input => new
            {
                input.PeriodStart.Year,
                input.PeriodStart.Month,
                input.StoreId,
                VendorCode = input.Article.Trim(),
                ProductId = input.ProductId.Trim(),
                ProductName = input.ProductName.Trim()
            })
            .Select(group => new Domain.Profitability.ExternalExpenseAllocationBasisRow
            {
                Year = group.Key.Year,
                Month = group.Key.Month,
                StoreId = group.Key.StoreId,
                VendorCode = group.Key.VendorCode,
                ProductId = group.Key.ProductId,
                ProductName = group.Key.ProductName,
                MatchProductAliases = true,
                Revenue = group.Sum(input => input.OrderRevenue)
            })
            .ToArray();

    /// <summary>
    /// The store must match first. An empty vendor-code list matches every article; otherwise each
    /// code, trimmed and upper-cased, is compared against the row's article, product ID and name.
    /// </summary>
    private static bool MatchesArticle(OzonProfitabilityInput input, Domain.Profitability.ExternalExpenseEntry expense) =>
        Domain.Profitability.ExternalExpenseAllocationPolicy.MatchesStore(input.StoreId, expense) &&
        (expense.VendorCodes.Count == 0 || expense.VendorCodes.Any(code =>
        {
            var target = Normalize(code);
            return Normalize(input.Article) == target ||
                   Normalize(input.ProductId) == target ||
                   Normalize(input.ProductName) == target;
        }));

    /// <summary>
    /// Negative rates are clamped to zero. Rows without financial data are skipped, so their VAT,
    /// base and Usn stay at zero.
    /// </summary>
    private static void CalculateTaxes(
        IReadOnlyCollection<WorkRow> rows,
        Domain.Profitability.ProfitabilitySettings settings)
    {
        var taxRate = Math.Max(0, settings.TaxRate);
        var vatRate = Math.Max(0, settings.VatRate);
        foreach (var row in rows)
        {
            if (!row.Input.HasFinancialData) continue;
            var realization = Realization(row.Input);
            // Flags rows whose base would leave out goods cost: no unit cost while the mode
            // subtracts expenses.
            row.HasTaxCostError = !row.HasUnitCost && settings.TaxMode ==
                Domain.Profitability.TaxCalculationMode.IncomeMinusExpenses;
            // VAT is extracted from a gross amount, e.g. realization 1200 at rate 0.2 gives 1200 ×
            // 0.2 / 1.2 = 200.
            row.Vat = vatRate == 0 ? 0 : realization * vatRate / (1 + vatRate);
            // Any mode not listed falls back to the same base as Income.
            row.UsnBase = settings.TaxMode switch
            {
                Domain.Profitability.TaxCalculationMode.Income => realization - row.Vat,
                Domain.Profitability.TaxCalculationMode.IncomeMinusExpenses =>
                    row.Input.Payout - row.CostOfGoods - row.ExternalExpenses - row.Vat,
                Domain.Profitability.TaxCalculationMode.NoTax => 0,
                Domain.Profitability.TaxCalculationMode.PaymentToAccount => row.Input.Payout,
                _ => realization - row.Vat
            };
            // For example, base 1000 at rate 0.06 gives 60; an IncomeMinusExpenses base below zero
            // gives a negative value.
            row.Usn = row.UsnBase * taxRate;
        }
    }

    /// <summary>
    /// Entries tied to a supply are ignored. An entry whose barcode equals the product ID wins
    /// first. For a positive numeric ID, the search then tries: NmId match with a blank barcode,
    /// then a card-level match, then any NmId match. A non-numeric ID stops at the card-level
    /// match. At each step the last matching entry is taken.
    /// </summary>
    internal static Domain.Profitability.UnitCostEntry? ResolveUnitCost(
        OzonProfitabilityInput input,
        IReadOnlyCollection<Domain.Profitability.UnitCostEntry> costs,
        OzonProductModel? model)
    {
        var productId = Normalize(input.ProductId);
        // Non-numeric IDs become 0, which the check below treats as having no SKU.
        var numericSku = long.TryParse(input.ProductId, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var parsedSku) ? parsedSku : 0;
        var candidates = costs.Where(cost => !cost.SupplyId.HasValue).ToArray();
        var directBarcode = LastMatch(candidates
            .Where(cost => Normalize(cost.Barcode) == productId && productId.Length > 0));
        if (directBarcode is not null) return directBarcode;
        var cardResolved = ResolveCardUnitCost(model, candidates);
        if (numericSku <= 0) return cardResolved;
        return LastMatch(candidates.Where(cost => cost.NmId == numericSku && string.IsNullOrWhiteSpace(cost.Barcode)))
               ?? cardResolved
               ?? LastMatch(candidates.Where(cost => cost.NmId == numericSku));
    }

    /// <summary>
    /// Collects the positive numeric IDs of every variant plus the model key, then returns the last
    /// blank-barcode entry whose NmId is among them. Returns null without a model or without any
    /// numeric ID.
    /// </summary>
    private static Domain.Profitability.UnitCostEntry? ResolveCardUnitCost(
        OzonProductModel? model,
        IReadOnlyCollection<Domain.Profitability.UnitCostEntry> candidates)
    {
        if (model is null) return null;
        var identifiers = model.Variants.Select(variant => variant.PlatformProductId)
            .Append(model.ModelKey)
            .Select(value => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : 0)
            .Where(value => value > 0)
            .ToHashSet();
        return identifiers.Count == 0
            ? null
            : candidates.Where(cost =>
                    string.IsNullOrWhiteSpace(cost.Barcode) &&
                    identifiers.Contains(cost.NmId))
                .LastOrDefault();
    }

    /// <summary>
    /// The realization amount is used when the row has financial data or a non-zero realization;
    /// otherwise revenue stands in.
    /// </summary>
    private static decimal Realization(OzonProfitabilityInput input) =>
        input.HasFinancialData || input.RealizationAmount != 0
            ? input.RealizationAmount
            : input.Revenue;

    private static DateOnly EndOfMonth(DateOnly value) => new(
        value.Year, value.Month, DateTime.DaysInMonth(value.Year, value.Month));

    /// <summary>
    /// Returns 0 on a zero denominator, so per-unit profit, margin and ROI never divide by zero.
    /// </summary>
    private static decimal Divide(decimal numerator, decimal denominator) =>
        denominator == 0 ? 0 : numerator / denominator;

    /// <summary>
    /// Null becomes an empty string, so missing values compare equal only to blanks.
    /// </summary>
    private static string Normalize(string? value) => value?.Trim().ToUpperInvariant() ?? "";

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when all values are blank.
    /// </summary>
    private static string FirstNotEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";

    /// <summary>
    /// Yields one entry per product ID inside the product group, but only when a model is known.
    /// Entries are ordered by size label with the natural size comparer.
    /// </summary>
    private static IReadOnlyList<MarketplaceProductSizeMetric> BuildSizeMetrics(
        IReadOnlyCollection<WorkRow> rows,
        OzonProductModel? model)
    {
        if (model is null) return [];
        return rows.GroupBy(row => row.Input.ProductId, StringComparer.OrdinalIgnoreCase)
            .Select(group => BuildSizeMetric(group.Key, group.ToArray(), model))
            .OrderBy(metric => metric.Size, NaturalOzonSizeComparer.Instance)
            .ToArray();
    }

    /// <summary>
    /// The variant is found by a case-insensitive identifier match; without one, size and article
    /// are empty. The figures use the same formulas as the product level, and OzonUsnBeforeLimit
    /// keeps the raw Usn, which the floored Usn hides.
    /// </summary>
    private static MarketplaceProductSizeMetric BuildSizeMetric(
        string sku,
        IReadOnlyCollection<WorkRow> rows,
        OzonProductModel model)
    {
        var variant = model.Variants.FirstOrDefault(candidate =>
            candidate.Identifiers.Contains(sku.Trim(), StringComparer.OrdinalIgnoreCase));
        var revenue = rows.Sum(row => row.Input.Revenue);
        var payout = rows.Sum(row => row.Input.Payout);
        var cogs = rows.Sum(row => row.CostOfGoods);
        var external = rows.Sum(row => row.ExternalExpenses);
        var selfBuyout = rows.Sum(row => row.SelfBuyoutExpenses);
        var vat = rows.Sum(row => row.Vat);
        var usn = rows.Sum(row => row.Usn);
        var tax = MarketplaceProductReportTax.Tax(MarketplaceKind.Ozon, vat, usn);
        var units = rows.Sum(row => row.Input.Units - row.Input.Returns + row.Input.UtilizationUnits);
        var profit = payout - cogs - external - tax;
        var revenueBasedExternal = cogs + external - selfBuyout;
        return new MarketplaceProductSizeMetric
        {
            Size = variant?.SizeLabel ?? "", Barcode = sku, Article = variant?.OfferId ?? "",
            SoldUnits = rows.Sum(row => row.Input.Units), ReturnedUnits = rows.Sum(row => row.Input.Returns),
            CancellationUnits = rows.Sum(row => row.Input.Cancellations),
            NetUnits = rows.Sum(row => row.Input.Units - row.Input.Returns),
            UtilizationUnits = rows.Sum(row => row.Input.UtilizationUnits),
            BuyoutAmount = rows.Sum(row => row.Input.OrderRevenue),
            ReturnAmount = rows.Sum(row => Math.Abs(row.Input.ReturnRevenue)),
            Revenue = revenue, Commission = rows.Sum(row => row.Input.Commission),
            Acquiring = rows.Sum(row => row.Input.Acquiring),
            Logistics = rows.Sum(row => row.Input.Logistics),
            DeliveryLogistics = rows.Sum(row => row.Input.DeliveryLogistics),
            ReturnLogistics = rows.Sum(row => row.Input.ReturnLogistics),
            SppAmount = rows.Sum(row => row.Input.MarketplaceDiscount),
            Storage = rows.Sum(row => row.Input.Storage),
            WbPromotion = rows.Sum(row => row.Input.Advertising),
            UtilizationDeduction = rows.Sum(row => row.Input.UtilizationDeduction),
            OtherWbDeductions = rows.Sum(row => row.Input.OtherExpenses - row.Input.UtilizationDeduction),
            DamageCompensation = rows.Sum(row => row.Input.Compensation),
            WbDeductions = revenue - payout,
            RealizationAmount = rows.Sum(row => Realization(row.Input)),
            Vat = vat,
            TaxBase = rows.Sum(row => row.UsnBase),
            Usn = Math.Max(0, usn),
            OzonUsnBeforeLimit = usn,
            Tax = tax,
            Payout = payout, CostOfGoods = cogs,
            UnitCost = rows.Where(row => row.UnitCost > 0).Select(row => row.UnitCost).DefaultIfEmpty(0).Average(),
            ExternalExpenses = external, SelfBuyoutExpenses = selfBuyout,
            ExternalCosts = external, Profit = profit,
            ProfitPerUnit = Divide(profit, units), Margin = Divide(profit, revenue),
            Roi = Divide(profit, revenueBasedExternal)
        };
    }
    /// <summary>
    /// Taking the last entry lets entries later in the source override earlier ones for the same
    /// key.
    /// </summary>
    internal static Domain.Profitability.UnitCostEntry? LastMatch(IEnumerable<Domain.Profitability.UnitCostEntry> source)
        => source.LastOrDefault();

    /// <summary>
    /// Per-input working state. Cost fields are fixed at construction, while expense and tax fields
    /// are filled by the allocation pass and then the tax pass, in that order.
    /// </summary>
    private sealed class WorkRow
    {
        public required OzonProfitabilityInput Input { get; init; }
        public decimal CostUnits { get; init; }
        public decimal UnitCost { get; init; }
        public bool HasConfiguredUnitCost { get; init; }
        /// <summary>
        /// A row counts as covered when no units are charged for cost or a configured cost exists.
        /// </summary>
        public bool HasUnitCost => ChargedCostUnits == 0 || HasConfiguredUnitCost;
        public decimal ExternalExpenses { get; set; }
        public decimal SelfBuyoutExpenses { get; set; }
        public decimal SelfBuyoutUnits { get; set; }
        public decimal Vat { get; set; }
        public decimal UsnBase { get; set; }
        public decimal Usn { get; set; }
        public bool HasTaxCostError { get; set; }
        /// <summary>
        /// Self-buyout units are clamped to between 0 and net sold units before subtraction, e.g.
        /// CostUnits 9 with 10 sold and 2 returned: 3 self-buyout units give 6, while 12 is clamped
        /// to 8 and gives 1.
        /// </summary>
        private decimal ChargedCostUnits =>
            CostUnits - Math.Clamp(SelfBuyoutUnits, 0, Math.Max(0, Input.Units - Input.Returns));
        /// <summary>
        /// Depends on SelfBuyoutUnits, so it changes once expense allocation has run.
        /// </summary>
        public decimal CostOfGoods => UnitCost * ChargedCostUnits;
    }

    /// <summary>
    /// Compares both tuple parts ignoring case, and hashes each part with the same ignore-case
    /// comparer so that equal keys hash alike.
    /// </summary>
    private sealed class StringTupleComparer : IEqualityComparer<(string, string)>
    {
        public static StringTupleComparer OrdinalIgnoreCase { get; } = new();
        public bool Equals((string, string) x, (string, string) y) =>
            string.Equals(x.Item1, y.Item1, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.Item2, y.Item2, StringComparison.OrdinalIgnoreCase);
        public int GetHashCode((string, string) value) => HashCode.Combine(
            StringComparer.OrdinalIgnoreCase.GetHashCode(value.Item1),
            StringComparer.OrdinalIgnoreCase.GetHashCode(value.Item2));
    }
}
