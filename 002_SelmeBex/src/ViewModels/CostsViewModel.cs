/*
 * A view model for a costs screen with three modes: per-product unit costs, costs for each
 * accepted supply, and external expenses. ReloadAsync comes first. It restores table layouts,
 * parses the saved cost and expense text from the user preferences into editable collections,
 * builds product rows from the cached catalog of each store, and then loads supplies. A
 * marketplace and store filter decides which catalog is visible. Saved costs for products outside
 * the filter are kept aside in _hiddenUnitCosts, so saving writes them back with the visible rows.
 * Supply costs live in SupplyUnitCosts; for Ozon they are also averaged per SKU onto the matching
 * product sizes. Saving and workbook import rebuild semicolon-separated text, validate it by
 * parsing it again, and write it to the preferences.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.Supplies;
using SelmeBex.Domain.Tables;
using SelmeBex.Services;
using SelmeBex.Services.Catalog;
using SelmeBex.Services.Profitability;
using SelmeBex.Services.Supplies;
using SelmeBex.Services.Tables;
using SelmeBex.ViewModels.DataTable;
using Microsoft.UI.Xaml;

namespace SelmeBex.ViewModels;

/// <summary>
/// Edits unit costs, supply costs and external expenses and saves them to the user preferences.
/// </summary>
public sealed class CostsViewModel : INotifyPropertyChanged
{
    private const string ReservedField = "";

    private readonly UserPreferencesService _preferencesService;
    private readonly MarketplaceProductCatalogService _catalogService;
    private readonly SupplyWorkbookService _workbookService;
    private readonly SimpleXlsxTableReader _workbookReader;
    private readonly SupplyAcceptanceService _supplyService;
    private readonly OzonSupplyAcceptanceSource _ozonSupplySource;
    private readonly TableLayoutService _tableLayoutService;
    /// <summary>
    /// Catalog of each store, keyed by store id with ordinal comparison. Only non-empty lists are
    /// stored (see RememberCatalog), and ReloadCoreAsync clears it. The filtered catalog, the
    /// outside-filter catalog, the Ozon SKU set and the article picker all read from it.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<MarketplaceCatalogProduct>> _catalogByStore = new(StringComparer.Ordinal);
    private bool _isSaving;
    private bool _isLoadingProducts;
    /// <summary>
    /// Marketplace filter position: 0 means all, 1 Wildberries, 2 Ozon. The setter clamps any other
    /// value into this range.
    /// </summary>
    private int _marketplaceFilterIndex;
    private MarketplaceStoreFilterOption? _selectedStoreFilter;
    /// <summary>
    /// Report rows from the last reload, kept so RebuildProductRows can rebuild product rows after
    /// a filter change without asking the caller again.
    /// </summary>
    private IReadOnlyCollection<ProfitabilityResultRow>? _loadedReportItems;
    /// <summary>
    /// Every parsed unit cost entry from the last reload, supply entries included. BuildProductRows
    /// splits it again on each filter change.
    /// </summary>
    private IReadOnlyCollection<UnitCostEntry> _loadedUnitCosts = [];
    private string _status = "Затраты ещё не загружены.";

    /// <summary>
    /// Costs of stores outside the current filter, kept aside so the full
    /// saved text is written back unchanged.
    /// </summary>
    private IReadOnlyList<UnitCostEntry> _hiddenUnitCosts = [];

    /// <summary>
    /// Only stores the services. Nothing is loaded until ReloadAsync runs, so every collection
    /// starts empty.
    /// </summary>
    public CostsViewModel(
        UserPreferencesService preferencesService,
        MarketplaceProductCatalogService catalogService,
        TableLayoutService tableLayoutService,
        SupplyWorkbookService workbookService,
        SimpleXlsxTableReader workbookReader,
        SupplyAcceptanceService supplyService,
        OzonSupplyAcceptanceSource ozonSupplySource)
    {
        _preferencesService = preferencesService;
        _catalogService = catalogService;
        _tableLayoutService = tableLayoutService;
        _workbookService = workbookService;
        _workbookReader = workbookReader;
        _supplyService = supplyService;
        _ozonSupplySource = ozonSupplySource;
    }

    /// <summary>
    /// Editable per-card cost rows keyed by NmID.
    /// </summary>
    public ObservableCollection<UnitCostEditorRow> AverageUnitCosts { get; } = [];

    /// <summary>
    /// Effective products across visible stores.
    /// </summary>
    public ObservableCollection<UnitCostProductRow> BarcodeProducts { get; } = [];

    /// <summary>
    /// Per-supply cost rows, identified by supply number.
    /// </summary>
    public ObservableCollection<UnitCostEditorRow> SupplyUnitCosts { get; } = [];

    /// <summary>
    /// Editable rows for one-time and monthly external expenses.
    /// </summary>
    public ObservableCollection<ExternalExpenseEditorRow> ExternalExpenses { get; } = [];

    /// <summary>
    /// Stores available for narrowing the product catalog.
    /// </summary>
    public ObservableCollection<MarketplaceStoreFilterOption> StoreFilters { get; } = [];

    /// <summary>
    /// Full option list of the article picker. ExpenseArticleOptions is the part of it that passes
    /// the search text and the store filter, so options hidden by the search keep their selection.
    /// </summary>
    private readonly List<ExpenseArticleOption> _articleOptions = [];
    /// <summary>
    /// Full option list of the store picker, mirrored into ExpenseStoreOptions.
    /// </summary>
    private readonly List<ExpenseStoreOption> _storeOptions = [];
    /// <summary>
    /// Expense whose articles are being picked. It is null while the picker is closed, and
    /// ApplyArticleSelection then does nothing.
    /// </summary>
    private ExternalExpenseEditorRow? _editedExpense;
    private string _expenseArticleSearch = "";

    /// <summary>
    /// Article filter over the selected store's catalog.
    /// </summary>
    public string ExpenseArticleSearch
    {
        get => _expenseArticleSearch;
        set
        {
            // Null is turned into an empty string, so RefreshArticleOptions can trim the search
            // without a null check.
            if (SetField(ref _expenseArticleSearch, value ?? ""))
            {
                RefreshArticleOptions();
            }
        }
    }

    /// <summary>
    /// Catalog by article, filtered by the search text.
    /// </summary>
    public ObservableCollection<ExpenseArticleOption> ExpenseArticleOptions { get; } = [];

    /// <summary>
    /// Store filter of the article picker. RefreshArticleStoreFilters resets it to the "all stores"
    /// entry each time the picker opens.
    /// </summary>
    private MarketplaceStoreFilterOption? _expenseArticleStoreFilter;

    /// <summary>
    /// Store filters for the article picker.
    /// </summary>
    public ObservableCollection<MarketplaceStoreFilterOption> ExpenseArticleStoreFilters { get; } = [];

    /// <summary>
    /// Store whose catalog is offered.
    /// </summary>
    public MarketplaceStoreFilterOption? ExpenseArticleStoreFilter
    {
        get => _expenseArticleStoreFilter;
        set
        {
            if (SetField(ref _expenseArticleStoreFilter, value))
            {
                RefreshArticleOptions();
            }
        }
    }

    /// <summary>
    /// Selection summary for the article picker.
    /// </summary>
    public string ExpenseArticleSummary
    {
        get
        {
            // An empty full list means no catalog or product row offered any article.
            if (_articleOptions.Count == 0)
            {
                return "Каталог пуст: выберите магазин на вкладке себестоимости";
            }
            // Counts selections over the full list, not only the options visible after the search.
            var selected = _articleOptions.Count(option => option.IsSelected);
            // A self-buyout expense needs exactly one article, so its summary asks for a single
            // product instead of describing a split.
            if (_editedExpense?.IsSelfBuyout == true)
            {
                return selected == 0
                    ? "Выберите один товар WB или Ozon для самовыкупа"
                    : "Выбран товар для самовыкупа";
            }
            // For ordinary expenses, no selection means the expense is shared across all goods, as
            // the text says.
            return selected == 0
                ? "Выбраны все товары: расход разделится между ними по выручке"
                : $"Выбрано товаров: {selected}";
        }
    }

    /// <summary>
    /// Read from the full list on demand, so hidden options with a selection also count.
    /// </summary>
    public bool HasArticleSelection => _articleOptions.Any(option => option.IsSelected);

    /// <summary>
    /// Opens the article picker and restores the expense's existing selection.
    ///
    /// Articles that are no longer found in the catalog are kept so they
    /// survive editing.
    /// </summary>
    public void BeginArticleSelection(ExternalExpenseEditorRow row)
    {
        // Throws on null before any state changes. The field is set first, so the option handlers
        // attached below can see whether the expense is a self-buyout.
        _editedExpense = row ?? throw new ArgumentNullException(nameof(row));
        // The saved codes of the expense, compared without case under the current culture, so
        // "a-1" preselects an option coded "A-1".
        var selected = new HashSet<string>(row.VendorCodes, StringComparer.CurrentCultureIgnoreCase);
        // The list is rebuilt from scratch on every opening.
        _articleOptions.Clear();
        // Also resets the picker's store filter to "all stores".
        RefreshArticleStoreFilters(row.IsSelfBuyout);

        // Used only to look up a readable store name for each option.
        var catalogStores = StoreCatalogService.GetStores();
        // Codes already offered. Later passes use it so that codes found only in product rows or
        // only on the expense are not added twice.
        var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        // Groups every cached catalog, regardless of the screen's store filter, by store and
        // trimmed vendor code, and skips blank codes. Self-buyout expenses see only Wildberries
        // and Ozon products. Example: two sizes of "A-1" in store S become one option, while "A-1"
        // in stores S and T becomes two options with different store names.
        foreach (var group in _catalogByStore.Values
            .SelectMany(products => products)
            .Where(product => product.VendorCode.Trim().Length > 0)
            .Where(product => !row.IsSelfBuyout
                || product.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon)
            .GroupBy(product => (product.StoreId, code: product.VendorCode.Trim())))
        {
            // Only the code is recorded in seen, not the store, so a code offered by any store
            // blocks the fallback passes below.
            var code = group.Key.code;
            seen.Add(code);
            var store = catalogStores.FirstOrDefault(item => string.Equals(
                item.Id, group.Key.StoreId, StringComparison.OrdinalIgnoreCase));
            // Option fields come from the group: the first non-blank name, the distinct non-blank
            // product ids joined with commas, the first local photo, the store id and name, and a
            // badge from the marketplace of the first product.
            _articleOptions.Add(new ExpenseArticleOption(
                code,
                group.Select(product => product.Name).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? "",
                string.Join(", ", group
                    .Select(product => product.ProductId.Trim())
                    .Where(id => id.Length > 0)
                    .Distinct(StringComparer.Ordinal)),
                group.Select(product => LocalPhoto(product.ImageUrl)).FirstOrDefault(photo => photo.Length > 0) ?? "",
                group.Key.StoreId,
                store?.Name ?? "",
                MarketplaceBadge(group.First().Marketplace))
            {
                // Preselection matches by code only, so a saved code marks the option of every
                // store that has it. The self-buyout step below narrows this to one.
                IsSelected = selected.Contains(code)
            });
        }
        // Second pass over the visible product rows. It adds codes that no cached catalog has,
        // such as products known only from a report or from saved costs. These options have no
        // store name or badge.
        foreach (var row_ in BarcodeProducts.Where(product => product.VendorCode.Trim().Length > 0
            && (!row.IsSelfBuyout
                || product.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon)
            && !seen.Contains(product.VendorCode.Trim())))
        {
            var code = row_.VendorCode.Trim();
            // Guards against two product rows with the same code. The Where above only checks
            // codes from earlier passes.
            if (seen.Add(code))
            {
                _articleOptions.Add(new ExpenseArticleOption(
                    code,
                    row_.Title,
                    row_.NmIdText,
                    LocalPhoto(row_.PhotoUrl),
                    row_.StoreId,
                    "",
                    "")
                {
                    IsSelected = selected.Contains(code)
                });
            }
        }
        // Third pass: saved codes found nowhere become "not in catalog" options, always
        // preselected. seen.Add inside Where drops repeats. A store id is attached only when the
        // expense has exactly one store.
        foreach (var code in row.VendorCodes.Where(code => seen.Add(code)))
        {
            _articleOptions.Add(new ExpenseArticleOption(code, "нет в каталоге", "", "", row.StoreIds.Count == 1
                ? row.StoreIds[0]
                : "", "", "")
            {
                IsSelected = true
            });
        }
        // Sorts by display name, then by store name, both ignoring case, so options of the same
        // product from different stores end up next to each other.
        _articleOptions.Sort((left, right) =>
        {
            var name = string.Compare(left.DisplayName, right.DisplayName, StringComparison.CurrentCultureIgnoreCase);
            return name == 0
                ? string.Compare(left.StoreName, right.StoreName, StringComparison.CurrentCultureIgnoreCase)
                : name;
        });
        // A self-buyout keeps one selection: the first selected option in sorted order whose store
        // is among the expense's stores (any store when it has none); every other option is
        // cleared. Example: "A-1" is selected in stores S and T and the expense store is T, so
        // only the T option stays selected.
        if (row.IsSelfBuyout)
        {
            var keep = _articleOptions.FirstOrDefault(option => option.IsSelected
                && (row.StoreIds.Count == 0
                    || row.StoreIds.Contains(option.StoreId, StringComparer.OrdinalIgnoreCase)));
            foreach (var option in _articleOptions.Where(option => option != keep))
            {
                option.IsSelected = false;
            }
        }
        // Handlers are attached only after preselection and trimming, so building the list neither
        // triggers the single-selection rule nor refreshes the summary once per option.
        foreach (var option in _articleOptions)
        {
            option.PropertyChanged += ArticleOption_PropertyChanged;
        }
        // The search is reset through the field, and the change is announced by hand, because the
        // setter would refresh the options before the list was complete.
        _expenseArticleSearch = "";
        OnPropertyChanged(nameof(ExpenseArticleSearch));
        // Applies the empty search and the reset store filter, and notifies the summary.
        RefreshArticleOptions();
    }

    /// <summary>
    /// Short label for the option. Marketplaces other than the two named get an empty badge.
    /// </summary>
    private static string MarketplaceBadge(MarketplaceKind marketplace) => marketplace switch
    {
        MarketplaceKind.Wildberries => "WB",
        MarketplaceKind.Ozon => "Ozon",
        _ => "",
    };

    private static string LocalPhoto(string photoUrl)
    {
        // Only absolute file URIs are kept, so the picker shows only locally stored images. An
        // http address, a relative path or an unparsable string gives an empty string.
        return Uri.TryCreate(photoUrl?.Trim() ?? "", UriKind.Absolute, out var uri) && uri.IsFile
            ? uri.AbsoluteUri
            : "";
    }

    /// <summary>
    /// Writes the chosen articles back, deduplicated.
    ///
    /// Nothing selected means the expense applies to all goods.
    /// </summary>
    public void ApplyArticleSelection()
    {
        // Does nothing when the picker is not open, for example after EndArticleSelection has
        // already run.
        if (_editedExpense is null)
        {
            return;
        }
        // A snapshot of the selection taken before the expense is changed.
        var selected = _articleOptions.Where(option => option.IsSelected).ToArray();
        // True only when one article is chosen and both the code and the store match the expense's
        // single saved code and store, ignoring case. It must be computed before VendorCodes is
        // overwritten below, because it compares against the old values.
        var storeUnchanged = selected.Length == 1
            && _editedExpense.VendorCodes.Count == 1
            && _editedExpense.StoreIds.Count == 1
            && string.Equals(_editedExpense.VendorCodes[0], selected[0].VendorCode, StringComparison.OrdinalIgnoreCase)
            && string.Equals(_editedExpense.StoreIds[0], selected[0].StoreId, StringComparison.OrdinalIgnoreCase);
        // Codes are deduplicated ignoring case, so one code chosen in two stores is stored once.
        // An empty array means the expense applies to all goods.
        _editedExpense.VendorCodes = selected
            .Select(option => option.VendorCode)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        // For a self-buyout, the expense's store follows the chosen article. "Not in catalog"
        // options of an expense with several stores carry no store id, and they leave the stores
        // unchanged.
        if (_editedExpense.IsSelfBuyout && selected.Length == 1 && selected[0].StoreId.Length > 0)
        {
            ApplyStores(_editedExpense, [selected[0].StoreId]);
            // For a Wildberries self-buyout, a different product or store clears the SRID and the
            // amount, so values entered for the previous product are not carried over to another
            // one.
            if (_editedExpense.IsWbSelfBuyout && !storeUnchanged)
            {
                _editedExpense.WbSelfBuyoutSrid = "";
                _editedExpense.Amount = 0;
            }
        }
        // Pushes the rows to the table again so the new article and store captions show.
        ExternalTable.SetRows(ExternalExpenses, ExternalRowPrefix);
        // Detaches the option handlers and marks the picker closed.
        EndArticleSelection();
    }

    /// <summary>
    /// Closes catalog without changing the row.
    /// </summary>
    public void EndArticleSelection()
    {
        // After detaching, option changes made after closing no longer touch the summary or apply
        // the single-selection rule.
        foreach (var option in _articleOptions)
        {
            option.PropertyChanged -= ArticleOption_PropertyChanged;
        }
        _editedExpense = null;
    }

    /// <summary>
    /// Deselects every article.
    /// </summary>
    public void ClearArticleSelection()
    {
        // Each change raises the option handler while the picker is open, so the summary updates
        // as options are cleared.
        foreach (var option in _articleOptions)
        {
            option.IsSelected = false;
        }
    }

    // ── stores ──────────────────────────────────────────────────

    private ExternalExpenseEditorRow? _editedExpenseStores;

    /// <summary>
    /// Stores offered by the store picker.
    /// </summary>
    public ObservableCollection<ExpenseStoreOption> ExpenseStoreOptions { get; } = [];

    /// <summary>
    /// Selection summary for the store picker.
    /// </summary>
    public string ExpenseStoreSummary
    {
        get
        {
            // No stores at all gives a separate message instead of "all stores".
            if (_storeOptions.Count == 0)
            {
                return "Магазины не подключены";
            }
            // No selection means the expense is split across all stores, as the text says.
            var selected = _storeOptions.Count(option => option.IsSelected);
            return selected == 0
                ? "Выбраны все магазины: расход разделится между ними по выручке"
                : $"Выбрано магазинов: {selected}";
        }
    }

    /// <summary>
    /// Computed on each read from the full store option list.
    /// </summary>
    public bool HasStoreSelection => _storeOptions.Any(option => option.IsSelected);

    /// <summary>
    /// Opens the store picker for the given expense.
    /// </summary>
    public void BeginStoreSelection(ExternalExpenseEditorRow row)
    {
        // Throws on null before touching the option list.
        _editedExpenseStores = row ?? throw new ArgumentNullException(nameof(row));
        // Store ids compare ignoring case, matching how ApplyStores resolves names.
        var selected = new HashSet<string>(row.StoreIds, StringComparer.OrdinalIgnoreCase);
        // Handlers of the previous options are removed before the list is dropped, so old options
        // cannot raise summary updates afterwards.
        foreach (var option in _storeOptions)
        {
            option.PropertyChanged -= StoreOption_PropertyChanged;
        }
        _storeOptions.Clear();
        // Offers every store from the store catalog, not only the stores in the screen's filter.
        // Self-buyout expenses see only Wildberries and Ozon stores.
        foreach (var store in StoreCatalogService.GetStores().Where(store => !row.IsSelfBuyout
            || store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon))
        {
            _storeOptions.Add(new ExpenseStoreOption(store.Id, store.Name, store.MarketplaceText)
            {
                IsSelected = selected.Contains(store.Id),
            });
        }
        foreach (var option in _storeOptions)
        {
            option.PropertyChanged += StoreOption_PropertyChanged;
        }
        // Unlike the article picker, there is no search, so the bound collection is simply a copy
        // of the full list.
        Replace(ExpenseStoreOptions, _storeOptions);
        OnPropertyChanged(nameof(ExpenseStoreSummary));
    }

    /// <summary>
    /// Writes the chosen stores back; none selected clears the field.
    /// </summary>
    public void ApplyStoreSelection()
    {
        // Does nothing when the store picker is not open.
        if (_editedExpenseStores is null)
        {
            return;
        }
        // A self-buyout keeps only the first selected store. An empty result clears the stores and
        // gives the caption "all stores".
        ApplyStores(_editedExpenseStores, _storeOptions
            .Where(option => option.IsSelected)
            .Select(option => option.StoreId)
            .Take(_editedExpenseStores.IsSelfBuyout ? 1 : int.MaxValue)
            .ToArray());
        // Pushes the rows again so the new store caption shows in the table.
        ExternalTable.SetRows(ExternalExpenses, ExternalRowPrefix);
        EndStoreSelection();
    }

    /// <summary>
    /// Closes the store picker without changing the expense.
    /// </summary>
    public void EndStoreSelection()
    {
        foreach (var option in _storeOptions)
        {
            option.PropertyChanged -= StoreOption_PropertyChanged;
        }
        _editedExpenseStores = null;
    }

    /// <summary>
    /// Deselects every store; none selected means all stores.
    /// </summary>
    public void ClearStoreSelection()
    {
        foreach (var option in _storeOptions)
        {
            option.IsSelected = false;
        }
    }

    /// <summary>
    /// Sets the expense's stores together with their display caption.
    /// </summary>
    internal void ApplyStores(ExternalExpenseEditorRow row, IReadOnlyList<string> storeIds)
    {
        // The store catalog is read once per call and used for both the flag and the names.
        var stores = StoreCatalogService.GetStores();
        // True only when exactly one store is set and it is a Wildberries store. Several stores,
        // an unknown id or no store give false.
        row.IsWildberriesStore = storeIds.Count == 1 && stores.Any(store =>
            store.Id == storeIds[0] && store.Marketplace == MarketplaceKind.Wildberries);
        // Each id is resolved to a store name ignoring case. An unknown id is shown shortened. The
        // index in Select keeps each name paired with its id.
        var names = storeIds
            .Select(id => stores.FirstOrDefault(store => string.Equals(store.Id, id, StringComparison.OrdinalIgnoreCase)))
            .Select((store, index) => store?.Name ?? ShortStoreId(storeIds[index]))
            .ToArray();
        // Caption: none gives "all stores", one gives its name, and more give the first name plus
        // a count. Example: ids of stores A, B and C give "A и ещё 2".
        row.SetStores(storeIds, names.Length switch
        {
            0 => "Все магазины",
            1 => names[0],
            _ => $"{names[0]} и ещё {names.Length - 1}",
        });
    }

    private static string ShortStoreId(string storeId)
    {
        // Ids of up to eight characters are shown whole. A twelve-character id is shown as its
        // first eight characters followed by an ellipsis.
        return storeId.Length > 8 ? storeId[..8] + "…" : storeId;
    }

    /// <summary>
    /// Only selection changes matter. Other option properties do not change the summary.
    /// </summary>
    private void StoreOption_PropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(ExpenseStoreOption.IsSelected))
        {
            OnPropertyChanged(nameof(ExpenseStoreSummary));
        }
    }

    /// <summary>
    /// Replaces the collection's contents.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        // Clears and adds one item at a time, so bindings see one reset followed by one add
        // notification per item.
        target.Clear();
        foreach (var item in items)
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// Reacts only to selection changes.
    /// </summary>
    private void ArticleOption_PropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(ExpenseArticleOption.IsSelected))
        {
            // For a self-buyout, checking one option clears every other option. Clearing an option
            // raises this handler again with a false value, which skips this branch, so the chain
            // stops after one level.
            if (_editedExpense?.IsSelfBuyout == true
                && sender is ExpenseArticleOption selected
                && selected.IsSelected)
            {
                foreach (var option in _articleOptions.Where(option => option != selected && option.IsSelected))
                {
                    option.IsSelected = false;
                }
            }
            // The summary is updated for every selection change, including the ones made by the
            // rule above.
            OnPropertyChanged(nameof(ExpenseArticleSummary));
        }
    }

    private void RefreshArticleOptions()
    {
        // The search is trimmed, so surrounding spaces do not hide matches.
        var search = _expenseArticleSearch.Trim();
        // An empty store id comes from the "all stores" entry or from a missing filter. How it is
        // treated is decided by option.BelongsTo.
        var storeId = _expenseArticleStoreFilter?.StoreId ?? "";
        ExpenseArticleOptions.Clear();
        // Rebuilds the visible list from the full list in its sorted order. Selections live on the
        // options themselves, so filtering never changes them.
        foreach (var option in _articleOptions.Where(option => option.Matches(search) && option.BelongsTo(storeId)))
        {
            ExpenseArticleOptions.Add(option);
        }
        OnPropertyChanged(nameof(ExpenseArticleSummary));
    }

    private void RefreshArticleStoreFilters(bool selfBuyout)
    {
        // The first entry, with an empty id, stands for "all stores" and is the one chosen on
        // every opening.
        var filters = new List<MarketplaceStoreFilterOption>
        {
            new("", "Все магазины"),
        };
        // Only Wildberries and Ozon stores are offered, sorted by marketplace and then by name,
        // and each label includes the marketplace.
        filters.AddRange(StoreCatalogService.GetStores()
            .Where(store => store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon)
            .Where(store => !selfBuyout
                || store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon)
            .OrderBy(store => store.Marketplace)
            .ThenBy(store => store.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(store => new MarketplaceStoreFilterOption(store.Id, $"{store.Name} · {store.MarketplaceText}")));
        Replace(ExpenseArticleStoreFilters, filters);
        // The field is set directly, so the setter's refresh does not run on a half-built option
        // list. BeginArticleSelection refreshes at its end.
        _expenseArticleStoreFilter = ExpenseArticleStoreFilters[0];
        OnPropertyChanged(nameof(ExpenseArticleStoreFilter));
    }

    // ── supplies ──────────────────────────────────────────────

    private const string SupplyListRowPrefix = "supply";
    /// <summary>
    /// Row-key prefixes passed to CostsTableSection.SetRows, one per table.
    /// </summary>
    private const string SupplyGoodRowPrefix = "supply_good";
    /// <summary>
    /// Supply whose goods are shown. Null means the supply list is shown. Set only through
    /// OpenedSupply.
    /// </summary>
    private SupplyListEditorRow? _openedSupply;
    /// <summary>
    /// Store resolved when the supply was opened. It decides SupplyMarketplace and the marketplace
    /// used when goods are rebuilt.
    /// </summary>
    private StoreProfile? _openedSupplyStore;
    /// <summary>
    /// Set during LoadSuppliesAsync. A second call made meanwhile empties the list instead of
    /// loading again.
    /// </summary>
    private bool _isLoadingSupplies;

    /// <summary>
    /// Ozon acceptance data across the stores. It starts empty and is reset to empty when loading
    /// fails. It feeds the Ozon goods counts and the average-cost calculation.
    /// </summary>
    private OzonSupplyAcceptanceIndex _ozonSupplyIndex = OzonSupplyAcceptanceIndex.Empty;

    // stores already synced once, so a store with nothing stored is not fetched on every load
    private readonly HashSet<string> _syncedSupplyStores = new(StringComparer.Ordinal);
    /// <summary>
    /// Stores from the last supply load. The hint, tooltip and empty-state texts depend on the
    /// marketplaces present here.
    /// </summary>
    private IReadOnlyList<StoreProfile> _supplyStores = [];

    /// <summary>
    /// One row per supply of the filtered stores, ordered newest first by ReplaceSupplyList.
    /// </summary>
    public ObservableCollection<SupplyListEditorRow> SupplyList { get; } = [];

    /// <summary>
    /// Raised when the visible table changes.
    /// </summary>
    public event EventHandler? ModeChanged;

    /// <summary>
    /// Raised only after PersistAsync has written the preferences.
    /// </summary>
    public event EventHandler? Saved;

    /// <summary>
    /// Goods of the opened supply.
    /// </summary>
    public ObservableCollection<SupplyGoodEditorRow> SupplyGoods { get; } = [];

    /// <summary>
    /// Each section is created with its columns and a layout key. Its saved layout is restored once
    /// by EnsureTableLayoutsAsync.
    /// </summary>
    public CostsTableSection SupplyListTable { get; } = new(
        CostsTableColumns.SupplyList,
        "costs.supply_list");

    public CostsTableSection ProductTable { get; } = new(CostsTableColumns.Products, "costs.products");

    public CostsTableSection SupplyTable { get; } = new(
        CostsTableColumns.Supplies,
        "costs.supplies");

    public CostsTableSection ExternalTable { get; } = new(
        CostsTableColumns.External,
        "costs.external");

    /// <summary>
    /// Opening or closing a supply swaps the supply table between the list and the goods, so every
    /// caption and visibility that depends on it is announced, and ModeChanged is raised.
    /// </summary>
    public SupplyListEditorRow? OpenedSupply
    {
        get => _openedSupply;
        private set
        {
            if (SetField(ref _openedSupply, value))
            {
                OnPropertyChanged(nameof(ActiveSection));
                OnPropertyChanged(nameof(ActiveTable));
                OnPropertyChanged(nameof(SearchText));
                OnPropertyChanged(nameof(SearchPlaceholderText));
                OnPropertyChanged(nameof(ColumnSettingsTitle));
                OnPropertyChanged(nameof(EmptyStateTitle));
                OnPropertyChanged(nameof(EmptyStateDescription));
                OnPropertyChanged(nameof(SupplyBackVisibility));
                OnPropertyChanged(nameof(SupplyRefreshVisibility));
                OnPropertyChanged(nameof(ImportVisibility));
                OnPropertyChanged(nameof(OpenedSupplyCaption));
                ModeChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Shown only in supplies mode while a supply is open.
    /// </summary>
    public Visibility SupplyBackVisibility => ModeIndex != SuppliesMode || OpenedSupply is null
        ? Visibility.Collapsed
        : Visibility.Visible;

    /// <summary>
    /// Shown only in supplies mode while the list is shown.
    /// </summary>
    public Visibility SupplyRefreshVisibility => ModeIndex != SuppliesMode || OpenedSupply is not null
        ? Visibility.Collapsed
        : Visibility.Visible;

    /// <summary>
    /// Collapsed in external mode and in the supply list. Shown for products and for an opened
    /// supply.
    /// </summary>
    public Visibility ImportVisibility => ModeIndex != ExternalMode && (ModeIndex != SuppliesMode || OpenedSupply is not null)
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// Empty when no supply is open, so the caption disappears from the layout.
    /// </summary>
    public string OpenedSupplyCaption => OpenedSupply is { } supply
        ? $"Поставка {supply.SupplyNumberText} · принята {supply.FactDateText}"
        : "";

    /// <summary>
    /// Marketplace of the opened supply, or of the filtered stores when they all share one.
    /// </summary>
    public MarketplaceKind? SupplyMarketplace
    {
        get
        {
            // An opened supply decides the marketplace.
            if (_openedSupplyStore is { } store)
            {
                return store.Marketplace;
            }
            // Without an open supply, a marketplace is reported only when the loaded stores all
            // belong to Wildberries or all belong to Ozon. Mixed stores or no stores give null.
            if (HasWbSupplyStores != HasOzonSupplyStores)
            {
                return HasOzonSupplyStores ? MarketplaceKind.Ozon : MarketplaceKind.Wildberries;
            }
            return null;
        }
    }

    /// <summary>
    /// Both checks read _supplyStores, so they change only when supplies are loaded or reloaded.
    /// </summary>
    private bool HasWbSupplyStores => _supplyStores.Any(store => store.Marketplace == MarketplaceKind.Wildberries);

    private bool HasOzonSupplyStores => _supplyStores.Any(store => store.Marketplace == MarketplaceKind.Ozon);

    public Visibility SupplyHintVisibility => ModeIndex != SuppliesMode ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The text is chosen by which marketplaces are present among the loaded supply stores. With
    /// neither, it asks for a Wildberries or Ozon store.
    /// </summary>
    public string SupplyHintText => (HasWbSupplyStores, HasOzonSupplyStores) switch
    {
        (true, true) => "Wildberries: цена поставки применяется к продажам именно этой поставки. Ozon: продажи с поставкой не связаны, поэтому цены поставок сводятся в одну среднюю по SKU.",
        (false, true) => "Ozon: продажи с поставкой не связаны, поэтому цены поставок сводятся в одну среднюю по SKU и применяются ко всем продажам.",
        (true, false) => "Wildberries: цена поставки применяется к продажам именно этой поставки — отчёт WB указывает её номер (giId).",
        _ => "Выберите магазин Wildberries или Ozon, чтобы увидеть принятые поставки.",
    };

    /// <summary>
    /// With no stores, the Wildberries text is used, since the last arm covers both the
    /// Wildberries-only case and the empty case.
    /// </summary>
    public string SupplyRefreshTooltip => (HasWbSupplyStores, HasOzonSupplyStores) switch
    {
        (true, true) => "Догрузить приёмки Wildberries и список FBO-приёмок Ozon",
        (false, true) => "Загрузить список FBO-приёмок Ozon и состав новых поставок",
        _ => "Догрузить приёмки Wildberries с даты последней поставки в базе",
    };

    public string SupplyEmptyStateDescription => (HasWbSupplyStores, HasOzonSupplyStores) switch
    {
        (true, true) => "Нажмите «Обновить поставки», чтобы загрузить приёмки WB и Ozon",
        (false, true) => "Нажмите «Обновить поставки», чтобы загрузить приёмки Ozon",
        (true, false) => "Нажмите «Обновить поставки», чтобы загрузить приёмки Wildberries",
        _ => "Выберите магазин Wildberries или Ozon, чтобы увидеть поставки",
    };

    /// <summary>
    /// Called whenever _supplyStores or the opened store changes, because these properties have no
    /// backing field that would raise notifications.
    /// </summary>
    private void NotifySupplyHints()
    {
        OnPropertyChanged(nameof(SupplyMarketplace));
        OnPropertyChanged(nameof(SupplyHintText));
        OnPropertyChanged(nameof(SupplyHintVisibility));
        OnPropertyChanged(nameof(SupplyRefreshTooltip));
        OnPropertyChanged(nameof(SupplyEmptyStateDescription));
        OnPropertyChanged(nameof(EmptyStateDescription));
    }

    /// <summary>
    /// Store and goods are cleared with the supply. This runs on every mode or filter change, so an
    /// opened supply never survives a change of the visible stores.
    /// </summary>
    public void CloseSupply()
    {
        OpenedSupply = null;
        _openedSupplyStore = null;
        SupplyGoods.Clear();
        NotifySupplyHints();
        RefreshTables();
    }

    /// <summary>
    /// Loads the stored supplies of the filtered stores; when nothing is
    /// stored yet, those stores are synced once.
    /// </summary>
    public async Task LoadSuppliesAsync()
    {
        // Stores are recorded and hints announced before the guard, so the texts follow the filter
        // even when nothing is loaded.
        var stores = FilteredStores(StoreCatalogService.GetStores());
        _supplyStores = stores;
        NotifySupplyHints();
        // While a load is running, or when no Wildberries or Ozon store passes the filter, the
        // list is emptied and nothing is read.
        if (_isLoadingSupplies || stores.Count == 0)
        {
            SupplyList.Clear();
            RefreshTables();
            return;
        }
        // Filled only in the first-sync case below. Because the sync runs after the try block, it
        // also runs after the flag has been reset.
        var needsFirstSync = new List<StoreProfile>();
        try
        {
            _isLoadingSupplies = true;
            var loaded = await LoadStoredSupplyListAsync(stores);
            ReplaceSupplyList(loaded);
            // A first sync happens only when every filtered store has nothing stored, and only for
            // stores not synced before in this view model. Example: store S has zero stored
            // supplies, so the first load syncs S; a later load finds S in _syncedSupplyStores and
            // only reads the store.
            if (loaded.All(pair => pair.Supplies.Count == 0))
            {
                needsFirstSync.AddRange(loaded
                    .Select(pair => pair.Store)
                    .Where(store => !_syncedSupplyStores.Contains(store.Id)));
            }
        }
        catch (Exception error)
        {
            // A read failure leaves needsFirstSync empty, so no sync follows a failed read.
            Status = $"Не удалось прочитать поставки: {error.Message}";
        }
        finally
        {
            _isLoadingSupplies = false;
        }
        // Syncing goes through RefreshSuppliesAsync, which uses IsLoadingProducts as its busy flag
        // and reloads the list when done.
        if (needsFirstSync.Count > 0)
        {
            await RefreshSuppliesAsync(needsFirstSync);
        }
    }

    /// <summary>
    /// Stores are read one after another, and each gives its stored supplies and the goods count
    /// per supply.
    /// </summary>
    private async Task<IReadOnlyList<StoreSupplies>> LoadStoredSupplyListAsync(IReadOnlyList<StoreProfile> stores)
    {
        var loaded = new List<StoreSupplies>(stores.Count);
        foreach (var store in stores)
        {
            loaded.Add(new StoreSupplies(
                store,
                await LoadStoredSuppliesAsync(store),
                await LoadSupplyGoodsCountsAsync(store)));
        }
        return loaded;
    }

    /// <summary>
    /// Ozon stores read from the Ozon source. Every other store goes to the Wildberries service;
    /// FilteredStores passes only these two marketplaces.
    /// </summary>
    private Task<IReadOnlyList<AcceptedSupply>> LoadStoredSuppliesAsync(StoreProfile store)
    {
        return store.Marketplace == MarketplaceKind.Ozon
            ? _ozonSupplySource.LoadStoredAsync(store.Id)
            : _supplyService.LoadStoredAsync(store.Id);
    }

    private async Task<IReadOnlyDictionary<long, int>> LoadSupplyGoodsCountsAsync(StoreProfile store)
    {
        if (store.Marketplace == MarketplaceKind.Ozon)
        {
            // Ozon counts come from the in-memory index. Its quantity keys are grouped by their
            // first item and counted, so the counts cover the whole index, not only this store.
            // Example: keys (100, 5), (100, 6) and (101, 5) give 100→2 and 101→1.
            return _ozonSupplyIndex.Quantities.Keys
                .GroupBy(key => key.Item1)
                .ToDictionary(group => group.Key, group => group.Count());
        }
        try
        {
            // Any failure gives an empty dictionary, so the list still shows and rows report zero
            // goods.
            return await _supplyService.LoadGoodsCountsAsync(store.Id);
        }
        catch
        {
            return new Dictionary<long, int>();
        }
    }

    /// <summary>
    /// Refreshes every visible marketplace store.
    /// </summary>
    public Task RefreshSuppliesAsync()
    {
        // Uses the current filter, the same way LoadSuppliesAsync does.
        return RefreshSuppliesAsync(FilteredStores(StoreCatalogService.GetStores()));
    }

    private async Task RefreshSuppliesAsync(IReadOnlyList<StoreProfile> stores)
    {
        // Nothing to sync. The status asks for a store instead.
        if (stores.Count == 0)
        {
            Status = "Выберите магазин, чтобы загрузить поставки.";
            return;
        }
        try
        {
            // The product loading flag doubles as the busy flag here, so saving is disabled while
            // supplies sync.
            IsLoadingProducts = true;
            // Stores are synced one after another. The first failure stops the remaining stores
            // and is shown in the status.
            foreach (var store in stores)
            {
                await SyncSupplyStoreAsync(store);
            }
            // A final reload so the list reflects every synced store together.
            await ReloadSupplyListAsync();
            Status = "";
        }
        catch (Exception error)
        {
            Status = $"Не удалось обновить поставки: {error.Message}";
        }
        finally
        {
            IsLoadingProducts = false;
        }
    }

    private async Task SyncSupplyStoreAsync(StoreProfile store)
    {
        // The store is marked before the fetch, so a failed sync is not repeated automatically by
        // LoadSuppliesAsync.
        _syncedSupplyStores.Add(store.Id);
        Status = $"Загружаю поставки {store.Name}…";
        // Progress<T> posts its callback to the synchronization context captured when it is
        // created, so status messages arrive on the thread that started the refresh.
        var progress = new Progress<string>(message => Status = message);
        if (store.Marketplace == MarketplaceKind.Ozon)
        {
            await RefreshOzonSuppliesAsync(store, progress);
        }
        else
        {
            await RefreshWbSuppliesAsync(store, progress);
        }
    }

    /// <summary>
    /// The supply list is reloaded right after the list sync so new supplies show while their
    /// contents are still being filled.
    /// </summary>
    private async Task RefreshWbSuppliesAsync(StoreProfile store, IProgress<string> progress)
    {
        await _supplyService.SyncListAsync(store, progress);
        await ReloadSupplyListAsync();
        // The list is reloaded again only when FillContentsAsync reports a positive count.
        if (await _supplyService.FillContentsAsync(store, 25, progress) > 0)
        {
            await ReloadSupplyListAsync();
        }
    }

    /// <summary>
    /// The Ozon refresh rebuilds the index over all stores, not just the filtered ones.
    /// </summary>
    private async Task RefreshOzonSuppliesAsync(StoreProfile store, IProgress<string> progress)
    {
        await _ozonSupplySource.RefreshAsync(store, progress);
        // The index must be loaded before the list reload, because Ozon goods counts are read from
        // it.
        await LoadOzonSupplyIndexAsync(StoreCatalogService.GetStores());
        await ReloadSupplyListAsync();
        // Product sizes get the recomputed Ozon averages right after new acceptance data arrives.
        ApplyOzonSupplyAverages();
    }

    /// <summary>
    /// Reads the filter again, so a reload after a filter change reflects the new stores.
    /// </summary>
    private async Task ReloadSupplyListAsync()
    {
        var stores = FilteredStores(StoreCatalogService.GetStores());
        _supplyStores = stores;
        NotifySupplyHints();
        ReplaceSupplyList(await LoadStoredSupplyListAsync(stores));
    }

    private string SupplyCountsText()
    {
        var wb = SupplyList.Count(row => !row.IsOzon);
        var ozon = SupplyList.Count(row => row.IsOzon);
        // Rows are split by IsOzon. When both kinds exist, both counts are shown, and with none
        // the text reads "Ozon: 0". Example: three Wildberries rows and no Ozon rows give "WB: 3".
        return wb > 0 && ozon > 0
            ? $"WB: {wb:N0} · Ozon: {ozon:N0}"
            : wb > 0
                ? $"WB: {wb:N0}"
                : $"Ozon: {ozon:N0}";
    }

    /// <summary>
    /// Opens a supply and shows its goods with their costs.
    /// </summary>
    public async Task OpenSupplyAsync(SupplyListEditorRow row)
    {
        // The store must be found before any loading, because the goods source depends on its
        // marketplace.
        var store = ResolveSupplyStore(row);
        if (store is null)
        {
            Status = $"Магазин поставки {row.SupplyNumberText} не найден.";
            return;
        }
        try
        {
            IsLoadingProducts = true;
            Status = $"Открываю поставку {row.SupplyNumberText}…";
            var progress = new Progress<string>(message => Status = message);
            // Ozon goods are read from the stored source by supply id. Wildberries goods go
            // through the service with the supply and the progress reporter.
            IReadOnlyList<AcceptedSupplyGood> goods = store.Marketplace == MarketplaceKind.Ozon
                ? await _ozonSupplySource.LoadGoodsAsync(store.Id, row.SupplyId)
                : await _supplyService.LoadGoodsAsync(store, row.Supply, progress);
            // Goods are built before OpenedSupply changes, so the goods table already has rows
            // when ModeChanged fires.
            BuildSupplyGoods(row, goods, store.Marketplace);
            // The store is set before the property, so the notifications that follow read the
            // store of this supply.
            _openedSupplyStore = store;
            OpenedSupply = row;
            NotifySupplyHints();
            RefreshTables();
            // The message about missing contents is shown only for an Ozon supply that came back
            // empty and is not marked as having goods. Otherwise the status is cleared.
            Status = goods.Count == 0 && store.Marketplace == MarketplaceKind.Ozon
                && !row.Supply.HasGoods
                    ? $"В поставке {row.SupplyNumberText} нет состава: Ozon отдаёт состав только за последние 500 дней."
                    : "";
        }
        catch (Exception error)
        {
            Status = $"Не удалось открыть поставку: {error.Message}";
        }
        finally
        {
            IsLoadingProducts = false;
        }
    }

    /// <summary>
    /// Rebinds the opened supply's goods to the current costs.
    /// </summary>
    internal void RebindOpenedSupply()
    {
        // Reuses the accepted goods behind the current editors and builds new editors, so cost
        // rows changed by an import show up without loading the supply again.
        var supply = OpenedSupply;
        if (supply is null || SupplyGoods.Count == 0)
        {
            return;
        }
        // The marketplace falls back to the supply row's own marketplace when no store was
        // recorded.
        BuildSupplyGoods(
            supply,
            SupplyGoods.Select(good => good.Good).ToArray(),
            _openedSupplyStore?.Marketplace ?? supply.Marketplace);
    }

    /// <summary>
    /// Rebuilds the supply list, newest supplies first.
    /// </summary>
    private void ReplaceSupplyList(IReadOnlyList<StoreSupplies> loaded)
    {
        // Clears the list before adding rows, so the table never shows supplies from a previous
        // filter.
        SupplyList.Clear();
        // Newest first by acceptance date, or by creation date when none, with undated supplies
        // last. Ties go by supply id, descending. Example: supply A has no acceptance date and was
        // created on day 5, and supply B was accepted on day 9, so B comes before A.
        foreach (var (store, supply, goodsCounts) in loaded
            .SelectMany(pair => pair.Supplies.Select(supply => (pair.Store, supply, pair.GoodsCounts)))
            .OrderByDescending(pair => pair.supply.FactDate ?? pair.supply.CreateDate ?? DateOnly.MinValue)
            .ThenByDescending(pair => pair.supply.SupplyId))
        {
            var row = new SupplyListEditorRow
            {
                Supply = supply,
                StoreId = store.Id,
                StoreName = store.Name,
                Marketplace = store.Marketplace,
            };
            // Priced count: cost rows for this supply with a positive cost. Total: the stored
            // goods count, or 0 when the supply has no entry.
            row.UpdateCostsSummary(CountPricedGoods(supply.SupplyId), goodsCounts.GetValueOrDefault(supply.SupplyId));
            SupplyList.Add(row);
        }
        RefreshTables();
    }

    /// <summary>
    /// Store to use for a supply row.
    /// </summary>
    /// <remarks>
    /// The per-store supply cache can only be loaded for the store it was
    /// stored under, so the store of the row itself is tried first, falling
    /// back to the current filter for rows loaded by an older version.
    /// </remarks>
    private StoreProfile? ResolveSupplyStore(SupplyListEditorRow row)
    {
        // The exact store id is tried first, with ordinal comparison.
        var stores = StoreCatalogService.GetStores();
        // Otherwise, the first filtered store of the same marketplace is used, as the remarks
        // above describe.
        return stores.FirstOrDefault(store => store.Id == row.StoreId)
            ?? FilteredStores(stores).FirstOrDefault(store => store.Marketplace == row.Marketplace);
    }

    private void BuildSupplyGoods(
        SupplyListEditorRow row,
        IReadOnlyList<AcceptedSupplyGood> goods,
        MarketplaceKind? marketplace)
    {
        // catalog lookup uses both identifiers: the loose line may carry only one of them
        var products = new Dictionary<string, MarketplaceCatalogProduct>(StringComparer.OrdinalIgnoreCase);
        // First wins: a later product with the same trimmed identifier, ignoring case, does not
        // replace the earlier one. Blank identifiers are skipped.
        void Add(string identifier, MarketplaceCatalogProduct product)
        {
            if (!string.IsNullOrWhiteSpace(identifier))
            {
                products.TryAdd(identifier.Trim(), product);
            }
        }
        // An empty identifier never matches. Lookups trim like Add does.
        MarketplaceCatalogProduct? Find(string identifier)
        {
            return identifier.Length > 0 && products.TryGetValue(identifier.Trim(), out var found)
                ? found
                : null;
        }
        // Indexes the filtered catalog by product id, platform id and every variant barcode, so a
        // good can be found by any of them.
        foreach (var product in FilteredCatalog())
        {
            Add(product.ProductId, product);
            Add(product.PlatformProductId, product);
            foreach (var variant in product.Variants)
            {
                foreach (var barcode in variant.Barcodes)
                {
                    Add(barcode, product);
                }
            }
        }
        // The old editors are dropped, and their CostChanged handlers go with them.
        SupplyGoods.Clear();
        foreach (var good in goods)
        {
            // The barcode is tried first, then the nmId written as a plain integer.
            var product = Find(good.Barcode) ?? Find(good.NmId.ToString("0", CultureInfo.InvariantCulture));
            // Display name: the catalog name, else the catalog vendor code, else the title from
            // the supply. WriteSupplyCost is passed in so the editor can create or remove its cost
            // row on its own.
            var editor = new SupplyGoodEditorRow(
                good,
                product is null
                    ? good.Title
                    : string.IsNullOrWhiteSpace(product.Name) ? product.VendorCode : product.Name,
                FindSupplyCost(good),
                WriteSupplyCost,
                product?.ImageUrl ?? "");
            // Each cost edit updates the priced count of the supply row. For Ozon supplies, it
            // also recomputes the per-SKU averages shown on product sizes.
            editor.CostChanged += (_, _) =>
            {
                UpdateSupplyCostsSummary(row);
                if (marketplace == MarketplaceKind.Ozon)
                {
                    ApplyOzonSupplyAverages();
                }
            };
            SupplyGoods.Add(editor);
        }
        // Sets the initial priced count once all editors exist.
        UpdateSupplyCostsSummary(row);
    }

    private void UpdateSupplyCostsSummary(SupplyListEditorRow row)
    {
        // Counts editors that report a cost against all editors of the opened supply.
        row.UpdateCostsSummary(SupplyGoods.Count(good => good.HasCost), SupplyGoods.Count);
    }

    private int CountPricedGoods(long supplyId)
    {
        // IsFinite guards the conversion. Convert.ToInt64 rounds fractional values to the nearest
        // integer before comparing. Only positive costs count as priced.
        return SupplyUnitCosts.Count(cost =>
            double.IsFinite(cost.SupplyId) && Convert.ToInt64(cost.SupplyId) == supplyId && cost.UnitCost > 0);
    }

    private UnitCostEditorRow? FindSupplyCost(AcceptedSupplyGood good)
    {
        // A cost row matches only when supply id, nmId and trimmed barcode all agree. The barcode
        // comparison is ordinal and case-sensitive, and the good's barcode is not trimmed.
        return SupplyUnitCosts.FirstOrDefault(cost =>
            double.IsFinite(cost.SupplyId) && Convert.ToInt64(cost.SupplyId) == good.SupplyId
            && double.IsFinite(cost.NmId) && Convert.ToInt64(cost.NmId) == good.NmId
            && string.Equals(cost.Barcode.Trim(), good.Barcode, StringComparison.Ordinal));
    }

    private UnitCostEditorRow? WriteSupplyCost(SupplyGoodEditorRow row, double marker)
    {
        var existing = FindSupplyCost(row.Good);
        // A negative marker removes the matching row, if any, and returns null.
        if (marker < 0)
        {
            if (existing is not null)
            {
                SupplyUnitCosts.Remove(existing);
            }
            return null;
        }
        // An existing row is reused, so repeated edits never create duplicates.
        if (existing is not null)
        {
            return existing;
        }
        // A new row copies the supply, card and barcode ids from the good, plus the editor's title
        // and the good's vendor code.
        var created = new UnitCostEditorRow
        {
            SupplyId = row.Good.SupplyId,
            NmId = row.Good.NmId,
            Barcode = row.Good.Barcode,
            Title = row.Title,
            VendorCode = row.Good.VendorCode,
        };
        SupplyUnitCosts.Add(created);
        return created;
    }

    // ── Ozon supply averages ──────────────────────────────────────

    private async Task LoadOzonSupplyIndexAsync(IReadOnlyList<StoreProfile> stores)
    {
        // Failure never propagates: the index falls back to empty and the status explains why, so
        // a reload continues without Ozon data.
        try
        {
            _ozonSupplyIndex = await _ozonSupplySource.LoadIndexAsync(stores);
        }
        catch (Exception error)
        {
            _ozonSupplyIndex = OzonSupplyAcceptanceIndex.Empty;
            Status = $"Приёмки Ozon не прочитаны: {error.Message}";
        }
    }

    /// <summary>
    /// Shows the average Ozon supply costs on the matching product sizes.
    /// </summary>
    internal void ApplyOzonSupplyAverages()
    {
        // The calculator returns separate purchase and fulfillment averages per SKU. Its inputs
        // are the Ozon cost lines, the accepted supply ids and the accepted quantities from the
        // index.
        var components = OzonSupplyAverageCostCalculator.CalculateComponents(
            OzonSupplyCostLines(),
            _ozonSupplyIndex.AcceptedSupplyIds,
            _ozonSupplyIndex.Quantities);
        var purchase = components.Purchase;
        var fulfillment = components.Fulfillment;
        // Merges both maps over the union of SKUs. The record is copied from the purchase average,
        // or from the fulfillment average when there is none; one of the two exists for every key,
        // hence the null-forgiving operator. Example: SKU 5 with purchase 100 and fulfillment 20
        // gives unit 100 and fulfillment 20; SKU 6 with only fulfillment 15 gives unit 0 and
        // fulfillment 15, with counts from the fulfillment average.
        var averages = purchase.Keys
            .Concat(fulfillment.Keys)
            .Distinct()
            .ToDictionary(sku => sku, sku =>
            {
                purchase.TryGetValue(sku, out var purchaseAverage);
                fulfillment.TryGetValue(sku, out var fulfillmentAverage);
                return (purchaseAverage ?? fulfillmentAverage)! with
                {
                    UnitCost = purchaseAverage?.UnitCost ?? decimal.Zero,
                    FulfillmentCost = fulfillmentAverage?.UnitCost,
                };
            });
        // Every size of every visible product is visited, so sizes whose SKU has no average lose
        // any previous one.
        foreach (var product in BarcodeProducts)
        {
            foreach (var size in product.Barcodes)
            {
                var average = FindAverage(size, averages);
                if (average is null)
                {
                    size.ClearSupplyAverage();
                    continue;
                }
                // A zero unit cost is passed as null, so a fulfillment-only average does not show
                // a purchase price.
                size.SetSupplyAverage(
                    average.UnitCost > decimal.Zero ? (double?)(double)average.UnitCost : null,
                    average.FulfillmentCost is { } fulfillmentCost ? (double?)(double)fulfillmentCost : null,
                    Caption(average));
            }
        }
    }

    private IEnumerable<OzonSupplyCostLine> OzonSupplyCostLines()
    {
        // Built once per call, from all cached Ozon catalogs.
        var ozonSkus = OzonCatalogSkus();
        foreach (var row in SupplyUnitCosts)
        {
            // Rows need a positive whole supply id and a positive whole SKU. Other rows are
            // ignored.
            if (TryId(row.SupplyId, out var supplyId)
                && TryId(row.NmId, out var sku)
                && IsOzonSupplyLine(row, supplyId, sku, ozonSkus))
            {
                // Non-positive or non-finite costs become zero through ToDecimal.
                yield return new OzonSupplyCostLine(supplyId, sku, ToDecimal(row.UnitCost), ToDecimal(row.FulfillmentCost));
            }
        }
    }

    private bool IsOzonSupplyLine(UnitCostEditorRow row, long supplyId, long sku, HashSet<long> ozonSkus)
    {
        // && binds tighter than ||. A row counts when its supply is in the Ozon index, or when its
        // SKU is an Ozon catalog SKU and its barcode is that SKU's text. Example: supply 900 is
        // not indexed, the nmId is 12345, the barcode is "12345" and 12345 is an Ozon variant id,
        // so the row counts.
        return _ozonSupplyIndex.SupplyIds.Contains(supplyId)
            || ozonSkus.Contains(sku)
                && string.Equals(row.Barcode.Trim(), sku.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }

    private HashSet<long> OzonCatalogSkus()
    {
        var skus = new HashSet<long>();
        void Add(string identifier)
        {
            if (TryParseSku(identifier, out var sku))
            {
                skus.Add(sku);
            }
        }
        // Collects the variant ids of Ozon products across every cached store. Non-numeric ids are
        // skipped by TryParseSku.
        foreach (var product in _catalogByStore.Values
            .SelectMany(products => products)
            .Where(product => product.Marketplace == MarketplaceKind.Ozon))
        {
            foreach (var variant in product.Variants)
            {
                Add(variant.Id);
            }
        }
        return skus;
    }

    private static OzonSupplyAverageCost? FindAverage(
        BarcodeUnitCostEditorRow size,
        IReadOnlyDictionary<long, OzonSupplyAverageCost> averages)
    {
        // Sizes are matched by their SupplySku. Sizes without a numeric SKU get no average.
        return TryParseSku(size.SupplySku, out var sku) ? averages.GetValueOrDefault(sku) : null;
    }

    private static string Caption(OzonSupplyAverageCost average)
    {
        // The caption names how many supplies were averaged.
        var text = $"средняя по {average.SupplyCount} {SupplyWord(average.SupplyCount)}";
        // Weighted averages also show the total quantity, with group separators.
        return average.IsWeighted ? $"{text} · {average.Quantity:N0} шт" : text;
    }

    private static string SupplyWord(int count)
    {
        // Picks the Russian word form after a count: counts ending in 1, except those ending in
        // 11, take the first form. Example: 21 gives "поставке", and 11 gives "поставкам".
        return count % 10 == 1 && count % 100 != 11 ? "поставке" : "поставкам";
    }

    private static double WholeRubles(decimal value)
    {
        // Rounds to whole units with halves away from zero. Example: 12.5 gives 13 and -12.5 gives
        // -13.
        return Math.Round((double)value, MidpointRounding.AwayFromZero);
    }

    private static bool TryId(double value, out long id)
    {
        id = 0;
        // Rejects NaN, infinities, zero, negatives and fractions, so only a positive whole number
        // becomes an id.
        if (!double.IsFinite(value) || value <= 0 || value != Math.Truncate(value))
        {
            return false;
        }
        id = Convert.ToInt64(value);
        return true;
    }

    private static bool TryParseSku(string? value, out long sku)
    {
        // NumberStyles.None rejects signs, inner spaces and separators once the value is trimmed.
        // Zero is rejected too.
        return long.TryParse((value ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out sku) && sku > 0;
    }

    private static decimal ToDecimal(double value)
    {
        // NaN, infinities, zero and negatives all become zero.
        return double.IsFinite(value) && value > 0 ? Convert.ToDecimal(value) : decimal.Zero;
    }

    // ── filters ──────────────────────────────────────

    public int MarketplaceFilterIndex
    {
        get => _marketplaceFilterIndex;
        set
        {
            // The value is clamped to 0–2. A change rebuilds the store list and keeps the selected
            // store if it is still offered, rebuilds product rows from loaded data, closes any
            // supply and starts a supply load without awaiting it.
            if (SetField(ref _marketplaceFilterIndex, Math.Clamp(value, 0, 2)))
            {
                RefreshStoreFilters(StoreCatalogService.GetStores());
                RebuildProductRows();
                CloseSupply();
                _ = LoadSuppliesAsync();
            }
        }
    }

    public MarketplaceStoreFilterOption? SelectedStoreFilter
    {
        get => _selectedStoreFilter;
        set
        {
            // The same chain as the marketplace filter, without rebuilding the store list.
            if (SetField(ref _selectedStoreFilter, value))
            {
                RebuildProductRows();
                CloseSupply();
                _ = LoadSuppliesAsync();
            }
        }
    }

    /// <summary>
    /// Catalog filters apply to products and supplies, not to external expenses.
    /// </summary>
    public Visibility CatalogFilterVisibility => ModeIndex != ExternalMode ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Marketplace chosen in the filter; null for all.
    /// </summary>
    private MarketplaceKind? SelectedMarketplace() => MarketplaceFilterIndex switch
    {
        1 => MarketplaceKind.Wildberries,
        2 => MarketplaceKind.Ozon,
        _ => null,
    };

    private IReadOnlyList<StoreProfile> FilteredStores(IReadOnlyList<StoreProfile> stores)
    {
        // Keeps Wildberries and Ozon stores, then applies the marketplace filter, then the store
        // filter. A blank selected store id keeps every store.
        return stores
            .Where(store => store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon)
            .Where(store => SelectedMarketplace() is { } marketplace
                ? store.Marketplace == marketplace
                : true)
            .Where(store => string.IsNullOrWhiteSpace(SelectedStoreFilter?.StoreId)
                || store.Id == SelectedStoreFilter.StoreId)
            .ToArray();
    }

    private void RefreshStoreFilters(IReadOnlyList<StoreProfile> stores)
    {
        // The previous selection is remembered by id, so it can survive a rebuild of the list.
        var selectedId = _selectedStoreFilter?.StoreId ?? "";
        var marketplace = SelectedMarketplace();
        // The list always starts with the "all stores" entry, whose id is empty.
        var filters = new List<MarketplaceStoreFilterOption> { new("", "Все магазины") };
        filters.AddRange(stores
            .Where(store => store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon)
            .Where(store => !marketplace.HasValue || store.Marketplace == marketplace)
            .OrderBy(store => store.Marketplace)
            .ThenBy(store => store.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(store => new MarketplaceStoreFilterOption(store.Id, store.Name)));
        // The bound collection is replaced only when SequenceEqual reports a difference, so an
        // unchanged list causes no reset in the UI.
        if (!StoreFilters.SequenceEqual(filters))
        {
            StoreFilters.Clear();
            foreach (var filter in filters)
            {
                StoreFilters.Add(filter);
            }
        }
        // The previous store stays selected if it is still offered; otherwise "all stores" is
        // chosen. The field is set directly, so the setter's rebuild and supply reload do not run;
        // callers rebuild on their own.
        _selectedStoreFilter = StoreFilters.FirstOrDefault(option => option.StoreId == selectedId) ?? StoreFilters.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedStoreFilter));
    }

    /// <summary>
    /// Catalog products of the stores inside the filter.
    /// </summary>
    private IReadOnlyList<MarketplaceCatalogProduct> FilteredCatalog() => CatalogByFilter(true);

    private IReadOnlyList<MarketplaceCatalogProduct> OtherStoresCatalog() => CatalogByFilter(false);

    private IReadOnlyList<MarketplaceCatalogProduct> CatalogByFilter(bool inFilter)
    {
        // Stores that pass the filter. Any cached store not among them, including one no longer in
        // the store catalog, counts as outside the filter.
        var allowed = FilteredStores(StoreCatalogService.GetStores())
            .Select(store => store.Id)
            .ToHashSet(StringComparer.Ordinal);
        return _catalogByStore
            .Where(pair => allowed.Contains(pair.Key) == inFilter)
            .SelectMany(pair => pair.Value)
            .ToArray();
    }

    /// <summary>
    /// Rebuilds the product rows from the loaded data without fetching anything.
    /// </summary>
    private void RebuildProductRows()
    {
        // Uses the costs and report rows kept from the last reload, with the catalog of the
        // current filter.
        BuildProductRows(_loadedUnitCosts, _loadedReportItems, FilteredCatalog());
        RefreshTables();
    }

    private void RememberCatalog(string storeId, IReadOnlyList<MarketplaceCatalogProduct> products)
    {
        // Empty lists are not stored, so a store with an empty cache stays absent, and
        // ReloadCoreAsync then fetches the catalog of the active store.
        if (products.Count > 0)
        {
            _catalogByStore[storeId] = products;
        }
    }

    public bool IsSaving
    {
        get => _isSaving;
        private set
        {
            // CanSave and IsBusy depend on both flags, so each flag announces them.
            if (SetField(ref _isSaving, value))
            {
                OnPropertyChanged(nameof(CanSave));
                OnPropertyChanged(nameof(IsBusy));
            }
        }
    }

    public bool IsLoadingProducts
    {
        get => _isLoadingProducts;
        private set
        {
            if (SetField(ref _isLoadingProducts, value))
            {
                OnPropertyChanged(nameof(CanSave));
                OnPropertyChanged(nameof(IsBusy));
            }
        }
    }

    /// <summary>
    /// Saving is allowed only when neither a save nor a catalog or supply load is running.
    /// </summary>
    public bool CanSave => !IsSaving && !IsLoadingProducts;
    public bool IsBusy => IsSaving || IsLoadingProducts;

    public string Status
    {
        get => _status;
        private set => SetField(ref _status, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Reloads saved costs, catalogs and supplies.
    /// </summary>
    public async Task ReloadAsync(IReadOnlyCollection<ProfitabilityResultRow>? reportItems = null)
    {
        // Layouts are restored only once per view model, before any rows are set.
        await EnsureTableLayoutsAsync();
        try
        {
            await ReloadCoreAsync(reportItems);
        }
        finally
        {
            // Runs even when loading throws, so the tables show whatever was cleared or built.
            RefreshTables();
        }
        // Supplies load after the filter and catalogs are ready, because they depend on both.
        await LoadSuppliesAsync();
    }

    private async Task ReloadCoreAsync(IReadOnlyCollection<ProfitabilityResultRow>? reportItems)
    {
        // Preferences are read before clearing, so a failing read leaves the current rows
        // untouched.
        var preferences = await _preferencesService.LoadAsync();
        // All editable collections are cleared before parsing. A FormatException later leaves them
        // empty or partly filled, and the status explains why.
        AverageUnitCosts.Clear();
        BarcodeProducts.Clear();
        SupplyUnitCosts.Clear();
        ExternalExpenses.Clear();
        try
        {
            var unitCosts = CsvDataParser.ParseUnitCosts(preferences.UnitCostsText);
            // Only supply entries become supply rows here. Card and size entries reach the screen
            // through BuildProductRows.
            foreach (var entry in unitCosts.Where(entry => entry.SupplyId.HasValue))
            {
                SupplyUnitCosts.Add(new UnitCostEditorRow
                {
                    SupplyId = entry.SupplyId!.Value,
                    NmId = entry.NmId,
                    Barcode = entry.Barcode,
                    UnitCost = Convert.ToDouble(entry.UnitCost),
                    FulfillmentCost = Convert.ToDouble(entry.FulfillmentCost),
                });
            }
            foreach (var expense in CsvDataParser.ParseExternalExpenses(preferences.ExternalExpensesText))
            {
                // The month is saved 1-based and edited as a 0-based index, so the conversion
                // happens here and again when saving.
                var row = new ExternalExpenseEditorRow
                {
                    Year = expense.Year,
                    MonthIndex = expense.Month - 1,
                    VendorCodes = expense.VendorCodes,
                    Category = expense.Category,
                    Amount = Convert.ToDouble(expense.Amount),
                    SelfBuyoutUnits = expense.SelfBuyoutUnits,
                    WbSelfBuyoutSrid = expense.WbSelfBuyoutSrid ?? "",
                };
                // Resolves the store names and the caption for each saved expense.
                ApplyStores(row, expense.StoreIds);
                ExternalExpenses.Add(row);
            }
            // Kept so later filter changes can rebuild rows without reading the preferences again.
            _loadedUnitCosts = unitCosts;
            _loadedReportItems = reportItems;
            var stores = StoreCatalogService.GetStores();
            // The store filters are set up before any catalog is read, because FilteredCatalog
            // depends on the selected store.
            RefreshStoreFilters(stores);
            // The Ozon index must be ready before product rows are built, because building ends
            // with applying the Ozon averages.
            await LoadOzonSupplyIndexAsync(stores);
            // Catalogs come only from the caches here. A network fetch happens only for the active
            // store, below.
            _catalogByStore.Clear();
            foreach (var store in stores)
            {
                // The analytics cache is preferred, and the plain catalog cache is the fallback
                // when it is empty.
                var cached = _catalogService.GetAnalyticsCached(store.Id);
                if (cached.Count == 0)
                {
                    cached = _catalogService.GetCached(store.Id);
                }
                RememberCatalog(store.Id, cached);
            }
            var active = StoreCatalogService.GetActiveStore();
            // Rows are built from cached data first, so the screen fills before any fetch.
            BuildProductRows(unitCosts, reportItems, FilteredCatalog());
            // Status: no active store asks for one, and a cached active store clears the message.
            // Otherwise the catalog of the active store is fetched and the rows are rebuilt.
            if (active is null)
            {
                Status = "Выберите магазин, чтобы получить каталог товаров.";
            }
            else if (_catalogByStore.ContainsKey(active.Id))
            {
                Status = "";
            }
            else
            {
                // A failed fetch is only reported. The message says "not updated" when rows
                // already exist and "not loaded" when the screen is empty.
                try
                {
                    IsLoadingProducts = true;
                    Status = $"Обновляю каталог {active.MarketplaceText}…";
                    var fetchedStoreId = active.Id;
                    var products = await _catalogService.GetForStoreAsync(active);
                    RememberCatalog(fetchedStoreId, products);
                    BuildProductRows(unitCosts, reportItems, FilteredCatalog());
                    Status = "";
                }
                catch (Exception error)
                {
                    Status = BarcodeProducts.Count > 0 || AverageUnitCosts.Count > 0
                        ? $"Каталог не обновлён: {error.Message}"
                        : $"Не удалось загрузить каталог: {error.Message}";
                }
                finally
                {
                    IsLoadingProducts = false;
                }
            }
        }
        catch (FormatException error)
        {
            Status = $"Не удалось открыть сохранённые затраты: {error.Message}";
        }
    }

    public async Task SaveAsync()
    {
        // A second save while one is running returns at once.
        if (IsSaving)
        {
            return;
        }
        try
        {
            IsSaving = true;
            await PersistAsync();
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Saves the costs and reports success.
    /// </summary>
    private async Task<bool> PersistAsync()
    {
        try
        {
            // The Ozon averages are reapplied to the sizes before the text is built.
            ApplyOzonSupplyAverages();
            var unitCostsText = BuildUnitCostsText();
            var externalExpensesText = BuildExternalExpensesText();
            // Both texts are parsed with the same parser used at load. Text that could not be
            // loaded again throws here, and nothing is written.
            CsvDataParser.ParseUnitCosts(unitCostsText);
            CsvDataParser.ParseExternalExpenses(externalExpensesText);
            // Only the two cost fields are replaced. The rest of the preferences is kept through
            // the `with` copy.
            await _preferencesService.UpdateAsync(current => current with
            {
                UnitCostsText = unitCostsText,
                ExternalExpensesText = externalExpensesText,
            });
            Status = "";
            // Listeners hear about the save only after the write succeeded.
            Saved?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception error)
        {
            Status = $"Ошибка: {error.Message}";
            return false;
        }
    }

    public void AddExternalExpense()
    {
        ExternalExpenses.Add(new ExternalExpenseEditorRow());
        ExternalTable.SetRows(ExternalExpenses, ExternalRowPrefix);
    }

    /// <summary>
    /// Removes the row and saves at once.
    /// </summary>
    public async Task RemoveExternalExpenseAsync(ExternalExpenseEditorRow row)
    {
        // The row leaves the list first. When a save is already running, the method returns
        // without persisting this removal.
        RemoveExternalExpense(row);
        if (IsSaving)
        {
            return;
        }
        try
        {
            IsSaving = true;
            if (await PersistAsync())
            {
                Status = "";
            }
        }
        finally
        {
            IsSaving = false;
        }
    }

    public void RemoveExternalExpense(ExternalExpenseEditorRow row)
    {
        ExternalExpenses.Remove(row);
        ExternalTable.SetRows(ExternalExpenses, ExternalRowPrefix);
    }

    private string BuildUnitCostsText()
    {
        // Collects lines in order: card costs, size costs, hidden costs, supply costs.
        var lines = new List<string>(AverageUnitCosts.Count + SupplyUnitCosts.Count);
        // Card and barcode pairs already written from visible rows. AppendHiddenUnitCostLines
        // skips hidden entries with the same pair, so visible values win.
        var written = new HashSet<(long, string)>();
        // Card cost rows of products that keep size prices are written through their sizes instead
        // of as card lines.
        var sizedProductCosts = BarcodeProducts
            .Where(product => product.StoresSizePrices)
            .Select(product => product.Cost)
            .ToHashSet();
        // Card lines: "nmId;cost", or "nmId;;cost;fulfillment;" when the fulfillment is positive.
        // Example: nmId 123 and cost 250.5 give "123;250.5"; with fulfillment 30 the line is
        // "123;;250.5;30;".
        foreach (var item in AverageUnitCosts.Where(item => item.ShouldPersist && !sizedProductCosts.Contains(item)))
        {
            // An invalid card id throws, and PersistAsync reports the error without writing
            // anything.
            var nmId = RequirePositiveInteger(item.NmId, "Артикул WB");
            written.Add((nmId, ""));
            lines.Add(HasExtendedCost(item)
                ? $"{nmId};;{FormatNumber(RequireNonNegativeNumber(item.UnitCost, "Себестоимость"))};{FormatNumber(RequireNonNegativeNumber(item.FulfillmentCost, "Фулфилмент"))};"
                : $"{nmId};{FormatNumber(RequireNonNegativeNumber(item.UnitCost, "Себестоимость"))}");
        }
        foreach (var product in BarcodeProducts)
        {
            // Read once per product, because it decides both which sizes are written and where the
            // fulfillment comes from.
            var storesSizePrices = product.StoresSizePrices;
            // For a product that keeps size prices, every size with a non-zero saved unit or a
            // positive fulfilment cost is written (a negative unit cost is refused below). Otherwise
            // only sizes that carry their own saved cost are written, so sizes that inherit the
            // card price add no lines.
            foreach (var row in product.Barcodes.Where(row => storesSizePrices ? HasEffectiveSavedPrice(row) : row.HasOwnSavedCost))
            {
            // A non-finite saved cost is written as 0. A negative one throws.
            var saved = FormatNumber(double.IsFinite(row.SavedUnitCost) ? RequireNonNegativeNumber(row.SavedUnitCost, "Себестоимость") : 0);
            // The size's fulfillment is used when the product keeps size prices or when the size
            // set its own fulfillment. Otherwise NaN leads to an empty fulfillment field below.
            var ownFulfillment = storesSizePrices || row.IsSavedFulfillmentExplicit ? row.SavedFulfillmentCost : double.NaN;
            var fulfillment = double.IsFinite(ownFulfillment) && ownFulfillment > 0
                ? FormatNumber(RequireNonNegativeNumber(ownFulfillment, "Фулфилмент"))
                : "";
            // One line per saveable identifier of the size, so a size with two barcodes writes two
            // lines with the same cost.
            foreach (var barcode in SaveableBarcodes(product, row))
            {
                // The line's card id is the product nmId, or the numeric barcode when the product
                // has none. Example: an Ozon product with nmId 0 and SKU "777" writes
                // ";777;777;150" for a cost of 150.
                var lineNmId = BarcodeLineNmId(product, barcode);
                // Lines with no usable card id are skipped silently.
                if (lineNmId <= 0)
                {
                    continue;
                }
                // The barcode is recorded trimmed, which is the form the hidden entries are
                // compared in.
                written.Add((lineNmId, barcode.Trim()));
                // Size lines start with an empty field, which separates them from card lines:
                // ";nm;barcode;cost", or ";nm;barcode;;cost;fulfillment;" when fulfillment is
                // present.
                lines.Add(fulfillment.Length > 0
                    ? $";{lineNmId};{barcode};;{saved};{fulfillment};"
                    : $";{lineNmId};{barcode};{saved}");
            }
            }
        }
        // Hidden costs come after the visible ones, so written already holds every visible pair.
        AppendHiddenUnitCostLines(lines, written);
        // Supply lines: "supply;nm;cost" without a barcode, "supply;nm;barcode;cost" with one, or
        // "supply;nm;barcode;;cost;fulfillment;" when fulfillment is positive. Example: supply 55,
        // nm 123, no barcode and cost 90 give "55;123;90".
        foreach (var item in SupplyUnitCosts)
        {
            var supplyId = RequirePositiveInteger(item.SupplyId, "Номер поставки");
            var nmId = RequirePositiveInteger(item.NmId, "Артикул товара (nmID или SKU)");
            // A barcode may be empty but may not contain a semicolon or a line break, which would
            // split the saved text.
            var barcode = RequireSingleLineText(item.Barcode, "Баркод", true);
            var unitCost = FormatNumber(RequireNonNegativeNumber(item.UnitCost, "Себестоимость"));
            lines.Add(HasExtendedCost(item)
                ? $"{supplyId};{nmId};{barcode};;{unitCost};{FormatNumber(RequireNonNegativeNumber(item.FulfillmentCost, "Фулфилмент"))};"
                : barcode.Length == 0
                    ? $"{supplyId};{nmId};{unitCost}"
                    : $"{supplyId};{nmId};{barcode};{unitCost}");
        }
        // Lines are joined with the platform's newline. An empty result means no costs at all.
        return string.Join(Environment.NewLine, lines);
    }

    private static bool HasExtendedCost(UnitCostEditorRow row)
    {
        // Fulfillment above zero switches a row to the extended line format.
        return row.FulfillmentCost > 0;
    }

    private static bool HasEffectiveSavedPrice(BarcodeUnitCostEditorRow row)
    {
        // A non-zero unit cost or a positive fulfillment counts. A negative unit cost passes here
        // and is then refused by RequireNonNegativeNumber.
        return double.IsFinite(row.SavedUnitCost) && row.SavedUnitCost != 0
            || double.IsFinite(row.SavedFulfillmentCost) && row.SavedFulfillmentCost > 0;
    }

    private static IEnumerable<string> SaveableBarcodes(
        UnitCostProductRow product,
        BarcodeUnitCostEditorRow row)
    {
        // An Ozon size with a SKU is saved under the SKU alone; every other size is saved under
        // all its barcodes. FindCurrentCost reads them back the same way.
        IReadOnlyList<string> candidates = product.Marketplace == MarketplaceKind.Ozon
            && !string.IsNullOrWhiteSpace(row.SupplySku)
            ? [row.SupplySku]
            : row.Barcodes;
        // Values are trimmed. Blank values and values containing a semicolon or a line break are
        // dropped instead of raising an error.
        return candidates
            .Select(value => value.Trim())
            .Where(value => value.Length > 0 && value.IndexOfAny(ForbiddenBarcodeCharacters) < 0);
    }

    private static long BarcodeLineNmId(UnitCostProductRow product, string barcode)
    {
        // A positive product nmId always wins over the barcode.
        if (product.NmId > 0)
        {
            return product.NmId;
        }
        // NumberStyles.None accepts only plain digits. Zero and non-numeric barcodes give 0, which
        // the caller skips.
        return long.TryParse(barcode, NumberStyles.None, CultureInfo.InvariantCulture, out var sku) && sku > 0
            ? sku : 0;
    }

    /// <summary>
    /// Finds a size's saved cost by card and barcode; for Ozon also by barcode alone.
    /// </summary>
    private static SelmeBex.Domain.Profitability.UnitCostEntry? FindCurrentCost(
        UnitCostCard card,
        UnitCostCardSize size,
        IReadOnlyDictionary<(long NmId, string Barcode), SelmeBex.Domain.Profitability.UnitCostEntry> exactCosts,
        IReadOnlyDictionary<string, SelmeBex.Domain.Profitability.UnitCostEntry> costsByBarcode)
    {
        // Identifiers follow SaveableBarcodes: the SKU for an Ozon size that has one, otherwise
        // every barcode of the size.
        IEnumerable<string> identifiers = card.Marketplace == MarketplaceKind.Ozon
            && !string.IsNullOrWhiteSpace(size.SupplySku)
            ? [size.SupplySku]
            : size.Barcodes;
        // The first identifier with an exact card and barcode entry wins.
        foreach (var barcode in identifiers)
        {
            if (exactCosts.TryGetValue((card.NmId, NormalizeBarcode(barcode)), out var exact))
            {
                return exact;
            }
        }
        // Only Ozon cards fall back to a match on the barcode alone.
        if (card.Marketplace != MarketplaceKind.Ozon)
        {
            return null;
        }
        // The Ozon fallback finds a cost saved under a different card id, such as a line whose
        // card id was taken from the SKU.
        foreach (var barcode in identifiers)
        {
            if (costsByBarcode.TryGetValue(NormalizeBarcode(barcode), out var entry))
            {
                return entry;
            }
        }
        return null;
    }

    /// <summary>
    /// Characters that would break the semicolon-separated line format.
    /// </summary>
    private static readonly char[] ForbiddenBarcodeCharacters = [';', '\r', '\n'];

    private void BuildProductRows(
        IReadOnlyCollection<UnitCostEntry> unitCosts,
        IReadOnlyCollection<ProfitabilityResultRow>? reportItems,
        IReadOnlyCollection<MarketplaceCatalogProduct> catalog)
    {
        // Splits the saved entries into those that belong to the visible catalog and those of
        // stores outside the filter. The hidden part is kept only to be written back on save.
        var split = ForeignStoreUnitCosts.Split(unitCosts, catalog, OtherStoresCatalog());
        _hiddenUnitCosts = split.Hidden;
        // Card costs come first, because BindProductCosts attaches them to the product rows built
        // next.
        BuildAverageUnitCosts(split.Visible, reportItems, catalog);
        BuildBarcodeProducts(split.Visible, reportItems, catalog);
        // Binding needs both lists complete.
        BindProductCosts();
        // The Ozon averages are applied last, on the final set of sizes.
        ApplyOzonSupplyAverages();
    }

    private void BindProductCosts()
    {
        // Card costs with a positive finite nmId, keyed by the rounded id. When two rows share an
        // id, the last one wins.
        var averageCosts = AverageUnitCosts
            .Where(row => double.IsFinite(row.NmId) && row.NmId > 0)
            .GroupBy(row => Convert.ToInt64(row.NmId))
            .ToDictionary(group => group.Key, group => group.Last());
        foreach (var product in BarcodeProducts)
        {
            // Remove makes each card cost attach to at most one product, the first with that nmId.
            // What is left after the loop are costs without a product.
            if (averageCosts.Remove(product.NmId, out var cost))
            {
                product.AttachCost(cost);
                continue;
            }
            // A product without a saved card cost gets a new tracked row.
            var reserved = new UnitCostEditorRow
            {
                NmId = product.NmId,
                Title = product.Title,
                VendorCode = product.VendorCode,
                PhotoUrl = product.PhotoUrl,
            };
            reserved.EnableEditTracking();
            // Only rows with a real card id join AverageUnitCosts, so products with nmId 0 are
            // edited but never saved as card lines.
            if (product.NmId > 0)
            {
                AverageUnitCosts.Add(reserved);
            }
            product.AttachCost(reserved);
        }
        // With no leftover costs, the order from BuildBarcodeProducts is kept.
        if (averageCosts.Count == 0)
        {
            return;
        }
        // Each leftover cost becomes a product row of its own with no sizes, so saved costs
        // without a catalog product remain editable.
        foreach (var cost in averageCosts.Values)
        {
            var product = new UnitCostProductRow
            {
                ProductKey = cost.NmIdText,
                NmId = Convert.ToInt64(cost.NmId),
                Title = cost.Title,
                VendorCode = cost.VendorCode,
                PhotoUrl = cost.PhotoUrl,
            };
            product.AttachCost(cost);
            BarcodeProducts.Add(product);
        }
        // Sorted by title, vendor code and nmId, ignoring case for the text. The collection is
        // then refilled in that order.
        var ordered = BarcodeProducts
            .OrderBy(product => product.Title, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(product => product.VendorCode, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(product => product.NmId)
            .ToArray();
        BarcodeProducts.Clear();
        foreach (var product in ordered)
        {
            BarcodeProducts.Add(product);
        }
    }

    private void BuildAverageUnitCosts(
        IReadOnlyCollection<UnitCostEntry> unitCosts,
        IReadOnlyCollection<ProfitabilityResultRow>? reportItems,
        IReadOnlyCollection<MarketplaceCatalogProduct> catalog)
    {
        AverageUnitCosts.Clear();
        // The binder combines saved costs with product hints to produce one row per card.
        foreach (var row in AverageUnitCostCatalogBinder.Bind(
            unitCosts,
            CollectAverageProductHints(reportItems, catalog)))
        {
            AverageUnitCosts.Add(row);
        }
    }

    private static IReadOnlyList<AverageUnitCostProductHint> CollectAverageProductHints(
        IReadOnlyCollection<ProfitabilityResultRow>? reportItems,
        IReadOnlyCollection<MarketplaceCatalogProduct> catalog)
    {
        var hints = new List<AverageUnitCostProductHint>();
        // Report hints are added before catalog hints, and only for barcode rows with a positive
        // nmId.
        foreach (var item in reportItems ?? [])
        {
            foreach (var barcode in item.BarcodeRows.Where(row => row.NmId > 0))
            {
                hints.Add(new AverageUnitCostProductHint(
                    barcode.NmId,
                    item.Title,
                    item.VendorCode,
                    item.PhotoUrl));
            }
        }
        foreach (var product in catalog)
        {
            // Catalog products without a card id add no hint.
            if (UnitCostProductCatalog.TryGetCardId(product, out var nmId))
            {
                hints.Add(new AverageUnitCostProductHint(
                    nmId,
                    product.Name,
                    product.VendorCode,
                    product.ImageUrl));
            }
        }
        return hints;
    }

    private void BuildBarcodeProducts(
        IReadOnlyCollection<UnitCostEntry> unitCosts,
        IReadOnlyCollection<ProfitabilityResultRow>? reportItems,
        IReadOnlyCollection<MarketplaceCatalogProduct> catalog)
    {
        // Size-level entries: no supply and a non-blank barcode.
        var barcodeCosts = unitCosts
            .Where(x => !x.SupplyId.HasValue && !string.IsNullOrWhiteSpace(x.Barcode))
            .ToArray();
        // Exact lookup by card id and normalized barcode. The last entry wins on duplicates.
        var exactCosts = barcodeCosts
            .GroupBy(x => (x.NmId, Barcode: NormalizeBarcode(x.Barcode)))
            .ToDictionary(x => x.Key, x => x.Last());
        // Barcode-only lookup across all cards, used by the Ozon fallback. The last entry wins on
        // duplicates.
        var costsByBarcode = barcodeCosts
            .GroupBy(x => NormalizeBarcode(x.Barcode))
            .ToDictionary(x => x.Key, x => x.Last());
        // Card-level entries, by nmId, last one wins. Each size receives this as the inherited
        // value.
        var barcodelessCosts = unitCosts
            .Where(x => !x.SupplyId.HasValue && string.IsNullOrWhiteSpace(x.Barcode))
            .GroupBy(x => x.NmId)
            .ToDictionary(x => x.Key, x => x.Last());
        // The product rows are rebuilt from scratch. BindProductCosts attaches card costs
        // afterwards.
        BarcodeProducts.Clear();
        foreach (var card in UnitCostProductCatalog.Build(catalog, reportItems, unitCosts))
        {
            var product = new UnitCostProductRow
            {
                ProductKey = card.Key,
                Marketplace = card.Marketplace,
                StoreId = card.StoreId,
                NmId = card.NmId,
                Title = card.Title,
                VendorCode = card.VendorCode,
                PhotoUrl = card.PhotoUrl,
            };
            // TryGetValue leaves foreignCost null when the card has no card-level cost.
            barcodelessCosts.TryGetValue(card.NmId, out var foreignCost);
            foreach (var size in card.Sizes)
            {
                var row = new BarcodeUnitCostEditorRow
                {
                    Barcodes = size.Barcodes,
                    SupplySku = size.SupplySku,
                    TechSize = size.SizeLabel,
                };
                // Looks up the size's own saved cost, exact match first.
                var current = FindCurrentCost(
                    card,
                    size,
                    exactCosts,
                    costsByBarcode);
                // Passes the size's own cost, the card cost, its own fulfillment (only when
                // positive) and the card fulfillment. Null means the value is absent.
                row.SetInitial(
                    current is null ? null : Convert.ToDouble(current.UnitCost),
                    foreignCost is null ? null : Convert.ToDouble(foreignCost.UnitCost),
                    current is not null && current.FulfillmentCost > decimal.Zero ? Convert.ToDouble(current.FulfillmentCost) : null,
                    foreignCost is null ? null : Convert.ToDouble(foreignCost.FulfillmentCost));
                product.AddBarcode(row);
            }
            BarcodeProducts.Add(product);
        }
    }

    /// <summary>
    /// Keeps an imported cost for a product of a store outside the filter.
    /// </summary>
    /// <returns>
    /// False when no product of those stores has the barcode.
    /// </returns>
    private bool TryApplyCostOutsideFilter(
        IReadOnlyList<MarketplaceCatalogProduct> outsideCatalog,
        long nmId,
        string barcode,
        decimal unitCost,
        decimal fulfillmentCost)
    {
        // Barcodes compare trimmed and upper-cased.
        var normalized = NormalizeBarcode(barcode);
        // Accepted only when an outside-filter product has the same card id and a variant with
        // this barcode.
        var known = outsideCatalog.Any(product =>
            UnitCostProductCatalog.TryGetCardId(product, out var id) && id == nmId
            && product.Variants.Any(variant => variant.Barcodes.Any(code => NormalizeBarcode(code) == normalized)));
        if (!known)
        {
            return false;
        }
        var value = barcode.Trim();
        // Drops any hidden entry for the same card and normalized barcode, so the import replaces
        // it instead of adding a duplicate.
        var entries = _hiddenUnitCosts
            .Where(entry => entry.NmId != nmId || !string.Equals(NormalizeBarcode(entry.Barcode), normalized, StringComparison.Ordinal))
            .ToList();
        // The trimmed barcode is stored, and a new list replaces the old one.
        entries.Add(new UnitCostEntry { NmId = nmId, Barcode = value, UnitCost = unitCost, FulfillmentCost = fulfillmentCost });
        _hiddenUnitCosts = entries;
        return true;
    }

    private IReadOnlyList<MarketplaceCatalogProduct> OutsideFilterCatalog() => OtherStoresCatalog();

    private static string NormalizeBarcode(string? value)
    {
        // Trims and upper-cases with the invariant culture. Null gives an empty string.
        return value?.Trim().ToUpperInvariant() ?? "";
    }

    /// <summary>
    /// Writes back the costs hidden by the store filter.
    /// </summary>
    private void AppendHiddenUnitCostLines(List<string> lines, HashSet<(long NmId, string Barcode)> written)
    {
        foreach (var entry in _hiddenUnitCosts)
        {
            // Pairs written from visible rows are skipped. The key uses the trimmed barcode with
            // its case, as BuildUnitCostsText records it.
            if (!written.Add((entry.NmId, entry.Barcode.Trim())))
            {
                continue;
            }
            var nmId = entry.NmId.ToString(CultureInfo.InvariantCulture);
            // Hidden costs are rounded to whole numbers before formatting. Example: 99.5 is
            // written as 100.
            var unitCost = FormatNumber(WholeRubles(entry.UnitCost));
            // Fulfillment is written only when positive, and it switches the line to the extended
            // format.
            var fulfillment = entry.FulfillmentCost > decimal.Zero ? FormatNumber(WholeRubles(entry.FulfillmentCost)) : "";
            var barcode = entry.Barcode.Trim();
            // Entries without a barcode use the card line formats, and the rest use the size line
            // formats with the leading empty field.
            if (barcode.Length == 0)
            {
                lines.Add(fulfillment.Length > 0
                    ? $"{nmId};;{unitCost};{fulfillment};"
                    : $"{nmId};{unitCost}");
            }
            else
            {
                lines.Add(fulfillment.Length > 0
                    ? $";{nmId};{barcode};;{unitCost};{fulfillment};"
                    : $";{nmId};{barcode};{unitCost}");
            }
        }
    }

    private string BuildExternalExpensesText()
    {
        var lines = new List<string>(ExternalExpenses.Count);
        // SRIDs already written, as store id plus SRID ignoring case, so one SRID cannot be saved
        // twice for the same store.
        var srids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in ExternalExpenses)
        {
            // The year must be a whole number from 2020 to 9999. Otherwise the save fails with a
            // message.
            var year = RequirePositiveInteger(row.Year, "Год");
            if (year is < 2020 or > 9999)
            {
                throw new InvalidOperationException("Год внешнего расхода должен быть от 2020 до 9999.");
            }
            // The month index must be 0–11. The index stays -1 until a month is picked.
            if (row.MonthIndex is < 0 or > 11)
            {
                throw new InvalidOperationException("Выберите месяц внешнего расхода.");
            }
            // Codes and stores may be empty, which means all goods or all stores. Semicolons and
            // line breaks are refused.
            var vendorCodes = RequireSingleLineText(row.VendorCodesText, "Артикулы продавца", true);
            var category = RequireSingleLineText(row.Category, "Категория расхода", true);
            var storeIds = RequireSingleLineText(row.StoreIdsText, "Магазины расхода", true);
            var amount = RequireNonNegativeNumber(row.Amount, "Сумма внешнего расхода");
            var selfBuyout = "";
            // Self-buyout expenses have extra rules, checked only for that category.
            if (ExternalExpenseCategories.IsSelfBuyout(category))
            {
                // Exactly one article and one store are required.
                if (row.VendorCodes.Count != 1 || row.StoreIds.Count != 1)
                {
                    throw new InvalidOperationException("Для самовыкупа выберите один товар WB или Ozon из каталога магазина.");
                }
                var store = StoreCatalogService.GetStores().FirstOrDefault(item =>
                    string.Equals(item.Id, row.StoreIds[0], StringComparison.OrdinalIgnoreCase));
                // The store must exist in the catalog and be a Wildberries or Ozon store.
                if (store is null || store.Marketplace is not (MarketplaceKind.Wildberries or MarketplaceKind.Ozon))
                {
                    throw new InvalidOperationException("Для самовыкупа выберите товар магазина WB или Ozon.");
                }
                // A Wildberries self-buyout with an SRID writes units as 0, followed by the SRID.
                // A repeated store and SRID pair fails the save.
                if (store.Marketplace == MarketplaceKind.Wildberries && !string.IsNullOrWhiteSpace(row.WbSelfBuyoutSrid))
                {
                    var srid = RequireSingleLineText(row.WbSelfBuyoutSrid, "SRID самовыкупа WB", false);
                    if (!srids.Add(store.Id + ":" + srid))
                    {
                        throw new InvalidOperationException($"SRID {srid} уже указан для этого магазина.");
                    }
                    selfBuyout = ";0;" + srid;
                }
                else
                {
                    // Otherwise a positive whole unit count is required, and it must fit an int.
                    var units = RequirePositiveInteger(row.SelfBuyoutUnits, "Количество самовыкупов");
                    if (units > int.MaxValue)
                    {
                        throw new InvalidOperationException("Количество самовыкупов слишком велико.");
                    }
                    selfBuyout = $";{units}";
                }
            }
            // Line format: "year;month;codes;category;amount;stores", then for self-buyouts
            // ";units" or ";0;srid". The month is written 1-based.
            lines.Add($"{year};{row.MonthIndex + 1};{vendorCodes};{category};{FormatNumber(amount)};{storeIds}{selfBuyout}");
        }
        return string.Join(Environment.NewLine, lines);
    }

    // ── modes and tables ──────────────────────────────────────

    public const int ProductsMode = 0;
    /// <summary>
    /// Mode values in the order the view presents them. ModeIndex accepts only 0–2.
    /// </summary>
    public const int SuppliesMode = 1;
    public const int ExternalMode = 2;
    /// <summary>
    /// Row-key prefixes of the product and expense tables.
    /// </summary>
    private const string ProductRowPrefix = "product";
    private const string ExternalRowPrefix = "expense";
    /// <summary>
    /// Set once, the first time layouts are restored.
    /// </summary>
    private bool _tableLayoutsLoaded;
    private int _modeIndex;

    public int ModeIndex
    {
        get => _modeIndex;
        set
        {
            // Out-of-range values fall back to the products mode instead of being rejected.
            var mode = value is >= ProductsMode and <= ExternalMode ? value : ProductsMode;
            if (!SetField(ref _modeIndex, mode))
            {
                return;
            }
            // Any mode change closes an opened supply before announcing every property that
            // depends on the mode.
            CloseSupply();
            OnPropertyChanged(nameof(ActiveSection));
            OnPropertyChanged(nameof(ActiveTable));
            OnPropertyChanged(nameof(IsProductsMode));
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(SearchPlaceholderText));
            OnPropertyChanged(nameof(ColumnSettingsTitle));
            OnPropertyChanged(nameof(EmptyStateTitle));
            OnPropertyChanged(nameof(EmptyStateDescription));
            OnPropertyChanged(nameof(EmptyStateActionText));
            OnPropertyChanged(nameof(AddExpenseVisibility));
            OnPropertyChanged(nameof(ImportDialogTitle));
            OnPropertyChanged(nameof(ImportTemplateHint));
            OnPropertyChanged(nameof(ImportResultHint));
            OnPropertyChanged(nameof(CatalogFilterVisibility));
            OnPropertyChanged(nameof(SupplyBackVisibility));
            OnPropertyChanged(nameof(SupplyRefreshVisibility));
            OnPropertyChanged(nameof(ImportVisibility));
            OnPropertyChanged(nameof(OpenedSupplyCaption));
            NotifySupplyHints();
            ModeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Supplies mode shows either the list or the goods of the opened supply.
    /// </summary>
    public CostsTableSection ActiveSection => ModeIndex switch
    {
        SuppliesMode => OpenedSupply is null ? SupplyListTable : SupplyTable,
        ExternalMode => ExternalTable,
        _ => ProductTable,
    };

    /// <summary>
    /// Follows ActiveSection, so it changes together with the mode and the opened supply.
    /// </summary>
    public DataTableModel ActiveTable => ActiveSection.Table;

    public bool IsProductsMode => ModeIndex == ProductsMode;

    public string SearchText
    {
        get => ActiveSection.SearchText;
        set
        {
            // Each table keeps its own search text, so switching modes restores that table's
            // search.
            if (string.Equals(ActiveSection.SearchText, value, StringComparison.Ordinal))
            {
                return;
            }
            ActiveSection.SearchText = value;
            OnPropertyChanged();
        }
    }

    public string SearchPlaceholderText => ModeIndex switch
    {
        SuppliesMode => OpenedSupply is null ? "Номер поставки, склад" : "Товар, размер, баркод",
        ExternalMode => "Статья или товар",
        _ => "Название или артикул",
    };

    public string ColumnSettingsTitle => ModeIndex switch
    {
        SuppliesMode => OpenedSupply is null ? "Столбцы списка поставок" : "Столбцы состава поставки",
        ExternalMode => "Столбцы внешних расходов",
        _ => "Столбцы себестоимости товаров",
    };

    public string EmptyStateTitle => ModeIndex switch
    {
        SuppliesMode => OpenedSupply is null ? "Принятых поставок пока нет" : "В поставке нет принятых товаров",
        ExternalMode => "Внешних расходов пока нет",
        _ => "Товаров пока нет",
    };

    public string EmptyStateDescription => ModeIndex switch
    {
        SuppliesMode => OpenedSupply is null ? SupplyEmptyStateDescription : "Состав приёмки пуст или не подошёл под поиск",
        ExternalMode => "Заведите первый расход: аренду, зарплату или рекламу",
        _ => "Выберите магазин и дождитесь загрузки каталога или измените поиск",
    };

    public string EmptyStateActionText => ModeIndex == ExternalMode ? "Добавить расход" : "";

    public Visibility AddExpenseVisibility => ModeIndex == ExternalMode ? Visibility.Visible : Visibility.Collapsed;

    public string ImportDialogTitle
    {
        get
        {
            if (ModeIndex == SuppliesMode && OpenedSupply is not null)
            {
                return "Импорт себестоимости поставки";
            }
            return ModeIndex == ExternalMode ? "Импорт внешних расходов" : "Импорт себестоимости";
        }
    }

    public string ImportTemplateHint
    {
        get
        {
            if (ModeIndex == SuppliesMode && OpenedSupply is { } supply)
            {
                return $"Шаблон содержит товары поставки {supply.SupplyNumberText}: размер, баркод, принятое количество и текущие цены.";
            }
            return ModeIndex == ExternalMode
                ? "Шаблон содержит ваши расходы. Год, месяц и статью выбирают из выпадающего списка прямо в файле."
                : "Шаблон содержит размеры ваших товаров с текущими ценами: у размера без своей цены стоит общая цена товара.";
        }
    }

    public string ImportResultHint
    {
        get
        {
            if (ModeIndex == SuppliesMode && OpenedSupply is not null)
            {
                return "После загрузки себестоимость товаров поставки будет обновлена.";
            }
            return ModeIndex == ExternalMode
                ? "После загрузки внешние расходы будут обновлены."
                : "После загрузки себестоимость размеров будет обновлена.";
        }
    }

    private async Task EnsureTableLayoutsAsync()
    {
        if (_tableLayoutsLoaded)
        {
            return;
        }
        // The flag is set before the await, so only the first call loads the layout.
        _tableLayoutsLoaded = true;
        var layout = await _tableLayoutService.LoadAsync();
        foreach (var table in AllTables())
        {
            // Each table restores its layout and keeps the service.
            table.Restore(layout, _tableLayoutService);
        }
    }

    /// <summary>
    /// The order of the four table sections used for layout restore.
    /// </summary>
    private IEnumerable<CostsTableSection> AllTables()
    {
        yield return ProductTable;
        yield return SupplyListTable;
        yield return SupplyTable;
        yield return ExternalTable;
    }

    /// <summary>
    /// Pushes the current collections into all four tables, whichever is visible.
    /// </summary>
    public void RefreshTables()
    {
        ProductTable.SetRows(BarcodeProducts, ProductRowPrefix);
        SupplyListTable.SetRows(SupplyList, SupplyListRowPrefix);
        SupplyTable.SetRows(SupplyGoods, SupplyGoodRowPrefix);
        ExternalTable.SetRows(ExternalExpenses, ExternalRowPrefix);
    }

    // ── workbook export and import ──────────────────────────────

    private const string ProductWorkbookFileNamePrefix = "Себестоимость товаров SytaBex";
    private const string ExpenseWorkbookFileNamePrefix = "Внешние расходы SytaBex";
    private const string SupplyWorkbookFileNamePrefix = "Поставка";
    /// <summary>
    /// Count of imported costs kept for products outside the filter. It is reset at the start of
    /// each import and in Apply.
    /// </summary>
    private int _importedOutsideFilter;

    /// <summary>
    /// Filled after a successful import and read once through ConsumeImportSummary.
    /// </summary>
    public string ImportSummary { get; private set; } = "";

    /// <summary>
    /// The name follows the current mode, the same way the template contents do.
    /// </summary>
    public string TemplateFileName => SupplyWorkbookService.CreateXlsxFileName(TemplateWorkbook().FileName, DateTime.Now);

    public async Task ExportTemplateAsync(Stream destination, string fileName)
    {
        // IsSaving also guards export, so export, save and import never overlap.
        if (IsSaving)
        {
            return;
        }
        try
        {
            IsSaving = true;
            var template = TemplateWorkbook();
            Status = $"Готовлю {template.Title.ToLowerInvariant()}…";
            // Sheets are built from the collections on the calling thread. Only writing the
            // workbook bytes runs in the background.
            var sheets = template.BuildSheets();
            // The workbook is written into memory first, and the bytes are then copied to the
            // destination stream.
            var bytes = await Task.Run(() =>
            {
                using var stream = new MemoryStream();
                _workbookService.Write(stream, sheets);
                return stream.ToArray();
            });
            await destination.WriteAsync(bytes);
            await destination.FlushAsync();
            Status = "";
        }
        catch (Exception error)
        {
            Status = $"Ошибка выгрузки: {error.Message}";
        }
        finally
        {
            IsSaving = false;
        }
    }

    private (string FileName, string Title, Func<IReadOnlyList<SupplyWorkbookService.WorkbookSheet>> BuildSheets) TemplateWorkbook()
    {
        // An opened supply gives the supply template. The supply list itself falls through to the
        // product template.
        if (ModeIndex == SuppliesMode && OpenedSupply is { } supply)
        {
            return (
                $"{SupplyWorkbookFileNamePrefix} {supply.SupplyNumberText}",
                $"Шаблон поставки {supply.SupplyNumberText}",
                () => CostsWorkbookService.BuildSupplySheets(CollectSupplyGoodRows()));
        }
        if (ModeIndex == ExternalMode)
        {
            return (
                ExpenseWorkbookFileNamePrefix,
                "Книга расходов",
                () => CostsWorkbookService.BuildExpenseSheets(CollectExpenseRows(), ExpenseYearOptions(), ExternalExpenseCategories.Defaults));
        }
        return (
            ProductWorkbookFileNamePrefix,
            "Книга себестоимости",
            () => CostsWorkbookService.BuildProductSheets(CollectBarcodeRows()));
    }

    private IReadOnlyList<CostsWorkbookSupplyGoodRow> CollectSupplyGoodRows()
    {
        // Marketplace and store are the same for every row, so they are computed once.
        var marketplace = OpenedSupply is { } supply ? MarketplaceText(supply.Marketplace) : "";
        var store = OpenedSupply?.StoreName ?? "";
        // Positive costs are exported as money rounded to two decimals. Others are left blank, as
        // null.
        return SupplyGoods.Select(good => new CostsWorkbookSupplyGoodRow(
            good.Good.SupplyId,
            good.Good.NmId,
            good.DisplayName,
            good.Good.SizeText,
            good.Barcode,
            good.Good.AcceptedQuantity,
            good.UnitCost > 0 ? ToMoney(good.UnitCost) : (decimal?)null,
            good.FulfillmentCost > 0 ? ToMoney(good.FulfillmentCost) : (decimal?)null,
            marketplace,
            store)).ToArray();
    }

    /// <summary>
    /// Reads and clears the summary, so it is shown once.
    /// </summary>
    public string ConsumeImportSummary()
    {
        var summary = ImportSummary;
        ImportSummary = "";
        return summary;
    }

    public async Task<bool> ImportFromWorkbookAsync(Stream workbook)
    {
        // Returns false at once while a save, export or import is running.
        if (IsSaving)
        {
            return false;
        }
        try
        {
            IsSaving = true;
            ImportSummary = "";
            _importedOutsideFilter = 0;
            // Any parse error cancels the import before anything changes, and the first errors are
            // shown.
            var result = CostsWorkbookService.Parse(_workbookReader.ReadSheets(workbook));
            if (result.Errors.Count > 0)
            {
                Status = ImportErrorsText(result.Errors);
                return false;
            }
            // Unknown card ids, or unknown barcodes on rows that carry a price, cancel the whole
            // import. Barcodes of products outside the filter count as known.
            var unknown = CostsWorkbookService.UnknownArticles(result.Data.AverageCosts, KnownNmIds())
                .Concat(FindUnknownBarcodes(result.Data.BarcodeCosts.Where(row => row.UnitCost.HasValue).ToArray()))
                .ToArray();
            if (unknown.Length != 0)
            {
                Status = $"Импорт отменён: неизвестные артикулы или баркоды — {Listed(unknown)}. Удалите их из файла и повторите.";
                return false;
            }
            // In an opened supply, rows from other supplies or with barcodes outside it cancel the
            // import.
            var foreignSupplyRows = ForeignSupplyRowsText(result.Data.SupplyCosts);
            if (foreignSupplyRows is not null)
            {
                Status = foreignSupplyRows;
                return false;
            }
            // Skipped rows are checked only to report them. They never cancel an import that has
            // filled rows.
            var ignored = FindUnknownBarcodes(result.Skipped);
            // A workbook with no filled rows cancels the import, and the message names the unknown
            // barcodes when there are any.
            if (result.RowCount == 0)
            {
                Status = ignored.Count > 0
                    ? $"Импорт отменён: цены в книге не заполнены, а баркодов нет в каталоге — {Listed(ignored)}."
                    : "В книге не нашлось заполненных строк затрат.";
                return false;
            }
            // Values are applied in memory, then the opened supply's editors are rebuilt, the
            // averages recomputed and the tables refreshed, in that order, before saving.
            Apply(result.Data);
            RebindOpenedSupply();
            ApplyOzonSupplyAverages();
            RefreshTables();
            // When saving fails, the applied values stay on screen but the method returns false.
            if (!await PersistAsync())
            {
                return false;
            }
            Status = "";
            // The summary counts updated rows and, when there are any, skipped rows.
            var summary = new List<string> { $"Обновлено строк: {result.RowCount}." };
            if (ignored.Count > 0)
            {
                summary.Add($"Пропущено строк: {ignored.Count}.");
            }
            ImportSummary = string.Join(" ", summary);
            return true;
        }
        catch (Exception error)
        {
            Status = $"Ошибка импорта: {error.Message}";
            return false;
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Rejects supply rows that do not belong to the opened supply.
    /// </summary>
    private string? ForeignSupplyRowsText(IReadOnlyList<CostsWorkbookSupplyRow> rows)
    {
        // Checked only while a supply is open in supplies mode.
        if (ModeIndex != SuppliesMode || OpenedSupply is not { } supply)
        {
            return null;
        }
        // Collects the distinct supply numbers that differ from the opened one.
        var foreign = rows
            .Where(row => row.SupplyId != supply.SupplyId)
            .Select(row => row.SupplyId.ToString("0", CultureInfo.InvariantCulture))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (foreign.Length != 0)
        {
            return $"Импорт отменён: в файле поставки {string.Join(", ", foreign)}, "
                + $"а открыта {supply.SupplyNumberText}. "
                + "Скачайте шаблон этой поставки кнопкой «Скачать шаблон».";
        }
        // Every barcode in the file must belong to a good of the opened supply. The first five
        // missing ones are listed, with a count of the rest.
        var known = SupplyGoods
            .Select(good => NormalizeBarcode(good.Barcode))
            .ToHashSet(StringComparer.Ordinal);
        var missing = rows
            .Select(row => NormalizeBarcode(row.Barcode))
            .Where(barcode => !known.Contains(barcode))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (missing.Length != 0)
        {
            return "Импорт отменён: баркодов нет в составе поставки — "
                + string.Join(", ", missing.Take(5))
                + (missing.Length > 5 ? $" и ещё {missing.Length - 5}. " : ". ")
                + "Удалите эти строки из файла и повторите.";
        }
        return null;
    }

    private IReadOnlyList<CostsWorkbookBarcodeRow> CollectBarcodeRows()
    {
        // One workbook row per size of every visible product, with the marketplace and store name.
        var rows = new List<CostsWorkbookBarcodeRow>();
        var storeNames = StoreNamesById();
        foreach (var product in BarcodeProducts)
        {
            foreach (var size in product.Barcodes)
            {
                rows.Add(new CostsWorkbookBarcodeRow(
                    product.NmId,
                    product.DisplayName,
                    size.TechSize,
                    size.Barcode,
                    ExportedMoney(size.UnitCost),
                    ExportedMoney(size.FulfillmentCost),
                    MarketplaceText(product.Marketplace),
                    StoreName(storeNames, product.StoreId)));
            }
        }
        return rows;
    }

    private static decimal? ExportedMoney(double value)
    {
        // Non-positive and non-finite costs become empty cells.
        return double.IsFinite(value) && value > 0 ? ToMoney(value) : null;
    }

    private IReadOnlyList<CostsWorkbookExpenseRow> CollectExpenseRows()
    {
        var rows = new List<CostsWorkbookExpenseRow>(ExternalExpenses.Count);
        var storeNames = StoreNamesById();
        foreach (var row in ExternalExpenses)
        {
            // Rows without a valid year or month are left out of the workbook.
            if (!TryToId(row.Year, out var year) || row.MonthIndex is < 0 or > 11)
            {
                continue;
            }
            // The year is clamped to 0–9999 before the cast. Units are exported only for
            // self-buyouts, and the SRID only for Wildberries self-buyouts.
            rows.Add(new CostsWorkbookExpenseRow(
                (int)Math.Clamp(year, 0L, 9999L),
                row.MonthIndex + 1,
                row.VendorCodesText,
                row.Category.Trim(),
                ToMoney(row.Amount),
                StoreNamesText(storeNames, row.StoreIds),
                row.IsSelfBuyout ? (int)row.SelfBuyoutUnits : 0,
                row.IsWbSelfBuyout ? row.WbSelfBuyoutSrid : ""));
        }
        return rows;
    }

    private IReadOnlyList<int> ExpenseYearOptions()
    {
        // The year list offered in the workbook, built from the current year and the valid years
        // of existing rows.
        return CostsWorkbookService.ExpenseYearOptions(
            DateTime.Today.Year,
            ExternalExpenses
                .Select(row => TryToId(row.Year, out var year) ? (int)year : 0)
                .Where(year => year > 0));
    }

    private void Apply(CostsWorkbookData data)
    {
        // Card costs are applied first, then size costs, supply costs and expenses.
        foreach (var row in data.AverageCosts)
        {
            ApplyAverageRow(row);
        }
        // The lookup is built after the card pass but from the product rows, so new card rows add
        // no sizes here.
        var products = ProductsByNmId();
        var outsideCatalog = OutsideFilterCatalog();
        _importedOutsideFilter = 0;
        foreach (var imported in data.BarcodeCosts)
        {
            var size = FindBarcodeRow(products, imported);
            // A size outside the visible products is kept only when it has a price and a product
            // outside the filter matches it. Otherwise the row is dropped.
            if (size is null)
            {
                if (imported.UnitCost is { } outsideUnitCost
                    && TryApplyCostOutsideFilter(
                        outsideCatalog,
                        imported.NmId,
                        imported.Barcode,
                        outsideUnitCost,
                        imported.FulfillmentCost.GetValueOrDefault()))
                {
                    _importedOutsideFilter++;
                }
                continue;
            }
            // A unit cost is written when the size already has its own price or when the value
            // differs. Example: a size inherits 100 from its card; an import of 100 leaves it
            // inheriting, while 120 gives it its own price of 120.
            if (imported.UnitCost is { } unitCost
                && (size.IsExplicit || !SameMoney(size.UnitCost, decimal.ToDouble(unitCost))))
            {
                size.UnitCost = decimal.ToDouble(unitCost);
            }
            // Fulfillment follows the same rule as the unit cost.
            if (imported.FulfillmentCost is { } fulfillmentCost
                && (size.IsFulfillmentExplicit || !SameMoney(size.FulfillmentCost, decimal.ToDouble(fulfillmentCost))))
            {
                size.FulfillmentCost = decimal.ToDouble(fulfillmentCost);
            }
        }
        // Supply rows are matched by supply, card and barcode, and are added when new.
        foreach (var row in data.SupplyCosts)
        {
            ApplySupplyRow(row);
        }
        foreach (var row in data.ExternalExpenses)
        {
            ApplyExpenseRow(row);
        }
    }

    private static bool SameMoney(double current, double imported)
    {
        // Differences below 0.0001 count as equal. A non-finite current value counts as different.
        return double.IsFinite(current) && Math.Abs(current - imported) < 0.0001;
    }

    private void ApplyAverageRow(CostsWorkbookAverageRow imported)
    {
        // The card row is found by a whole positive nmId. Otherwise a new tracked row is added.
        var row = AverageUnitCosts.FirstOrDefault(cost => TryToId(cost.NmId, out var nmId) && nmId == imported.NmId);
        if (row is null)
        {
            row = new UnitCostEditorRow
            {
                NmId = imported.NmId,
                Title = imported.Title,
            };
            row.EnableEditTracking();
            AverageUnitCosts.Add(row);
        }
        // Both costs are overwritten, even when the file leaves fulfillment at zero.
        row.UnitCost = decimal.ToDouble(imported.UnitCost);
        row.FulfillmentCost = decimal.ToDouble(imported.FulfillmentCost);
    }

    private void ApplySupplyRow(CostsWorkbookSupplyRow imported)
    {
        // Matches supply id, card id and normalized barcode, and adds a new row when nothing
        // matches.
        var row = SupplyUnitCosts.FirstOrDefault(cost =>
            TryToId(cost.SupplyId, out var supplyId) && supplyId == imported.SupplyId
            && TryToId(cost.NmId, out var nmId) && nmId == imported.NmId
            && string.Equals(NormalizeBarcode(cost.Barcode), NormalizeBarcode(imported.Barcode), StringComparison.Ordinal));
        if (row is null)
        {
            row = new UnitCostEditorRow
            {
                SupplyId = imported.SupplyId,
                NmId = imported.NmId,
                Barcode = imported.Barcode,
            };
            SupplyUnitCosts.Add(row);
        }
        row.UnitCost = decimal.ToDouble(imported.UnitCost);
        row.FulfillmentCost = decimal.ToDouble(imported.FulfillmentCost);
    }

    /// <summary>
    /// Marketplaces not named here are shown by their enum name.
    /// </summary>
    private static string MarketplaceText(MarketplaceKind? marketplace) => marketplace switch
    {
        null => "",
        MarketplaceKind.Wildberries => "Wildberries",
        MarketplaceKind.Ozon => "Ozon",
        MarketplaceKind.YandexMarket => "Яндекс Маркет",
        _ => marketplace.Value.ToString(),
    };

    private static Dictionary<string, string> StoreNamesById()
    {
        // Ids compare ignoring case. When two stores share an id, the last name wins.
        return StoreCatalogService.GetStores()
            .GroupBy(store => store.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last().Name, StringComparer.OrdinalIgnoreCase);
    }

    private static string StoreName(IReadOnlyDictionary<string, string> names, string? storeId)
    {
        // A blank id gives an empty name. An unknown id is returned as it is.
        var id = storeId?.Trim() ?? "";
        if (id.Length == 0)
        {
            return "";
        }
        return names.TryGetValue(id, out var name) ? name : id;
    }

    /// <summary>
    /// Joins the store names with the same helper that splits them on import.
    /// </summary>
    private static string StoreNamesText(IReadOnlyDictionary<string, string> names, IReadOnlyList<string> storeIds)
    {
        return ExternalExpenseArticles.Join(storeIds.Select(id => StoreName(names, id)));
    }

    private static IReadOnlyList<string> StoreIdsFromNames(string text)
    {
        var stores = StoreCatalogService.GetStores();
        // Each name is matched to a store by name, ignoring case under the current culture, or by
        // id. Text that matches nothing is kept as the id.
        return ExternalExpenseArticles.Split(text)
            .Select(name => stores.FirstOrDefault(store =>
                string.Equals(store.Name, name, StringComparison.CurrentCultureIgnoreCase)
                || string.Equals(store.Id, name, StringComparison.OrdinalIgnoreCase))?.Id ?? name)
            .ToArray();
    }

    private void ApplyExpenseRow(CostsWorkbookExpenseRow imported)
    {
        var importedStoreIds = StoreIdsFromNames(imported.Stores);
        // An existing expense matches on year, month, codes text and category. For self-buyouts,
        // its stores, in the same order, and its SRID must match too.
        var existing = ExternalExpenses.FirstOrDefault(row =>
            TryToId(row.Year, out var year) && year == imported.Year
            && row.MonthIndex == imported.Month - 1
            && string.Equals(row.VendorCodesText, imported.VendorCode.Trim(), StringComparison.CurrentCultureIgnoreCase)
            && string.Equals(row.Category.Trim(), imported.Category, StringComparison.CurrentCultureIgnoreCase)
            && (!ExternalExpenseCategories.IsSelfBuyout(imported.Category)
                || row.StoreIds.SequenceEqual(importedStoreIds, StringComparer.OrdinalIgnoreCase)
                    && string.Equals(row.WbSelfBuyoutSrid, imported.WbSelfBuyoutSrid, StringComparison.OrdinalIgnoreCase)));
        // No match adds a new expense, with codes split from the file's text.
        if (existing is null)
        {
            existing = new ExternalExpenseEditorRow
            {
                Year = imported.Year,
                MonthIndex = imported.Month - 1,
                VendorCodes = ExternalExpenseArticles.Split(imported.VendorCode),
                Category = imported.Category,
            };
            ExternalExpenses.Add(existing);
        }
        // Stores are replaced only when the file names some. A blank stores cell keeps the current
        // stores.
        if (importedStoreIds.Count > 0)
        {
            ApplyStores(existing, importedStoreIds);
        }
        // Amount, units and SRID from the file overwrite the row.
        existing.WbSelfBuyoutSrid = "";
        existing.Amount = decimal.ToDouble(imported.Amount);
        existing.SelfBuyoutUnits = imported.SelfBuyoutUnits;
        existing.WbSelfBuyoutSrid = imported.WbSelfBuyoutSrid;
    }

    private IReadOnlyCollection<long> KnownNmIds()
    {
        // Card ids of visible products. Products without a card id are left out.
        return BarcodeProducts
            .Select(product => product.NmId)
            .Where(nmId => nmId > 0)
            .ToHashSet();
    }

    private static string Listed(IReadOnlyList<string> keys)
    {
        // Lists the first five keys and counts the rest. Example: seven keys give five, followed
        // by " и ещё 2".
        return string.Join(", ", keys.Take(5)) + (keys.Count > 5 ? $" и ещё {keys.Count - 5}" : "");
    }

    private IReadOnlyList<string> FindUnknownBarcodes(IReadOnlyList<CostsWorkbookBarcodeRow> rows)
    {
        var products = ProductsByNmId();
        var outsideCatalog = OutsideFilterCatalog();
        var unknown = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            if (FindBarcodeRow(products, row) is not null || KnownOutsideFilter(outsideCatalog, row))
            {
                continue;
            }
            // Keys look like "nmId:barcode" and are deduplicated, so a barcode repeated in the
            // file is reported once.
            var key = $"{row.NmId}:{row.Barcode}";
            if (seen.Add(key))
            {
                unknown.Add(key);
            }
        }
        return unknown;
    }

    private static BarcodeUnitCostEditorRow? FindBarcodeRow(
        IReadOnlyDictionary<long, UnitCostProductRow> productsByNmId,
        CostsWorkbookBarcodeRow imported)
    {
        // The card must be among the visible products before barcodes are compared.
        if (!productsByNmId.TryGetValue(imported.NmId, out var product))
        {
            return null;
        }
        var normalized = NormalizeBarcode(imported.Barcode);
        // The first size with any barcode matching the normalized one. Ozon sizes are matched by
        // their barcodes here, not by their SKU.
        return product.Barcodes.FirstOrDefault(row => row.Barcodes.Any(barcode =>
            string.Equals(NormalizeBarcode(barcode), normalized, StringComparison.Ordinal)));
    }

    private static bool KnownOutsideFilter(
        IReadOnlyList<MarketplaceCatalogProduct> outsideCatalog,
        CostsWorkbookBarcodeRow imported)
    {
        var normalized = NormalizeBarcode(imported.Barcode);
        // Same test as TryApplyCostOutsideFilter: the same card id and a variant with the barcode.
        return outsideCatalog.Any(product =>
            UnitCostProductCatalog.TryGetCardId(product, out var id) && id == imported.NmId
            && product.Variants.Any(variant => variant.Barcodes.Any(code => NormalizeBarcode(code) == normalized)));
    }

    private Dictionary<long, UnitCostProductRow> ProductsByNmId()
    {
        // The first product per nmId. Products without a card id all share the key 0.
        return BarcodeProducts
            .GroupBy(product => product.NmId)
            .ToDictionary(group => group.Key, group => group.First());
    }

    private static string ImportErrorsText(IReadOnlyList<CostsWorkbookRowError> errors)
    {
        // Shows at most three errors, with the sheet and row when a sheet is named. Example: five
        // errors show three, followed by "и ещё ошибок: 2".
        var shown = errors
            .Take(3)
            .Select(error => error.Sheet.Length == 0
                ? error.Error
                : $"лист «{error.Sheet}», строка {error.Row}: {error.Error}");
        var text = "Импорт отменён. " + string.Join("; ", shown);
        return errors.Count <= 3 ? text + "." : $"{text} — и ещё ошибок: {errors.Count - 3}.";
    }

    private static bool TryToId(double value, out long id)
    {
        // Rejects NaN, infinities, zero, negatives and fractions.
        id = 0;
        if (!double.IsFinite(value) || value <= 0 || value != Math.Truncate(value))
        {
            return false;
        }
        id = Convert.ToInt64(value);
        return true;
    }

    private static decimal ToMoney(double value)
    {
        // Non-finite, zero and negative values all become zero.
        if (!double.IsFinite(value) || !(value > 0))
        {
            return decimal.Zero;
        }
        // Rounds to two decimals with Math.Round's default rounding of midpoints to even.
        return Convert.ToDecimal(Math.Round(value, 2), CultureInfo.InvariantCulture);
    }

    private static long RequirePositiveInteger(double value, string field)
    {
        // Rejects NaN, infinities, zero and fractions, and values above long.MaxValue, so the
        // conversion below cannot overflow.
        if (!double.IsFinite(value) || value <= 0 || value != Math.Truncate(value) || value > long.MaxValue)
        {
            throw new InvalidOperationException($"{field} должен быть положительным целым числом.");
        }
        return Convert.ToInt64(value);
    }

    private static double RequireNonNegativeNumber(double value, string field)
    {
        if (!double.IsFinite(value) || value < 0)
        {
            throw new InvalidOperationException($"{field}: укажите неотрицательное число.");
        }
        return value;
    }

    /// <summary>
    /// Trims the value. An empty result is refused only when allowEmpty is false.
    /// </summary>
    private static string RequireSingleLineText(string value, string field, bool allowEmpty)
    {
        var trimmed = value.Trim();
        if (!allowEmpty && trimmed.Length == 0)
        {
            throw new InvalidOperationException($"{field} не может быть пустым.");
        }
        // Semicolons and line breaks separate the fields and lines of the saved text, so they are
        // refused in any field.
        if (trimmed.Contains(';') || trimmed.Contains('\r') || trimmed.Contains('\n'))
        {
            throw new InvalidOperationException($"{field} не должен содержать точку с запятой или перенос строки.");
        }
        return trimmed;
    }

    private static string FormatNumber(double value)
    {
        // Invariant culture, at most two decimals and no grouping. Example: 1234.567 gives
        // "1234.57", and 10 gives "10".
        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns false on an equal value, so callers skip their dependent notifications and
        // reloads.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // Raised on the calling thread, so callers are expected to be on the UI thread.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// The stored supplies of one store, with its goods count per supply id, as loaded together by
    /// LoadStoredSupplyListAsync.
    /// </summary>
    private readonly record struct StoreSupplies(
        StoreProfile Store,
        IReadOnlyList<AcceptedSupply> Supplies,
        IReadOnlyDictionary<long, int> GoodsCounts);
}
