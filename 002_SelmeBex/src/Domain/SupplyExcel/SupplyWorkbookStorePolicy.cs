/*
 * Holds the scope, store and key rules for supply workbook values. Shared data uses "*" for both
 * store and marketplace, while a blank store id means all stores. Store lists keep only
 * Wildberries and Ozon, optionally narrowed by a filter index. Value keys join a sheet name and a
 * field with '|', except custom fields, which are kept bare.
 */
using SelmeBex.Domain.Marketplaces;

namespace SelmeBex.Domain.SupplyExcel;

/// <summary>
/// Workbook-scoped data is shared by all stores. Each workbook keeps its own cards and cell values;
/// reusable supplier fields live in the shared template store under this common scope.
/// </summary>
public static class SupplyTemplateScope
{
    public const string SharedStoreId = "*";
    public const string SharedMarketplace = "*";

    public static bool IsShared(string storeId)
        => string.Equals(storeId, SharedStoreId, StringComparison.Ordinal);
}

public static class SupplyTemplateStorePolicy
{
    public const string AllStoresId = "";

    public static bool IsAllStores(string storeId)
        => string.IsNullOrWhiteSpace(storeId);

    /// <summary>
    /// Index 1 gives Wildberries and 2 gives Ozon; 0 or any other index gives null, which Available
    /// treats as no marketplace filter.
    /// </summary>
    public static MarketplaceKind? Marketplace(int filterIndex) => filterIndex switch
    {
        1 => MarketplaceKind.Wildberries,
        2 => MarketplaceKind.Ozon,
        _ => null
    };

    public static IReadOnlyList<StoreProfile> Available(
        IEnumerable<StoreProfile> stores,
        int marketplaceFilterIndex)
    {
        var marketplace = Marketplace(marketplaceFilterIndex);
        // Results are ordered by marketplace enum value, then by name ignoring case in the current
        // culture.
        return stores
            .Where(store => store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon)
            .Where(store => !marketplace.HasValue || store.Marketplace == marketplace)
            .OrderBy(store => store.Marketplace)
            .ThenBy(store => store.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    public static StoreProfile? Select(
        IReadOnlyList<StoreProfile> available,
        params string[] preferredIds)
    {
        // Preferred ids are tried in order and blank ones are skipped; if none match, the first
        // available store is returned, or null for an empty list.
        foreach (var id in preferredIds)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                continue;
            }

            var store = available.FirstOrDefault(
                candidate => string.Equals(candidate.Id, id, StringComparison.Ordinal));
            if (store is not null)
            {
                return store;
            }
        }

        return available.FirstOrDefault();
    }
}

public static class SupplyTemplateValueKeys
{
    public const char Separator = '|';

    public static IReadOnlyList<string> SheetScopedFields { get; } =
    [
        "label_text",
        "fulfillment_tz",
        "name",
        "product_model",
        "opt_price",
        "website_link",
        "note",
        "gtin",
        "marking"
    ];

    public static bool IsSheetScopedField(string field)
        => SheetScopedFields.Contains(field, StringComparer.Ordinal);

    public static bool IsTemplateValueField(string field)
        => IsSheetScopedField(field) || SupplyWorkbookFieldKeys.IsCustom(field);

    /// <summary>
    /// For example sheet "Main" and field "note" give "Main|note".
    /// </summary>
    public static string For(string sheet, string field)
        => SupplyWorkbookFieldKeys.IsCustom(field) ? field : sheet + Separator + field;

    public static string Prefix(string sheet) => sheet + Separator;

    public static bool TryParse(string key, out string sheet, out string field)
    {
        // The last '|' splits the key, so a sheet name may itself contain '|'; a key with no
        // separator, or one that starts or ends with it, fails and the whole key is returned as
        // the field.
        var index = key.LastIndexOf(Separator);
        if (index <= 0 || index == key.Length - 1)
        {
            sheet = "";
            field = key;
            return false;
        }

        sheet = key[..index];
        field = key[(index + 1)..];
        return true;
    }

    public static string FieldOf(string key) => TryParse(key, out _, out var field) ? field : key;

    public static bool IsStoredKey(string key)
    {
        // A bare "marking" key is accepted alongside the sheet-scoped keys.
        if (SupplyWorkbookFieldKeys.IsCustom(key)
            || string.Equals(key, "marking", StringComparison.Ordinal))
        {
            return true;
        }

        return TryParse(key, out _, out var field) && IsSheetScopedField(field);
    }
}
