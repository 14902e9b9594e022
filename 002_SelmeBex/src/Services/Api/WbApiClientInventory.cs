/*
 * Declares the WB marketplace warehouse and stock addresses, the analytics report-download
 * address, a stock chunk size and a status-attempt count.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient : IDisposable
{
    private const string SellerWarehousesUrl = "https://marketplace-api.wildberries.ru/api/v3/warehouses";
    /// <summary>
    /// Ends with a slash so that a further path segment can be appended directly.
    /// </summary>
    private const string SellerWarehouseStocksBaseUrl = "https://marketplace-api.wildberries.ru/api/v3/stocks/";
    private const int SellerStocksChunkSize = 1000;
    private const string InventoryMetricsDownloadsUrl = "https://seller-analytics-api.wildberries.ru/api/v2/nm-report/downloads";
    private const int InventoryMetricsStatusAttempts = 15;

}
