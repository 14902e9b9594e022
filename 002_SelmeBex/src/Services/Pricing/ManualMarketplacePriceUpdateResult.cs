using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Services.Pricing;

/// <summary>Итог ручного обновления цен на маркетплейсе.</summary>
/// <param name="Marketplace">Выбранная площадка.</param>
/// <param name="RequestedPrice">Цена, отправленная API площадки.</param>
/// <param name="OperationId">Операция Ozon или отсутствует для точного ответа WB.</param>
public sealed record ManualMarketplacePriceUpdateResult(
    MarketplaceKind Marketplace,
    decimal RequestedPrice,
    long? OperationId = null);
