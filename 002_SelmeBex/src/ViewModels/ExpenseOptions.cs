/*
 * Defines two bindable option items, one for a store and one for an article. Each holds values
 * fixed at construction and a selection flag that raises PropertyChanged only on a real change.
 * The article item also derives its display text and a visibility from its strings. It offers
 * store and search-text checks for filtering a list.
 */
using System;
using System.ComponentModel;
using Microsoft.UI.Xaml;

namespace SelmeBex.ViewModels;

public sealed class ExpenseStoreOption(string storeId, string name, string marketplace) : INotifyPropertyChanged
{
    private bool _isSelected;

    public string StoreId { get; } = storeId;
    public string Name { get; } = name;
    public string Marketplace { get; } = marketplace;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Returning on an equal value keeps bound views from getting redundant change
            // notifications.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class ExpenseArticleOption(
    string vendorCode,
    string title,
    string productIds = "",
    string photoUrl = "",
    string storeId = "",
    string storeName = "",
    string marketplace = "") : INotifyPropertyChanged
{
    private bool _isSelected;

    public string VendorCode { get; } = vendorCode;
    public string Title { get; } = title;
    public string PhotoUrl { get; } = photoUrl;
    public string ProductIds { get; } = productIds;
    public string StoreId { get; } = storeId;
    public string StoreName { get; } = storeName;
    public string Marketplace { get; } = marketplace;
    /// <summary>
    /// The marketplace label is hidden when the marketplace string is empty.
    /// </summary>
    public Visibility MarketplaceVisibility
        => Marketplace.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    public string DisplayName => Title.Length > 0 ? Title : VendorCode;
    /// <summary>
    /// With Title "Mug", VendorCode "A1" and ProductIds "77" this gives "A1 · 77". With an empty
    /// Title the vendor code is already shown as DisplayName, so only "77" appears, or nothing if
    /// ProductIds is empty too.
    /// </summary>
    public string CodesText => Title.Length > 0
        ? (ProductIds.Length > 0 ? $"{VendorCode} · {ProductIds}" : VendorCode)
        : ProductIds;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    /// <summary>
    /// An empty filter, or an article with no store id, matches every store. Otherwise the ids are
    /// compared ignoring case.
    /// </summary>
    public bool BelongsTo(string storeId)
        => storeId.Length == 0 || StoreId.Length == 0 || string.Equals(StoreId, storeId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An empty search matches everything. Otherwise a case-insensitive substring hit in any of the
    /// three fields is enough.
    /// </summary>
    public bool Matches(string search)
        => search.Length == 0
            || VendorCode.Contains(search, StringComparison.CurrentCultureIgnoreCase)
            || ProductIds.Contains(search, StringComparison.CurrentCultureIgnoreCase)
            || Title.Contains(search, StringComparison.CurrentCultureIgnoreCase);

    public event PropertyChangedEventHandler? PropertyChanged;
}
