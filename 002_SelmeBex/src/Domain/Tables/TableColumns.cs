namespace SelmeBex.Domain.Tables;

/// <summary>
/// Maps the header's sorted flag and direction onto the three-state cycle; an unsorted header is
/// None whatever the direction flag says.
/// </summary>
public static class TableSortPolicy
{
    /// <summary>Состояние сортировки заголовка по признакам таблицы.</summary>
    public static TableSortState Resolve(bool isSorted, bool descending) =>
        !isSorted ? TableSortState.None : descending ? TableSortState.Descending : TableSortState.Ascending;

    /// <summary>Следующий шаг цикла None→Desc→Asc→None, на каждом заголовке независимо.</summary>
    public static TableSortState Next(TableSortState current) => current switch
    {
        TableSortState.Ascending => TableSortState.None,
        TableSortState.Descending => TableSortState.Ascending,
        _ => TableSortState.Descending,
    };
}

/// <summary>Критерий числового столбца: пустая граница = полуоткрытый интервал. Для процентов
/// ввод задаётся в процентах (2 = 2%), а хранится доля (0,02).</summary>
public sealed record TableNumericFilter(decimal? Min, decimal? Max)
{
    public static TableNumericFilter Empty { get; } = new(null, null);

    public bool IsEmpty => Min is null && Max is null;

    public bool Matches(decimal value) =>
        (Min is null || value >= Min.Value) && (Max is null || value <= Max.Value);

    /// <summary>Переставляет границы, если min вдруг оказался больше max (обратный ввод не
    /// должен давать пустую таблицу без объяснений).</summary>
    public static TableNumericFilter Parse(string? minText, string? maxText, TableValueKind valueKind)
    {
        // The result flag is ignored, so unreadable text leaves that bound open rather than
        // rejecting the whole filter.
        TryParseBound(minText, valueKind, out var min);
        TryParseBound(maxText, valueKind, out var max);
        // The swap happens only when both bounds are present: min "10", max "5" gives 5..10.
        if (min is { } lower && max is { } upper && lower > upper)
        {
            (min, max) = (max, min);
        }
        return new TableNumericFilter(min, max);
    }

