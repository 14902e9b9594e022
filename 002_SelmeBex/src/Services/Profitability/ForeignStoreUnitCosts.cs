/*
 * Separates unit cost rows into those that apply to the current store and those only another
 * store's Marketplace catalogue recognises. Split builds a normalised identifier index for each
 * catalogue, then checks each row's barcode and NmId against both. A row is hidden only when it
 * has no SupplyId, the visible catalogue does not know it and the other stores' catalogue does, so
 * rows unknown everywhere stay visible as data gaps.
 */
using SelmeBex.Domain.Profitability;
using SelmeBex.Services.Catalog;

namespace SelmeBex.Services.Profitability;

/// <summary>
/// A unit cost may legitimately be rare in one store and absent from another. Only the Marketplace
/// catalogues can distinguish that case; simultaneous absence anywhere else is still a data gap.
/// </summary>
public static class ForeignStoreUnitCosts
{
    public static UnitCostVisibility Split(
        IReadOnlyCollection<UnitCostEntry> unitCosts,
        IReadOnlyCollection<MarketplaceCatalogProduct> visibleCatalog,
        IReadOnlyCollection<MarketplaceCatalogProduct> otherStoresCatalog)
    {
        ArgumentNullException.ThrowIfNull(unitCosts);
        var visible = new CatalogIndex(visibleCatalog);
        var otherStores = new CatalogIndex(otherStoresCatalog);
        // With no other-store identifiers nothing can be shown to be foreign, so every row is
        // returned as visible and Hidden is empty.
        if (otherStores.IsEmpty)
            return new UnitCostVisibility([.. unitCosts], []);

        var applicable = new List<UnitCostEntry>(unitCosts.Count);
        var foreign = new List<UnitCostEntry>();
        foreach (var entry in unitCosts)
        {
            // Example: a row with barcode " ab1 " and no SupplyId, absent from the visible index
            // but indexed as "AB1" for other stores, goes to foreign; the same row with a SupplyId
            // stays applicable.
            if (entry.SupplyId.HasValue || visible.Knows(entry) || !otherStores.Knows(entry))
                applicable.Add(entry);
            else
                foreign.Add(entry);
        }

        return new UnitCostVisibility(applicable, foreign);
    }

    private sealed class CatalogIndex
    {
        private readonly HashSet<string> _identifiers = new(StringComparer.Ordinal);
        private readonly HashSet<long> _cards = [];

        public CatalogIndex(IReadOnlyCollection<MarketplaceCatalogProduct> catalog)
        {
            // A null catalogue indexes as empty, so a null visible catalogue hides every row the
            // other stores know.
            foreach (var product in catalog ?? [])
            {
                Remember(product.ProductId);
                Remember(product.PlatformProductId);
                if (UnitCostProductCatalog.TryGetCardId(product, out var cardId))
                    _cards.Add(cardId);
                foreach (var variant in product.Variants)
                    foreach (var barcode in variant.Barcodes)
                        Remember(barcode);
            }
        }

        public bool IsEmpty => _identifiers.Count == 0 && _cards.Count == 0;

        public bool Knows(UnitCostEntry entry)
        {
            var barcode = Normalize(entry.Barcode);
            // An empty barcode never matches, so such rows rely on NmId alone.
            return (barcode.Length > 0 && _identifiers.Contains(barcode)) || _cards.Contains(entry.NmId);
        }

        private void Remember(string? identifier)
        {
            var normalized = Normalize(identifier);
            if (normalized.Length > 0)
                _identifiers.Add(normalized);
        }

        /// <summary>
        /// Trimming and upper-casing make " ab1 " and "AB1" equal under the ordinal set; null
        /// becomes empty, which Remember skips.
        /// </summary>
        private static string Normalize(string? value) => value?.Trim().ToUpperInvariant() ?? "";
    }
}

/// <summary>Costs which belong to the current store versus rows left from another store profile.</summary>
public sealed record UnitCostVisibility(
    IReadOnlyList<UnitCostEntry> Visible,
    IReadOnlyList<UnitCostEntry> Hidden);
