/*
 * Builds a dashboard report that compares a current and a previous period of per-product
 * marketplace metrics and adds figures from an inventory snapshot. Calculate runs CalculatePeriod
 * once for each period, passing the same inventory to both. CalculatePeriod sums the rows into one
 * metrics object, applies fallbacks for rows whose amounts are zero, and works out tax and profit.
 * It then hands that object and the rows to WbSummaryTradingCalculator.Apply for the final result.
 * The three private helpers provide fallback values for sales units, realization and sales amount.
 */
namespace SelmeBex.Domain.Marketplaces;

public static class MarketplaceDashboardCalculator
{
    /// <summary>
    /// A missing previous period becomes an empty collection, so Previous still comes back as a
    /// metrics object with zero sums. A periodDays value below 1 is passed through here and raised
    /// to 1 inside CalculatePeriod.
    /// </summary>
    public static MarketplaceDashboardReport Calculate(
        IReadOnlyCollection<MarketplaceProductMetric> current,
        IReadOnlyCollection<MarketplaceProductMetric>? previous = null,
        IReadOnlyCollection<MarketplaceInventoryPosition>? inventory = null,
        int periodDays = 1)
    {
        // Both periods get the same inventory, so stock units and marketplace or own
        // capitalization are the same in Current and Previous. Retail capitalization can still
        // differ because it is valued against each period's own rows.
        return new MarketplaceDashboardReport
        {
            Current = CalculatePeriod(current, inventory ?? [], periodDays),
            Previous = CalculatePeriod(previous ?? [], inventory ?? [], periodDays)
        };
    }

