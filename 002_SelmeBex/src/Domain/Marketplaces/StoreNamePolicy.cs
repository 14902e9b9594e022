/*
 * Validates a store's display name. It trims the name, rejects an empty one, and rejects a name
 * already used by another store, ignoring case under the current culture.
 */
namespace SelmeBex.Domain.Marketplaces;

/// <summary>Единые технические ограничения на отображаемое название магазина.</summary>
public static class StoreNamePolicy
{
    public static string NormalizeUnique(string? name, string storeId, IEnumerable<StoreProfile> stores)
    {
        string normalizedName = name?.Trim() ?? "";
        if (normalizedName.Length == 0)
            throw new ArgumentException("Укажите название магазина.", nameof(name));
        // The store with the same Id is skipped, so renaming a store to its own name, or changing
        // only its case, does not count as a collision.
        bool collision = stores.Any(store => !string.Equals(store.Id, storeId, StringComparison.Ordinal)
            && string.Equals(store.Name, normalizedName, StringComparison.CurrentCultureIgnoreCase));
        if (collision)
            throw new InvalidOperationException("Магазин с таким названием уже добавлен.");
        return normalizedName;
    }
}
