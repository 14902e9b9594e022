namespace SelmeBex.ViewModels;

/// <summary>
/// Выбор магазина-скоупа страницы «Цены и мониторинг».
/// Пустой Id означает пункт «Все магазины».
/// </summary>
public sealed record WbSearchStoreOption(string Id, string Name, Domain.Marketplaces.MarketplaceKind Marketplace)
{
    /// <summary>
    /// Пункт «Все магазины» с Wildberries-площадкой.
    /// </summary>
    public static WbSearchStoreOption AllStores { get; } = new("", "Все магазины", Domain.Marketplaces.MarketplaceKind.Wildberries);

    /// <summary>Короткое название площадки.</summary>
    public string MarketplaceText => Marketplace switch
    {
        Domain.Marketplaces.MarketplaceKind.Wildberries => "Wildberries",
        Domain.Marketplaces.MarketplaceKind.Ozon => "Ozon",
        _ => Marketplace.ToString()
    };

    /// <summary>
    /// An empty Id is the only marker for "all stores". The Marketplace of AllStores never shows,
    /// because DisplayName omits it for that entry.
    /// </summary>
    public bool IsAllStores => Id.Length == 0;

    public string DisplayName => IsAllStores ? Name : $"{Name} · {MarketplaceText}";
}
