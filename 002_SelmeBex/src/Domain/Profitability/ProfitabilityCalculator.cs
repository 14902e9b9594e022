/*
 * Turns marketplace realization records into a profitability report. Each record becomes a WorkRow
 * carrying signed units, revenue, commission, acquiring, logistics and unit cost. Later passes
 * then change those rows in a fixed order: self-buyout marking, quantity-based self-buyout shares,
 * storage allocation, external expense allocation, and finally payment-to-account and tax. The
 * order matters because payment subtracts Storage and one tax mode subtracts ExternalExpenses. The
 * finished rows are grouped by vendor code (or nmID) into item rows with per-barcode breakdowns
 * and ABC classes, and are also summed into totals, weekly and monthly trends, a revenue structure
 * and a list of data quality issues. Aggregate is the one place where Tax and Profit are derived
 * from summed row values.
 */
using System.Globalization;

namespace SelmeBex.Domain.Profitability;

public sealed class ProfitabilityCalculator
{
    /// <summary>
    /// Operation names (SellerOperName, trimmed, compared case-insensitively) that give a row a
    /// sales sign of +1. "коррекция продаж" is in this set, but CreateBaseRow gives it no sold
    /// units and no cost, so it keeps only the sign.
    /// </summary>
    private static readonly HashSet<string> SaleOperations = new(StringComparer.OrdinalIgnoreCase)
    {
        "Продажа", "Сторно возвратов", "Корректная продажа", "коррекция продаж"
    };

    /// <summary>
    /// Operation names that give a row a sales sign of -1. Their quantity goes to ReturnedUnits,
    /// and the absolute retail price is subtracted from revenue.
    /// </summary>
    private static readonly HashSet<string> ReturnOperations = new(StringComparer.OrdinalIgnoreCase)
    {
        "Возврат", "Сторно продаж", "Корректный возврат"
    };

    /// <summary>
    /// Operation names whose ForPay is booked as defect compensation instead of transfer for goods.
    /// Compensation units follow the sign of that amount.
    /// </summary>
    private static readonly HashSet<string> DefectOperations = new(StringComparer.OrdinalIgnoreCase)
    {
        "Компенсация брака", "Оплата брака", "Добровольная компенсация при возврате"
    };

    /// <summary>
    /// Operation names whose ForPay is booked as damage or loss compensation. It is kept apart from
    /// the product transfer in the same way as the defect operations.
    /// </summary>
    private static readonly HashSet<string> DamageOperations = new(StringComparer.OrdinalIgnoreCase)
    {
        "Компенсация ущерба", "Компенсация подмен", "Компенсация подмененного товара",
        "Компенсация потерянных товаров", "Авансовая оплата за товар без движения",
        "Оплата потерянного товара", "Компенсация потерянного товара"
    };

