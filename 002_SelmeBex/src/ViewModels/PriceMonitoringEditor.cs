/*
 * Holds the editing state for setting up a keyword price monitor: a chosen store, a product picked
 * from a filtered catalog, and a search keyword. SetStores fills the store list and then reselects
 * the previous store or the first entry. A real store change clears the catalog, the product and
 * the search text, so SetProductCatalog has to supply products again afterwards.
 * RebuildProductOptions filters the private catalog into ProductOptions by the search text, and
 * each change raises PropertyChanged for the derived display properties. BuildTarget turns the
 * current selection into a validated monitoring target.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Pricing;
using SelmeBex.Services.Catalog;

namespace SelmeBex.ViewModels;

public sealed class PriceMonitoringEditor : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Full deduplicated and sorted catalog; ProductOptions only ever holds the subset that matches
    /// ProductSearch.
    /// </summary>
    private readonly List<WbSearchProductOption> _catalog = [];
    private WbSearchStoreOption? _selectedStore;
    private string _keyword = "";
    private WbSearchProductOption? _selectedProduct;
    private string _productSearch = "";

    public ObservableCollection<WbSearchStoreOption> StoreOptions { get; } = [];
    public ObservableCollection<WbSearchProductOption> ProductOptions { get; } = [];

    public WbSearchStoreOption? SelectedStore
    {
        get => _selectedStore;
        set
        {
            if (!SetField(ref _selectedStore, value)) return;
            // The old catalog belongs to the previous store, so the product, the catalog and the
            // search are reset before the filter is rebuilt over the now empty list.
            ResetSelectedProduct();
            _catalog.Clear();
            // Assigns the field directly so the filter is rebuilt once, below, instead of also
            // through the ProductSearch setter.
            _productSearch = "";
            OnPropertyChanged(nameof(ProductSearch));
            RebuildProductOptions();
            OnPropertyChanged(nameof(StoreId));
            OnPropertyChanged(nameof(IsAllStoresSelected));
            NotifyValidationChanged();
        }
    }

    public string StoreId => SelectedStore?.Id ?? "";

    /// <summary>
    /// With no store selected this is true, so HandlesStore accepts every store id until a specific
    /// store is chosen.
    /// </summary>
    public bool IsAllStoresSelected => SelectedStore?.IsAllStores ?? true;

    public bool HandlesStore(string storeId)
    {
        return IsAllStoresSelected || storeId == StoreId;
    }

    public WbSearchProductOption? SelectedProduct
    {
        get => _selectedProduct;
        set
        {
            // A null assignment is ignored while the selected product is filtered out of
            // ProductOptions, so narrowing the search keeps the selection; null still clears it
            // when the product is visible.
            if (value is null && _selectedProduct is not null && !ProductOptions.Contains(_selectedProduct))
                return;
            if (SetField(ref _selectedProduct, value)) NotifySelectedProductChanged();
        }
    }

    public string ProductSearch
    {
        get => _productSearch;
        set { if (SetField(ref _productSearch, value ?? "")) RebuildProductOptions(); }
    }

    public string Keyword
    {
        get => _keyword;
        set { if (SetField(ref _keyword, value ?? "")) NotifyValidationChanged(); }
    }

    public string RegionName => WbSearchRegionCatalog.Moscow.Name;
    public bool IsProductSelected => SelectedProduct is not null;
    public string SelectedProductImageUrl => SelectedProduct?.ImageDisplayUrl ?? "ms-appx:///Assets/Square44x44Logo.scale-200.png";
    public string SelectedProductName => SelectedProduct?.Name ?? "";
    public string SelectedProductDetailsText => SelectedProduct is null ? "" : $"{SelectedProduct.IdentityText} · Магазин «{SelectedProduct.StoreDisplayName}»";
    public string KeywordPlaceholderText => "Например, женские джинсы";
    public bool HasNoProductMatches => _catalog.Count > 0 && ProductOptions.Count == 0;
    public bool HasStores => StoreOptions.Count > 0;
    public bool IsCatalogEmpty => HasStores && _catalog.Count == 0;
    public bool IsProductListEmpty => !HasStores || IsCatalogEmpty || HasNoProductMatches;

    public string ProductListPlaceholderText => HasStores
        ? IsCatalogEmpty
            ? "Товары ещё не загружены. Они появятся здесь после загрузки данных с маркетплейса."
            : HasNoProductMatches
                ? "По запросу ничего не найдено"
                : ""
        : "Сначала добавьте магазин Wildberries или Ozon.";

    public string ProductCatalogStatusText => HasStores
        ? _catalog.Count == 0
            ? "Каталог ещё загружается"
            : string.IsNullOrWhiteSpace(ProductSearch)
                ? $"Товаров в каталоге: {_catalog.Count}"
                : $"Найдено: {ProductOptions.Count} из {_catalog.Count}"
        : "Магазины не добавлены";

    /// <summary>
    /// The keyword must have at least two characters after trimming: " a " fails, "ab" and "a b"
    /// pass.
    /// </summary>
    public bool CanSubmit => SelectedProduct is not null && Keyword.Trim().Length >= 2;

    public void SetStores(IReadOnlyCollection<StoreProfile> stores)
    {
        var selectedId = SelectedStore?.Id;
        var previousCount = StoreOptions.Count;
        StoreOptions.Clear();
        // Only Wildberries and Ozon stores are offered, sorted by name, with the all-stores entry
        // placed first whenever at least one such store exists.
        var realStores = stores
            .Where(store => store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon)
            .OrderBy(store => store.Name)
            .ToArray();
        if (realStores.Length > 0)
            StoreOptions.Add(WbSearchStoreOption.AllStores);
        foreach (var store in realStores)
            StoreOptions.Add(new WbSearchStoreOption(store.Id, store.Name, store.Marketplace));
        if (previousCount != StoreOptions.Count)
            OnPropertyChanged(nameof(HasStores));
        // Reselects the previous store by id, otherwise the first entry, or null for an empty
        // list; if the result differs by Equals, the setter clears the catalog and product.
        SelectedStore = StoreOptions.FirstOrDefault(store => store.Id == selectedId)
            ?? StoreOptions.FirstOrDefault();
    }

    public void SetProductCatalog(IReadOnlyList<MarketplaceCatalogProduct> products)
    {
        var selected = _selectedProduct;
        // Store names come from the current StoreOptions, so stores should be set before the
        // catalog; an unknown store id gets an empty name.
        var storeNames = StoreOptions
            .Where(option => !option.IsAllStores)
            .ToDictionary(option => option.Id, option => option.Name, StringComparer.Ordinal);
        _catalog.Clear();
        // Products without a usable numeric id are dropped, duplicates by store and id keep their
        // first occurrence, and the rest are sorted by name, then store name.
        foreach (var item in products
                     .Select(product => BuildOption(product, storeNames.GetValueOrDefault(product.StoreId, "")))
                     .Where(option => option is not null)
                     .Cast<WbSearchProductOption>()
                     .GroupBy(option => (option.StoreId, option.NmId))
                     .Select(group => group.First())
                     .OrderBy(option => option.Name, StringComparer.CurrentCultureIgnoreCase)
                     .ThenBy(option => option.StoreName, StringComparer.CurrentCultureIgnoreCase))
            _catalog.Add(item);
        // The catalog now holds new option objects, so the previous selection is found again by id
        // and store; if it is gone, the selection becomes null without passing through the
        // setter's guard.
        _selectedProduct = selected is null
            ? null
            : _catalog.FirstOrDefault(option => option.NmId == selected.NmId && option.StoreId == selected.StoreId);
        RebuildProductOptions();
        NotifySelectedProductChanged();
    }

    private static WbSearchProductOption? BuildOption(MarketplaceCatalogProduct product, string storeName)
    {
        var articles = CollectArticles(product);
        long id;
        // For Ozon the first positive numeric variant id wins over the product id, e.g. variant
        // ids "", "abc", "123" give 123; other marketplaces use the product id only.
        if (product.Marketplace == MarketplaceKind.Ozon)
        {
            if (!TryFirstNumeric(product.Variants.Select(variant => variant.Id), out id)
                && !product.TryGetNumericProductId(out id))
                return null;
        }
        else if (!product.TryGetNumericProductId(out id))
        {
            return null;
        }

        return new WbSearchProductOption(
            product.StoreId,
            product.Marketplace,
            id,
            string.IsNullOrWhiteSpace(product.Name) ? product.DisplayName : product.Name.Trim(),
            product.ImageUrl,
            product.VendorCode,
            storeName,
            product.Variants.Count,
            articles);
    }

    /// <summary>
    /// Gathers every code a user might type (product id, vendor codes, variant ids, barcodes),
    /// trims them, drops empty ones and removes case-insensitive duplicates for Matches.
    /// </summary>
    private static IReadOnlyList<string> CollectArticles(MarketplaceCatalogProduct product)
    {
        var values = new List<string> { product.ProductId, product.VendorCode };
        foreach (var variant in product.Variants)
        {
            values.Add(variant.Id);
            values.Add(variant.VendorCode);
            values.AddRange(variant.Barcodes);
        }
        return values.Select(article => article.Trim())
            .Where(article => article.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static bool TryFirstNumeric(IEnumerable<string> values, out long value)
    {
        // NumberStyles.None rejects signs, spaces and separators, so " 42" and "-5" fail, and zero
        // is skipped as not positive.
        foreach (var raw in values)
            if (long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value > 0)
                return true;
        value = 0;
        return false;
    }

    public PriceMonitorTarget BuildTarget()
    {
        if (SelectedProduct is null) throw new InvalidOperationException("Выберите товар.");
        // The region is always the fixed Moscow entry, matching RegionName shown in the editor.
        var region = WbSearchRegionCatalog.Moscow;
        return PriceMonitoringPolicy.Validate(new PriceMonitorTarget
        {
            StoreId = SelectedProduct.StoreId,
            Marketplace = SelectedProduct.Marketplace,
            Mode = PriceMonitoringMode.Keyword,
            ProductId = SelectedProduct.NmId,
            ProductName = SelectedProduct.Name,
            ProductImageUrl = SelectedProduct.ImageUrl,
            Keyword = Keyword,
            RegionName = region.Name,
            Destination = region.Destination
        });
    }

    /// <summary>
    /// Clears only the product, keyword and search text; the selected store and loaded catalog
    /// stay.
    /// </summary>
    public void ClearDetails()
    {
        ResetSelectedProduct();
        Keyword = "";
        ProductSearch = "";
    }

    private void ResetSelectedProduct()
    {
        if (_selectedProduct is null) return;
        _selectedProduct = null;
        NotifySelectedProductChanged();
    }

    private void RebuildProductOptions()
    {
        // Each space-separated term must match on its own, so "джинсы 123" needs both a name hit
        // and an id or article hit.
        var terms = ProductSearch.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        ProductOptions.Clear();
        foreach (var option in _catalog.Where(option => Matches(option, terms)))
            ProductOptions.Add(option);
        // Clearing ProductOptions can make a bound list drop its selection, so SelectedProduct is
        // raised again when the product is still visible.
        if (_selectedProduct is not null && ProductOptions.Contains(_selectedProduct))
            OnPropertyChanged(nameof(SelectedProduct));
        OnPropertyChanged(nameof(ProductCatalogStatusText));
        OnPropertyChanged(nameof(HasNoProductMatches));
        OnPropertyChanged(nameof(IsCatalogEmpty));
        OnPropertyChanged(nameof(IsProductListEmpty));
        OnPropertyChanged(nameof(ProductListPlaceholderText));
        OnPropertyChanged(nameof(HasStores));
    }

    private static bool Matches(WbSearchProductOption option, string[] terms)
    {
        if (terms.Length == 0) return true;
        // The numeric id is compared as plain digits; names, vendor codes and articles ignore case
        // under the current culture.
        var productId = option.NmId.ToString(CultureInfo.InvariantCulture);
        return terms.All(term => option.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase)
            || option.VendorCode.Contains(term, StringComparison.CurrentCultureIgnoreCase)
            || productId.Contains(term, StringComparison.Ordinal)
            || option.Articles.Any(article => article.Contains(term, StringComparison.CurrentCultureIgnoreCase)));
    }

    private void NotifySelectedProductChanged()
    {
        // Each catalog option's IsSelected flag mirrors the selection by reference, including
        // options hidden by the filter.
        foreach (var option in _catalog)
            option.IsSelected = ReferenceEquals(option, _selectedProduct);
        OnPropertyChanged(nameof(SelectedProduct));
        OnPropertyChanged(nameof(IsProductSelected));
        OnPropertyChanged(nameof(SelectedProductImageUrl));
        OnPropertyChanged(nameof(SelectedProductName));
        OnPropertyChanged(nameof(SelectedProductDetailsText));
        NotifyValidationChanged();
    }

    private void NotifyValidationChanged()
    {
        OnPropertyChanged(nameof(CanSubmit));
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns false without raising an event when the value is equal under the default
        // comparer, so callers skip their follow-up work.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
