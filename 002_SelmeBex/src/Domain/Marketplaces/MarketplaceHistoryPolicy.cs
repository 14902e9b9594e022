/*
 * Decides how far back a store's history may be fetched, combining the per-store year setting with
 * the earliest date each marketplace API supports. NormalizeYears bounds the setting by
 * GetMaximumSelectableYears, GetStoreEarliestDate turns it into a cutoff date no earlier than the
 * API start, and TryClamp trims a requested period to that cutoff. Every method takes the
 * reference date as a parameter rather than reading the clock.
 */
namespace SelmeBex.Domain.Marketplaces;

/// <summary>Правила доступной глубины выгрузки истории по маркетплейсам.</summary>
public static class MarketplaceHistoryPolicy
{
    /// <summary>
    /// A stored value of 0 is treated as unset and replaced by this default in NormalizeYears.
    /// </summary>
    public const int DefaultYears = 2;
    public const int MinimumYears = 1;

    /// <summary>Приводит настройку к допустимым границам для конкретного маркетплейса.</summary>
    public static int NormalizeYears(int years, MarketplaceKind marketplace, DateOnly asOf) => Math.Clamp(
        years == 0 ? DefaultYears : years, MinimumYears, GetMaximumSelectableYears(marketplace, asOf));
    /// <summary>
    /// Marketplaces without a listed start date get DateOnly.MinValue, which the callers treat as
    /// having no API limit.
    /// </summary>
    public static DateOnly GetApiEarliestDate(MarketplaceKind marketplace) => marketplace switch
    {
        MarketplaceKind.Wildberries => new DateOnly(2024, 01, 29),
        MarketplaceKind.Ozon => new DateOnly(2022, 01, 01),
        _ => DateOnly.MinValue
    };
    /// <summary>Все года с календарной даты старта API до текущего года включительно.</summary>
    public static int GetMaximumSelectableYears(MarketplaceKind marketplace, DateOnly asOf)
    {
        DateOnly apiStart = GetApiEarliestDate(marketplace);
        // When the API start is not before the reference date, the range is never empty: it is at
        // least one year.
        if (apiStart == DateOnly.MinValue || apiStart >= asOf) return MinimumYears;
        // Whole calendar years are counted inclusively, so a start in year Y with asOf in year Y+2
        // gives 3, whatever the month.
        return Math.Max(MinimumYears, asOf.Year - apiStart.Year + 1);
    }

    public static DateOnly GetStoreEarliestDate(StoreProfile store, DateOnly asOf)
    {
        int years = NormalizeYears(store.HistoryYears, store.Marketplace, asOf);
        DateOnly profileEarliest = asOf.AddYears(-years);
        DateOnly apiEarliest = GetApiEarliestDate(store.Marketplace);
        // For a marketplace with no API date, apiEarliest is MinValue, so the profile cutoff
        // always wins.
        return profileEarliest > apiEarliest ? profileEarliest : apiEarliest;
    }

    public static bool TryClamp(StoreProfile store, DateOnly from, DateOnly to, DateOnly asOf,
        out DateOnly clampedFrom, out DateOnly clampedTo)
    {
        if (from > to) throw new ArgumentException("Начало периода не может быть позже конца.");
        DateOnly storeEarliest = GetStoreEarliestDate(store, asOf);
        clampedTo = to;
        clampedFrom = from;
        // Only the start of the range is moved forward, and the end is never capped at asOf.
        if (clampedTo < storeEarliest) return false;
        if (clampedFrom < storeEarliest) clampedFrom = storeEarliest;
        return true;
    }
}
