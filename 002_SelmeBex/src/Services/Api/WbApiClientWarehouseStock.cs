/*
 * Declares the WB analytics address for warehouse stock reports and its page size of 250,000 rows.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient
{
    private const string StocksReportUrl =
        "https://seller-analytics-api.wildberries.ru/api/analytics/v1/stocks-report/wb-warehouses";
    private const int StocksReportPageSize = 250_000;
}
