using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.Promotion;

namespace SelmeBex.Services.Advertising;

/// <summary>
/// Готовый к выводу набор локальных данных рекламы за период: кампании, затраты,
/// статистика, ключевые фразы и агрегат прибыльности.
/// </summary>
public sealed record WbAdvertisingDatabaseSnapshot
{
    /// <summary>
    /// From and To are required; whether local data spans them is reported by
    /// CoversRequestedPeriod.
    /// </summary>
    public required string StoreId { get; init; }
    public required DateOnly From { get; init; }
    public required DateOnly To { get; init; }
    /// <summary>
    /// Покрывают ли локальные данные запрошенный период целиком.
    /// </summary>
    public bool CoversRequestedPeriod { get; init; }
    /// <summary>
    /// Кампании, у которых статистика этого периода полная.
    /// </summary>
    public IReadOnlySet<long> CampaignsWithCompleteStatistics { get; init; }
    /// <summary>Техническое обновление БД; null, если оно неизвестно.</summary>
    public DateTimeOffset? RefreshedAt { get; init; }
    /// <summary>
    /// Defaults to true, so only an explicit false marks the period as lacking statistics.
    /// </summary>
    public bool HasStatisticsForPeriod { get; init; } = true;
    /// <summary>
    /// Collections default to empty, so a snapshot built without them can be enumerated without
    /// null checks.
    /// </summary>
    public IReadOnlyList<PromotionCampaign> Campaigns { get; init; } =
        Array.Empty<PromotionCampaign>();
    public IReadOnlyList<PromotionExpense> Expenses { get; init; } =
        Array.Empty<PromotionExpense>();
    public IReadOnlyList<PromotionCampaignStatistics> Statistics { get; init; } =
        Array.Empty<PromotionCampaignStatistics>();
    /// <summary>
    /// Required with no default, unlike the collections, so every snapshot carries a profitability
    /// aggregate.
    /// </summary>
    public required ProfitabilityReport Profitability { get; init; }
    /// <summary>
    /// Keyed by campaign id.
    /// </summary>
    public IReadOnlyDictionary<long, IReadOnlyList<PromotionKeywordStatistic>>
        KeywordStatisticsByCampaign
    { get; init; } = new Dictionary<long, IReadOnlyList<PromotionKeywordStatistic>>();
    public IReadOnlyList<PromotionKeywordDailyStatistic> KeywordDailyStatistics { get; init; }
        = Array.Empty<PromotionKeywordDailyStatistic>();
    public bool KeywordPeriodWasLimited { get; init; }
    public string KeywordError { get; init; } = "";
    /// <summary>
    /// Остаток по nmID.
    /// </summary>
    public IReadOnlyDictionary<long, int> StockUnitsByNmId { get; init; } =
        new Dictionary<long, int>();
    /// <summary>Воронка карточки WB по nmID.</summary>
    public IReadOnlyDictionary<long, AdvertisingCardFunnel> CardFunnelByNmId { get; init; } =
        new Dictionary<long, AdvertisingCardFunnel>();
}