    /// <summary>
    /// Builds the whole report from one set of realization records. Only records and settings are
    /// checked for null. When wbSelfBuyoutTotals, wbSelfBuyoutQuantities or
    /// externalExpenseAllocationBasis are null, they are derived from the records and expenses
    /// here. useWorkbookRules switches the date source, cost matching and barcode grouping to
    /// workbook rules. useWorkbookStorage switches storage to WbWorkbookStorageCalculator.
    /// </summary>
    public ProfitabilityReport Calculate(
        IReadOnlyCollection<RealizationRecord> records,
        IReadOnlyCollection<UnitCostEntry> unitCosts,
        IReadOnlyCollection<ExternalExpenseEntry> externalExpenses,
        IReadOnlyCollection<PaidStorageRecord> paidStorage,
        ProfitabilitySettings settings,
        IReadOnlyCollection<ProfitabilityCatalogProduct>? productCatalog = null,
        IReadOnlyCollection<ExternalExpenseAllocationBasisRow>? externalExpenseAllocationBasis = null,
        bool useWorkbookStorage = false,
        bool useWorkbookRules = false,
        IReadOnlyDictionary<string, decimal>? wbSelfBuyoutTotals = null,
        IReadOnlyCollection<WbSelfBuyoutQuantityAllocation>? wbSelfBuyoutQuantities = null)
    {
        // Throws ArgumentNullException before any row is built.
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(settings);

        // Builds one WorkRow per record, in record order. Workbook storage allocation relies on
        // this order, because its result is matched to rows by index.
        var rows = records.Select(record => CreateBaseRow(record, unitCosts, useWorkbookRules)).ToList();
        // Srid-level self-buyouts are marked first. Marked rows lose their cost of goods and are
        // left out of the later expense bases, quantity shares and external expense matching.
        ApplyWbSelfBuyouts(rows, wbSelfBuyoutTotals ?? WbSelfBuyoutCalculator.Totals(records, externalExpenses));
        // The caller's wbSelfBuyoutTotals is passed on as given, even when null.
        // BuildWbSelfBuyoutQuantities then recomputes the totals itself rather than reusing the
        // ones applied on the line above.
        ApplyWbSelfBuyoutQuantities(rows, wbSelfBuyoutQuantities
            ?? BuildWbSelfBuyoutQuantities(records, externalExpenses, wbSelfBuyoutTotals, useWorkbookRules));
        // Built after self-buyout marking, so fully self-bought rows are excluded and partially
        // self-bought revenue counts only as (1 - SelfBuyoutShare).
        var externalBasis = externalExpenseAllocationBasis ?? BuildExternalExpenseAllocationBasis(rows);
        // Must run before CompletePaymentAndTax, which subtracts row.Storage from
        // PaymentToAccount. Returns the detailed storage amount that could not be placed on any
        // row.
        var unallocatedStorage = AllocateStorage(rows, paidStorage, useWorkbookStorage);
        // The last argument is true only when the caller supplied its own basis. Period-amount
        // expenses then use a basis rebuilt from the current rows, and the supplied basis serves
        // only the other expenses.
        var unallocatedExternalExpenses = AllocateExternalExpenses(
            rows,
            externalExpenses,
            externalBasis,
            externalExpenseAllocationBasis is not null);

        // Runs after storage and external expenses are in place, because PaymentToAccount uses
        // Storage and the income-minus-expenses tax base uses ExternalExpenses.
        foreach (var row in rows)
            CompletePaymentAndTax(row, settings);

        // Without a catalog the lookup is empty: photo URLs come back as "", sizes fall back to
        // the rows' own TechSize, and no extra variants are added.
        var catalog = new ProductCatalogLookup(productCatalog ?? Array.Empty<ProfitabilityCatalogProduct>());
        // Rows with neither a positive nmID nor a usable vendor code are left out of items but
        // still count in the totals below. Items are keyed by trimmed vendor code
        // (case-insensitive) or the nmID text, then ordered by profit descending and vendor code.
        var items = rows
            .Where(row => HasProductIdentity(row.Source))
            .GroupBy(x => ItemKey(x.Source), StringComparer.OrdinalIgnoreCase)
            .Select(group => AggregateItem(group, catalog, useWorkbookRules))
            .OrderByDescending(x => x.Profit)
            .ThenBy(x => x.VendorCode, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Runs on the finished list because each ABC class depends on the revenue and profit of
        // every item.
        ApplyAbc(items);

        // Summed over all rows, including rows without a product identity, so totals can exceed
        // the sum of item rows.
        var aggregate = Aggregate(rows);
        // Every ratio goes through Divide, so a zero denominator yields 0 instead of throwing.
        // Example: 10 sold, 2 returned and 1 cancellation gives BuyoutRate 8 / 11 ≈ 0.727. Roi
        // divides profit by cost of goods plus external expenses.
        var totals = new ProfitabilityTotals
        {
            SoldUnits = aggregate.SoldUnits,
            ReturnedUnits = aggregate.ReturnedUnits,
            Revenue = aggregate.Revenue,
            AverageCheck = Divide(aggregate.Revenue, aggregate.NetUnits),
            BuyoutRate = Divide(aggregate.NetUnits, aggregate.SoldUnits + aggregate.CancellationUnits),
            SppAmount = aggregate.SppAmount,
            SppRate = Divide(aggregate.SppAmount, aggregate.Revenue),
            PaymentToAccount = aggregate.PaymentToAccount,
            Commission = aggregate.Commission,
            Acquiring = aggregate.Acquiring,
            Logistics = aggregate.Logistics,
            Storage = aggregate.Storage,
            Deductions = aggregate.Deductions,
            Penalties = aggregate.Penalties,
            Acceptance = aggregate.Acceptance,
            Cashback = aggregate.Cashback,
            WbDeductions = aggregate.WbDeductions,
            CostOfGoods = aggregate.CostOfGoods,
            ExternalExpenses = aggregate.ExternalExpenses,
            SelfBuyoutExpenses = aggregate.SelfBuyoutExpenses,
            AdvertisingExpenses = aggregate.AdvertisingExpenses,
            AdvertisingBonusExpenses = aggregate.AdvertisingBonusExpenses,
            Vat = aggregate.Vat,
            Usn = aggregate.Usn,
            Tax = aggregate.Tax,
            ExternalCosts = aggregate.ExternalExpenses,
            Profit = aggregate.Profit,
            Margin = Divide(aggregate.Profit, aggregate.Revenue),
            Roi = Divide(aggregate.Profit, aggregate.CostOfGoods + aggregate.ExternalExpenses),
            NetUnits = aggregate.NetUnits
        };

        // ExternalExpenseAllocationBasis in the report is rebuilt from the final rows, not copied
        // from the argument. MissingCostRows counts rows that needed a cost but found none.
        return new ProfitabilityReport
        {
            Items = items,
            Totals = totals,
            WeeklyTrend = BuildWeeklyTrend(rows),
            MonthlyTrend = BuildMonthlyTrend(rows),
            QualityIssues = BuildQualityIssues(rows, records, unitCosts, unallocatedStorage, unallocatedExternalExpenses),
            RevenueStructure = BuildRevenueStructure(totals),
            SourceRows = rows.Count,
            MissingCostRows = rows.Count(x => x.NeedsCost && !x.HasCost),
            UnallocatedStorage = unallocatedStorage,
            UnallocatedExternalExpenses = unallocatedExternalExpenses,
            ExternalExpenseAllocationBasis = BuildExternalExpenseAllocationBasis(rows)
        };
    }

    /// <summary>
    /// Splits total revenue into nine display rows. Because Profit = PaymentToAccount - CostOfGoods
    /// - Tax - ExternalExpenses and WbDeductions = Revenue - PaymentToAccount, the nine amounts add
    /// back up to Revenue. "Прочее" is the balancing remainder. BarWidth scales each amount against
    /// the largest absolute amount, up to 260.
    /// </summary>
    private static IReadOnlyList<RevenueStructureRow> BuildRevenueStructure(ProfitabilityTotals totals)
    {
        var discount = totals.SppAmount;
        // Commission and acquiring with the marketplace discount taken out. Example: commission
        // 300, acquiring 20 and SPP 100 give 220.
        var commission = totals.Commission + totals.Acquiring - discount;
        // Takes WbDeductions minus the parts already shown as separate rows, then adds back
        // external expenses other than advertising. This is what makes the nine rows sum to
        // revenue.
        var other = totals.WbDeductions
                    - totals.Commission
                    - totals.Acquiring
                    - totals.Logistics
                    - totals.Storage
                    + totals.ExternalExpenses
                    - totals.AdvertisingExpenses;
        var revenue = totals.Revenue;

        var rows = new[]
        {
            new RevenueStructureRow { Name = "Скидка МП", Amount = discount, Share = Divide(discount, revenue), Details = "Разница между ценой продавца и суммой реализации маркетплейса." },
            new RevenueStructureRow { Name = "Прибыль", Amount = totals.Profit, Share = Divide(totals.Profit, revenue) },
            new RevenueStructureRow { Name = "Логистика", Amount = totals.Logistics, Share = Divide(totals.Logistics, revenue) },
            new RevenueStructureRow { Name = "Себестоимость", Amount = totals.CostOfGoods, Share = Divide(totals.CostOfGoods, revenue) },
            new RevenueStructureRow { Name = "Реклама", Amount = totals.AdvertisingExpenses, Share = Divide(totals.AdvertisingExpenses, revenue), Details = "Внешние расходы со статьёй «Реклама» или «Продвижение»." },
            new RevenueStructureRow { Name = "Комиссия", Amount = commission, Share = Divide(commission, revenue), Details = "Комиссия и эквайринг без части, отнесённой к скидке маркетплейса." },
            new RevenueStructureRow { Name = "Хранение", Amount = totals.Storage, Share = Divide(totals.Storage, revenue) },
            new RevenueStructureRow { Name = "Налоги", Amount = totals.Tax, Share = Divide(totals.Tax, revenue) },
            new RevenueStructureRow { Name = "Прочее", Amount = other, Share = Divide(other, revenue), Details = "Прочие удержания, приёмка, компенсации, операционные расходы и штрафы." }
        };

        // When every amount is zero, BarWidth stays 0 so nothing is divided by zero. Example:
        // largest absolute amount 1000 and an amount of -250 give 65.
        var maxAbsAmount = rows.Select(x => Math.Abs(x.Amount)).DefaultIfEmpty(0m).Max();
        foreach (var row in rows)
            row.BarWidth = maxAbsAmount == 0m ? 0d : Convert.ToDouble(Math.Abs(row.Amount) / maxAbsAmount * 260m);

        return rows;
    }

    /// <summary>
    /// Turns one realization record into a WorkRow of signed base values. Storage, external
    /// expenses, payment, tax and self-buyout fields are filled in later by the passes in
    /// Calculate. The record is only read here.
    /// </summary>
    private static WorkRow CreateBaseRow(RealizationRecord source, IReadOnlyCollection<UnitCostEntry> unitCosts, bool useWorkbookRules = false)
    {
        // The operation name is trimmed so that the case-insensitive set lookups and equality
        // checks below ignore padding.
        var operation = source.SellerOperName.Trim();
        // The document type gives the general sign: "Продажа" is +1, "Возврат" is -1, and anything
        // else is 0. A sign of 0 zeroes the transfer, acquiring fee and compensations for that
        // row.
        var generalSign = source.DocTypeName.Trim().Equals("Продажа", StringComparison.OrdinalIgnoreCase) ? 1
            : source.DocTypeName.Trim().Equals("Возврат", StringComparison.OrdinalIgnoreCase) ? -1
            : 0;
        // The sales sign comes from the operation name, not the document type, so the two signs
        // can differ on the same row.
        var salesSign = SaleOperations.Contains(operation) ? 1 : ReturnOperations.Contains(operation) ? -1 : 0;
        // Correction sales keep salesSign +1 but get no sold units, no revenue and no cost.
        var isCorrectionSale = operation.Equals("коррекция продаж", StringComparison.OrdinalIgnoreCase);
        var soldUnits = !isCorrectionSale && salesSign == 1 ? source.Quantity : 0;
        var returnedUnits = !isCorrectionSale && salesSign == -1 ? source.Quantity : 0;
        // Sold revenue takes RetailPriceWithDisc as it is, and returned revenue takes its absolute
        // value. Example: a sale at 1000 gives revenue 1000, and a return at 1000 or -1000 gives
        // revenue -1000.
        var soldRevenue = soldUnits > 0 ? source.RetailPriceWithDisc : 0m;
        var returnedRevenue = returnedUnits > 0 ? Math.Abs(source.RetailPriceWithDisc) : 0m;
        var revenue = soldRevenue - returnedRevenue;
        // Compensation amounts are ForPay signed by the document type. They are taken out of the
        // transfer on the transfer line below, so they are not counted twice.
        var defectSign = DefectOperations.Contains(operation) ? source.ForPay * generalSign : 0m;
        var damageSign = DamageOperations.Contains(operation) ? source.ForPay * generalSign : 0m;
        // Compensation units follow the sign of the compensation amount: a positive amount adds
        // Quantity, a negative amount subtracts it, and zero gives 0.
        var defectUnits = defectSign > 0 ? source.Quantity : defectSign < 0 ? -source.Quantity : 0;
        var damageUnits = damageSign > 0 ? source.Quantity : damageSign < 0 ? -source.Quantity : 0;
        // The transfer for goods is the signed ForPay minus any defect or damage compensation
        // booked on the same row.
        var transfer = source.ForPay * generalSign - defectSign - damageSign;
        // For acquiring correction operations, the raw ForPay (not signed) becomes the correction
        // amount.
        var acquiringCorrection = operation.Equals("Корректировка эквайринга", StringComparison.OrdinalIgnoreCase) ? source.ForPay : 0m;
        // The acquiring fee counts only when AcquiringPercent is positive. It is signed by the
        // document type, and the correction is added on top.
        var acquiring = (source.AcquiringPercent > 0 ? source.AcquiringFee : 0m) * generalSign + acquiringCorrection;
        // Commission is the residual between revenue and what was transferred or charged as
        // acquiring. Adding the correction back cancels the correction inside acquiring. Example:
        // revenue 1000, ForPay 800 on a sale and fee 15 give commission 185.
        var commission = revenue - transfer - acquiring + acquiringCorrection;
        var bonusType = source.BonusTypeName.Trim();
        // Each row with this bonus type counts as one cancellation, whatever its Quantity.
        var cashbackCancelSign = bonusType.Equals("От клиента при отмене", StringComparison.OrdinalIgnoreCase) ? 1m : 0m;
        // Logistics is split by BonusTypeName. "От клиента при отмене" matches both the
        // cancellation flag and return logistics.
        var deliveryLogistics = bonusType.Equals("К клиенту при продаже", StringComparison.OrdinalIgnoreCase)
                                 || bonusType.Equals("К клиенту при отмене", StringComparison.OrdinalIgnoreCase)
            ? source.DeliveryService
            : 0m;
        var returnLogistics = bonusType.Equals("От клиента при отмене", StringComparison.OrdinalIgnoreCase)
                              || bonusType.Equals("От клиента при возврате", StringComparison.OrdinalIgnoreCase)
            ? source.DeliveryService
            : 0m;
        // Logistics corrections are negated when the operation is "Логистика сторно".
        var logisticsCorrection = bonusType.Equals("коррекция логистики", StringComparison.OrdinalIgnoreCase)
            ? source.DeliveryService * (operation.Equals("Логистика сторно", StringComparison.OrdinalIgnoreCase) ? -1m : 1m)
            : 0m;
        // Any bonus type containing "продавц" books DeliveryService as the seller return part of
        // logistics. A row can add to more than one logistics part.
        var sellerReturn = bonusType.Contains("продавц", StringComparison.OrdinalIgnoreCase)
            ? source.DeliveryService
            : 0m;
        // Cost is needed when any unit count is nonzero, except on correction sales.
        var needsCost = soldUnits + returnedUnits + defectUnits + damageUnits != 0 && !isCorrectionSale;
        var hasCost = false;
        var usedFallbackCost = false;
        decimal unitCost = 0;

        // Workbook rules resolve the date through WbWorkbookDate with MinValue as the default.
        // Otherwise the first parseable of SaleDate, DateFrom and ReportDate is used, with
        // MaxValue when none parse.
        var workbookDate = useWorkbookRules
            ? WbWorkbookDate.Resolve(source, DateOnly.MinValue)
            : ParseDate(source.SaleDate) ?? ParseDate(source.DateFrom) ?? ParseDate(source.ReportDate) ?? DateOnly.MaxValue;

        if (needsCost)
        {
            // Costs are looked up only for rows that need one. When nothing matches, HasCost stays
            // false and unitCost stays 0.
            var matchedCost = useWorkbookRules ? ResolveWorkbookUnitCost(source, unitCosts) : ResolveUnitCost(source, unitCosts);
            if (matchedCost.Cost is not null)
            {
                hasCost = true;
                usedFallbackCost = matchedCost.IsFallback;
                unitCost = matchedCost.Cost.AppliedUnitCost;
            }
        }

        // MaxValue is mapped to MinValue, the single marker for "no date" used by the trend
        // filters and the invalid-date quality check.
        var date = workbookDate;
        if (date == DateOnly.MaxValue)
            date = DateOnly.MinValue;

        // The report week prefers the report period (DateFrom, then ReportDate) over the sale
        // date. Storage and the weekly trend are grouped by this week.
        var weekSource = ParseDate(source.DateFrom) ?? ParseDate(source.ReportDate) ?? date;
        var week = StartOfWeek(weekSource);

        // HasCost is true for rows that need no cost. CostOfGoods multiplies the unit cost by
        // salesSign plus compensation units, not by Quantity. Example: unit cost 300 gives 300 on
        // a sale row, -300 on a return and 300 on a defect row with one unit.
        var row = new WorkRow
        {
            Source = source,
            GeneralSign = generalSign,
            SalesSign = salesSign,
            SoldUnits = soldUnits,
            ReturnedUnits = returnedUnits,
            CancellationUnits = cashbackCancelSign,
            SoldRevenue = soldRevenue,
            ReturnedRevenue = returnedRevenue,
            Revenue = revenue,
            TransferForProduct = transfer,
            Commission = commission,
            Acquiring = acquiring,
            AcquiringCorrection = acquiringCorrection,
            DefectCompensation = defectSign,
            DamageCompensation = damageSign,
            DefectUnits = defectUnits,
            DamageUnits = damageUnits,
            DeliveryLogistics = deliveryLogistics,
            ReturnLogistics = returnLogistics,
            LogisticsCorrection = logisticsCorrection,
            SellerReturn = sellerReturn,
            Logistics = deliveryLogistics + returnLogistics + logisticsCorrection + sellerReturn,
            NeedsCost = needsCost,
            HasCost = !needsCost || hasCost,
            UsedFallbackCost = needsCost && usedFallbackCost,
            UnitCost = unitCost,
            CostOfGoods = needsCost ? unitCost * (salesSign + defectUnits + damageUnits) : 0m,
            PeriodDate = date,
            PeriodYear = date.Year,
            PeriodMonth = date.Month,
            ReportWeek = week
        };

        return row;
    }

    /// <summary>
    /// Tries cost entries from most to least specific: supply plus barcode; supply-less entry with
    /// the same nmID and barcode; supply plus nmID without a barcode; nmID without supply or
    /// barcode; and finally an average of the product's barcoded entries. LastOrDefault lets later
    /// duplicate entries win. Only the first and third tiers count as non-fallback.
    /// </summary>
    private static (UnitCostEntry? Cost, bool IsFallback) ResolveUnitCost(
        RealizationRecord source,
        IReadOnlyCollection<UnitCostEntry> unitCosts)
    {
        // With an empty barcode the two barcode tiers are skipped. Barcodes on both sides are
        // compared after trimming and upper-casing.
        var barcode = NormalizeBarcode(source.Sku);
        if (barcode.Length > 0)
        {
            // The supply-specific barcode tier does not check nmID. The supply-less barcode tier
            // on the next step does.
            var exact = unitCosts.LastOrDefault(x => x.SupplyId == source.SupplyId
                                                     && !string.IsNullOrWhiteSpace(x.Barcode)
                                                     && NormalizeBarcode(x.Barcode) == barcode);
            if (exact is not null)
                return (exact, false);

            var productWide = unitCosts.LastOrDefault(x => x.SupplyId is null
                                                           && x.NmId == source.NmId
                                                           && !string.IsNullOrWhiteSpace(x.Barcode)
                                                           && NormalizeBarcode(x.Barcode) == barcode);
            if (productWide is not null)
                return (productWide, true);
        }

        var supplyProduct = unitCosts.LastOrDefault(x => x.SupplyId == source.SupplyId
                                                          && x.NmId == source.NmId
                                                          && string.IsNullOrWhiteSpace(x.Barcode));
        if (supplyProduct is not null)
            return (supplyProduct, false);

        var product = unitCosts.LastOrDefault(x => x.SupplyId is null
                                                    && x.NmId == source.NmId
                                                    && string.IsNullOrWhiteSpace(x.Barcode));
        if (product is not null)
            return (product, true);

        // May return a null cost flagged as fallback. CreateBaseRow reads the flag only when the
        // cost is not null.
        return (SizePriceFallback(source.NmId, unitCosts), true);
    }

    /// <summary>
    /// Builds a synthetic entry for an nmID by averaging UnitCost and FulfillmentCost over its
    /// supply-less barcoded entries. Example: sizes at 280 and 320 give 300. Returns null when the
    /// product has no such entries.
    /// </summary>
    private static UnitCostEntry? SizePriceFallback(long nmId, IReadOnlyCollection<UnitCostEntry> unitCosts)
    {
        var barcoded = unitCosts
            .Where(x => x.SupplyId is null && x.NmId == nmId && !string.IsNullOrWhiteSpace(x.Barcode))
            .ToArray();
        if (barcoded.Length == 0)
            return null;

        return new UnitCostEntry
        {
            NmId = nmId,
            UnitCost = barcoded.Average(x => x.UnitCost),
            FulfillmentCost = barcoded.Average(x => x.FulfillmentCost)
        };
    }

    /// <summary>
    /// Sets row.Storage for every row and returns the detailed storage that could not be placed.
    /// Outside workbook mode, detailed records only shape the split within a week. Each week is
    /// then rescaled so its total matches the PaidStorage posted in the realization records.
    /// </summary>
    private static decimal AllocateStorage(
        List<WorkRow> rows,
        IReadOnlyCollection<PaidStorageRecord> storage,
        bool useWorkbookStorage)
    {
        if (useWorkbookStorage)
        {
            // Workbook mode hands one basis per row, in row order, to WbWorkbookStorageCalculator.
            // Its result is read back by index.
            var source = rows
                .Select(row => new WbWorkbookStorageBasis(
                    row.PeriodYear,
                    row.ReportWeek,
                    row.Source.VendorCode,
                    row.Revenue,
                    row.Source.PaidStorage))
                .ToArray();
            var allocation = WbWorkbookStorageCalculator.Allocate(source, storage);
            for (var index = 0; index < rows.Count; index++)
                rows[index].Storage = allocation[index];
            // The unallocated part is the detailed total minus what the calculator placed, or 0
            // when there is no detailed storage.
            return storage.Sum(row => row.WarehousePrice) == 0m
                ? 0m
                : storage.Sum(row => row.WarehousePrice) - allocation.Sum();
        }

        // With no detailed storage, every row keeps the storage posted on its own record and
        // nothing is reported as unallocated.
        if (storage.Count == 0 || storage.Sum(x => x.WarehousePrice) == 0m)
        {
            foreach (var row in rows)
                row.Storage = row.Source.PaidStorage;
            return 0m;
        }

        // Revenue per (week, nmID, normalized size) for rows with a positive nmID. A detailed
        // record goes to the product level only when this revenue is positive.
        var productWeekRevenue = rows
            .Where(x => x.Source.NmId > 0)
            .GroupBy(x => (x.ReportWeek, x.Source.NmId, StorageSizeKey(x.Source.TechSize)))
            .ToDictionary(x => x.Key, x => x.Sum(y => y.Revenue));
        // Trimmed, non-empty vendor codes seen in each week, compared case-insensitively.
        var vendorWeekProducts = rows
            .GroupBy(x => x.ReportWeek)
            .ToDictionary(
                x => x.Key,
                x => x.Select(y => y.Source.VendorCode.Trim()).Where(y => y.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase));
        var productStorageByKey = new Dictionary<(DateOnly Week, int NmId, string Size), decimal>();
        var vendorStorageByKey = new Dictionary<(DateOnly Week, string VendorCode), decimal>();
        var weekStorage = new Dictionary<DateOnly, decimal>();

        // Each detailed record goes to the first pool it fits: the product-size-week pool, then
        // the vendor-week pool, then the whole-week pool. Records from weeks with no rows fall
        // into the week pool and are counted as unallocated at the end.
        foreach (var record in storage)
        {
            var week = StartOfWeek(record.Date);
            var productWeekKey = (week, record.NmId, StorageSizeKey(record.Size));
            if (record.NmId > 0 && productWeekRevenue.TryGetValue(productWeekKey, out var revenue) && revenue > 0m)
            {
                productStorageByKey[productWeekKey] =
                    productStorageByKey.GetValueOrDefault(productWeekKey) + record.WarehousePrice;
                continue;
            }

            var vendorCode = record.VendorCode.Trim();
            if (vendorCode.Length > 0 &&
                vendorWeekProducts.TryGetValue(week, out var products) &&
                products.Contains(vendorCode))
            {
                // The vendor key is upper-cased so it matches the keys of the revenue dictionary
                // built below.
                var vendorKey = (week, vendorCode.ToUpperInvariant());
                vendorStorageByKey[vendorKey] =
                    vendorStorageByKey.GetValueOrDefault(vendorKey) + record.WarehousePrice;
                continue;
            }

            weekStorage[week] = weekStorage.GetValueOrDefault(week) + record.WarehousePrice;
        }

        // Revenue per week and upper-cased vendor code, used to spread the vendor-level pools.
        var productWeekPayment = rows
            .GroupBy(x => (x.ReportWeek, x.Source.VendorCode.Trim().ToUpperInvariant()))
            .ToDictionary(x => x.Key, x => x.Sum(y => y.Revenue));
        // Posted PaidStorage per week, used to spread the whole-week pool in proportion to what
        // each row already carries.
        var weekVendorCost = rows
            .GroupBy(x => x.ReportWeek)
            .ToDictionary(x => x.Key, x => x.Sum(y => y.Source.PaidStorage));
        // A row's storage is the sum of its shares from the three pools. Example: product pool
        // 100, product revenue 1000 and row revenue 250 give 25. Return rows with negative revenue
        // get negative shares.
        foreach (var row in rows)
        {
            var productWeekKey = (row.ReportWeek, row.Source.NmId, StorageSizeKey(row.Source.TechSize));
            var productStorage = productStorageByKey.GetValueOrDefault(productWeekKey);
            var productRevenue = productWeekRevenue.GetValueOrDefault(productWeekKey);
            var vendorKey = (row.ReportWeek, row.Source.VendorCode.Trim().ToUpperInvariant());
            var vendorStorage = vendorStorageByKey.GetValueOrDefault(vendorKey);
            var fallbackRevenue = productWeekPayment.GetValueOrDefault(vendorKey);
            var totalWeekStorage = weekStorage.GetValueOrDefault(row.ReportWeek);
            var totalWeekPaidStorage = weekVendorCost.GetValueOrDefault(row.ReportWeek);
            row.Storage =
                (productRevenue == 0m ? 0m : productStorage * row.Revenue / productRevenue)
                + (fallbackRevenue == 0m ? 0m : vendorStorage * row.Revenue / fallbackRevenue)
                + (totalWeekPaidStorage == 0m ? 0m : totalWeekStorage * row.Source.PaidStorage / totalWeekPaidStorage);
        }

        // Rescales each week to its posted total. Example: posted 900 against calculated 1200
        // gives a multiplier of 0.75. When either total is zero, rows fall back to their own
        // PaidStorage.
        foreach (var weekRows in rows.GroupBy(x => x.ReportWeek))
        {
            var postedStorage = weekRows.Sum(x => x.Source.PaidStorage);
            var calculatedStorage = weekRows.Sum(x => x.Storage);
            if (calculatedStorage == 0m || postedStorage == 0m)
            {
                foreach (var row in weekRows)
                    row.Storage = row.Source.PaidStorage;
                continue;
            }

            var multiplier = postedStorage / calculatedStorage;
            foreach (var row in weekRows)
                row.Storage *= multiplier;
        }

        // Posted storage per week, used to find weeks where the realization report carries no
        // storage at all.
        var financeByWeek = rows.GroupBy(x => x.ReportWeek)
            .ToDictionary(x => x.Key, x => x.Sum(y => y.Source.PaidStorage));

        // Detailed storage from weeks whose posted total is zero, including weeks with no rows, is
        // returned as unallocated, because the rescaling above removed it from the rows.
        return storage
            .GroupBy(x => StartOfWeek(x.Date))
            .Where(week => financeByWeek.GetValueOrDefault(week.Key) == 0m)
            .Sum(week => week.Sum(x => x.WarehousePrice));
    }

    /// <summary>
    /// Adds each external expense to the matching rows in proportion to their revenue net of
    /// self-buyout. Advertising and advertising-bonus amounts are also recorded as subsets of
    /// ExternalExpenses. Returns the sum of expenses whose denominator is zero.
    /// </summary>
    private static decimal AllocateExternalExpenses(
        List<WorkRow> rows,
        IReadOnlyCollection<ExternalExpenseEntry> expenses,
        IReadOnlyCollection<ExternalExpenseAllocationBasisRow> allocationBasis,
        bool useCurrentRowsForPeriodAmounts)
    {
        // An expense counts as advertising when its category contains either stem, using
        // current-culture case-insensitive matching.
        static bool IsAdvertising(ExternalExpenseEntry expense) =>
            expense.Category.Contains("реклам", StringComparison.CurrentCultureIgnoreCase) ||
            expense.Category.Contains("продвиж", StringComparison.CurrentCultureIgnoreCase);

        // Basis rebuilt from the current rows. It is used for period-amount expenses only when the
        // caller supplied its own basis.
        var actualBasis = BuildExternalExpenseAllocationBasis(rows);
        var unallocated = 0m;
        foreach (var expense in expenses)
        {
            // Self-buyout expenses are skipped here. ApplyWbSelfBuyouts and
            // ApplyWbSelfBuyoutQuantities already charged them to rows.
            if (expense.IsWbSelfBuyout || expense.IsConfiguredSelfBuyout) continue;
            // Candidate rows come from the allocation policy, matched by year, month and vendor
            // code. Fully self-bought rows are excluded.
            var matching = rows
                .Where(row => !row.IsSelfBuyout && Matches(row, expense))
                .ToArray();
            var basis = expense.IsPeriodAmount && useCurrentRowsForPeriodAmounts
                ? actualBasis
                : allocationBasis;
            // A zero denominator sends the whole amount to unallocated, even when some rows match.
            var denominator = ExternalExpenseAllocationPolicy.Denominator(expense, basis);
            if (denominator == 0m)
            {
                unallocated += expense.Amount;
                continue;
            }

            foreach (var row in matching)
            {
                // The share is the row's adjusted revenue over the basis denominator. Example:
                // amount 5000, denominator 100000, row revenue 20000 and self-buyout share 0.1
                // give 900. The shares add up to the full amount only when the denominator equals
                // the adjusted revenue of the matching rows.
                var expenseShare = row.Revenue * (1m - row.SelfBuyoutShare) / denominator * expense.Amount;
                row.ExternalExpenses += expenseShare;
                if (IsAdvertising(expense)) row.AdvertisingExpenses += expenseShare;
                if (expense.IsAdvertisingBonus) row.AdvertisingBonusExpenses += expenseShare;
            }
        }

        return unallocated;
    }

    /// <summary>
    /// Groups rows that are not fully self-bought by year, month, trimmed vendor code, nmID text
    /// and trimmed title. Each group's revenue is scaled by (1 - SelfBuyoutShare). The
    /// anonymous-type key compares strings case-sensitively.
    /// </summary>
    private static IReadOnlyList<ExternalExpenseAllocationBasisRow> BuildExternalExpenseAllocationBasis(
        IEnumerable<WorkRow> rows) =>
        rows
            .Where(row => !row.IsSelfBuyout)
            .GroupBy(row => new
            {
                row.PeriodYear,
                row.PeriodMonth,
                VendorCode = row.Source.VendorCode.Trim(),
                ProductId = row.Source.NmId.ToString(CultureInfo.InvariantCulture),
                ProductName = row.Source.Title.Trim()
            })
            .Select(group => new ExternalExpenseAllocationBasisRow
            {
                Year = group.Key.PeriodYear,
                Month = group.Key.PeriodMonth,
                VendorCode = group.Key.VendorCode,
                ProductId = group.Key.ProductId,
                ProductName = group.Key.ProductName,
                Revenue = group.Sum(row => row.Revenue * (1m - row.SelfBuyoutShare))
            })
            .ToArray();

    /// <summary>
    /// Wraps a row as a basis row with only year, month and the untrimmed vendor code set, so the
    /// shared policy decides matching the same way it does for basis rows.
    /// </summary>
    private static bool Matches(WorkRow row, ExternalExpenseEntry expense) =>
        ExternalExpenseAllocationPolicy.Matches(new ExternalExpenseAllocationBasisRow
        {
            Year = row.PeriodYear,
            Month = row.PeriodMonth,
            VendorCode = row.Source.VendorCode
        }, expense);

    /// <summary>
    /// Fills in the payment, deduction, realization and tax fields of a row. Storage and
    /// ExternalExpenses must already be set, since PaymentToAccount and one tax base use them.
    /// </summary>
    private static void CompletePaymentAndTax(WorkRow row, ProfitabilitySettings settings)
    {
        // Additional payment and cashback keep their sign on sale or untyped documents and are
        // negated on returns. Loyalty participation keeps its sign only on sales and is negated
        // for both other cases.
        var correction = row.GeneralSign is 0 or 1 ? row.Source.AdditionalPayment : -row.Source.AdditionalPayment;
        var participation = row.GeneralSign == 1 ? row.Source.CashbackCommissionChange : -row.Source.CashbackCommissionChange;
        var cashback = row.GeneralSign is 0 or 1 ? row.Source.CashbackAmount : -row.Source.CashbackAmount;
        row.AdditionalPayment = correction;
        row.LoyaltyParticipation = participation;
        row.Cashback = cashback;
        row.BuyerCashback = row.Source.CashbackDiscount;
        row.PaymentSchedule = row.Source.PaymentSchedule;
        // Each category takes the row's whole Deduction when BonusTypeName contains its marker.
        // The rest goes to OtherWbDeductions.
        row.WbPromotion = DeductionFor(row.Source, "Продвижение");
        row.Transit = DeductionFor(row.Source, "Транзит");
        row.SupplyChange = DeductionFor(row.Source, "Причина штрафа: Поставка");
        row.Jam = DeductionFor(row.Source, "Джем");
        row.ReviewWriteoff = DeductionFor(row.Source, "Списание за отзыв");
        row.UtilizationDeduction = DeductionFor(row.Source, "утилизации");
        row.OtherWbDeductions = row.Source.Deduction
                                 - row.WbPromotion - row.Transit
                                 - row.SupplyChange - row.Jam - row.ReviewWriteoff - row.UtilizationDeduction;
        // Payment to account starts from revenue, takes off every marketplace charge and adds the
        // compensations. Example: revenue 1000, commission 185, acquiring 15, logistics 60 and
        // storage 10, with no other charges, give 730.
        row.PaymentToAccount = row.Revenue - row.Commission - row.Acquiring + row.AcquiringCorrection
                               + row.DefectCompensation + row.DamageCompensation
                               - row.Source.Penalty - correction - row.Source.PaidAcceptance
                               - row.Source.Deduction - row.Storage - row.Logistics
                               - participation - cashback - row.Source.PaymentSchedule;
        // Everything between revenue and payment to account, which is the basis of the "Прочее"
        // remainder in the revenue structure.
        row.WbDeductions = row.Revenue - row.PaymentToAccount;
        // The realized amount is the absolute RetailAmount signed by the document type, so other
        // document types contribute 0.
        row.WbRealized = row.GeneralSign * Math.Abs(row.Source.RetailAmount);
        // VAT is taken out of a gross amount. Example: 1200 realized at rate 0.2 gives 1200 × 0.2
        // / 1.2 = 200.
        row.Vat = settings.TaxMode == TaxCalculationMode.NoTax || settings.VatRate == 0
            ? 0m
            : row.WbRealized * settings.VatRate / (1m + settings.VatRate);
        // Income mode taxes realization without VAT. Income-minus-expenses mode uses payment minus
        // cost, external expenses and VAT. PaymentToAccount mode uses payment as it is. NoTax and
        // unknown modes give 0.
        row.TaxBase = settings.TaxMode switch
        {
            TaxCalculationMode.Income => row.WbRealized - row.Vat,
            TaxCalculationMode.IncomeMinusExpenses => row.PaymentToAccount - row.CostOfGoods - row.ExternalExpenses - row.Vat,
            TaxCalculationMode.NoTax => 0m,
            TaxCalculationMode.PaymentToAccount => row.PaymentToAccount,
            _ => 0m
        };
        // Can be negative when the tax base is negative. Aggregate clamps only the summed tax at
        // zero, not each row.
        row.Usn = row.TaxBase * settings.TaxRate;
        // The marketplace discount is seller revenue minus realized amount. Example: 1000 against
        // 850 realized gives 150.
        row.SppAmount = row.Revenue - row.WbRealized;
    }

    /// <summary>
    /// Returns the whole Deduction when the marker occurs anywhere in BonusTypeName
    /// (current-culture, case-insensitive), otherwise 0.
    /// </summary>
    private static decimal DeductionFor(RealizationRecord source, string marker)
        => source.BonusTypeName.Contains(marker, StringComparison.CurrentCultureIgnoreCase) ? source.Deduction : 0m;

    /// <summary>
    /// Builds one item row from all WorkRows that share an item key. Values are summed through
    /// Aggregate, descriptive fields come from the first row's record, and per-item trends and
    /// barcode rows are built from the same group.
    /// </summary>
    private static ProfitabilityResultRow AggregateItem(
        IGrouping<string, WorkRow> group,
        ProductCatalogLookup catalog,
        bool useWorkbookRules = false)
    {
        var typedAggregate = Aggregate(group);
        var source = group.First().Source;
        var externalCosts = typedAggregate.ExternalExpenses;
        // Per-unit profit divides by net units plus compensation units, so defect and damage units
        // count alongside sales.
        var itemUnits = typedAggregate.NetUnits + typedAggregate.CompensationUnits;
        // The average unit cost uses absolute values, so returns do not cancel sales. Example: a
        // sale at +300 and a return at -300 give 600 / 2 = 300.
        var totalAbsoluteUnits = group.Sum(x => Math.Abs(x.SalesSign + x.DefectUnits + x.DamageUnits));
        var totalAbsoluteCost = group.Sum(x => Math.Abs(x.CostOfGoods));
        return new ProfitabilityResultRow
        {
            VendorCode = string.IsNullOrWhiteSpace(source.VendorCode) ? $"nmID {source.NmId}" : source.VendorCode,
            Title = source.Title,
            BrandName = source.BrandName,
            Category = source.SubjectName,
            NmIds = string.Join(", ", group.Select(x => x.Source.NmId).Where(x => x != 0).Distinct().Order()),
            PhotoUrl = catalog.GetPhotoUrl(group.Select(x => x.Source.NmId).Where(x => x > 0)),
            SoldUnits = typedAggregate.SoldUnits,
            ReturnedUnits = typedAggregate.ReturnedUnits,
            CancellationUnits = typedAggregate.CancellationUnits,
            NetUnits = typedAggregate.NetUnits,
            CompensationUnits = typedAggregate.CompensationUnits,
            DefectUnits = typedAggregate.DefectUnits,
            DamageUnits = typedAggregate.DamageUnits,
            Revenue = typedAggregate.Revenue,
            SalesAmount = typedAggregate.Revenue,
            BuyoutAmount = typedAggregate.SoldRevenue,
            ReturnAmount = typedAggregate.ReturnedRevenue,
            RealizationAmount = typedAggregate.WbRealized,
            AverageSalePrice = Divide(typedAggregate.SoldRevenue, typedAggregate.SoldUnits),
            AverageCheck = Divide(typedAggregate.Revenue, typedAggregate.NetUnits),
            BuyoutRate = Divide(typedAggregate.NetUnits, typedAggregate.SoldUnits + typedAggregate.CancellationUnits),
            SppAmount = typedAggregate.SppAmount,
            SppRate = Divide(typedAggregate.SppAmount, typedAggregate.Revenue),
            PaymentToAccount = typedAggregate.PaymentToAccount,
            Commission = typedAggregate.Commission,
            FactCommission = typedAggregate.FactCommission == 0m ? typedAggregate.Commission - typedAggregate.SppAmount : typedAggregate.FactCommission,
            NominalCommission = typedAggregate.NominalCommission,
            WbReward = typedAggregate.WbReward,
            CommissionRate = Divide(typedAggregate.Commission, typedAggregate.Revenue),
            Acquiring = typedAggregate.Acquiring,
            Logistics = typedAggregate.Logistics,
            DeliveryLogistics = typedAggregate.DeliveryLogistics,
            ReturnLogistics = typedAggregate.ReturnLogistics,
            LogisticsCorrection = typedAggregate.LogisticsCorrection,
            SellerReturn = typedAggregate.SellerReturn,
            Storage = typedAggregate.Storage,
            Deductions = typedAggregate.Deductions,
            Penalties = typedAggregate.Penalties,
            Acceptance = typedAggregate.Acceptance,
            CostOfGoods = typedAggregate.CostOfGoods,
            UnitCost = Divide(totalAbsoluteCost, totalAbsoluteUnits),
            CostRate = Divide(typedAggregate.CostOfGoods, typedAggregate.Revenue),
            ExternalExpenses = typedAggregate.ExternalExpenses,
            SelfBuyoutExpenses = typedAggregate.SelfBuyoutExpenses,
            AdvertisingExpenses = typedAggregate.AdvertisingExpenses,
            AdvertisingBonusExpenses = typedAggregate.AdvertisingBonusExpenses,
            Cashback = typedAggregate.Cashback,
            LoyaltyParticipation = typedAggregate.LoyaltyParticipation,
            AccruedCashback = typedAggregate.AccruedCashback,
            BuyerCashback = typedAggregate.BuyerCashback,
            RewardCorrections = typedAggregate.RewardCorrections,
            PaymentSchedule = typedAggregate.PaymentSchedule,
            WbPromotion = typedAggregate.WbPromotion,
            Transit = typedAggregate.Transit,
            SupplyChange = typedAggregate.SupplyChange,
            Jam = typedAggregate.Jam,
            ReviewWriteoff = typedAggregate.ReviewWriteoff,
            UtilizationDeduction = typedAggregate.UtilizationDeduction,
            OtherWbDeductions = typedAggregate.OtherWbDeductions,
            CompensationWithPoints = typedAggregate.CompensationWithPoints,
            CompensationWithoutPoints = typedAggregate.CompensationWithoutPoints,
            DefectCompensation = typedAggregate.DefectCompensation,
            DamageCompensation = typedAggregate.DamageCompensation,
            CashbackRate = Divide(typedAggregate.Cashback, typedAggregate.Revenue),
            WbDeductions = typedAggregate.WbDeductions,
            Vat = typedAggregate.Vat,
            Usn = typedAggregate.Usn,
            Tax = typedAggregate.Tax,
            TaxBase = typedAggregate.TaxBase,
            Profit = typedAggregate.Profit,
            ProfitPerUnit = Divide(typedAggregate.Profit, itemUnits),
            Margin = Divide(typedAggregate.Profit, typedAggregate.Revenue),
            Roi = Divide(typedAggregate.Profit, typedAggregate.CostOfGoods + externalCosts),
            WeeklyTrend = BuildWeeklyTrend(group.ToArray()),
            MonthlyTrend = BuildMonthlyTrend(group.ToArray()),
            HasCompleteCost = group.All(row => row.HasCost),
            BarcodeRows = BuildBarcodeRows(group, catalog, useWorkbookRules)
        };
    }

    /// <summary>
    /// Builds the per-barcode breakdown of one item. Rows are grouped by barcode key, or by barcode
    /// key plus TechSize under workbook rules. Outside workbook rules, catalog variants of the
    /// item's nmIDs with no rows are added as empty rows.
    /// </summary>
    private static IReadOnlyList<ProfitabilityBarcodeRow> BuildBarcodeRows(
        IGrouping<string, WorkRow> group,
        ProductCatalogLookup catalog,
        bool useWorkbookRules = false)
    {
        var rows = group
            .GroupBy(x => useWorkbookRules ? BarcodeKey(x.Source) + "|" + x.Source.TechSize : BarcodeKey(x.Source), StringComparer.OrdinalIgnoreCase)
            .Select(barcodeGroup => AggregateBarcode(barcodeGroup, catalog, useWorkbookRules))
            .ToList();

        // Show every known WB barcode/size of the product, including new variants
        // that do not sell in the selected week.
        foreach (var variant in catalog.GetVariants(group.Select(x => x.Source.NmId).Where(x => x > 0))
                     .Where(a => !useWorkbookRules))
        {
            // A catalog variant is skipped when a row already matches it by nmID and either
            // barcode or size.
            if (rows.Any(row => MatchesCatalogVariant(row, variant))) continue;
            // The added row has only nmID, first barcode and size; all amounts keep their
            // defaults.
            rows.Add(new ProfitabilityBarcodeRow
            {
                NmId = variant.NmId,
                Barcode = variant.Barcodes.FirstOrDefault() ?? "",
                TechSize = variant.Size
            });
        }

        // Ordered by size (current culture, case-insensitive), then by barcode (ordinal).
        return rows
            .OrderBy(row => row.TechSize, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(row => row.Barcode, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// nmIDs must be equal. After that, a barcode match is enough. Without one, both sizes must be
    /// non-empty and equal, ignoring case.
    /// </summary>
    private static bool MatchesCatalogVariant(ProfitabilityBarcodeRow row, CatalogVariantIndex variant)
    {
        if (row.NmId != variant.NmId) return false;
        var barcode = NormalizeBarcode(row.Barcode);
        if (barcode.Length > 0 && variant.Barcodes.Any(value => string.Equals(NormalizeBarcode(value), barcode, StringComparison.OrdinalIgnoreCase)))
            return true;
        return row.TechSize.Length > 0 &&
               variant.Size.Length > 0 &&
               string.Equals(row.TechSize, variant.Size, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Same sums as AggregateItem, for one barcode group. The barcode is the first row's trimmed
    /// Sku. The size comes from WorkbookSize under workbook rules, otherwise from the catalog or
    /// the rows.
    /// </summary>
    private static ProfitabilityBarcodeRow AggregateBarcode(
        IGrouping<string, WorkRow> group,
        ProductCatalogLookup catalog,
        bool useWorkbookRules = false)
    {
        var typedAggregate = Aggregate(group);
        var source = group.First().Source;
        var externalCosts = typedAggregate.ExternalExpenses;
        var itemUnits = typedAggregate.NetUnits + typedAggregate.CompensationUnits;
        var totalAbsoluteUnits = group.Sum(x => Math.Abs(x.SalesSign + x.DefectUnits + x.DamageUnits));
        var totalAbsoluteCost = group.Sum(x => Math.Abs(x.CostOfGoods));
        return new ProfitabilityBarcodeRow
        {
            NmId = source.NmId,
            Barcode = source.Sku.Trim(),
            TechSize = useWorkbookRules ? WorkbookSize(source) : ResolveTechSize(group, catalog),
            HasCompleteCost = group.All(row => row.HasCost),
            SoldUnits = typedAggregate.SoldUnits,
            ReturnedUnits = typedAggregate.ReturnedUnits,
            CancellationUnits = typedAggregate.CancellationUnits,
            NetUnits = typedAggregate.NetUnits,
            CompensationUnits = typedAggregate.CompensationUnits,
            DefectUnits = typedAggregate.DefectUnits,
            DamageUnits = typedAggregate.DamageUnits,
            BuyoutAmount = typedAggregate.SoldRevenue,
            ReturnAmount = typedAggregate.ReturnedRevenue,
            Revenue = typedAggregate.Revenue,
            SppAmount = typedAggregate.SppAmount,
            BuyerCashback = typedAggregate.BuyerCashback,
            AccruedCashback = typedAggregate.AccruedCashback,
            LoyaltyParticipation = typedAggregate.LoyaltyParticipation,
            Commission = typedAggregate.Commission,
            Acquiring = typedAggregate.Acquiring,
            DeliveryLogistics = typedAggregate.DeliveryLogistics,
            ReturnLogistics = typedAggregate.ReturnLogistics,
            LogisticsCorrection = typedAggregate.LogisticsCorrection,
            SellerReturn = typedAggregate.SellerReturn,
            Logistics = typedAggregate.Logistics,
            DefectCompensation = typedAggregate.DefectCompensation,
            DamageCompensation = typedAggregate.DamageCompensation,
            Penalties = typedAggregate.Penalties,
            RewardCorrections = typedAggregate.RewardCorrections,
            Storage = typedAggregate.Storage,
            Acceptance = typedAggregate.Acceptance,
            PaymentSchedule = typedAggregate.PaymentSchedule,
            WbPromotion = typedAggregate.WbPromotion,
            Transit = typedAggregate.Transit,
            SupplyChange = typedAggregate.SupplyChange,
            Jam = typedAggregate.Jam,
            ReviewWriteoff = typedAggregate.ReviewWriteoff,
            UtilizationDeduction = typedAggregate.UtilizationDeduction,
            OtherWbDeductions = typedAggregate.OtherWbDeductions,
            WbDeductions = typedAggregate.WbDeductions,
            RealizationAmount = typedAggregate.WbRealized,
            Vat = typedAggregate.Vat,
            TaxBase = typedAggregate.TaxBase,
            Usn = typedAggregate.Usn,
            PaymentToAccount = typedAggregate.PaymentToAccount,
            UnitCost = Divide(totalAbsoluteCost, totalAbsoluteUnits),
            CostOfGoods = typedAggregate.CostOfGoods,
            ExternalExpenses = typedAggregate.ExternalExpenses,
            SelfBuyoutExpenses = typedAggregate.SelfBuyoutExpenses,
            ExternalCosts = externalCosts,
            Tax = typedAggregate.Tax,
            Profit = typedAggregate.Profit,
            ProfitPerUnit = Divide(typedAggregate.Profit, itemUnits),
            Margin = Divide(typedAggregate.Profit, typedAggregate.Revenue),
            Roi = Divide(typedAggregate.Profit, typedAggregate.CostOfGoods + externalCosts)
        };
    }

    /// <summary>
    /// Looks up the size in the catalog by the first row's nmID and barcode. Otherwise it takes the
    /// first non-empty TechSize in the group other than "0", and finally "".
    /// </summary>
    private static string ResolveTechSize(IEnumerable<WorkRow> rows, ProductCatalogLookup catalog)
    {
        var source = rows.First().Source;
        var fromCatalog = catalog.GetSize(source.NmId, source.Sku);
        if (fromCatalog.Length > 0)
            return fromCatalog;

        var known = rows.Select(row => row.Source.TechSize.Trim()).FirstOrDefault(size => size.Length > 0 && size != "0");
        return known ?? "";
    }

    /// <summary>
    /// Sums every row field once. Non-collections are materialized first so the many Sum calls do
    /// not enumerate the source again.
    /// </summary>
    private static AggregateValues Aggregate(IEnumerable<WorkRow> source)
    {
        var rows = source as IReadOnlyCollection<WorkRow> ?? source.ToArray();
        var result = new AggregateValues
        {
            SoldUnits = rows.Sum(x => x.SoldUnits),
            ReturnedUnits = rows.Sum(x => x.ReturnedUnits),
            CancellationUnits = rows.Sum(x => x.CancellationUnits),
            SoldRevenue = rows.Sum(x => x.SoldRevenue),
            ReturnedRevenue = rows.Sum(x => x.ReturnedRevenue),
            NetUnits = rows.Sum(x => x.SoldUnits - x.ReturnedUnits),
            DefectUnits = rows.Sum(x => x.DefectUnits),
            DamageUnits = rows.Sum(x => x.DamageUnits),
            CompensationUnits = rows.Sum(x => x.DefectUnits + x.DamageUnits),
            Revenue = rows.Sum(x => x.Revenue),
            RealizationAmount = rows.Sum(x => x.WbRealized),
            WbRealized = rows.Sum(x => x.WbRealized),
            PaymentToAccount = rows.Sum(x => x.PaymentToAccount),
            Commission = rows.Sum(x => x.Commission),
            FactCommission = rows.Sum(x => x.Source.SalesCommission * x.SalesSign),
            NominalCommission = rows.Sum(x => x.Source.RetailPriceWithDisc * x.Source.KvvBase / 100m * x.SalesSign),
            WbReward = rows.Sum(x => x.Source.WbReward * x.GeneralSign),
            Acquiring = rows.Sum(x => x.Acquiring),
            DeliveryLogistics = rows.Sum(x => x.DeliveryLogistics),
            ReturnLogistics = rows.Sum(x => x.ReturnLogistics),
            LogisticsCorrection = rows.Sum(x => x.LogisticsCorrection),
            SellerReturn = rows.Sum(x => x.SellerReturn),
            Logistics = rows.Sum(x => x.Logistics),
            Storage = rows.Sum(x => x.Storage),
            Deductions = rows.Sum(x => x.Source.Deduction),
            Penalties = rows.Sum(x => x.Source.Penalty),
            Acceptance = rows.Sum(x => x.Source.PaidAcceptance),
            Cashback = rows.Sum(x => x.Cashback + x.LoyaltyParticipation),
            LoyaltyParticipation = rows.Sum(x => x.LoyaltyParticipation),
            AccruedCashback = rows.Sum(x => x.Cashback),
            BuyerCashback = rows.Sum(x => x.BuyerCashback),
            RewardCorrections = rows.Sum(x => x.Source.AdditionalPayment),
            PaymentSchedule = rows.Sum(x => x.PaymentSchedule),
            WbPromotion = rows.Sum(x => x.WbPromotion),
            Transit = rows.Sum(x => x.Transit),
            SupplyChange = rows.Sum(x => x.SupplyChange),
            Jam = rows.Sum(x => x.Jam),
            ReviewWriteoff = rows.Sum(x => x.ReviewWriteoff),
            UtilizationDeduction = rows.Sum(x => x.UtilizationDeduction),
            OtherWbDeductions = rows.Sum(x => x.OtherWbDeductions),
            DefectCompensation = rows.Sum(x => x.DefectCompensation),
            DamageCompensation = rows.Sum(x => x.DamageCompensation),
            CompensationWithoutPoints = rows.Sum(x => x.DefectCompensation + x.DamageCompensation),
            SppAmount = rows.Sum(x => x.SppAmount),
            WbDeductions = rows.Sum(x => x.WbDeductions),
            CostOfGoods = rows.Sum(x => x.CostOfGoods),
            ExternalExpenses = rows.Sum(x => x.ExternalExpenses),
            SelfBuyoutExpenses = rows.Sum(x => x.SelfBuyoutExpenses),
            AdvertisingExpenses = rows.Sum(x => x.AdvertisingExpenses),
            AdvertisingBonusExpenses = rows.Sum(x => x.AdvertisingBonusExpenses),
            Vat = rows.Sum(x => x.Vat),
            Usn = rows.Sum(x => x.Usn),
            TaxBase = rows.Sum(x => x.TaxBase)
        };
        // Tax is the summed VAT plus USN, clamped at zero. Example: VAT 100 and USN -300 give 0,
        // not -200.
        result.Tax = Math.Max(0m, result.Vat + result.Usn);
        // Profit uses the clamped tax, so a negative summed tax never raises profit.
        result.Profit = result.PaymentToAccount - result.CostOfGoods - result.Tax - result.ExternalExpenses;
        return result;
    }

    /// <summary>
    /// Rows without a resolved report week (MinValue) are left out. Labels read Monday to Sunday as
    /// "dd.MM–dd.MM".
    /// </summary>
    private static IReadOnlyList<ProfitabilityTrendRow> BuildWeeklyTrend(IReadOnlyCollection<WorkRow> rows)
        => rows
            .Where(x => x.ReportWeek != DateOnly.MinValue)
            .GroupBy(x => x.ReportWeek)
            .OrderBy(x => x.Key)
            .Select(group => BuildTrendRow(
                group.Key,
                $"{group.Key:dd.MM}–{group.Key.AddDays(6):dd.MM}",
                group))
            .ToArray();

    /// <summary>
    /// Rows whose date stayed MinValue (year 1) are left out. Labels use the month name from the
    /// ru-RU culture.
    /// </summary>
    private static IReadOnlyList<ProfitabilityTrendRow> BuildMonthlyTrend(IReadOnlyCollection<WorkRow> rows)
        => rows
            .Where(x => x.PeriodYear > 1 && x.PeriodMonth is >= 1 and <= 12)
            .GroupBy(x => new DateOnly(x.PeriodYear, x.PeriodMonth, 1))
            .OrderBy(x => x.Key)
            .Select(group => BuildTrendRow(
                group.Key,
                group.Key.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("ru-RU")),
                group))
            .ToArray();

    /// <summary>
    /// Reduces one period's rows to the headline values shown in a trend chart. Margin is 0 when
    /// revenue is 0.
    /// </summary>
    private static ProfitabilityTrendRow BuildTrendRow(DateOnly periodStart, string label, IEnumerable<WorkRow> rows)
    {
        var aggregate = Aggregate(rows);
        return new ProfitabilityTrendRow
        {
            PeriodStart = periodStart,
            Label = label,
            Revenue = aggregate.Revenue,
            PaymentToAccount = aggregate.PaymentToAccount,
            Profit = aggregate.Profit,
            Margin = Divide(aggregate.Profit, aggregate.Revenue),
            NetUnits = aggregate.NetUnits,
            ReturnedUnits = aggregate.ReturnedUnits,
            WbDeductions = aggregate.WbDeductions
        };
    }

    /// <summary>
    /// Collects data quality issues in a fixed order: missing costs, fallback costs, unallocated
    /// storage, unallocated external expenses, records without identity, undated rows, unused cost
    /// entries and an empty report. A single "no problems" entry is added only when nothing else
    /// was.
    /// </summary>
    private static IReadOnlyList<DataQualityIssue> BuildQualityIssues(
        IReadOnlyCollection<WorkRow> rows,
        IReadOnlyCollection<RealizationRecord> records,
        IReadOnlyCollection<UnitCostEntry> unitCosts,
        decimal unallocatedStorage,
        decimal unallocatedExternalExpenses)
    {
        var issues = new List<DataQualityIssue>();

        // Missing-cost rows are grouped by supply, nmID, trimmed vendor code and normalized
        // barcode. The most frequent groups come first.
        foreach (var missing in rows.Where(x => x.NeedsCost && !x.HasCost)
                     .GroupBy(x => (x.Source.SupplyId, x.Source.NmId, VendorCode: x.Source.VendorCode.Trim(), Barcode: NormalizeBarcode(x.Source.Sku)))
                     .OrderByDescending(x => x.Count()))
        {
            issues.Add(new DataQualityIssue
            {
                Severity = DataQualitySeverity.Error,
                Category = "Себестоимость",
                Message = $"Нет себестоимости: {DisplayArticle(missing.Key.VendorCode, missing.Key.NmId)}",
                Details = missing.Key.SupplyId != 0
                    ? $"Поставка {missing.Key.SupplyId}, {CostIdentity(missing.First().Source)}"
                    : CostIdentity(missing.First().Source),
                AffectedRows = missing.Count()
            });
        }

        // Fallback-cost rows are grouped the same way, except that the vendor code is not trimmed
        // here.
        foreach (var usedFallback in rows.Where(x => x.UsedFallbackCost)
                     .GroupBy(x => (x.Source.SupplyId, x.Source.NmId, VendorCode: x.Source.VendorCode, Barcode: NormalizeBarcode(x.Source.Sku)))
                     .OrderByDescending(x => x.Count()))
        {
            issues.Add(new DataQualityIssue
            {
                Severity = DataQualitySeverity.Warning,
                Category = "Себестоимость",
                Message = $"Использована общая цена: {DisplayArticle(usedFallback.Key.VendorCode, usedFallback.Key.NmId)}",
                Details = string.IsNullOrWhiteSpace(usedFallback.First().Source.Sku)
                    ? $"Для поставки {usedFallback.Key.SupplyId} нет отдельной себестоимости."
                    : $"Для поставки {usedFallback.Key.SupplyId} и баркода {usedFallback.First().Source.Sku} использована общая цена.",
                AffectedRows = usedFallback.Count()
            });
        }

        // Amounts under 0.01 in absolute value are treated as rounding and not reported.
        if (Math.Abs(unallocatedStorage) >= 0.01m)
        {
            issues.Add(new DataQualityIssue
            {
                Severity = DataQualitySeverity.Error,
                Category = "Хранение",
                Message = "Хранение из детального отчёта пока не в финотчёте",
                Details = "За эти недели финансовый отчёт ещё не содержит хранения; таблица показывает ноль, чтобы сходиться с ОПиУ.",
                Amount = unallocatedStorage
            });
        }

        if (Math.Abs(unallocatedExternalExpenses) >= 0.01m)
        {
            issues.Add(new DataQualityIssue
            {
                Severity = DataQualitySeverity.Error,
                Category = "Внешние расходы",
                Message = "Часть внешних расходов не распределена",
                Details = "В выбранном месяце или по указанному артикулу нет выручки.",
                Amount = unallocatedExternalExpenses
            });
        }

        // Counts raw records, not rows, that have neither an nmID nor a vendor code.
        var unknownRecords = records.Count(x => x.NmId == 0 && string.IsNullOrWhiteSpace(x.VendorCode));
        if (unknownRecords > 0)
        {
            issues.Add(new DataQualityIssue
            {
                Severity = DataQualitySeverity.Warning,
                Category = "Идентификаторы",
                Message = "Есть строки без артикула и nmID",
                Details = "Такие операции агрегируются отдельно и требуют ручной проверки.",
                AffectedRows = unknownRecords
            });
        }

        // PeriodDate is MinValue exactly when no date could be resolved, so these rows are missing
        // from the monthly trend.
        var invalidDates = rows.Count(x => x.PeriodDate == DateOnly.MinValue);
        if (invalidDates > 0)
        {
            issues.Add(new DataQualityIssue
            {
                Severity = DataQualitySeverity.Warning,
                Category = "Период",
                Message = "Есть строки без распознанной даты",
                Details = "Они не попадут в недельную и месячную динамику.",
                AffectedRows = invalidDates
            });
        }

        // Counts cost entries whose nonzero nmID does not occur in any record of the period.
        var usedNmIds = records.Select(x => (long)x.NmId).Where(x => x != 0).ToHashSet();
        var unusedCosts = unitCosts.Count(x => x.NmId != 0 && !usedNmIds.Contains(x.NmId));
        if (unusedCosts > 0)
        {
            issues.Add(new DataQualityIssue
            {
                Severity = DataQualitySeverity.Information,
                Category = "Себестоимость",
                Message = "Есть сохранённые цены без операций в периоде",
                Details = "Это нормально, если товары не продавались в выбранном периоде.",
                AffectedRows = unusedCosts
            });
        }

        // An empty record set still produces a report, marked by this warning.
        if (records.Count == 0)
        {
            issues.Add(new DataQualityIssue
            {
                Severity = DataQualitySeverity.Warning,
                Category = "Отчёт WB",
                Message = "WB не вернул операций за выбранный период",
                Details = "Проверьте даты, токен и наличие завершённых финансовых отчётов."
            });
        }

        if (issues.Count == 0)
        {
            issues.Add(new DataQualityIssue
            {
                Severity = DataQualitySeverity.Information,
                Category = "Проверка",
                Message = "Проблем не найдено",
                Details = "Себестоимость и дополнительные расходы распределены полностью."
            });
        }

        return issues;
    }

    private static string DisplayArticle(string article, int nmId)
        => string.IsNullOrWhiteSpace(article) ? $"nmID {nmId}" : article;

    /// <summary>
    /// Gives each item a revenue class and a profit class. The combined category is the two letters
    /// together, for example "AB". Items with non-positive profit get the no-profit label, and the
    /// category is blank when either class is blank.
    /// </summary>
    private static void ApplyAbc(IReadOnlyCollection<ProfitabilityResultRow> rows)
    {
        ApplyAbcMetric(
            rows,
            x => x.Revenue,
            (x, value) => x.RevenueAbc = value,
            "Нет выручки");
        ApplyAbcMetric(
            rows,
            x => x.Profit,
            (x, value) => x.ProfitAbc = value,
            "Нет прибыли");

        foreach (var row in rows)
        {
            row.AbcCategory = row.Profit <= 0m
                ? "Нет прибыли"
                : string.IsNullOrEmpty(row.RevenueAbc) || string.IsNullOrEmpty(row.ProfitAbc)
                    ? ""
                    : row.RevenueAbc + row.ProfitAbc;
        }
    }

    /// <summary>
    /// An item's class comes from the share of total value held by all items whose value is at
    /// least its own. Example: revenues 500, 300, 150 and 50 give shares 0.5 and 0.8 (A), 0.95 (B)
    /// and 1.0 (C). Equal values get the same class. Non-positive values get the given label.
    /// </summary>
    private static void ApplyAbcMetric(
        IReadOnlyCollection<ProfitabilityResultRow> rows,
        Func<ProfitabilityResultRow, decimal> selector,
        Action<ProfitabilityResultRow, string> setter,
        string nonPositiveLabel)
    {
        var total = rows.Sum(selector);
        foreach (var row in rows)
        {
            var current = selector(row);
            if (current <= 0m)
            {
                setter(row, nonPositiveLabel);
                continue;
            }

            // The total can be zero when negative values offset positive ones. Positive items then
            // get a blank class.
            if (total == 0m)
            {
                setter(row, "");
                continue;
            }

            var share = rows.Where(x => selector(x) >= current).Sum(selector) / total;
            setter(row, share <= 0.80m ? "A" : share <= 0.95m ? "B" : "C");
        }
    }

    /// <summary>
    /// Trimmed vendor code when present, otherwise the nmID as invariant text. Calculate compares
    /// these keys case-insensitively.
    /// </summary>
    private static string ItemKey(RealizationRecord source)
        => !string.IsNullOrWhiteSpace(source.VendorCode)
            ? source.VendorCode.Trim()
            : source.NmId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a positive nmID alone is enough. Otherwise the vendor
    /// code must be non-blank and not the "nmID 0" placeholder.
    /// </summary>
    private static bool HasProductIdentity(RealizationRecord source)
        => source.NmId > 0 || !string.IsNullOrWhiteSpace(source.VendorCode) && !string.Equals(source.VendorCode.Trim(), "nmID 0", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The prefixes keep barcode, size and nmID keys from colliding. The fallback order is
    /// normalized barcode, then trimmed size, then nmID.
    /// </summary>
    private static string BarcodeKey(RealizationRecord source)
    {
        var barcode = NormalizeBarcode(source.Sku);
        if (barcode.Length > 0)
            return "barcode:" + barcode;

        var size = source.TechSize.Trim();
        return size.Length > 0
            ? "size:" + size
            : "nm:" + source.NmId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// "0" is treated as no size. Sizes are upper-cased so storage records and rows compare without
    /// regard to case.
    /// </summary>
    private static string StorageSizeKey(string? value)
    {
        var size = value?.Trim() ?? "";
        return size == "0" ? "" : size.ToUpperInvariant();
    }

    /// <summary>
    /// Trimmed and upper-cased; null becomes "". Every barcode comparison in this class goes
    /// through this.
    /// </summary>
    private static string NormalizeBarcode(string? value)
        => value?.Trim().ToUpperInvariant() ?? "";

    /// <summary>
    /// Identifies a cost key in issue details by nmID, plus the trimmed barcode when there is one.
    /// </summary>
    private static string CostIdentity(RealizationRecord source)
        => string.IsNullOrWhiteSpace(source.Sku)
            ? $"nmID {source.NmId}"
            : $"nmID {source.NmId}, баркод {source.Sku.Trim()}";

    /// <summary>
    /// One catalog size of a product with its trimmed, distinct barcodes.
    /// </summary>
    private sealed record CatalogVariantIndex(
        int NmId,
        string Size,
        IReadOnlyList<string> Barcodes);

    /// <summary>
    /// Read-only index of catalog products by nmID, built once per report, giving photo URLs,
    /// barcode sizes and variants.
    /// </summary>
    private sealed class ProductCatalogLookup
    {
        private readonly IReadOnlyDictionary<int, CatalogProductIndex> _products;

        public ProductCatalogLookup(IEnumerable<ProfitabilityCatalogProduct> products)
        {
            // Entries with nmID ≤ 0 are dropped. Several catalog entries with the same nmID are
            // merged into one index.
            _products = products
                .Where(product => product.NmId > 0)
                .GroupBy(product => product.NmId)
                .ToDictionary(group => group.Key, CreateIndex);
        }

        /// <summary>
        /// Returns the photo of the first nmID, in the given order, that has a non-empty photo;
        /// otherwise "".
        /// </summary>
        public string GetPhotoUrl(IEnumerable<int> nmIds)
        {
            foreach (var nmId in nmIds.Distinct())
            {
                if (_products.TryGetValue(nmId, out var product) && product.PhotoUrl.Length > 0)
                    return product.PhotoUrl;
            }

            return "";
        }

        /// <summary>
        /// Returns "" for an empty barcode, an unknown nmID or a barcode with no recorded size.
        /// </summary>
        public string GetSize(int nmId, string barcode)
        {
            var normalized = NormalizeBarcode(barcode);
            return normalized.Length > 0 && _products.TryGetValue(nmId, out var product) &&
                   product.SizesByBarcode.TryGetValue(normalized, out var size)
                ? size
                : "";
        }

        /// <summary>
        /// Variants of every distinct nmID found in the index. Unknown nmIDs are skipped.
        /// </summary>
        public IReadOnlyList<CatalogVariantIndex> GetVariants(IEnumerable<int> nmIds) =>
            nmIds.Distinct()
                .Where(_products.ContainsKey)
                .SelectMany(nmId => _products[nmId].Variants)
                .ToArray();

        /// <summary>
        /// Merges all catalog entries of one nmID. The photo is the first non-empty trimmed URL.
        /// Variants with neither size nor barcodes are dropped, and duplicates (same upper-cased
        /// size and same sorted barcodes) keep their first copy.
        /// </summary>
        private static CatalogProductIndex CreateIndex(IEnumerable<ProfitabilityCatalogProduct> products)
        {
            var materialized = products.ToArray();
            var photoUrl = materialized
                .Select(product => product.PhotoUrl.Trim())
                .FirstOrDefault(value => value.Length > 0) ?? "";

            var variants = materialized
                .SelectMany(product => product.Variants
                    .Select(variant => new CatalogVariantIndex(
                        product.NmId,
                        variant.Size.Trim(),
                        variant.Barcodes.Select(barcode => barcode.Trim())
                            .Where(barcode => barcode.Length > 0)
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToArray())))
                .Where(variant => variant.Size.Length > 0 || variant.Barcodes.Count > 0)
                .GroupBy(variant => variant.Size.ToUpperInvariant() + "|" + string.Join(",", variant.Barcodes.Select(NormalizeBarcode).Order(StringComparer.OrdinalIgnoreCase)), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToArray();
            // Barcode-to-size map that skips empty sizes and "0". When a barcode appears under
            // several sizes, the first one wins.
            var sizes = variants
                .SelectMany(variant => variant.Barcodes.Select(barcode => new
                {
                    Barcode = NormalizeBarcode(barcode),
                    Size = variant.Size
                }))
                .Where(value => value.Barcode.Length > 0 && value.Size.Length > 0 && value.Size != "0")
                .GroupBy(value => value.Barcode, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().Size, StringComparer.OrdinalIgnoreCase);

            return new CatalogProductIndex(photoUrl, sizes, variants);
        }

        /// <summary>
        /// Per-nmID data held by the lookup.
        /// </summary>
        private sealed record CatalogProductIndex(
            string PhotoUrl,
            IReadOnlyDictionary<string, string> SizesByBarcode,
            IReadOnlyList<CatalogVariantIndex> Variants);
    }

    /// <summary>
    /// Working state for one realization record. Init-only values are fixed in CreateBaseRow.
    /// Settable values are filled in or changed later by the self-buyout, storage, expense and
    /// payment passes.
    /// </summary>
    private sealed class WorkRow
    {
        public required RealizationRecord Source { get; init; }
        /// <summary>
        /// +1 for "Продажа", -1 for "Возврат", 0 for any other document type.
        /// </summary>
        public int GeneralSign { get; init; }
        /// <summary>
        /// +1 or -1 from the operation sets, 0 otherwise. Also multiplies the cost of goods and the
        /// fact and nominal commissions.
        /// </summary>
        public int SalesSign { get; init; }
        public decimal SoldUnits { get; init; }
        public decimal ReturnedUnits { get; init; }
        /// <summary>
        /// 1 when the bonus type is a cancellation, otherwise 0. Used in the buyout rate
        /// denominator.
        /// </summary>
        public decimal CancellationUnits { get; init; }
        public decimal SoldRevenue { get; init; }
        public decimal ReturnedRevenue { get; init; }
        public decimal DefectUnits { get; init; }
        public decimal DamageUnits { get; init; }
        public decimal Revenue { get; init; }
        public decimal TransferForProduct { get; init; }
        public decimal Commission { get; init; }
        public decimal Acquiring { get; init; }
        public decimal AcquiringCorrection { get; init; }
        public decimal DefectCompensation { get; init; }
        public decimal DamageCompensation { get; init; }
        public decimal DeliveryLogistics { get; init; }
        public decimal ReturnLogistics { get; init; }
        public decimal LogisticsCorrection { get; init; }
        public decimal SellerReturn { get; init; }
        public decimal Logistics { get; init; }
        /// <summary>
        /// Stays 0 when no cost was found, or is set to 0 when the row turns out to be a
        /// self-buyout.
        /// </summary>
        public decimal UnitCost { get; set; }
        public decimal CostOfGoods { get; set; }
        public bool NeedsCost { get; set; }
        public bool HasCost { get; set; }
        public bool UsedFallbackCost { get; set; }
        /// <summary>
        /// True for a Srid self-buyout with a positive amount, or when the quantity share reaches
        /// 1. Such rows are left out of bases and external expense matching.
        /// </summary>
        public bool IsSelfBuyout { get; set; }
        /// <summary>
        /// Part of the row's revenue and cost treated as self-bought, from 0 to 1. Bases and
        /// expense shares use (1 - share).
        /// </summary>
        public decimal SelfBuyoutShare { get; set; }
        public decimal SelfBuyoutExpenses { get; set; }
        /// <summary>
        /// MinValue when no date was resolved. PeriodYear and PeriodMonth are taken from it.
        /// </summary>
        public DateOnly PeriodDate { get; init; }
        public int PeriodYear { get; init; }
        public int PeriodMonth { get; init; }
        /// <summary>
        /// Monday of the report week, or MinValue for undated rows.
        /// </summary>
        public DateOnly ReportWeek { get; init; }
        /// <summary>
        /// Set by AllocateStorage and subtracted from PaymentToAccount.
        /// </summary>
        public decimal Storage { get; set; }
        public decimal ExternalExpenses { get; set; }
        public decimal AdvertisingExpenses { get; set; }
        public decimal AdvertisingBonusExpenses { get; set; }
        public decimal AdditionalPayment { get; set; }
        public decimal LoyaltyParticipation { get; set; }
        public decimal Cashback { get; set; }
        public decimal BuyerCashback { get; set; }
        public decimal PaymentSchedule { get; set; }
        public decimal WbPromotion { get; set; }
        public decimal Transit { get; set; }
        public decimal SupplyChange { get; set; }
        public decimal Jam { get; set; }
        public decimal ReviewWriteoff { get; set; }
        public decimal UtilizationDeduction { get; set; }
        public decimal OtherWbDeductions { get; set; }
        public decimal WbDeductions { get; set; }
        public decimal PaymentToAccount { get; set; }
        public decimal WbRealized { get; set; }
        public decimal SppAmount { get; set; }
        public decimal Vat { get; set; }
        public decimal TaxBase { get; set; }
        public decimal Usn { get; set; }
    }

    /// <summary>
    /// Sums of row values for one group. Tax and Profit are settable because Aggregate derives them
    /// after the sums.
    /// </summary>
    private sealed class AggregateValues
    {
        public decimal SoldUnits { get; init; }
        public decimal ReturnedUnits { get; init; }
        public decimal CancellationUnits { get; init; }
        public decimal SoldRevenue { get; init; }
        public decimal ReturnedRevenue { get; init; }
        public decimal NetUnits { get; init; }
        public decimal CompensationUnits { get; init; }
        public decimal DefectUnits { get; init; }
        public decimal DamageUnits { get; init; }
        public decimal Revenue { get; init; }
        public decimal RealizationAmount { get; init; }
        public decimal WbRealized { get; init; }
        public decimal PaymentToAccount { get; init; }
        public decimal Commission { get; init; }
        public decimal FactCommission { get; init; }
        public decimal NominalCommission { get; init; }
        public decimal WbReward { get; init; }
        public decimal Acquiring { get; init; }
        public decimal DeliveryLogistics { get; init; }
        public decimal ReturnLogistics { get; init; }
        public decimal LogisticsCorrection { get; init; }
        public decimal SellerReturn { get; init; }
        public decimal Logistics { get; init; }
        public decimal Storage { get; init; }
        public decimal Deductions { get; init; }
        public decimal Penalties { get; init; }
        public decimal Acceptance { get; init; }
        public decimal Cashback { get; init; }
        public decimal LoyaltyParticipation { get; init; }
        public decimal AccruedCashback { get; init; }
        public decimal BuyerCashback { get; init; }
        public decimal RewardCorrections { get; init; }
        public decimal PaymentSchedule { get; init; }
        public decimal WbPromotion { get; init; }
        public decimal Transit { get; init; }
        public decimal SupplyChange { get; init; }
        public decimal Jam { get; init; }
        public decimal ReviewWriteoff { get; init; }
        public decimal UtilizationDeduction { get; init; }
        public decimal OtherWbDeductions { get; init; }
        public decimal CompensationWithPoints { get; init; }
        public decimal CompensationWithoutPoints { get; init; }
        public decimal DefectCompensation { get; init; }
        public decimal DamageCompensation { get; init; }
        public decimal SppAmount { get; init; }
        public decimal WbDeductions { get; init; }
        public decimal CostOfGoods { get; init; }
        public decimal ExternalExpenses { get; init; }
        public decimal SelfBuyoutExpenses { get; init; }
        public decimal AdvertisingExpenses { get; init; }
        public decimal AdvertisingBonusExpenses { get; init; }
        public decimal Vat { get; init; }
        public decimal Usn { get; init; }
        public decimal TaxBase { get; init; }
        public decimal Tax { get; set; }
        public decimal Profit { get; set; }
    }

    /// <summary>
    /// Parses with the invariant culture, allowing whitespace and assuming UTC when no offset is
    /// given. Returns the date part of the parsed clock time, or null for blank or unparseable
    /// text.
    /// </summary>
    private static DateOnly? ParseDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? DateOnly.FromDateTime(parsed.DateTime)
            : null;
    }

    /// <summary>
    /// Returns the Monday on or before the date, and leaves MinValue unchanged. Example: Sunday
    /// (DayOfWeek 0) gives (0 + 6) % 7 = 6, so it goes back six days; Wednesday (3) goes back two.
    /// </summary>
    private static DateOnly StartOfWeek(DateOnly date)
    {
        if (date == DateOnly.MinValue) return date;
        var monday = ((int)date.DayOfWeek + 6) % 7;
        return date.AddDays(-monday);
    }

    /// <summary>
    /// Division that returns 0 for a zero denominator, used for every ratio in the report.
    /// </summary>
    private static decimal Divide(decimal numerator, decimal denominator) => denominator == 0 ? 0 : numerator / denominator;

    /// <summary>
    /// Turns configured self-buyout expenses into per-month, per-vendor shares of net units. Rows
    /// are built without costs and Srid self-buyouts are removed first. Returns an empty list when
    /// no configured self-buyout expense exists. Its default of true for useWorkbookRules differs
    /// from Calculate's default.
    /// </summary>
    public static IReadOnlyList<WbSelfBuyoutQuantityAllocation> BuildWbSelfBuyoutQuantities(
        IReadOnlyCollection<RealizationRecord> records,
        IReadOnlyCollection<ExternalExpenseEntry> expenses,
        IReadOnlyDictionary<string, decimal>? sridTotals = null,
        bool useWorkbookRules = true)
    {
        if (!expenses.Any(expense => expense.IsConfiguredSelfBuyout))
            return Array.Empty<WbSelfBuyoutQuantityAllocation>();

        var rows = records
            .Select(record => CreateBaseRow(record, Array.Empty<UnitCostEntry>(), useWorkbookRules))
            .ToArray();
        ApplyWbSelfBuyouts(rows, sridTotals ?? WbSelfBuyoutCalculator.Totals(records, expenses));
        // Net units and signed realized amount per year, month and upper-cased vendor code, over
        // rows that are not fully self-bought.
        var monthly = rows
            .Where(row => !row.IsSelfBuyout)
            .GroupBy(row => (row.PeriodYear, row.PeriodMonth, VendorCode: row.Source.VendorCode.Trim().ToUpperInvariant()))
            .ToDictionary(
                group => group.Key,
                group => (
                    Units: group.Sum(row => row.SoldUnits - row.ReturnedUnits),
                    Realized: group.Sum(row => row.GeneralSign * Math.Abs(row.Source.RetailAmount))));

        var allocations = new List<WbSelfBuyoutQuantityAllocation>();
        foreach (var expenseGroup in expenses
                     .Where(expense => expense.IsConfiguredSelfBuyout)
                     .GroupBy(expense => (expense.Year, expense.Month, VendorCode: expense.VendorCodes[0].Trim().ToUpperInvariant())))
        {
            // Groups with no matching month or with non-positive net units produce no allocation.
            if (!monthly.TryGetValue(expenseGroup.Key, out var month) || month.Units <= 0m) continue;

            var selfBuyoutUnits = expenseGroup.Sum(expense => (decimal)expense.SelfBuyoutUnits);
            // An expense without a positive amount is priced at the month's average realized price
            // times its units. Example: 50000 realized over 100 units with 10 self-buyout units
            // gives 5000.
            var amount = expenseGroup.Sum(expense => expense.Amount > 0m
                ? expense.Amount
                : Math.Max(0m, month.Realized / month.Units) * expense.SelfBuyoutUnits);
            // The units share is self-buyout units over net units, clamped to 0..1. Example: 10 of
            // 100 units gives 0.1.
            allocations.Add(new WbSelfBuyoutQuantityAllocation(
                expenseGroup.Key.Year,
                expenseGroup.Key.Month,
                expenseGroup.Key.VendorCode,
                month.Units,
                Math.Clamp(selfBuyoutUnits / month.Units, 0m, 1m),
                amount));
        }

        return allocations;
    }

    /// <summary>
    /// Applies the quantity shares to matching rows. The cost of goods is reduced by the share, a
    /// share of 1 marks the row as a self-buyout, and each row receives the allocation amount in
    /// proportion to its net units. Duplicate (year, month, upper-cased vendor) keys make
    /// ToDictionary throw.
    /// </summary>
    private static void ApplyWbSelfBuyoutQuantities(
        IEnumerable<WorkRow> rows,
        IReadOnlyCollection<WbSelfBuyoutQuantityAllocation> allocations)
    {
        var byMonth = allocations.ToDictionary(allocation => (
            allocation.Year,
            allocation.Month,
            VendorCode: allocation.VendorCode.Trim().ToUpperInvariant()));
        foreach (var row in rows.Where(row => !row.IsSelfBuyout))
        {
            var units = row.SoldUnits - row.ReturnedUnits;
            // Rows with zero net units, or without an allocation for their month and vendor, are
            // left unchanged.
            if (units == decimal.Zero || !byMonth.TryGetValue((
                    row.PeriodYear,
                    row.PeriodMonth,
                    row.Source.VendorCode.Trim().ToUpperInvariant()), out var allocation)) continue;

            row.SelfBuyoutShare = allocation.UnitsShare;
            row.CostOfGoods *= 1m - allocation.UnitsShare;
            row.IsSelfBuyout = allocation.UnitsShare == 1m;
            if (row.IsSelfBuyout)
            {
                row.NeedsCost = false;
                row.HasCost = true;
                row.UsedFallbackCost = false;
                row.UnitCost = decimal.Zero;
            }
            // Example: an allocation of 5000 over 100 net units gives a 2-unit row 100 and a
            // -1-unit return row -50.
            row.SelfBuyoutExpenses = units / allocation.NetUnits * allocation.Amount;
            row.ExternalExpenses += row.SelfBuyoutExpenses;
        }
    }

    /// <summary>
    /// Marks rows whose trimmed Srid is in totals. A positive amount makes the row a self-buyout
    /// with no cost. The amount is charged as an external expense only on rows with positive
    /// revenue, so other rows of the same Srid do not add it again.
    /// </summary>
    private static void ApplyWbSelfBuyouts(IEnumerable<WorkRow> rows, IReadOnlyDictionary<string, decimal> totals)
    {
        foreach (var row in rows)
        {
            // Rows whose Srid is not in totals keep their values.
            if (!totals.TryGetValue(row.Source.Srid.Trim(), out var amount)) continue;
            row.IsSelfBuyout = amount > 0m;
            row.SelfBuyoutShare = row.IsSelfBuyout ? 1m : 0m;
            if (row.IsSelfBuyout)
            {
                row.NeedsCost = false;
                row.HasCost = true;
                row.UsedFallbackCost = false;
                row.UnitCost = 0m;
                row.CostOfGoods = 0m;
            }
            // A non-positive total does not mark the row, but its amount is still charged when
            // revenue is positive.
            row.SelfBuyoutExpenses = row.Revenue > 0m ? amount : 0m;
            row.ExternalExpenses += row.SelfBuyoutExpenses;
        }
    }

    /// <summary>
    /// Workbook cost matching uses only the barcode and ignores nmID. FirstOrDefault lets the
    /// earliest matching entry win. A record without a barcode gets no cost.
    /// </summary>
    private static (UnitCostEntry? Cost, bool IsFallback) ResolveWorkbookUnitCost(
        RealizationRecord source,
        IReadOnlyCollection<UnitCostEntry> costs)
    {
        var barcode = NormalizeBarcode(source.Sku);
        if (barcode.Length == 0) return (null, false);

        bool MatchesBarcode(UnitCostEntry cost) =>
            !string.IsNullOrWhiteSpace(cost.Barcode) && NormalizeBarcode(cost.Barcode) == barcode;

        var exact = costs.FirstOrDefault(cost => cost.SupplyId == source.SupplyId && MatchesBarcode(cost));
        if (exact is not null) return (exact, false);
        // The supply-less barcode entry counts as fallback. When nothing matches, the null cost is
        // returned, and CreateBaseRow then leaves the row without a cost.
        var productWide = costs.FirstOrDefault(cost => cost.SupplyId is null && MatchesBarcode(cost));
        return (productWide, true);
    }

    /// <summary>
    /// A blank size becomes "0", so workbook barcode rows always show a size.
    /// </summary>
    private static string WorkbookSize(RealizationRecord source) =>
        string.IsNullOrWhiteSpace(source.TechSize) ? "0" : source.TechSize.Trim();

    /// <summary>
    /// Computes workbook storage shares straight from records, using the same row construction as
    /// Calculate with workbook rules. The result is in the same order as records.
    /// </summary>
    internal static IReadOnlyList<decimal> CalculateWorkbookStorageAllocation(
        IReadOnlyList<RealizationRecord> records,
        IReadOnlyCollection<PaidStorageRecord> storage) =>
        WbWorkbookStorageCalculator.Allocate(records.Select(record =>
        {
            var row = CreateBaseRow(record, Array.Empty<UnitCostEntry>(), useWorkbookRules: true);
            return new WbWorkbookStorageBasis(row.PeriodYear, row.ReportWeek, record.VendorCode, row.Revenue, record.PaidStorage);
        }).ToArray(), storage);
}
