using System;
using System.Collections.Generic;

namespace SelmeBex.Services.Advertising;

/// <summary>
/// Часть истории рекламы: селектор (магазин, маркетплейс, период, кампании) и
/// полученные у маркетплейса данные.
/// </summary>
public sealed record AdvertisingHistoryChunk
{
    public required string StoreId { get; init; }

    public required SelmeBex.Domain.Marketplaces.MarketplaceKind Marketplace { get; init; }

    public required DateOnly From { get; init; }

    public required DateOnly To { get; init; }

    /// <summary>
    /// Record equality compares this list and the other lists by reference, so two chunks holding
    /// equal ids in separate list instances are not equal.
    /// </summary>
    public required IReadOnlyList<string> CampaignIds { get; init; }

    /// <summary>
    /// Not required: if left unset, this holds default(DateTimeOffset) and DataVersion stays 0.
    /// </summary>
    public DateTimeOffset CapturedAt { get; init; }

    /// <summary>
    /// Версия формата снимка этого вида данных.
    /// </summary>
    public int DataVersion { get; init; }

    public SelmeBex.Domain.Promotion.OzonAdvertisingReportKind OzonReportKind { get; init; }

    public decimal? OzonAllSkuBidPercent { get; init; }

    /// <summary>
    /// Lists that are not set in the initializer start empty, never null.
    /// </summary>
    public IReadOnlyList<SelmeBex.Domain.Promotion.OzonAdCampaignDay> OzonCampaignDays { get; init; } = [];

    public IReadOnlyList<SelmeBex.Domain.Promotion.PromotionKeywordDailyStatistic> WbKeywords { get; init; } = [];

    /// <summary>
    /// Отличает пустой список <see cref="WbKeywords"/> у кампании без запросов
    /// от набора запросов, который не был прочитан.
    /// </summary>
    public bool HasWbKeywords { get; init; }

    public IReadOnlyList<SelmeBex.Domain.Promotion.PromotionKeywordDailyStatistic> OzonQueries { get; init; } = [];

    public IReadOnlyList<SelmeBex.Domain.Promotion.PromotionCampaignStatistics> WbStatistics { get; init; } = [];

    public IReadOnlyList<SelmeBex.Domain.Promotion.PromotionExpense> WbExpenses { get; init; } = [];

    /// <summary>
    /// Чанк данных по товарам Ozon: статистика в разрезе товаров, которые продвигались.
    /// </summary>
    public IReadOnlyList<SelmeBex.Domain.Promotion.OzonAdProductStatistics> OzonProducts { get; init; } = [];
}
