/*
 * Holds one store's data from a single refresh: product cards, prices, warehouse and seller
 * stocks, orders, sales, funnel analytics, finance, paid storage and advertising campaigns,
 * membership, expenses and statistics. Alongside the rows, each source can carry its own optional
 * date range and refresh time. Its members are init-only, so it is filled once in an object
 * initializer, and a with-expression copies list references rather than their contents.
 */
using SelmeBex.Domain.Integrations;
using SelmeBex.Domain.SupplyExcel;
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.Promotion;

namespace SelmeBex.Services;

public sealed record WbApiRefreshSnapshot
{
    /// <summary>
    /// StoreId is the only member marked required, so it is the only one an initializer must set.
    /// </summary>
    public required string StoreId { get; init; }

    /// <summary>
    /// Lists without an initializer, such as this one, are null when omitted, while
    /// AdvertisingMembershipHistory and AdvertisingStatisticsCoverage default to empty lists.
    /// </summary>
    public IReadOnlyList<SupplyProductCard> Products { get; init; }

    public IReadOnlyList<ProductPriceInfo> Prices { get; init; }

    public IReadOnlyList<SupplyStockRecord> Stocks { get; init; }

    // Остатки со складов продавца. Отдельно хранится признак полной загрузки остатков.
    public IReadOnlyList<SupplyStockRecord> SellerStocks { get; init; }
    /// <summary>
    /// Defaults to false when it is not set.
    /// </summary>
    public bool SellerStocksComplete { get; init; }

    public IReadOnlyList<SupplyOrderRecord> Orders { get; init; }
    public IReadOnlyList<SupplySaleRecord> Sales { get; init; }
    public IReadOnlyList<SalesFunnelProductHistory> SalesAnalytics { get; init; }
    public IReadOnlyList<RealizationRecord> Finance { get; init; }
    public IReadOnlyList<PaidStorageRecord> PaidStorage { get; init; }

    // Рекламные кампании и расходы.
    public IReadOnlyList<PromotionCampaign> AdvertisingCampaigns { get; init; }

    public IReadOnlyList<WbCampaignMembershipSnapshot> AdvertisingMembershipHistory { get; init; } = [];
    public IReadOnlyList<PromotionExpense> AdvertisingExpenses { get; init; }
    public IReadOnlyList<PromotionCampaignStatistics> AdvertisingStatistics { get; init; }

    public IReadOnlyList<PromotionKeywordDailyStatistic> AdvertisingKeywordDailyStatistics { get; init; }
    public string AdvertisingKeywordError { get; init; } = "";

    // Период каждого источника хранится отдельно, чтобы расчёт не принял
    // загруженные строки за полную историю.
    public DateOnly? FinanceFrom { get; init; }
    /// <summary>
    /// A null bound means no period was recorded for that source.
    /// </summary>
    public DateOnly? FinanceTo { get; init; }
    public DateOnly? SalesAnalyticsFrom { get; init; }
    public DateOnly? SalesAnalyticsTo { get; init; }
    public DateOnly? PaidStorageFrom { get; init; }
    public DateOnly? PaidStorageTo { get; init; }
    public DateOnly? AdvertisingFrom { get; init; }
    public DateOnly? AdvertisingTo { get; init; }
    public IReadOnlyList<AdvertisingHistoryCoverage> AdvertisingStatisticsCoverage { get; init; } = [];

    public DateOnly? AdvertisingHistoryFrom { get; init; }
    public DateOnly? AdvertisingHistoryTo { get; init; }
    public DateOnly? AdvertisingKeywordFrom { get; init; }
    public DateOnly? AdvertisingKeywordTo { get; init; }
    /// <summary>
    /// This flag sits beside AdvertisingKeywordFrom and AdvertisingKeywordTo and defaults to false.
    /// </summary>
    public bool AdvertisingKeywordPeriodWasLimited { get; init; }

    // Время, когда каждый источник обновлён.
    public IReadOnlyDictionary<WbApiDataSource, DateTimeOffset> RefreshedAt { get; init; }
        = new Dictionary<WbApiDataSource, DateTimeOffset>();
}
