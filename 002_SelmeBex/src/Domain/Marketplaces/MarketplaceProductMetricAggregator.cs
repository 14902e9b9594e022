/*
 * Collapses a list of per-product metric rows into one summary row that carries a name supplied by
 * the caller. Aggregate sums the money and unit columns and sets most flags when any row has them.
 * Text fields such as store, brand and category are kept only when every row agrees. The ratios
 * are recomputed from the summed totals, not averaged from per-row ratios. Tax totals come from
 * MarketplaceProductReportTax, and that result also drives profit when any row has profitability
 * data. Divide keeps each ratio safe from a zero denominator.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelmeBex.Domain.Marketplaces;

public static class MarketplaceProductMetricAggregator
{
    public static MarketplaceProductMetric Aggregate(
        IReadOnlyList<MarketplaceProductMetric> rows,
        string displayName)
    {
        // rows is read straight away, so a null list throws. An empty list returns a metric with
        // only ProductName set, so every sum and ratio keeps whatever defaults
        // MarketplaceProductMetric gives.
        if (rows.Count == 0)
        {
            return new MarketplaceProductMetric { ProductName = displayName };
        }

        // The first row always supplies Marketplace, even when rows differ. It supplies store,
        // brand and category only when all rows share one value.
        var first = rows[0];
        var revenue = rows.Sum(row => row.Revenue);
        var costOfGoods = rows.Sum(row => row.CostOfGoods);
        var externalExpenses = rows.Sum(row => row.ExternalExpenses);
        var selfBuyoutExpenses = rows.Sum(row => row.SelfBuyoutExpenses);
        var salesUnits = rows.Sum(row => row.SalesUnits);
        var compensationUnits = rows.Sum(row => row.CompensationUnits);
        var utilizationUnits = rows.Sum(row => row.UtilizationUnits);
        // Sold units add sales, compensations and utilizations, e.g. 5 + 1 + 0 = 6. This total is
        // the divisor for UnitCost and ProfitPerUnit, so 400 of cost gives a UnitCost of about
        // 66.67.
        var soldUnits = salesUnits + compensationUnits + utilizationUnits;
        // Tax inputs are built from all rows and stored on the result as ReportTaxInputs. Total
        // turns them into a pair: the USN part and the overall report tax.
        var aggregatedTaxInputs = MarketplaceProductReportTax.Inputs(rows);
        var (usnTax, reportTax) = MarketplaceProductReportTax.Total(aggregatedTaxInputs);
        // When at least one row has profitability data, profit is recomputed from totals as payout
        // minus cost of goods, report tax and external expenses, e.g. 1000 - 400 - 60 - 40 = 500.
        // Otherwise the rows' own Profit values are summed. Tax below uses the same switch, so
        // Profit and Tax come from one source.
        var profit = rows.Any(row => row.HasProfitabilityData)
            ? rows.Sum(row => row.Payout) - costOfGoods - reportTax - externalExpenses
            : rows.Sum(row => row.Profit);

        // HasOrderData and HasUnitCost need every row to qualify, while the other flags need only
        // one. HasOrderData uses a row's explicit flag when it is set, and otherwise a nonzero
        // order count or amount. When rows disagree, store, brand and category become an empty
        // string and the store name becomes "Несколько магазинов". ProductId and Article are
        // always blank. Roi divides profit by cost of goods plus external expenses minus
        // self-buyout expenses, e.g. 500 / (400 + 40 - 0) ≈ 1.14.
        return new MarketplaceProductMetric
        {
            IsWbWorkbookReport = rows.Any(row => row.IsWbWorkbookReport),
            HasWorkbookCostError = rows.Any(row => row.HasWorkbookCostError),
            HasWorkbookTaxError = rows.Any(row => row.HasWorkbookTaxError),
            HasOzonTaxCostError = rows.Any(row => row.HasOzonTaxCostError),
            HasOzonOrdersWithoutAccruals = rows.Any(row => row.HasOzonOrdersWithoutAccruals),
            SummaryOrdersUseFinance = rows.Any(row =>
                row.SummaryOrdersUseFinance || row.WbSummaryTrading?.UsesFinancialOrders == true),
            HasOrderData = rows.All(row => row.HasOrderData ?? (row.Orders != 0 || row.OrderAmount != 0m)),
            StoreId = rows.Select(row => row.StoreId).Distinct().Count() == 1 ? first.StoreId : "",
            StoreName = rows.Select(row => row.StoreName).Distinct().Count() == 1 ? first.StoreName : "Несколько магазинов",
            Marketplace = first.Marketplace,
            ProductId = "",
            ProductName = displayName,
            Article = "",
            Brand = rows.Select(row => row.Brand).Distinct().Count() == 1 ? first.Brand : "",
            Category = rows.Select(row => row.Category).Distinct().Count() == 1 ? first.Category : "",
            Orders = rows.Sum(row => row.Orders),
            Units = rows.Sum(row => row.Units),
            Buyouts = rows.Sum(row => row.Buyouts),
            Returns = rows.Sum(row => row.Returns),
            Cancellations = rows.Sum(row => row.Cancellations),
            UtilizationUnits = utilizationUnits,
            SalesUnits = salesUnits,
            CompensationUnits = compensationUnits,
            DefectUnits = rows.Sum(row => row.DefectUnits),
            DamageUnits = rows.Sum(row => row.DamageUnits),
            OrderAmount = rows.Sum(row => row.OrderAmount),
            Revenue = revenue,
            SalesAmount = rows.Sum(row => row.SalesAmount),
            BuyoutAmount = rows.Sum(row => row.BuyoutAmount),
            ReturnAmount = rows.Sum(row => row.ReturnAmount),
            RealizationAmount = rows.Sum(row => row.RealizationAmount),
            Commission = rows.Sum(row => row.Commission),
            FactCommission = rows.Sum(row => row.FactCommission),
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
            MarketplaceDiscount = rows.Sum(row => row.MarketplaceDiscount),
            Coinvestment = rows.Sum(row => row.Coinvestment),
            WbDeductions = rows.Sum(row => row.WbDeductions),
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
            OtherExpenses = rows.Sum(row => row.OtherExpenses),
            Compensation = rows.Sum(row => row.Compensation),
            CompensationWithPoints = rows.Sum(row => row.CompensationWithPoints),
            CompensationWithoutPoints = rows.Sum(row => row.CompensationWithoutPoints),
            DefectCompensation = rows.Sum(row => row.DefectCompensation),
            DamageCompensation = rows.Sum(row => row.DamageCompensation),
            Payout = rows.Sum(row => row.Payout),
            CostOfGoods = costOfGoods,
            UnitCost = Divide(costOfGoods, soldUnits),
            ExternalExpenses = rows.Sum(row => row.ExternalExpenses),
            SelfBuyoutExpenses = selfBuyoutExpenses,
            WbSelfBuyoutExpenses = rows.Sum(row => row.WbSelfBuyoutExpenses),
            Vat = rows.Sum(row => row.Vat),
            Usn = usnTax,
            ReportTaxInputs = aggregatedTaxInputs,
            Tax = rows.Any(row => row.HasProfitabilityData) ? reportTax : rows.Sum(row => row.Tax),
            TaxBase = rows.Sum(row => row.TaxBase),
            Profit = profit,
            ProfitPerUnit = Divide(profit, soldUnits),
            Margin = Divide(profit, revenue),
            Roi = Divide(profit, costOfGoods + externalExpenses - selfBuyoutExpenses),
            HasFinancialData = rows.Any(row => row.HasFinancialData),
            HasProfitabilityData = rows.Any(row => row.HasProfitabilityData),
            HasUnitCost = rows.All(row => row.HasUnitCost)
        };
    }

    /// <summary>
    /// A zero denominator returns 0 instead of throwing DivideByZeroException. So a group with no
    /// sold units, revenue or cost gets zero ratios.
    /// </summary>
    private static decimal Divide(decimal value, decimal divisor) =>
        divisor == 0m ? 0m : value / divisor;
}
