/*
 * Holds one product found by a marketplace search as a record and exposes ready-made display text
 * and a selection flag for UI binding. The positional parameters carry the product data, and the
 * computed properties format that data for display. Only IsSelected can change, and it raises
 * PropertyChanged when it does.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.ViewModels;

/// <summary>
/// Одна карточка из выдачи поиска WB или Ozon или строка понятной ссылки ЛК Ozon.
/// Используется как единая настройка мониторинга независимо от маркетплейса.
/// </summary>
public sealed record WbSearchProductOption(
    string StoreId,
    MarketplaceKind Marketplace,
    long NmId,
    string Name,
    string ImageUrl,
    string VendorCode,
    string StoreName = "",
    int SizeCount = 0,
    IReadOnlyList<string>? SearchArticles = null
) : INotifyPropertyChanged
{
    private bool _isSelected;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string MarketplaceText =>
        Marketplace switch
        {
            MarketplaceKind.Wildberries => "Wildberries",
            MarketplaceKind.Ozon => "Ozon",
            _ => Marketplace.ToString()
        };

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Assigning the same value returns early, so no change notification fires when nothing
            // changed.
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    /// <summary>
    /// A null SearchArticles becomes an empty list, so consumers never receive null.
    /// </summary>
    public IReadOnlyList<string> Articles => SearchArticles ?? [];

    /// <summary>
    /// A single size counts as no size choice. Only two or more sizes set this flag.
    /// </summary>
    public bool HasSizes => SizeCount > 1;

    public string SizesText => $"{SizeCount} {PriceMonitoringSizeRow.SizeWord(SizeCount)}";

    public string IdentityText
    {
        get
        {
            var supplierArticle = VendorCode.Trim();
            // For an Ozon item with several sizes, the product id is left out and only the
            // supplier article is shown, or empty text if there is none. Example: a WB item with
            // NmId 123 and VendorCode " AB " gives "Артикул WB: 123 · Артикул поставщика: AB".
            if (Marketplace == MarketplaceKind.Ozon && HasSizes)
                return string.IsNullOrWhiteSpace(supplierArticle)
                    ? ""
                    : $"Артикул поставщика: {supplierArticle}";

            var productIdLabel = Marketplace == MarketplaceKind.Ozon
                ? $"SKU Ozon: {NmId}"
                : $"Артикул WB: {NmId}";

            return string.IsNullOrWhiteSpace(supplierArticle)
                ? productIdLabel
                : $"{productIdLabel} · Артикул поставщика: {supplierArticle}";
        }
    }

    public bool IsWildberries => Marketplace == MarketplaceKind.Wildberries;

    public bool IsOzon => Marketplace == MarketplaceKind.Ozon;

    /// <summary>
    /// A whitespace-only store name falls back to the marketplace text.
    /// </summary>
    public string StoreDisplayName =>
        StoreName.Trim().Length > 0 ? StoreName.Trim() : MarketplaceText;

    /// <summary>
    /// An empty or whitespace image URL falls back to an image bundled with the app.
    /// </summary>
    public string ImageDisplayUrl =>
        !string.IsNullOrWhiteSpace(ImageUrl)
            ? ImageUrl
            : "ms-appx:///Assets/Square44x44Logo.scale-200.png";
}
