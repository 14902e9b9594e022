/*
 * Holds one store's raw marketplace analytics for a date range as an immutable record, with
 * Wb-prefixed and Ozon-prefixed collections, currency rates and a schema version stamp. Properties
 * marked JsonIgnore are skipped by System.Text.Json, so they carry values only in memory and come
 * back at their defaults after a JSON round trip.
 */
namespace SelmeBex.Domain.Marketplaces;

using System.Text.Json.Serialization;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Profitability;

public sealed record MarketplaceRawAnalyticsSnapshot
{
    public const int AdvertisingSchemaVersion = 2;
    public const int WarehouseOrdersSchemaVersion = 3;
    public const int WarehouseSalesSchemaVersion = 4;
    public const int OzonAccrualSchemaVersion = 6;
    /// <summary>
    /// The constants ascend 2, 3, 4, 6 and CurrentSchemaVersion aliases the last, so a newer
    /// version needs a new constant and this alias repointed.
    /// </summary>
    public const int CurrentSchemaVersion = OzonAccrualSchemaVersion;

    /// <summary>
    /// New instances are stamped 6 unless an initializer or a deserialized value sets another
    /// number.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public string StoreId { get; init; } = "";

    public string StoreName { get; init; } = "";

    public MarketplaceKind Marketplace { get; init; }

    public DateOnly From { get; init; }

    public DateOnly To { get; init; }

    public DateOnly SourceFrom { get; init; }

    public DateOnly SourceTo { get; init; }

    public IReadOnlyList<SalesFunnelProductHistory> WbSalesFunnel { get; init; } = [];

    public IReadOnlyList<RealizationRecord> WbFinanceRows { get; init; } = [];

    [JsonIgnore]
    public IReadOnlyList<PaidStorageRecord> WbPaidStorage { get; init; } = [];

    public IReadOnlyList<MarketplaceWarehouseOrderSnapshot> WbWarehouseOrders { get; init; } = [];

    public IReadOnlyList<MarketplaceWarehouseSaleSnapshot> WbWarehouseSales { get; init; } = [];

    /// <summary>
    /// Without an initializer this stays null rather than empty whenever it is not set, including
    /// after deserialization.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<MarketplaceTradingCoverage> WbTradingCoverage { get; init; }

    [JsonIgnore]
    public IReadOnlyList<MarketplaceHistoryPeriod> WbWarehouseOrderCoverage { get; init; } = [];

    public IReadOnlyList<MarketplaceAdvertisingExpenseSnapshot> WbAdvertisingExpenses { get; init; } = [];

    public IReadOnlyList<MarketplaceCurrencyRateSnapshot> CurrencyRates { get; init; } = [];

    public IReadOnlyList<OzonProfitabilityInput> OzonInputs { get; init; } = [];

    [JsonIgnore]
    public IReadOnlyList<MarketplaceHistoryPeriod> OzonAnalyticsCoverage { get; init; } = [];

    [JsonIgnore]
    public IReadOnlyList<MarketplaceHistoryPeriod> OzonFinanceCoverage { get; init; } = [];

    public IReadOnlyList<OzonPaidStorageRecord> OzonPaidStorage { get; init; } = [];

    public IReadOnlyList<string> OzonAnalyticsPayloads { get; init; } = [];

    public IReadOnlyList<string> OzonFinancePayloads { get; init; } = [];

    public string OzonAccrualTypesPayload { get; init; } = "";

    /// <summary>
    /// Nullable, so null stays distinct from false; being ignored, it is null after a JSON round
    /// trip.
    /// </summary>
    [JsonIgnore]
    public bool? SummaryOrdersComplete { get; init; }

    [JsonIgnore]
    public bool SummaryOrdersUseFinance { get; init; }

    /// <summary>
    /// Like WbTradingCoverage, null unless set explicitly.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<MarketplaceHistoryPeriod> OzonOrderCoverage { get; init; }

    /// <summary>
    /// Also without an initializer, so null unless set explicitly.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, IReadOnlyList<OperationalTradingDay>> WbSummaryTradingDays { get; init; }

    [JsonIgnore]
    public IReadOnlyList<MarketplaceWarehouseSaleSnapshot> WbSummarySales { get; init; } = [];
}
