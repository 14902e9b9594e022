namespace SelmeBex.Domain.Marketplaces;

/// <summary>Маркетплейс кабинета; числовые значения хранятся в базе и совпадают с индексом в настройках.</summary>
public enum MarketplaceKind
{
    Wildberries = 0,
    Ozon = 1,
    YandexMarket = 2
}
