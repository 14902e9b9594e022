using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Analytics;

/// <summary>
/// Торговый контекст сводки WB: сырая история аналитики и снимок обновления API.
/// </summary>
internal sealed record WbSummaryTradingContext(
    MarketplaceRawAnalyticsSnapshot History,
    WbApiRefreshSnapshot Source);
