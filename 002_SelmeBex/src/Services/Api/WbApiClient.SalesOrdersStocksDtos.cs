/*
 * Defines private, immutable record shapes nested in the client for sales rows, order rows and a
 * stock report. The stock report types form a chain: a response holds data, the data holds a list
 * of items, and each item carries quantities keyed by NmId, ChrtId and WarehouseId.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient : IDisposable
{
    private sealed record SupplySaleDto
    {
        /// <summary>
        /// Dates are stored as strings, so any parsing or time-zone handling is left to the code
        /// that reads the record.
        /// </summary>
        public string Date { get; init; }

        public string SaleId { get; init; }

        public string Srid { get; init; }

        public int NmId { get; init; }

        public string SupplierArticle { get; init; }

        public string TechSize { get; init; }

        public string Barcode { get; init; }

        public string WarehouseName { get; init; }

        public decimal PriceWithDisc { get; init; }

        public string LastChangeDate { get; init; }
    }

    private sealed record SupplyOrderDto
    {
        /// <summary>
        /// The order record marks its text fields nullable, unlike the sale record, so callers must
        /// handle missing values.
        /// </summary>
        public string? Date { get; init; }

        public string? LastChangeDate { get; init; }

        public string? WarehouseName { get; init; }

        public string? CountryName { get; init; }

        public string? OblastOkrugName { get; init; }

        public string? RegionName { get; init; }

        public string? SupplierArticle { get; init; }

        public int NmId { get; init; }

        public string? Barcode { get; init; }

        public string? TechSize { get; init; }

        public bool IsCancel { get; init; }

        public decimal PriceWithDisc { get; init; }

        /// <summary>
        /// Spp is nullable, so an unset value stays null, while an unset PriceWithDisc becomes
        /// zero.
        /// </summary>
        public decimal? Spp { get; init; }

        public string? Sticker { get; init; }

        public string? GNumber { get; init; }

        public string? Srid { get; init; }
    }

    private sealed record StocksReportResponse
    {
        /// <summary>
        /// When Data or Items are not set, these initializers give an empty data object and list
        /// rather than null.
        /// </summary>
        public StocksReportData Data { get; init; } = new();
    }

    private sealed record StocksReportData
    {
        public List<StocksReportItem> Items { get; init; } = [];
    }

    private sealed record StocksReportItem
    {
        public int NmId { get; init; }

        public int ChrtId { get; init; }

        public int WarehouseId { get; init; }

        public string? WarehouseName { get; init; }

        public string? RegionName { get; init; }

        public int Quantity { get; init; }

        public int InWayToClient { get; init; }

        public int InWayFromClient { get; init; }
    }
}
