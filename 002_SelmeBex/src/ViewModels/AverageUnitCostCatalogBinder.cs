/*
 * Builds the rows of the average unit cost editor from saved cost entries and product hints. Only
 * saved entries with no supply, no barcode and a positive NmId are used, and they are grouped by
 * NmId. Hints are merged per NmId. Every NmId found in either source gets at least one row: one
 * per saved entry, or a single blank row. Rows are sorted by title, then vendor code, then NmId.
 */
using SelmeBex.Domain.Profitability;

namespace SelmeBex.ViewModels;

internal static class AverageUnitCostCatalogBinder
{
    public static IReadOnlyList<UnitCostEditorRow> Bind(
        IReadOnlyCollection<UnitCostEntry> unitCosts,
        IReadOnlyCollection<AverageUnitCostProductHint> products)
    {
        // Entries tied to a supply or a barcode, or with an NmId of zero or less, are dropped here
        // and never reach the editor. The lookup returns an empty sequence for an NmId with no
        // saved entries.
        var saved = (unitCosts ?? [])
            .Where(entry => !entry.SupplyId.HasValue && string.IsNullOrWhiteSpace(entry.Barcode) && entry.NmId > 0)
            .ToLookup(entry => entry.NmId);

        var hints = new Dictionary<long, AverageUnitCostProductHint>();
        foreach (var product in products ?? [])
        {
            if (product.NmId <= 0) continue;
            // When several hints share an NmId, they are folded left to right, so the first
            // non-blank title, vendor code or photo wins.
            hints[product.NmId] = hints.TryGetValue(product.NmId, out var current)
                ? Merge(current, product)
                : product;
        }

        return hints.Keys
            .Concat(saved.Select(group => group.Key))
            .Distinct()
            .Select(nmId =>
            {
                hints.TryGetValue(nmId, out var hint);
                // An NmId that only has saved entries finds no hint. The zero NmId of the result
                // marks that case, and it is replaced with a placeholder that carries the id and
                // empty texts.
                hint = hint.NmId == 0
                    ? new AverageUnitCostProductHint(nmId, "", "", "")
                    : hint;
                return (nmId, hint, SavedEntries: saved[nmId].ToArray());
            })
            .OrderBy(item => item.hint.Title, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.hint.VendorCode, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.nmId)
            .SelectMany(item => CreateRows(item.hint, item.SavedEntries))
            .ToArray();
    }

    private static IEnumerable<UnitCostEditorRow> CreateRows(
        AverageUnitCostProductHint hint,
        IReadOnlyList<UnitCostEntry> saved)
    {
        // A product with no saved cost still gets one editable row that is not marked persisted,
        // so a cost can be entered for it.
        if (saved.Count == 0)
        {
            var empty = CreateRow(hint);
            empty.EnableEditTracking();
            yield return empty;
            yield break;
        }

        foreach (var entry in saved)
        {
            var row = CreateRow(hint);
            // Values are loaded and the row is marked persisted before edit tracking starts.
            row.UnitCost = (double)entry.UnitCost;
            row.FulfillmentCost = (double)entry.FulfillmentCost;
            row.MarkPersisted();
            row.EnableEditTracking();
            yield return row;
        }
    }

    private static UnitCostEditorRow CreateRow(AverageUnitCostProductHint hint) => new()
    {
        NmId = hint.NmId,
        Title = hint.Title,
        VendorCode = hint.VendorCode,
        PhotoUrl = hint.PhotoUrl
    };

    private static AverageUnitCostProductHint Merge(
        AverageUnitCostProductHint current,
        AverageUnitCostProductHint incoming) => current with
        {
            Title = FirstNotEmpty(current.Title, incoming.Title),
            VendorCode = FirstNotEmpty(current.VendorCode, incoming.VendorCode),
            PhotoUrl = FirstNotEmpty(current.PhotoUrl, incoming.PhotoUrl)
        };

    /// <summary>
    /// Only the right value is trimmed. For example, a blank left with " Shirt " gives "Shirt",
    /// while a non-blank left is returned untouched.
    /// </summary>
    private static string FirstNotEmpty(string left, string right)
        => string.IsNullOrWhiteSpace(left) ? right.Trim() : left;
}
