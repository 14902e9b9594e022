/*
 * Domain types for a user-configurable table: column and section layouts, named column presets
 * kept per section key, preset validation and comparison, a mutable filter store and grouping
 * options. Preset state is immutable, so each change yields a new state object. Preset comparison
 * normalizes both layouts against a column catalog before comparing them. The filter store keeps
 * text and numeric filters in separate dictionaries, and a column counts as filtered when either
 * one holds its key.
 */
namespace SelmeBex.Domain.Tables;

/// <summary>Состояние столбца как часть пользовательского макета таблицы.</summary>
public sealed record TableColumnLayout
{
    public required string Key { get; init; }
    public int Order { get; init; }
    public bool IsVisible { get; init; } = true;
    public bool? IsFrozen { get; init; }
    public double Width { get; init; } = 110;
}

/// <summary>
/// Макет секции: порядок колонок, видимость, закрепление, сортировка и группировка.
/// </summary>
public sealed record TableSectionLayout
{
    public IReadOnlyList<TableColumnLayout> Columns { get; init; } = [];
    public string SortKey { get; init; } = "";
    public bool SortDescending { get; init; } = true;
    public int GroupingIndex { get; init; }
}

public sealed record TableColumnPreset
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public IReadOnlyList<TableColumnLayout> Columns { get; init; } = [];
}

public sealed record TableColumnPresetState
{
    public IReadOnlyDictionary<string, IReadOnlyList<TableColumnPreset>> Sections { get; init; } =
        new Dictionary<string, IReadOnlyList<TableColumnPreset>>(StringComparer.Ordinal);

    /// <summary>
    /// An unknown section key yields an empty list, never null.
    /// </summary>
    public IReadOnlyList<TableColumnPreset> Section(string key) =>
        Sections.TryGetValue(key, out var presets) ? presets : [];

    public TableColumnPresetState With(string key, IReadOnlyList<TableColumnPreset> presets)
    {
        // Copies every existing section into a new ordinal dictionary and then adds or replaces
        // the key, so the current instance and anyone holding it keep the old presets.
        var sections = new Dictionary<string, IReadOnlyList<TableColumnPreset>>(Sections, StringComparer.Ordinal)
        {
            [key] = presets,
        };
        return this with { Sections = sections };
    }
}

public static class TableColumnPresetPolicy
{
    public const string StandardId = "builtin:standard-columns";

    /// <summary>
    /// The standard preset always comes first and copies the defaults, followed by the section
    /// presets in their given order. Its id is not in GUID form, so it can never equal an id that
    /// passed Validate.
    /// </summary>
    public static IReadOnlyList<TableColumnPreset> BuiltIn(
        IReadOnlyList<TableColumnLayout> defaults,
        IReadOnlyList<TableColumnPreset> sectionPresets) =>
        new[]
        {
            new TableColumnPreset
            {
                Id = StandardId,
                Name = "Стандартный",
                Columns = defaults.ToArray(),
            },
        }.Concat(sectionPresets).ToArray();

    public static IReadOnlyList<TableColumnPreset> Validate(IReadOnlyList<TableColumnPreset> presets)
    {
        ArgumentNullException.ThrowIfNull(presets);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return presets.Select(preset =>
        {
            var name = preset.Name.Trim();
            // A name must be 1 to 60 characters after trimming, and names are unique ignoring
            // case, so "Main" and " main " clash. Ids must parse as a Guid and are also compared
            // ignoring case. ToArray runs the lambda eagerly, so the first bad preset throws from
            // Validate itself.
            if (name.Length is < 1 or > 60 || !names.Add(name) || !Guid.TryParse(preset.Id, out _) || !ids.Add(preset.Id))
                throw new ArgumentException("Названия шаблонов должны быть уникальными и не длиннее 60 символов.");
            return preset with { Name = name };
        }).ToArray();
    }

    public static bool Matches(
        TableColumnCatalog catalog,
        IReadOnlyList<TableColumnLayout> current,
        IReadOnlyList<TableColumnLayout> preset)
    {
        var a = TableLayoutPolicy.Normalize(catalog, current);
        var b = TableLayoutPolicy.Normalize(catalog, preset);
        // Order is not compared, only position after normalization. Widths count as equal within
        // half a unit: 110 and 110.4 match, but 110 and 110.5 do not.
        return a.Count == b.Count && a.Zip(b).All(pair =>
            pair.First.Key == pair.Second.Key
            && pair.First.IsVisible == pair.Second.IsVisible
            && pair.First.IsFrozen == pair.Second.IsFrozen
            && Math.Abs(pair.First.Width - pair.Second.Width) < 0.5d);
    }
}

/// <summary>Фильтры таблицы: текстовые и числовые ограничения столбцов.</summary>
public sealed class TableFilterStore
{
    private readonly Dictionary<string, HashSet<string>> _text = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TableNumericFilter> _numeric = new(StringComparer.Ordinal);

    public bool HasAny => _text.Count > 0 || _numeric.Count > 0;
    public bool IsActive(string key) => _text.ContainsKey(key) || _numeric.ContainsKey(key);
    public IReadOnlySet<string>? TextFilter(string key) => _text.GetValueOrDefault(key);
    public TableNumericFilter NumericFilter(string key) =>
        _numeric.TryGetValue(key, out var filter) ? filter : TableNumericFilter.Empty;

    /// <summary>
    /// Selecting at least as many values as are available means no restriction, so the key is
    /// dropped. For example, 5 of 5 removes the filter and 3 of 5 stores it. Later matching ignores
    /// case under the current culture.
    /// </summary>
    public void SetText(string key, IReadOnlyCollection<string> selectedValues, int availableCount)
    {
        if (selectedValues.Count >= availableCount) _text.Remove(key);
        else _text[key] = selectedValues.ToHashSet(StringComparer.CurrentCultureIgnoreCase);
    }

    public void SetNumeric(string key, TableNumericFilter filter)
    {
        // An empty numeric filter is removed so that HasAny and IsActive stay false for that
        // column.
        if (filter.IsEmpty) _numeric.Remove(key);
        else _numeric[key] = filter;
    }

    public void Clear(string key) { _text.Remove(key); _numeric.Remove(key); }
    public void ClearAll() { _text.Clear(); _numeric.Clear(); }
    /// <summary>
    /// A column without a text filter accepts every value.
    /// </summary>
    public bool MatchesText(string key, string value) => !_text.TryGetValue(key, out var cases) || cases.Contains(value);
    public bool MatchesNumeric(string key, decimal value) => !_numeric.TryGetValue(key, out var filter) || filter.Matches(value);
    /// <summary>
    /// A key that has both a text and a numeric filter is listed once.
    /// </summary>
    public IReadOnlyList<string> ActiveKeys() => _text.Keys.Concat(_numeric.Keys).Distinct(StringComparer.Ordinal).ToArray();
}

/// <summary>Опция группировки строк таблицы.</summary>
public sealed record TableGroupingOption(string Key, string DisplayName)
{
    /// <summary>Ключ «не группировать».</summary>
    public const string NoneKey = "none";

    /// <summary>Стандартный набор опций: первая — всегда «Без группировки».</summary>
    public static IReadOnlyList<TableGroupingOption> WithNone(
        params TableGroupingOption[] options) =>
        [None, .. options];

    /// <summary>
    /// A single shared instance. Because records compare by value, any option built with the same
    /// key and name equals it.
    /// </summary>
    public static TableGroupingOption None { get; } = new(NoneKey, "Без группировки");
}
