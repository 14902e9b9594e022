/*
 * Declares the WB price-list, price-upload and sales-funnel-history addresses, together with the
 * funnel history's day and product limits.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SelmeBex.Domain.Operational;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient : IDisposable
{
    private const int SalesFunnelHistoryDays = 7;
    private const int SalesFunnelHistoryProductLimit = 20;
    private const string ProductPricesUrl = "https://discounts-prices-api.wildberries.ru/api/v2/list/goods/filter";
    private const string SalesFunnelHistoryUrl = "https://seller-analytics-api.wildberries.ru/api/analytics/v3/sales-funnel/products/history";
    /// <summary>
    /// The whole-product upload and the per-size upload differ only by the trailing size segment.
    /// </summary>
    private const string UpdateProductPricesUrl = "https://discounts-prices-api.wildberries.ru/api/v2/upload/task";
    private const string UpdateProductSizePricesUrl = "https://discounts-prices-api.wildberries.ru/api/v2/upload/task/size";

}
