/*
 * Builds the per-size rows of a product's analytics table. The product's size metrics are grouped
 * by a key from ProductAnalyticsSizeVariantResolver, and each group is matched to at most one
 * catalog variant. Each group's unit and money fields are summed into one row, and tax, profit,
 * margin and ROI are derived from those sums. Catalog variants that no group matched are then
 * added as label-only rows. All rows are sorted by size and barcode, then passed with the
 * product's advertising total to CompleteProductAnalyticsSizeRows.
 */
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Security;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services.Catalog;
using SelmeBex.ViewModels.DataTable;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace SelmeBex.ViewModels;

public sealed partial class MarketplaceComparisonViewModel : INotifyPropertyChanged, DataTable.IDataTableHost, IDataTableRowPinHost, IDataTableColumnPresetHost, IDisposable
{
    private static IReadOnlyList<ProductAnalyticsSizeRow> BuildProductAnalyticsSizeRows(MarketplaceProductMetric product, MarketplaceCatalogProduct? catalog)
    {
        // WB workbook reports skip the catalog entirely, as does a null catalog. No variant is
        // then resolved and no catalog-only rows are added.
        var catalogVariants = product.IsWbWorkbookReport
            ? Array.Empty<MarketplaceCatalogVariant>()
            : catalog?.Variants ?? Array.Empty<MarketplaceCatalogVariant>();
        var resolver = new ProductAnalyticsSizeVariantResolver(catalogVariants);
        // Records the variants claimed by a metric group, so the catalog-only step below adds only
        // the variants left over.
        var matchedVariants = new HashSet<MarketplaceCatalogVariant>();
        var rows = new List<ProductAnalyticsSizeRow>();

        // Keys are compared ordinally, so keys that differ only in case form separate groups.
        foreach (var sizeGroup in product.SizeMetrics
                     .GroupBy(resolver.GroupKey, StringComparer.Ordinal))
        {
            // Materialized once because the group is enumerated many times below. GroupBy never
            // yields an empty group, so metrics[0] always exists.
            var metrics = sizeGroup.ToArray();
            // Metric barcodes are trimmed, blanks are dropped and duplicates are removed ignoring
            // case, keeping the first spelling. For example, " 123 ", "123" and "" become ["123"].
            var barcodes = metrics
                .Select(metric => metric.Barcode.Trim())
                .Where(barcode => barcode.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Only the group's first metric decides the variant, and with it the size label,
            // vendor code fallback and Ozon article.
            var variant = resolver.Resolve(metrics[0]);
            if (variant is not null)
            {
                matchedVariants.Add(variant);
                // Catalog barcodes are appended after the metric barcodes and deduplicated the
                // same way, so metric barcodes keep their leading position.
                barcodes = barcodes
                    .Concat(variant.Barcodes)
                    .Where(barcode => !string.IsNullOrWhiteSpace(barcode))
                    .Select(barcode => barcode.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }

            var revenue = metrics.Sum(metric => metric.Revenue);
            var salesUnits = metrics.Sum(metric => metric.NetUnits);
            var compensationUnits = metrics.Sum(metric => metric.CompensationUnits);
            var utilizationUnits = metrics.Sum(metric => metric.UtilizationUnits);
            var costOfGoods = metrics.Sum(metric => metric.CostOfGoods);
            var payout = metrics.Sum(metric => metric.Payout);
            var externalCosts = metrics.Sum(metric => metric.ExternalCosts);
            var selfBuyoutExpenses = metrics.Sum(metric => metric.SelfBuyoutExpenses);
            // For Ozon, each metric's OzonUsnBeforeLimit is used when present, falling back to
            // Usn; other marketplaces sum Usn directly. This before-limit sum feeds both the tax
            // and the displayed Usn.
            var usnBeforeLimit = product.Marketplace == MarketplaceKind.Ozon
                ? metrics.Sum(metric => metric.OzonUsnBeforeLimit ?? metric.Usn)
                : metrics.Sum(metric => metric.Usn);
            // Tax is computed once from the group totals of VAT and USN, not per metric.
            var tax = MarketplaceProductReportTax.Tax(product.Marketplace, metrics.Sum(metric => metric.Vat), usnBeforeLimit);
            // Self-buyout expenses are not subtracted here and only enter through Roi. For
            // example, payout 1000, cost 400, tax 60 and external costs 40 give a profit of 500.
            var profit = payout - costOfGoods - tax - externalCosts;
            // Most fields are plain group sums. Orders is sold plus returned units, and Retention
            // is revenue minus payout. On Ozon, MarketplaceArticle is the variant id or, without a
            // variant, the first metric's untrimmed barcode; on other marketplaces it is the
            // product id.
            rows.Add(new ProductAnalyticsSizeRow
            {
                HasWorkbookCostError = metrics.Any(metric => metric.HasWorkbookCostError),
                Size = variant is null ? SizeLabel(metrics[0].Size) : SizeLabel(MarketplaceSizeLabel.Compose(variant.Name, variant.SecondaryName)),
                Barcodes = BarcodeLabel(barcodes),
                SupplierArticle = FirstNotEmptySizeArticle(
                    metrics.Select(metric => metric.Article),
                    variant?.VendorCode),
                MarketplaceArticle = product.Marketplace == MarketplaceKind.Ozon
                    ? variant?.Id ?? metrics[0].Barcode
                    : product.ProductId,
                Orders = metrics.Sum(metric => metric.SoldUnits + metric.ReturnedUnits),
                SoldUnits = metrics.Sum(metric => metric.SoldUnits),
                ReturnedUnits = metrics.Sum(metric => metric.ReturnedUnits),
                CancellationUnits = metrics.Sum(metric => metric.CancellationUnits),
                SalesUnits = salesUnits,
                CompensationUnits = compensationUnits,
                UtilizationUnits = utilizationUnits,
                DefectUnits = metrics.Sum(metric => metric.DefectUnits),
                DamageUnits = metrics.Sum(metric => metric.DamageUnits),
                BuyoutAmount = metrics.Sum(metric => metric.BuyoutAmount),
                ReturnAmount = metrics.Sum(metric => metric.ReturnAmount),
                Revenue = revenue,
                SppAmount = metrics.Sum(metric => metric.SppAmount),
                BuyerCashback = metrics.Sum(metric => metric.BuyerCashback),
                AccruedCashback = metrics.Sum(metric => metric.AccruedCashback),
                LoyaltyParticipation = metrics.Sum(metric => metric.LoyaltyParticipation),
                Commission = metrics.Sum(metric => metric.Commission),
                Acquiring = metrics.Sum(metric => metric.Acquiring),
                DeliveryLogistics = metrics.Sum(metric => metric.DeliveryLogistics),
                ReturnLogistics = metrics.Sum(metric => metric.ReturnLogistics),
                LogisticsCorrection = metrics.Sum(metric => metric.LogisticsCorrection),
                SellerReturn = metrics.Sum(metric => metric.SellerReturn),
                Logistics = metrics.Sum(metric => metric.Logistics),
                DefectCompensation = metrics.Sum(metric => metric.DefectCompensation),
                DamageCompensation = metrics.Sum(metric => metric.DamageCompensation),
                Penalties = metrics.Sum(metric => metric.Penalties),
                RewardCorrections = metrics.Sum(metric => metric.RewardCorrections),
                Storage = metrics.Sum(metric => metric.Storage),
                Acceptance = metrics.Sum(metric => metric.Acceptance),
                PaymentSchedule = metrics.Sum(metric => metric.PaymentSchedule),
                WbPromotion = metrics.Sum(metric => metric.WbPromotion),
                Transit = metrics.Sum(metric => metric.Transit),
                SupplyChange = metrics.Sum(metric => metric.SupplyChange),
                Jam = metrics.Sum(metric => metric.Jam),
                ReviewWriteoff = metrics.Sum(metric => metric.ReviewWriteoff),
                UtilizationDeduction = metrics.Sum(metric => metric.UtilizationDeduction),
                OtherWbDeductions = metrics.Sum(metric => metric.OtherWbDeductions),
                WbDeductions = metrics.Sum(metric => metric.WbDeductions),
                RealizationAmount = metrics.Sum(metric => metric.RealizationAmount),
                Vat = metrics.Sum(metric => metric.Vat),
                TaxBase = metrics.Sum(metric => metric.TaxBase),
                Usn = MarketplaceProductReportTax.DisplayedUsn(product.Marketplace, usnBeforeLimit),
                Payout = payout,
                Retention = revenue - payout,
                CostOfGoods = costOfGoods,
                UnitCost = ProductAnalyticsWorkbookPolicy.UnitCost(costOfGoods, salesUnits, compensationUnits + utilizationUnits),
                ExternalExpenses = metrics.Sum(metric => metric.ExternalExpenses),
                ExternalCosts = externalCosts,
                SelfBuyoutExpenses = selfBuyoutExpenses,
                Tax = tax,
                Profit = profit,
                Margin = SizeRatio(profit, revenue),
                Roi = ProductAnalyticsWorkbookPolicy.Roi(profit, costOfGoods, externalCosts, selfBuyoutExpenses)
            });
        }

        // Catalog variants that no metric group matched still get a row, carrying only size,
        // barcodes and articles. Their numeric fields keep their defaults.
        rows.AddRange(catalogVariants
            .Where(variant => !matchedVariants.Contains(variant))
            .Select(variant => new ProductAnalyticsSizeRow
            {
                Size = SizeLabel(MarketplaceSizeLabel.Compose(variant.Name, variant.SecondaryName)),
                Barcodes = BarcodeLabel(variant.Barcodes),
                SupplierArticle = variant.VendorCode.Trim(),
                MarketplaceArticle = product.Marketplace == MarketplaceKind.Ozon
                    ? variant.Id
                    : product.ProductId
            }));

        // Rows are ordered by size with the natural size comparer, and ties are ordered by barcode
        // label ignoring case. The advertising total is passed on to the completion step together
        // with the rows.
        return CompleteProductAnalyticsSizeRows(rows
            .OrderBy(row => row.Size, NaturalProductSizeComparer.Instance)
            .ThenBy(row => row.Barcodes, StringComparer.OrdinalIgnoreCase)
            .ToArray(), product.AdvertisingTotal);
    }
}