    /// <summary>Граница из текста поля ввода в хранимой единице. Пусто и кривой текст = «без границы».</summary>
    public static bool TryParseBound(string? text, TableValueKind valueKind, out decimal? bound)
    {
        bound = null;
        var trimmed = text?.Trim() ?? "";
        if (trimmed.Length == 0)
        {
            return true;
        }
        var normalized = NormalizeNumber(trimmed);
        // Text with no digits or separators, such as "abc", normalizes to empty and is rejected. A
        // sign left mid-number, as in "5-3", fails because only a leading sign is allowed.
        if (normalized.Length == 0
            || !decimal.TryParse(normalized, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
        {
            return false;
        }
        // Percent input is divided by 100: "2" is stored as 0.02.
        var scale = valueKind == TableValueKind.Percent ? 100m : 1m;
        bound = value / scale;
        return true;
    }

    public string MinText(TableValueKind valueKind) => BoundText(Min, valueKind);

    public string MaxText(TableValueKind valueKind) => BoundText(Max, valueKind);

    private static string BoundText(decimal? bound, TableValueKind valueKind)
    {
        if (bound is not { } value)
        {
            return "";
        }
        var scale = valueKind == TableValueKind.Percent ? 100m : 1m;
        // This converts back to the typed unit and rounds to two decimals: 0.155 shows as "15.5".
        // The current culture's separator is read back by NormalizeNumber, which accepts both ','
        // and '.'.
        return (value * scale).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>«−15,5 %», «15.5%», «1 234,5» читаются как число: тире приводятся к минусу,
    /// последний разделитель дробный, остальные — разделители групп.
    /// Остальной текст игнорируется: валюта и процент задаются столбцом, а не буквами в поле ввода.</summary>
    private static string NormalizeNumber(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }
        var letters = new System.Text.StringBuilder(text.Length);
        foreach (var ch in text)
        {
            // '+' and '-' are kept wherever they appear.
            if (char.IsDigit(ch) || ch is '+' or '-')
            {
                letters.Append(ch);
            }
            else if (ch is ',' or '.')
            {
                letters.Append('.');
            }
            else if (ch is '\u2012' or '\u2013' or '\u2212')
            {
                letters.Append('-');
            }
        }
        var normalized = letters.ToString();
        var lastDot = normalized.LastIndexOf('.');
        // The last separator becomes the decimal point and earlier ones are dropped. "1.234,5"
        // becomes "1234.5", and "1 234" becomes "1234". A lone separator is always decimal, so
        // "1,234" becomes 1.234.
        return lastDot >= 0
            ? normalized[..lastDot].Replace(".", "") + normalized[lastDot..]
            : normalized;
    }
}

/// <summary>Число из текста ячейки в хранимой единице; для текстовых столбцов и кривого текста — null.</summary>
public static class TableNumericText
{
    public static decimal? Parse(string? text, TableValueKind valueKind)
    {
        // The default value kind yields no number, without parsing.
        if (valueKind == default)
        {
            return null;
        }
        return TableNumericFilter.TryParseBound(text, valueKind, out var value) ? value : null;
    }
}

/// <summary>Одна строка редактора столбцов: видимость, закрепление и ширина.</summary>
public sealed record TableColumnEdit(string Key, bool IsVisible, bool IsFrozen, double Width);

/// <summary>
/// Сохранённое состояние таблиц: порядок и ширина столбцов, которые таблица записывает и читает.
/// <see cref="Sections"/> — по одному разделу на таблицу.
/// </summary>
public sealed record TableLayoutState
{
    public TableLayoutState() => Sections = new Dictionary<string, TableSectionLayout>(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, TableSectionLayout> Sections { get; init; }

    public TableSectionLayout? Section(string sectionKey) =>
        Sections.TryGetValue(sectionKey, out var section) ? section : null;

    public TableLayoutState With(string sectionKey, TableSectionLayout layout)
    {
        // Changes go into a copy, so the previous state and its dictionary stay unchanged. Keys
        // stay ordinal whatever comparer the source used.
        var sections = new Dictionary<string, TableSectionLayout>(Sections, StringComparer.Ordinal)
        {
            [sectionKey] = layout,
        };
        return this with { Sections = sections };
    }
}

/// <summary>
/// Чистые действия над порядком и шириной. Входной список не мутируется: результат
/// собирается заново и сохраняется у владельца.
/// </summary>
public static class TableLayoutPolicy
{
    public static IReadOnlyList<TableColumnLayout> Order(IEnumerable<TableColumnLayout> columns) =>
        columns
            .OrderBy(column => !(column.IsFrozen ?? false))
            .ThenBy(column => column.Order)
            .ToArray();

    /// <summary>Видимые столбцы в порядке отображения.</summary>
    public static IReadOnlyList<TableColumnLayout> Visible(IEnumerable<TableColumnLayout> columns) =>
        Order(columns.Where(column => column.IsVisible));

    /// <summary>Склеить сохранённое с каталогом: столбцы, которых нет в каталоге, отбрасываются,
    /// недостающие добавляются в конец со значениями по умолчанию. Без сохранённого — полная раскладка.</summary>
    public static IReadOnlyList<TableColumnLayout> Normalize(
        TableColumnCatalog catalog,
        IReadOnlyList<TableColumnLayout>? saved)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        if (saved is null || saved.Count == 0)
        {
            return catalog.FullLayout();
        }
        // Keys not in the catalog are dropped. If a key is saved twice, the last entry wins.
        var byKey = saved
            .Where(column => catalog.Keys.Contains(column.Key))
            .GroupBy(column => column.Key, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);
        var layout = catalog.All
            .Select((definition, index) => byKey.TryGetValue(definition.Key, out var saved)
                ? saved with { Key = definition.Key, Width = catalog.ClampWidth(definition.Key, saved.Width), IsFrozen = saved.IsFrozen ?? definition.IsFrozenByDefault }
                : new TableColumnLayout
                {
                    Key = definition.Key,
                    Order = 1000 + index,
                    IsVisible = definition.IsVisibleByDefault,
                    IsFrozen = definition.IsFrozenByDefault,
                    Width = definition.DefaultWidth,
                })
            .ToArray();
        // Orders are collapsed to 0..n-1 after the frozen-first sort.
        return Renumber(Order(layout));
    }

    /// <summary>Применить строки редактора столбцов: позиции, видимость и закрепление.</summary>
    public static IReadOnlyList<TableColumnLayout> ApplyEditorOrder(
        TableColumnCatalog catalog,
        IReadOnlyList<TableColumnLayout> columns,
        IReadOnlyList<TableColumnEdit> edits)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(edits);
        // The editor row position becomes the order. A duplicate key in the edits makes
        // ToDictionary throw.
        var edited = edits.Select((edit, order) => (edit, order))
            .ToDictionary(item => item.edit.Key, item => (edit: item.edit, order: item.order), StringComparer.Ordinal);
        // Columns without an edit keep their Order, and edits for unknown keys are ignored. The
        // result is neither sorted nor renumbered.
        return columns.Select(column => edited.TryGetValue(column.Key, out var editorRow)
            ? column with
            {
                Order = 1000 + editorRow.order,
                IsVisible = editorRow.edit.IsVisible,
                IsFrozen = editorRow.edit.IsFrozen,
                Width = catalog.ClampWidth(column.Key, editorRow.edit.Width),
            }
            : column).ToArray();
    }

    /// <summary>Сменить ширину одного столбца, довести до границ каталога</summary>
    public static IReadOnlyList<TableColumnLayout> Resize(
        TableColumnCatalog catalog,
        IReadOnlyList<TableColumnLayout> columns,
        string key,
        double width)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var clamped = catalog.ClampWidth(key, width);
        // If the key matches no column, an equal copy is returned.
        return columns
            .Select(column => string.Equals(column.Key, key, StringComparison.Ordinal)
                ? column with { Width = clamped }
                : column)
            .ToArray();
    }

    private static IReadOnlyList<TableColumnLayout> Renumber(IReadOnlyList<TableColumnLayout> columns) =>
        columns.Select((column, order) => column with { Order = order }).ToArray();
}

public static class TableSelectionPolicy
{
    /// <summary>Состояние переключателя «выбрать всё»: если есть невыбранная строка, он включает
    /// всех. Пустая или полностью выбранная таблица — «снять всё».</summary>
    public static bool NextSelectAllState(IEnumerable<bool> selection) => selection.Any(isSelected => !isSelected);
}
