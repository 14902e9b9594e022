/*
 * Declares private nested records that mirror JSON payloads: a price listing response that nests
 * goods and their per-size prices, and a sales funnel history request with its period, plus the
 * per-product history response. The request records carry explicit JsonPropertyName attributes,
 * while the response records depend on the serializer options in use to match their property
 * names. Collection and nested-object properties start as empty instances, so a payload that omits
 * them yields empty values rather than null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient : IDisposable
{
    private sealed partial record InventoryMetricsReportStatus;

    private sealed record ProductPricesResponse
    {
        /// <summary>
        /// The default applies only when the JSON omits the field, because an explicit null still
        /// overwrites it during deserialization.
        /// </summary>
        public ProductPricesData Data { get; init; } = new();
    }

    private sealed record SalesFunnelHistoryRequest
    {
        /// <summary>
        /// The required modifier forces callers to set SelectedPeriod and NmIds in the object
        /// initializer, and SkipDeletedNm is sent as false unless it is set.
        /// </summary>
        [JsonPropertyName("selectedPeriod")]
        public required SalesFunnelHistoryPeriod SelectedPeriod { get; init; }

        [JsonPropertyName("nmIds")]
        public required int[] NmIds { get; init; }

        [JsonPropertyName("skipDeletedNm")]
        public bool SkipDeletedNm { get; init; }

        /// <summary>
        /// This is sent as "day" when the caller leaves it unset.
        /// </summary>
        [JsonPropertyName("aggregationLevel")]
        public string AggregationLevel { get; init; } = "day";
    }

    private sealed record SalesFunnelHistoryPeriod
    {
        /// <summary>
        /// Dates travel as plain strings, so the caller chooses their format.
        /// </summary>
        [JsonPropertyName("start")]
        public required string Start { get; init; }

        [JsonPropertyName("end")]
        public required string End { get; init; }
    }

    private sealed record ProductPricesData
    {
        public List<ProductPriceDto> ListGoods { get; init; } = new();
    }

    private sealed record ProductPriceDto
    {
        public int NmId { get; init; }
        public string VendorCode { get; init; }
        public decimal Discount { get; init; }
        public decimal ClubDiscount { get; init; }
        public string CurrencyIsoCode4217 { get; init; }
        public bool EditableSizePrice { get; init; }
        public List<ProductSizePriceDto> Sizes { get; init; } = new();
    }

    private sealed record ProductSizePriceDto
    {
        public long SizeId { get; init; }
        public decimal Price { get; init; }
        public decimal DiscountedPrice { get; init; }
        public decimal ClubDiscountedPrice { get; init; }
    }

    private sealed record SalesFunnelHistoryDto
    {
        public SalesFunnelProductDto Product { get; init; } = new();
        public List<SalesFunnelDayDto> History { get; init; } = new();
        public string Currency { get; init; }
    }

    private sealed partial record SalesFunnelProductDto
    {
        public int NmId { get; init; }
        public string Title { get; init; }
        public string VendorCode { get; init; }
        public string BrandName { get; init; }
    }
}
