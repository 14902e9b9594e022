using Microsoft.UI;
using Microsoft.UI.Xaml.Media;

namespace SelmeBex.ViewModels;

/// <summary>
/// A store choice on the supply pages. An empty StoreId is the "all stores" entry.
/// </summary>
public sealed record SupplyStoreOption(string StoreId, string Name, bool IsOzon)
{
    public static SupplyStoreOption AllStores { get; } = new("", "Все магазины", false);

    public bool IsAllStores => StoreId.Length == 0;
    public string DisplayName => Name;
    public string MarketplaceBadge => IsAllStores ? "" : IsOzon ? "Ozon" : "WB";

    /// <summary>
    /// Built on each read, so the record can be made and compared without the UI thread.
    /// </summary>
    public Brush MarketplaceBrush => new SolidColorBrush(IsAllStores
        ? Colors.Transparent
        : IsOzon ? ColorHelper.FromArgb(255, 0, 91, 255) : ColorHelper.FromArgb(255, 203, 17, 171));

    public override string ToString() => DisplayName;
}
