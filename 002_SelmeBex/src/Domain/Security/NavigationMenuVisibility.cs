namespace SelmeBex.Domain.Security;

/// <summary>Одна страница из секционного навигационного меню для настройки.</summary>
public sealed record NavigationSectionDefinition(string Tag, string Title);

/// <summary>
/// Список страниц для настройки меню: не зависит от текущего пользователя
/// и даёт весь перечень страниц.
/// </summary>
public static class NavigationSectionCatalog
{
    public static IReadOnlyList<NavigationSectionDefinition> Items { get; } =
    [
        new("home", "Сводка"),
        new("profit-and-loss", "Прибыль и убытки"),
        new("analytics", "Отчёт по товарам"),
        new("costs", "Затраты"),
        new("price-promotions", "Цены"),
        new("operational", "Рука на пульсе"),
        new("excel", "Эксель для поставок"),
        new("bidder", "Реклама"),
        new("calculators", "Калькулятор")
    ];

    public static IReadOnlyList<string> Tags { get; } = Items.Select(item => item.Tag).ToArray();

    /// <returns>Заголовок страницы или сам тег, если страница неизвестна.</returns>
    public static string TitleFor(string tag)
    {
        foreach (var item in Items)
        {
            if (string.Equals(item.Tag, tag, StringComparison.Ordinal))
                return item.Title;
        }

        // An unknown tag is returned unchanged as its own title.
        return tag;
    }
}

/// <summary>
/// Состояние скрытия и порядка страниц навигационного меню у каждого пользователя.
/// Ключ словаря — идентификатор пользователя.
/// </summary>
public sealed record NavigationMenuVisibilityState
{
    public IReadOnlyDictionary<string, IReadOnlyCollection<string>> HiddenTagsByUser { get; init; }
        = new Dictionary<string, IReadOnlyCollection<string>>(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, IReadOnlyCollection<string>> OrderedTagsByUser { get; init; }
        = new Dictionary<string, IReadOnlyCollection<string>>(StringComparer.Ordinal);
}

/// <summary>
/// Чтение и изменение видимости и порядка страниц меню.
/// Методы <see cref="SetHiddenTags"/> и <see cref="SetOrderedTags"/> не мутируют
/// полученное состояние, а возвращают новое, чтобы вызывающий сохранил его целиком.
/// </summary>
public static class NavigationMenuVisibilityEvaluator
{
    /// <returns>
    /// Пустое множество, если состояние не задано или у пользователя нет записей;
    /// при пустых полях <paramref name="userId"/> — тоже пустое множество.
    /// </returns>
    public static IReadOnlySet<string> GetHiddenTags(NavigationMenuVisibilityState? source, string userId)
    {
        // A blank userId gives an empty set here, while both setters throw for it.
        if (source is null || string.IsNullOrWhiteSpace(userId)
            || !source.HiddenTagsByUser.TryGetValue(userId, out var tags))
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }

        // Stored tags are trimmed and blanks are dropped on read as well, so state saved by other
        // code still compares ordinally.
        return tags.Where(tag => !string.IsNullOrWhiteSpace(tag)).Select(tag => tag.Trim()).ToHashSet(StringComparer.Ordinal);
    }

    /// <returns>Копия состояния с пользовательской строкой меню.</returns>
    public static NavigationMenuVisibilityState SetHiddenTags(
        NavigationMenuVisibilityState? source, string userId, IEnumerable<string> hiddenTags)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new InvalidOperationException("Не удалось определить профиль настройки меню.");
        }

        // The map is copied into a new ordinal dictionary, so the caller's source stays unchanged.
        var byUser = (source?.HiddenTagsByUser ?? new Dictionary<string, IReadOnlyCollection<string>>())
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

        // Hidden tags are a set: they are deduplicated and sorted ordinally, so the same choice is
        // always stored the same way. For example, [" b", "a", "b"] is stored as ["a", "b"].
        var normalized = hiddenTags
            .Where(tag => !string.IsNullOrWhiteSpace(tag))
            .Select(tag => tag.Trim())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(tag => tag, StringComparer.Ordinal)
            .ToArray();

        // Removing the entry rather than storing an empty array makes an empty choice read back
        // through the missing-key path.
        if (normalized.Length == 0)
        {
            byUser.Remove(userId);
        }
        else
        {
            byUser[userId] = normalized;
        }

        return new NavigationMenuVisibilityState
        {
            HiddenTagsByUser = byUser,
            OrderedTagsByUser = source?.OrderedTagsByUser ?? new Dictionary<string, IReadOnlyCollection<string>>(StringComparer.Ordinal)
        };
    }

    /// <returns>
    /// Удалённые из кода страницы не попадают в результат: листинг без них, чтобы старое
    /// состояние не сохранило путь к исчезнувшей странице.
    /// </returns>
    public static IReadOnlyList<string> GetOrderedTags(
        NavigationMenuVisibilityState? source, string userId, IEnumerable<string> availableTags)
    {
        // Duplicates are dropped while keeping the catalog order, which is the default order.
        var available = availableTags
            .Where(tag => !string.IsNullOrWhiteSpace(tag))
            .Select(tag => tag.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (source is null || string.IsNullOrWhiteSpace(userId)
            || !source.OrderedTagsByUser.TryGetValue(userId, out var tags))
        {
            return available;
        }

        var availableSet = available.ToHashSet(StringComparer.Ordinal);
        // Saved tags that are no longer available are dropped, so a removed page never comes back.
        var savedTags = tags
            .Where(tag => !string.IsNullOrWhiteSpace(tag))
            .Select(tag => tag.Trim())
            .Where(availableSet.Contains)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var savedSet = savedTags.ToHashSet(StringComparer.Ordinal);

        // Available pages not yet saved go at the end in catalog order. For example, saved [c, x,
        // a] with available [a, b, c] gives [c, a, b].
        return savedTags
            .Concat(available.Where(tag => !savedSet.Contains(tag)))
            .ToArray();
    }

    public static NavigationMenuVisibilityState SetOrderedTags(
        NavigationMenuVisibilityState? source, string userId, IEnumerable<string> orderedTags)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new InvalidOperationException("Не удалось определить профиль настройки меню.");
        }

        var byUser = (source?.OrderedTagsByUser ?? new Dictionary<string, IReadOnlyCollection<string>>())
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // Unlike hidden tags, these are not sorted, because the sequence itself is the setting.
        var normalized = orderedTags
            .Where(tag => !string.IsNullOrWhiteSpace(tag))
            .Select(tag => tag.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // With no entry, GetOrderedTags falls back to the available order.
        if (normalized.Length == 0)
        {
            byUser.Remove(userId);
        }
        else
        {
            byUser[userId] = normalized;
        }

        return new NavigationMenuVisibilityState
        {
            HiddenTagsByUser = source?.HiddenTagsByUser ?? new Dictionary<string, IReadOnlyCollection<string>>(StringComparer.Ordinal),
            OrderedTagsByUser = byUser
        };
    }
}
