/*
 * Turns the product analytics table into an Excel workbook and keeps the related export
 * preferences. ExportProductAnalyticsAsync flushes pending search and article-filter input, then
 * filters and sorts the export items. It builds an "Артикул" sheet with one row per product and,
 * when sizes are requested, a "Размер" sheet with one row per size, then saves both through the
 * dashboard workbook service. Each cell goes through ProductAnalyticsWorkbookExportValue. That
 * method builds an identity cell for the name column and puts a dash where the marketplace has no
 * such value. Otherwise it calls the product-level or size-level ProductAnalyticsWorkbookValue,
 * which maps a column key to a raw value. The outcome is reported through Status and
 * LastProductAnalyticsExportPath.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Tables;
using SelmeBex.Services;
using SelmeBex.ViewModels.DataTable;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Channels;
using WinRT;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Interop;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
namespace SelmeBex.ViewModels;



public sealed partial class MarketplaceComparisonViewModel : IDataTableColumnPresetHost, INotifyPropertyChanged, IDisposable, IDataTableHost, IDataTableRowPinHost
{
    /// <summary>
    /// Maps a column key to the raw product-level value for one export item. It returns null when
    /// WbWorkbookReportValues.IsMissing reports the value as absent for this product. It returns 0m
    /// for any key the switch does not know. Rate columns use Ratio against revenue.
    /// </summary>
    private static object? ProductAnalyticsWorkbookValue(DashboardProductExportItem item, string key)
    {
        var product = item.Product;
        if (WbWorkbookReportValues.IsMissing(product, key))
            return null;
        // With financial data, the units shown as buyouts are sales plus returns. For example,
        // SalesUnits 10 and Returns 2 give 12. Without financial data the Buyouts count is used as
        // is.
        var units = product.HasFinancialData ? product.SalesUnits + product.Returns : product.Buyouts;
        // For products not taken from the WB workbook report whose BuyoutAmount is zero, the
        // amount is rebuilt as revenue plus the absolute return amount. For example, Revenue 1000
        // and ReturnAmount -200 give 1200. Math.Abs gives the same result whether returns are
        // stored as negative or positive.
        var workbookBuyouts = !product.IsWbWorkbookReport && product.BuyoutAmount == 0
            ? product.Revenue + Math.Abs(product.ReturnAmount)
            : product.BuyoutAmount;
        var revenue = product.Revenue;
        // Loyalty total is accrued cashback plus loyalty participation, and it feeds both the
        // total column and its rate against revenue.
        var loyalty = product.AccruedCashback + product.LoyaltyParticipation;
        var externalExpenses = product.ExternalExpenses;

        // The size column reads "Все размеры" for a normal product and stays empty for the
        // unallocated WB row. The WB article is also blanked for that row. The category prefers
        // the export item's own category and falls back to the product's when it is blank or
        // whitespace.
        return key switch
        {
            "excel_product_supplier_article" => item.Article,
            "excel_product_name" => product.DisplayName,
            "excel_product_wb_size" => IsUnallocatedWbProduct(product) ? "" : "Все размеры",
            "excel_product_buyouts_units" => units,
            "excel_product_buyouts_amount" => workbookBuyouts,
            "excel_product_returns_units" => product.Returns,
            "excel_product_returns_amount" => product.ReturnAmount,
            "excel_product_sales_units" => product.SalesUnits,
            "excel_product_revenue" => revenue,
            "excel_product_average_sale_price" => ProductAnalyticsWorkbookPolicy.AverageSalePrice(revenue, product.SalesUnits),
            "excel_product_spp_rate" => Ratio(product.MarketplaceDiscount, revenue),
            "excel_product_cancellations" => product.Cancellations,
            "excel_product_buyout_rate" => ProductAnalyticsWorkbookPolicy.BuyoutRate(product.SalesUnits, units, product.Cancellations),
            "excel_product_buyer_cashback" => product.BuyerCashback,
            "excel_product_buyer_cashback_rate" => Ratio(product.BuyerCashback, revenue),
            "excel_product_cost" => product.CostOfGoods,
            "excel_product_unit_cost" => ProductAnalyticsWorkbookPolicy.UnitCost(product.CostOfGoods, product.SalesUnits, product.CompensationUnits + product.UtilizationUnits),
            "excel_product_cost_rate" => Ratio(product.CostOfGoods, revenue),
            "excel_product_commission" => product.Commission,
            "excel_product_commission_rate" => Ratio(product.Commission, revenue),
            "excel_product_acquiring" => product.Acquiring,
            "excel_product_acquiring_rate" => Ratio(product.Acquiring, revenue),
            "excel_product_delivery_logistics" => product.DeliveryLogistics,
            "excel_product_return_logistics" => product.ReturnLogistics,
            "excel_product_logistics_correction" => product.LogisticsCorrection,
            "excel_product_seller_return" => product.SellerReturn,
            "excel_product_logistics_total" => product.Logistics,
            "excel_product_logistics_rate" => Ratio(product.Logistics, revenue),
            "excel_product_logistics_per_unit" => Ratio(product.Logistics, product.SalesUnits),
            "excel_product_accrued_cashback" => product.AccruedCashback,
            "excel_product_loyalty_commission" => product.LoyaltyParticipation,
            "excel_product_loyalty_total" => loyalty,
            "excel_product_loyalty_rate" => Ratio(loyalty, revenue),
            "excel_product_defect_compensation" => product.DefectCompensation,
            "excel_product_defect_units" => product.DefectUnits,
            "excel_product_damage_compensation" => product.DamageCompensation,
            "excel_product_damage_units" => product.DamageUnits,
            "excel_product_penalties" => product.Penalties,
            "excel_product_reward_correction" => product.RewardCorrections,
            "excel_product_storage" => product.Storage,
            "excel_product_storage_rate" => Ratio(product.Storage, revenue),
            "excel_product_acceptance" => product.Acceptance,
            "excel_product_acceptance_rate" => Ratio(product.Acceptance, revenue),
            "excel_product_payment_schedule" => product.PaymentSchedule,
            "excel_product_wb_promotion" => product.WbPromotion,
            "excel_product_wb_promotion_rate" => Ratio(product.WbPromotion, revenue),
            "excel_product_transit" => product.Transit,
            "excel_product_transit_rate" => Ratio(product.Transit, revenue),
            "excel_product_supply_change" => product.SupplyChange,
            "excel_product_supply_change_rate" => Ratio(product.SupplyChange, revenue),
            "excel_product_jam" => product.Jam,
            "excel_product_jam_rate" => Ratio(product.Jam, revenue),
            "excel_product_review_writeoff" => product.ReviewWriteoff,
            "excel_product_review_writeoff_rate" => Ratio(product.ReviewWriteoff, revenue),
            "excel_product_utilization" => product.UtilizationDeduction,
            "excel_product_utilization_rate" => Ratio(product.UtilizationDeduction, revenue),
            "excel_product_other_deductions" => product.OtherWbDeductions,
            "excel_product_wb_deductions" => product.WbDeductions,
            "excel_product_wb_deductions_rate" => Ratio(product.WbDeductions, revenue),
            "excel_product_realization" => product.RealizationAmount,
            "excel_product_vat" => product.Vat,
            "excel_product_tax_base" => product.TaxBase,
            "excel_product_usn" => product.Usn,
            "excel_product_tax" => product.Tax,
            "excel_product_tax_rate" => Ratio(product.Tax, revenue),
            "excel_product_external_expenses" => product.ExternalExpenses,
            "excel_product_external_total" => externalExpenses,
            "excel_product_external_rate" => Ratio(externalExpenses, revenue),
            "excel_product_payout" => product.Payout,
            "excel_product_profit" => product.Profit,
            "excel_product_profit_per_unit" => product.ProfitPerUnit,
            "excel_product_margin" => product.Margin,
            "excel_product_roi" => product.Roi,
            "product_abc_profit" => item.ProfitAbc,
            "product_abc_revenue" => item.RevenueAbc,
            "excel_product_store" => product.StoreName,
            "excel_product_brand" => product.Brand,
            "excel_product_category" => string.IsNullOrWhiteSpace(item.Category) ? product.Category : item.Category,
            "excel_product_wb_article" => IsUnallocatedWbProduct(product) ? "" : product.ProductId,
            "excel_product_barcode" => item.Barcode,
            _ => 0m
        };
    }

    /// <summary>
    /// Size-level counterpart of the method above. It takes almost every figure from the size row
    /// and only identity fields such as name, store, brand and category from the product.
    /// </summary>
    private static object? ProductAnalyticsWorkbookValue(DashboardProductExportItem item, ProductAnalyticsSizeRow size, string key)
    {
        // A copy of the product with this size's figures swapped in, made with the record `with`
        // expression, so that IsMissing judges the size rather than the whole product. The tax
        // error flag is set only when the size has a cost error and the product also has a tax
        // error.
        var unbuyoutValues = item.Product with
        {
            HasWorkbookCostError = size.HasWorkbookCostError,
            HasWorkbookTaxError = size.HasWorkbookCostError && item.Product.HasWorkbookTaxError,
            Revenue = size.Revenue,
            SalesUnits = size.SalesUnits,
            CompensationUnits = size.CompensationUnits,
            Buyouts = (int)size.SoldUnits,
            Cancellations = (int)size.CancellationUnits,
            CostOfGoods = size.CostOfGoods,
            ExternalExpenses = size.ExternalExpenses
        };
        // Null here becomes a dash when the cell is formatted, the same as in the product-level
        // method.
        if (WbWorkbookReportValues.IsMissing(unbuyoutValues, key))
            return null;
        var revenue = size.Revenue;
        var loyalty = size.AccruedCashback + size.LoyaltyParticipation;
        var externalExpenses = size.ExternalExpenses;
        // The supplier article falls back to the item's article when the size's is blank. Barcodes
        // and both ABC classes come from the size row, and average price and buyout rate are taken
        // precomputed from it rather than derived here.
        return key switch
        {
            "excel_product_supplier_article" => string.IsNullOrWhiteSpace(size.SupplierArticle) ? item.Article : size.SupplierArticle,
            "excel_product_name" => item.Product.DisplayName,
            "excel_product_wb_size" => size.Size,
            "excel_product_buyouts_units" => size.SoldUnits,
            "excel_product_buyouts_amount" => size.BuyoutAmount,
            "excel_product_returns_units" => size.ReturnedUnits,
            "excel_product_returns_amount" => size.ReturnAmount,
            "excel_product_sales_units" => size.SalesUnits,
            "excel_product_revenue" => revenue,
            "excel_product_average_sale_price" => size.AverageSalePrice,
            "excel_product_spp_rate" => Ratio(size.SppAmount, revenue),
            "excel_product_cancellations" => size.CancellationUnits,
            "excel_product_buyout_rate" => size.BuyoutRate,
            "excel_product_buyer_cashback" => size.BuyerCashback,
            "excel_product_buyer_cashback_rate" => Ratio(size.BuyerCashback, revenue),
            "excel_product_cost" => size.CostOfGoods,
            "excel_product_unit_cost" => ProductAnalyticsWorkbookPolicy.UnitCost(size.CostOfGoods, size.SalesUnits, size.CompensationUnits + size.UtilizationUnits),
            "excel_product_cost_rate" => Ratio(size.CostOfGoods, revenue),
            "excel_product_commission" => size.Commission,
            "excel_product_commission_rate" => Ratio(size.Commission, revenue),
            "excel_product_acquiring" => size.Acquiring,
            "excel_product_acquiring_rate" => Ratio(size.Acquiring, revenue),
            "excel_product_delivery_logistics" => size.DeliveryLogistics,
            "excel_product_return_logistics" => size.ReturnLogistics,
            "excel_product_logistics_correction" => size.LogisticsCorrection,
            "excel_product_seller_return" => size.SellerReturn,
            "excel_product_logistics_total" => size.Logistics,
            "excel_product_logistics_rate" => Ratio(size.Logistics, revenue),
            "excel_product_logistics_per_unit" => Ratio(size.Logistics, size.SalesUnits),
            "excel_product_accrued_cashback" => size.AccruedCashback,
            "excel_product_loyalty_commission" => size.LoyaltyParticipation,
            "excel_product_loyalty_total" => loyalty,
            "excel_product_loyalty_rate" => Ratio(loyalty, revenue),
            "excel_product_defect_compensation" => size.DefectCompensation,
            "excel_product_defect_units" => size.DefectUnits,
            "excel_product_damage_compensation" => size.DamageCompensation,
            "excel_product_damage_units" => size.DamageUnits,
            "excel_product_penalties" => size.Penalties,
            "excel_product_reward_correction" => size.RewardCorrections,
            "excel_product_storage" => size.Storage,
            "excel_product_storage_rate" => Ratio(size.Storage, revenue),
            "excel_product_acceptance" => size.Acceptance,
            "excel_product_acceptance_rate" => Ratio(size.Acceptance, revenue),
            "excel_product_payment_schedule" => size.PaymentSchedule,
            "excel_product_wb_promotion" => size.WbPromotion,
            "excel_product_wb_promotion_rate" => Ratio(size.WbPromotion, revenue),
            "excel_product_transit" => size.Transit,
            "excel_product_transit_rate" => Ratio(size.Transit, revenue),
            "excel_product_supply_change" => size.SupplyChange,
            "excel_product_supply_change_rate" => Ratio(size.SupplyChange, revenue),
            "excel_product_jam" => size.Jam,
            "excel_product_jam_rate" => Ratio(size.Jam, revenue),
            "excel_product_review_writeoff" => size.ReviewWriteoff,
            "excel_product_review_writeoff_rate" => Ratio(size.ReviewWriteoff, revenue),
            "excel_product_utilization" => size.UtilizationDeduction,
            "excel_product_utilization_rate" => Ratio(size.UtilizationDeduction, revenue),
            "excel_product_other_deductions" => size.OtherWbDeductions,
            "excel_product_wb_deductions" => size.WbDeductions,
            "excel_product_wb_deductions_rate" => Ratio(size.WbDeductions, revenue),
            "excel_product_realization" => size.RealizationAmount,
            "excel_product_vat" => size.Vat,
            "excel_product_tax_base" => size.TaxBase,
            "excel_product_usn" => size.Usn,
            "excel_product_tax" => size.Tax,
            "excel_product_tax_rate" => Ratio(size.Tax, revenue),
            "excel_product_external_expenses" => size.ExternalExpenses,
            "excel_product_external_total" => externalExpenses,
            "excel_product_external_rate" => Ratio(externalExpenses, revenue),
            "excel_product_payout" => size.Payout,
            "excel_product_profit" => size.Profit,
            "excel_product_profit_per_unit" => size.ProfitPerUnit,
            "excel_product_margin" => size.Margin,
            "excel_product_roi" => size.Roi,
            "product_abc_profit" => size.AbcClass,
            "product_abc_revenue" => size.RevenueAbcClass,
            "excel_product_store" => item.Product.StoreName,
            "excel_product_brand" => item.Product.Brand,
            "excel_product_category" => string.IsNullOrWhiteSpace(item.Category) ? item.Product.Category : item.Category,
            "excel_product_wb_article" => IsUnallocatedWbProduct(item.Product) ? "" : item.Product.ProductId,
            "excel_product_barcode" => size.Barcodes,
            _ => 0m
        };
    }

    /// <summary>
    /// Renders a raw cell value as display text according to the column's value kind, using the
    /// current culture. Null becomes an em dash. Quantity keeps up to two decimals, so 3.456
    /// becomes 3.46 and 4 stays 4. Money uses N2 with a ruble sign appended. Percent uses P1, so
    /// 0.125 shows as 12.5 percent with the culture's separators.
    /// </summary>
    private static string FormatProductAnalyticsWorkbookValue(ProductAnalyticsWorkbookColumnDefinition definition, object? value)
    {
        if (value is null)
            return "—";
        return definition.ValueKind switch
        {
            TableValueKind.Text => TextOrDash(value),
            TableValueKind.Quantity => ToDecimal(value).ToString("0.##", CultureInfo.CurrentCulture),
            TableValueKind.Money => ToDecimal(value).ToString("N2", CultureInfo.CurrentCulture) + " ₽",
            TableValueKind.Percent => ToDecimal(value).ToString("P1", CultureInfo.CurrentCulture),
            _ => TextOrDash(value)
        };
    }

    /// <summary>
    /// Short marketplace label: WB and Ozon get fixed names, and any other marketplace uses its
    /// MarketplaceText.
    /// </summary>
    private static string MarketplaceShortName(MarketplaceProductMetric product) =>
        product.Marketplace switch
        {
            MarketplaceKind.Wildberries => "WB",
            MarketplaceKind.Ozon => "Ozon",
            _ => product.MarketplaceText
        };

    /// <summary>
    /// Reads the saved export folder from preferences and passes it through
    /// SupplyWorkbookService.ResolveExistingDirectory, which decides which directory is returned.
    /// </summary>
    public async Task<string> GetProductAnalyticsExcelFolderAsync()
    {
        var preferences = await _preferencesService.LoadAsync();
        return SupplyWorkbookService.ResolveExistingDirectory(preferences.ProductAnalyticsExcelFolder);
    }

    /// <summary>
    /// When the preference has never been set, the size sheet is included by default.
    /// </summary>
    public async Task<bool> GetProductAnalyticsExcelIncludeSizesAsync()
    {
        var preferences = await _preferencesService.LoadAsync();
        return preferences.ProductAnalyticsExcelIncludeSizes ?? true;
    }

    /// <summary>
    /// Stores only the include-sizes flag. The update lambda copies the current preferences with
    /// `with`, so other settings stay as they were.
    /// </summary>
    public async Task SetProductAnalyticsExcelIncludeSizesAsync(bool includeSizes)
    {
        await _preferencesService.UpdateAsync(current => current with { ProductAnalyticsExcelIncludeSizes = includeSizes });
    }

    /// <summary>
    /// Rejects a blank or non-existent folder with an InvalidOperationException whose message asks
    /// the user to choose an existing folder. Nothing is saved in that case.
    /// </summary>
    public async Task SetProductAnalyticsExcelFolderAsync(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            throw new InvalidOperationException("Выберите существующую папку для выгрузки.");
        await _preferencesService.UpdateAsync(current => current with { ProductAnalyticsExcelFolder = folder });
    }

    /// <summary>
    /// Single entry point for an exported cell. With size null it yields the product-level value;
    /// with a size row it yields that size's value.
    /// </summary>
    private static object? ProductAnalyticsWorkbookExportValue(
        DashboardProductExportItem item,
        string key,
        ProductAnalyticsSizeRow? size = null)
    {
        // The name column becomes an identity cell built by
        // ProductAnalyticsProductIdentity.WorkbookCell. Size rows append " / " and the size to the
        // display name. Seller and marketplace articles come from the size row when it has
        // non-blank ones, and from the item or product otherwise. The marketplace article is empty
        // for the unallocated WB row.
        if (key == "excel_product_name")
        {
            return ProductAnalyticsProductIdentity.WorkbookCell(
                size is null ? item.Product.DisplayName : item.Product.DisplayName + " / " + size.Size,
                size is not null && !string.IsNullOrWhiteSpace(size.SupplierArticle) ? size.SupplierArticle : item.Article,
                item.Product.Marketplace,
                IsUnallocatedWbProduct(item.Product) ? "" :
                size is not null && !string.IsNullOrWhiteSpace(size.MarketplaceArticle) ? size.MarketplaceArticle : item.Product.ProductId);
        }
        // Values the marketplace policy marks as missing for this key become the literal "—"
        // string before any value lookup happens. This is separate from the null that the value
        // methods return.
        return ProductAnalyticsMarketplacePolicy.IsValueMissing(item.Product.Marketplace, key)
            ? "—"
            : size is null
                ? ProductAnalyticsWorkbookValue(item, key)
                : ProductAnalyticsWorkbookValue(item, size, key);
    }

    /// <summary>
    /// Builds a one-line article label from the seller part and the marketplace part, using
    /// ProductId when no marketplace article is given. Empty parts are dropped before joining with
    /// " · ", so a single part appears without a separator.
    /// </summary>
    private static string ProductAnalyticsArticleLine(
        string? sellerArticle,
        MarketplaceProductMetric product,
        string? marketplaceArticle = null) =>
        string.Join(" · ", new[]
        {
            ProductAnalyticsProductIdentity.SellerArticle(sellerArticle),
            ProductAnalyticsProductIdentity.MarketplaceArticle(
                product.Marketplace,
                string.IsNullOrWhiteSpace(marketplaceArticle) ? product.ProductId : marketplaceArticle)
        }.Where(part => part.Length > 0));

    /// <summary>
    /// One product-level row with cells in the same order as the columns, which keeps them aligned
    /// with the headers built from the same column list.
    /// </summary>
    private static object?[] ProductAnalyticsArticleWorkbookRow(
        DashboardProductExportItem item,
        IReadOnlyList<DashboardTableColumnLayout> columns) =>
        columns.Select(column => ProductAnalyticsWorkbookExportValue(item, column.Key)).ToArray();

    /// <summary>
    /// Yields the size sheet rows for one item lazily, one row per resolved size, with cells in
    /// column order. If ResolveProductAnalyticsSizeRows returns nothing, the item adds no rows to
    /// the size sheet.
    /// </summary>
    private IEnumerable<object?[]> ProductAnalyticsSizeWorkbookRows(
        DashboardProductExportItem item,
        IReadOnlyList<DashboardTableColumnLayout> columns)
    {
        // The unallocated WB row is not split by size. It gets a single product-level row,
        // computed with the size sheet's columns.
        if (IsUnallocatedWbProduct(item.Product))
        {
            yield return ProductAnalyticsArticleWorkbookRow(item, columns);
            yield break;
        }
        foreach (var size in ResolveProductAnalyticsSizeRows(item))
        {
            yield return columns.Select(column =>
                ProductAnalyticsWorkbookExportValue(item, column.Key, size)).ToArray();
        }
    }

    /// <summary>
    /// Header text comes from the column definition for the current column marketplace. When no
    /// definition matches, the raw column key is used as the header.
    /// </summary>
    private string[] ProductAnalyticsWorkbookHeaders(IReadOnlyList<DashboardTableColumnLayout> columns)
    {
        var marketplace = ProductAnalyticsColumnMarketplace();
        return columns.Select(column =>
            ProductAnalyticsWorkbookColumns.FindForMarketplace(column.Key, marketplace)?.DisplayName ?? column.Key)
            .ToArray();
    }

    /// <summary>
    /// Writes the workbook into the given directory and reports the result through Status. Errors
    /// are not rethrown, so callers should read LastProductAnalyticsExportPath, which stays null
    /// unless the save succeeded.
    /// </summary>
    public async Task ExportProductAnalyticsAsync(string directory, bool includeSizes)
    {
        // Cleared first so a failed or skipped export does not leave the previous file's path
        // behind.
        LastProductAnalyticsExportPath = null;
        // Flushing both debounces applies any search or article text still waiting, so the filter
        // below sees what the user last typed.
        _productSearchDebounce.Flush();
        _productArticleFilterDebounce.Flush();
        var articleColumns = ExportProductAnalyticsWorkbookColumns(false);
        // This guard checks the unfiltered item count. If filtering later removes every item, the
        // workbook is still written with headers only.
        if (ProductAnalyticsExportItems().Count == 0 || articleColumns.Count == 0)
        {
            Status = "Сначала загрузите данные для выгрузки.";
            return;
        }
        try
        {
            // Filtering happens before sorting, and the sorted array is reused by both sheets so
            // their product order matches.
            var items = FilterProductAnalyticsItems(ProductAnalyticsExportItems());
            var exportItems = SortDashboardProductItems(items).ToArray();
            var sheets = new List<SupplyWorkbookService.WorkbookSheet>
            {
                new(
                    "Артикул",
                    ProductAnalyticsWorkbookHeaders(articleColumns),
                    exportItems.Select(item => ProductAnalyticsArticleWorkbookRow(item, articleColumns)).ToArray())
            };
            if (includeSizes)
            {
                // The size sheet asks for its own column set, which can differ from the article
                // sheet's, and its headers and rows are both built from that set.
                var sizeColumns = ExportProductAnalyticsWorkbookColumns(true);
                sheets.Add(new SupplyWorkbookService.WorkbookSheet(
                    "Размер",
                    ProductAnalyticsWorkbookHeaders(sizeColumns),
                    exportItems.SelectMany(item => ProductAnalyticsSizeWorkbookRows(item, sizeColumns)).ToArray()));
            }
            string path;
            // The save is not cancellable. The service chooses the final file name from the given
            // base name, and the returned path is what gets reported.
            path = await _dashboardWorkbookService.SaveCustomToDirectoryAsync(
                directory,
                "SytaBex_отчёт_по_товарам",
                sheets,
                CancellationToken.None);
            LastProductAnalyticsExportPath = path;
            // The message shows the file name and its folder separately, both taken from the
            // returned path.
            Status = $"Выгрузка «{Path.GetFileName(path)}» сохранена в «{Path.GetDirectoryName(path)}».";
        }
        catch (Exception ex)
        {
            // Any failure, including one thrown while building rows, ends up here and is reported
            // only through Status with the exception message.
            Status = "Ошибка выгрузки: " + ex.Message;
        }
    }

    /// <summary>
    /// Recomputes the export items on every read, so it reflects the current data without a
    /// separate change notification from this property.
    /// </summary>
    public bool HasProductReportData => ProductAnalyticsExportItems().Count > 0;

    /// <summary>
    /// Marks the Wildberries row that holds report amounts not allocated to any product. It matches
    /// a fixed product id with ordinal, case-sensitive comparison, and products on other
    /// marketplaces never match.
    /// </summary>
    private static bool IsUnallocatedWbProduct(MarketplaceProductMetric product) =>
        product.Marketplace == MarketplaceKind.Wildberries &&
        string.Equals(product.ProductId, "__WB_PRODUCT_REPORT_UNALLOCATED__", StringComparison.Ordinal);
}
