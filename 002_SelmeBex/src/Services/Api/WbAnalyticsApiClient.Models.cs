/*
 * Private records that System.Text.Json deserializes API responses into, nested in WbApiClient so
 * only the client sees them. Storage task and status replies wrap their payload in a Data object,
 * and the initializers leave strings and collections empty rather than null when a key is absent.
 */
using System.Text.Json.Serialization;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient
{
    private sealed partial record StorageTaskResponse
    {
        public StorageTaskData Data { get; init; } = new();
    }

    private sealed record StorageTaskData
    {
        public string TaskId { get; init; } = "";
    }

    private sealed record StorageStatusResponse
    {
        public StorageStatusData Data { get; init; } = new();
    }

    private sealed record StorageStatusData
    {
        public string Status { get; init; } = "";
    }

    private sealed record PaidStorageDto
    {
        public string? Date { get; init; }
        public string? RrDt { get; init; }
        /// <summary>
        /// JsonPropertyName pins this property to the snake_case key rr_dt, while RrDt binds under
        /// the serializer's own naming rules, so either spelling can be read.
        /// </summary>
        [JsonPropertyName("rr_dt")] public string? RrDtAlt { get; init; }
        public long GiId { get; init; }
        public int NmId { get; init; }
        public string? VendorCode { get; init; }
        public string? Size { get; init; }
        public string? Warehouse { get; init; }
        public decimal WarehousePrice { get; init; }
    }

    private sealed record SellerWarehouseDto
    {
        public long Id { get; init; }
        public long OfficeId { get; init; }
        public string Name { get; init; } = "";
        public int CargoType { get; init; }
        public int DeliveryType { get; init; }
        public bool IsDeleting { get; init; }
        public bool IsProcessing { get; init; }
    }

    private sealed record SellerStocksResponse
    {
        /// <summary>
        /// Defaults to an empty array, so a reply without stocks can be enumerated without a null
        /// check.
        /// </summary>
        public IReadOnlyList<SellerStockDto> Stocks { get; init; } = Array.Empty<SellerStockDto>();
    }

    private sealed record SellerStockDto
    {
        public int ChrtId { get; init; }
        public int Amount { get; init; }
    }

    private sealed record InventoryMetricsReportListResponse
    {
        /// <summary>
        /// Starts as an empty list, so a reply lacking data yields zero reports.
        /// </summary>
        public List<InventoryMetricsReportStatus> Data { get; init; } = new();
    }

    private sealed partial record InventoryMetricsReportStatus
    {
        public string Id { get; init; } = "";
        public string Status { get; init; } = "";
    }
}
