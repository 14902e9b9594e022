/*
 * Declares the WB supplies, content-card and statistics endpoint addresses, with the supply page
 * limit and the status id that is treated as accepted.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient : IDisposable
{
    private const string SuppliesBaseUrl = "https://supplies-api.wildberries.ru/api/v1/supplies";
    private const int SuppliesPageLimit = 1000;
    private const int AcceptedSupplyStatusId = 5;
    private const string ProductCardsUrl = "https://content-api.wildberries.ru/content/v2/get/cards/list";
    /// <summary>
    /// Sales and orders share the statistics host and differ only in the last path segment.
    /// </summary>
    private const string SalesUrl = "https://statistics-api.wildberries.ru/api/v1/supplier/sales";
    private const string OrdersUrl = "https://statistics-api.wildberries.ru/api/v1/supplier/orders";
}