    /// <summary>
    /// Works on one period: the product rows become the aggregated metrics, and the inventory only
    /// feeds the stock and capitalization fields.
    /// </summary>
    private static MarketplaceDashboardMetrics CalculatePeriod(
        IReadOnlyCollection<MarketplaceProductMetric> products,
        IReadOnlyCollection<MarketplaceInventoryPosition> inventory,
        int periodDays)
    {
        // Both inputs are copied to arrays once because the initializer below goes through them
        // many dozens of times.
        var rows = products.ToArray();
        var inventoryRows = inventory.ToArray();
        // Each inventory position is valued with the whole row set of this period, not with a
        // single matching row.
        var retailCapitalization = inventoryRows.Sum(position => MarketplaceDashboardInventoryValuation.RetailValue(position, rows));
        var hasProfitability = rows.Any(row => row.HasProfitabilityData);
        // The tax adjustment is always computed, but its tax is used only when some row
        // has profitability data; its Usn feeds the report either way.
        var adjustedTax = MarketplaceProductReportTax.Total(MarketplaceProductReportTax.Inputs(rows));
        // For example, one profitability row with a row-level Tax of 50 and an adjusted total tax
        // of 60 gives 60. With no profitability rows, the plain sum of row Tax is used.
        var tax = hasProfitability ? adjustedTax.Tax : rows.Sum(row => row.Tax);
        // Rows without profitability data add their own EffectiveProfit as is.
        var profit = rows.Where(row => !row.HasProfitabilityData).Sum(row => row.EffectiveProfit);
        if (hasProfitability)
        {
            // The tax is taken off once as a period total, not per row. For example, Payout 1000,
            // CostOfGoods 400 and ExternalExpenses 100 give 500, and 500 minus a tax of 60 leaves
            // 440 added to the profit.
            profit += rows.Where(row => row.HasProfitabilityData).Sum(row => row.Payout - row.CostOfGoods - row.ExternalExpenses) - tax;
        }
        // Rows that are neither Ozon nor workbook reports and have a zero OrderAmount,
        // BuyoutAmount or FactCommission fall back to SalesAmount or Commission. A non-Ozon row
        // with a zero MarketplaceDiscount uses SalesAmount minus Realization. A Wildberries row
        // with SalesAmount 1000, Payout 700 and WbDeductions 0 adds 300 to WbDeductions.
        // HasOrderData is true when no Ozon or workbook rows exist. Products counts distinct store
        // and product pairs, but MissingCostProducts counts rows. OwnExpenses and
        // PriceBeforeDiscountAmount repeat the ExternalExpenses and SalesAmount sums.
        var dashboardMetrics = new MarketplaceDashboardMetrics
        {
            HasWbWorkbookData = rows.Any(row => row.IsWbWorkbookReport),
            HasWorkbookCostError = rows.Any(row => row.HasWorkbookCostError),
            HasWorkbookTaxError = rows.Any(row => row.HasWorkbookTaxError),
            HasMissingWbFinance = rows.Any(row => row.IsWbWorkbookReport && !row.HasFinancialData),
            Products = rows.Select(row => (row.StoreId, row.ProductId)).Distinct().Count(),
            Orders = rows.Sum(row => row.Orders),
            Units = rows.Sum(row => row.Units),
            Buyouts = rows.Sum(row => row.Buyouts),
            Returns = rows.Sum(row => row.Returns),
            Cancellations = rows.Sum(row => row.Cancellations),
            SalesUnits = rows.Sum(SalesUnits),
            CompensationUnits = rows.Sum(row => row.CompensationUnits),
            UtilizationUnits = rows.Sum(row => row.UtilizationUnits),
            HasOzonData = rows.Any(row => row.Marketplace == MarketplaceKind.Ozon),
            HasOzonCostError = rows.Any(row => row.Marketplace == MarketplaceKind.Ozon && row.HasFinancialData && !row.HasUnitCost),
            HasOzonTaxCostError = rows.Any(row => row.HasOzonTaxCostError),
            HasOzonOrdersWithoutAccruals = rows.Any(row => row.HasOzonOrdersWithoutAccruals),
            HasOrderData = rows.Where(row => row.Marketplace == MarketplaceKind.Ozon || row.IsWbWorkbookReport).All(row => row.HasOrderData ?? (row.Orders != 0 || row.OrderAmount != 0m)),
            PriceBeforeDiscountAmount = rows.Sum(SalesAmount),
            OzonBuyerPayment = rows.Where(row => row.Marketplace == MarketplaceKind.Ozon).Sum(row => row.Revenue - row.MarketplaceDiscount),
            OzonSalesUnits = rows.Where(row => row.Marketplace == MarketplaceKind.Ozon).Sum(SalesUnits),
            OzonDeductions = rows.Where(row => row.Marketplace == MarketplaceKind.Ozon).Sum(row => row.Revenue - row.Payout),
            DefectUnits = rows.Sum(row => row.DefectUnits),
            DamageUnits = rows.Sum(row => row.DamageUnits),
            OrderAmount = rows.Sum(row => row.Marketplace != MarketplaceKind.Ozon && !row.IsWbWorkbookReport && row.OrderAmount == 0m ? SalesAmount(row) : row.OrderAmount),
            Revenue = rows.Sum(row => row.Revenue),
            SalesAmount = rows.Sum(SalesAmount),
            BuyoutAmount = rows.Sum(row => row.Marketplace != MarketplaceKind.Ozon && !row.IsWbWorkbookReport && row.BuyoutAmount == 0m ? SalesAmount(row) : row.BuyoutAmount),
            ReturnAmount = rows.Sum(row => row.ReturnAmount),
            RealizationAmount = rows.Sum(Realization),
            Payout = rows.Sum(row => row.Payout),
            MarketplaceExpenses = rows.Sum(row => row.MarketplaceExpenses),
            Commission = rows.Sum(row => row.Commission),
            FactCommission = rows.Sum(row => !row.IsWbWorkbookReport && row.Marketplace != MarketplaceKind.Ozon && row.FactCommission == 0m ? row.Commission : row.FactCommission),
            NominalCommission = rows.Sum(row => row.NominalCommission),
            WbReward = rows.Sum(row => row.WbReward),
            Acquiring = rows.Sum(row => row.Acquiring),
            Logistics = rows.Sum(row => row.Logistics),
            DeliveryLogistics = rows.Sum(row => row.DeliveryLogistics),
            ReturnLogistics = rows.Sum(row => row.ReturnLogistics),
            LogisticsCorrection = rows.Sum(row => row.LogisticsCorrection),
            SellerReturn = rows.Sum(row => row.SellerReturn),
            Storage = rows.Sum(row => row.Storage),
            Acceptance = rows.Sum(row => row.Acceptance),
            Advertising = rows.Sum(row => row.Advertising),
            AdvertisingBonus = rows.Sum(row => row.AdvertisingBonus),
            Deductions = rows.Sum(row => row.Deductions),
            Penalties = rows.Sum(row => row.Penalties),
            MarketplaceDiscount = rows.Sum(row => row.Marketplace != MarketplaceKind.Ozon && row.MarketplaceDiscount == 0m ? SalesAmount(row) - Realization(row) : row.MarketplaceDiscount),
            WbDeductions = rows.Where(row => row.Marketplace == MarketplaceKind.Wildberries).Sum(row => row.WbDeductions == 0m ? SalesAmount(row) - row.Payout : row.WbDeductions),
            LoyaltyParticipation = rows.Sum(row => row.LoyaltyParticipation),
            AccruedCashback = rows.Sum(row => row.AccruedCashback),
            BuyerCashback = rows.Sum(row => row.BuyerCashback),
            RewardCorrections = rows.Sum(row => row.RewardCorrections),
            PaymentSchedule = rows.Sum(row => row.PaymentSchedule),
            WbPromotion = rows.Sum(row => row.WbPromotion),
            Transit = rows.Sum(row => row.Transit),
            SupplyChange = rows.Sum(row => row.SupplyChange),
            Jam = rows.Sum(row => row.Jam),
            ReviewWriteoff = rows.Sum(row => row.ReviewWriteoff),
            UtilizationDeduction = rows.Sum(row => row.UtilizationDeduction),
            OtherWbDeductions = rows.Sum(row => row.OtherWbDeductions),
            OtherMarketplaceExpenses = rows.Sum(row => row.OtherExpenses),
            CompensationWithPoints = rows.Sum(row => row.CompensationWithPoints),
            CompensationWithoutPoints = rows.Sum(row => row.Marketplace != MarketplaceKind.Ozon && row.CompensationWithoutPoints == 0m ? row.Compensation : row.CompensationWithoutPoints),
            DefectCompensation = rows.Sum(row => row.DefectCompensation),
            DamageCompensation = rows.Sum(row => row.DamageCompensation),
            CostOfGoods = rows.Sum(row => row.CostOfGoods),
            ExternalExpenses = rows.Sum(row => row.ExternalExpenses),
            SelfBuyoutExpenses = rows.Sum(row => row.SelfBuyoutExpenses),
            OwnExpenses = rows.Sum(row => row.ExternalExpenses),
            Vat = rows.Sum(row => row.Vat),
            Usn = adjustedTax.Usn,
            Tax = tax,
            TaxBase = rows.Sum(row => row.TaxBase),
            Profit = profit,
            MarketplaceStockUnits = inventoryRows.Sum(row => row.MarketplaceUnits),
            OwnStockUnits = inventoryRows.Sum(row => row.OwnUnits),
            FbsStockUnits = inventoryRows.Sum(row => row.FbsUnits),
            FboStockUnits = inventoryRows.Sum(row => row.FboUnits),
            MarketplaceCapitalization = inventoryRows.Sum(row => row.MarketplaceCapitalization),
            OwnCapitalization = inventoryRows.Sum(row => row.OwnCapitalization),
            RetailCapitalization = retailCapitalization,
            PeriodDays = Math.Max(1, periodDays),
            HasFinancialData = rows.Any(row => row.HasFinancialData),
            HasProfitabilityData = rows.Any(row => row.HasProfitabilityData),
            MissingCostProducts = rows.Count(row => row.IsWbWorkbookReport
                ? row.HasWorkbookCostError
                : row.HasProfitabilityData && !row.HasUnitCost && row.Units - row.Returns + row.UtilizationUnits != 0m)
        };
        // The aggregated metrics are not returned directly; they pass through Apply together with
        // the same rows, and its result is what Calculate stores.
        return WbSummaryTradingCalculator.Apply(dashboardMetrics, rows);
    }

    /// <summary>
    /// Ozon rows, workbook rows and any row with nonzero SalesUnits keep SalesUnits. Other rows
    /// fall back to Buyouts, so a row with SalesUnits 0 and Buyouts 7 counts 7.
    /// </summary>
    private static decimal SalesUnits(MarketplaceProductMetric row)
        => row.Marketplace == MarketplaceKind.Ozon || row.IsWbWorkbookReport || row.SalesUnits != 0m ? row.SalesUnits : row.Buyouts;

    /// <summary>
    /// Same rule as SalesUnits, with Revenue as the fallback. For example, a non-Ozon, non-workbook
    /// row with RealizationAmount 0 and Revenue 900 yields 900.
    /// </summary>
    private static decimal Realization(MarketplaceProductMetric row)
        => row.Marketplace == MarketplaceKind.Ozon || row.IsWbWorkbookReport || row.RealizationAmount != 0m ? row.RealizationAmount : row.Revenue;

    /// <summary>
    /// Unlike the other two helpers, this fallback applies to every marketplace: a zero SalesAmount
    /// is replaced by Revenue.
    /// </summary>
    private static decimal SalesAmount(MarketplaceProductMetric row)
        => row.SalesAmount != 0m ? row.SalesAmount : row.Revenue;
}
