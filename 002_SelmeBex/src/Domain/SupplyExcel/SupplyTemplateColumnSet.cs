/*
 * Keeps an editable, in-memory set of supply-file templates (sheets) and their columns, plus the
 * keys of custom columns and sheets removed since the last save. The constructor keeps only custom
 * sheets from the input and adds placeholder sheets for custom sheet keys that appear only in the
 * columns. It then merges the loaded columns with the defaults. The editing methods change the two
 * lists in place, swapping records with `with` copies looked up by sheet and field. Validate runs
 * before saving; MarkSaved clears the removal sets after a save succeeds.
 */
namespace SelmeBex.Domain.SupplyExcel;

/// <summary>Один шаблон файла поставки.</summary>
public sealed record SupplyTemplateSheet(string Key, string Title, bool IsCustom);

/// <summary>Один загруженный столбец выбранного шаблона.</summary>
public sealed record SupplyTemplateCustomColumn(string Sheet, string SheetTitle, string Field, string Title);

/// <summary>
/// Состав шаблонов и столбцов для создания и редактирования.
/// Несохранённые изменения хранятся только в этом объекте.
/// Метод <see cref="MarkSaved"/> вызывается после успешного сохранения.
/// </summary>
public sealed class SupplyTemplateColumnSet
{
    /// <summary>
    /// Columns of every sheet, enabled and hidden together; a column is identified by its sheet and
    /// field keys, compared without case.
    /// </summary>
    private readonly List<SupplyExcelColumnSetting> _columns;
    private readonly List<SupplyExcelSheetSetting> _customSheets;
    private readonly HashSet<string> _removedCustomFields = new(StringComparer.Ordinal);
    private readonly HashSet<string> _removedSheets = new(StringComparer.Ordinal);

    /// <summary>
    /// Passes no sheet settings, but custom sheet keys found in the columns still get placeholder
    /// sheets.
    /// </summary>
    public SupplyTemplateColumnSet(IEnumerable<SupplyExcelColumnSetting> columns)
        : this([], columns)
    {
    }

    public SupplyTemplateColumnSet(
        IEnumerable<SupplyExcelSheetSetting> customSheets,
        IEnumerable<SupplyExcelColumnSetting> columns)
    {
        ArgumentNullException.ThrowIfNull(customSheets);
        ArgumentNullException.ThrowIfNull(columns);
        // Sheet settings whose key is not custom are dropped, and the rest are sorted by Order.
        _customSheets = customSheets
            .Where(sheet => SupplyWorkbookSheetKeys.IsCustom(sheet.Key))
            .OrderBy(sheet => sheet.Order)
            .ToList();
        // Materialized because the columns are read twice, here and in Merge.
        var loaded = columns.ToArray();
        // ToArray runs before the loop because the filter reads _customSheets, which the loop body
        // adds to.
        foreach (var key in loaded
            .Select(column => column.Sheet)
            .Where(SupplyWorkbookSheetKeys.IsCustom)
            .Distinct(StringComparer.Ordinal)
            .Where(key => !_customSheets.Any(sheet => SameKey(sheet.Key, key)))
            .ToArray())
        {
            // Placeholder sheet with a generic title, appended after the existing ones; with two
            // sheets loaded it gets Order 3.
            _customSheets.Add(new SupplyExcelSheetSetting
            {
                Key = key,
                Title = "Шаблон",
                Order = _customSheets.Count + 1
            });
        }

        // Merge receives the custom sheet keys along with the loaded columns, and its result
        // becomes the working list.
        _columns = SupplyExcelColumnDefaults.Merge(
                loaded,
                _customSheets.Select(sheet => sheet.Key))
            .ToList();
    }

    /// <summary>Все столбцы набора, включая скрытые.</summary>
    public IReadOnlyList<SupplyExcelColumnSetting> All => _columns;
    public IReadOnlyList<SupplyExcelSheetSetting> CustomSheets => _customSheets;
    /// <summary>Ключи загруженных столбцов, которые нужно убрать при сохранении.</summary>
    public IReadOnlyCollection<string> RemovedCustomFields => _removedCustomFields;
    public IReadOnlyCollection<string> RemovedSheets => _removedSheets;

    /// <summary>
    /// Rebuilt on every access. Standard keys come first, with "fulfillment" placed first because
    /// false sorts before true and OrderBy is stable. Custom sheets follow in list order.
    /// </summary>
    public IReadOnlyList<SupplyTemplateSheet> Sheets => SupplyWorkbookSheetKeys.Configurable
        .OrderBy(key => key != "fulfillment")
        .Select(key => new SupplyTemplateSheet(key, SupplyWorkbookSheetKeys.Title(key), false))
        .Concat(_customSheets.Select(sheet => new SupplyTemplateSheet(sheet.Key, sheet.Title, true)))
        .ToArray();

    public bool HasSheet(string sheet) => Sheets.Any(item => SameKey(item.Key, sheet));

    /// <summary>
    /// Returns the key itself when no sheet matches.
    /// </summary>
    public string SheetTitle(string sheet) =>
        Sheets.FirstOrDefault(item => SameKey(item.Key, sheet))?.Title ?? sheet;

    /// <summary>Список столбцов для файла поставки.</summary>
    public IReadOnlyList<SupplyExcelColumnSetting> Enabled(string sheet) => OfSheet(sheet)
        .Where(column => column.IsEnabled)
        .OrderBy(column => column.Order)
        .ToArray();

    /// <summary>
    /// Lists disabled columns that can be offered for restoring with AddStandard.
    /// </summary>
    public IReadOnlyList<SupplyExcelColumnSetting> Hidden(string sheet) => OfSheet(sheet)
        .Where(column => !column.IsEnabled && SupplyTemplateFields.IsOffered(column.Field))
        .OrderBy(column => column.Order)
        .ToArray();

    /// <summary>
    /// Gathers only enabled columns with custom field keys, across every sheet in Sheets order.
    /// </summary>
    public IReadOnlyList<SupplyTemplateCustomColumn> CustomColumns() => Sheets
        .SelectMany(sheet => Enabled(sheet.Key)
            .Where(column => SupplyWorkbookFieldKeys.IsCustom(column.Field))
            .Select(column => new SupplyTemplateCustomColumn(
                sheet.Key,
                sheet.Title,
                column.Field,
                column.Title)))
        .ToArray();

    /// <summary>
    /// Editable and computed columns split each sheet's enabled columns by
    /// SupplyTemplateFields.IsEditable.
    /// </summary>
    public IReadOnlyList<SupplyTemplateCustomColumn> EditableColumns() => Sheets
        .SelectMany(sheet => Enabled(sheet.Key)
            .Where(column => SupplyTemplateFields.IsEditable(column.Field))
            .Select(column => new SupplyTemplateCustomColumn(
                sheet.Key,
                sheet.Title,
                column.Field,
                column.Title)))
        .ToArray();

    public IReadOnlyList<SupplyTemplateCustomColumn> ComputedColumns() => Sheets
        .SelectMany(sheet => Enabled(sheet.Key)
            .Where(column => !SupplyTemplateFields.IsEditable(column.Field))
            .Select(column => new SupplyTemplateCustomColumn(
                sheet.Key,
                sheet.Title,
                column.Field,
                column.Title)))
        .ToArray();

    /// <summary>Переименовывает столбец.</summary>
    public bool Rename(string sheet, string field, string title)
    {
        // A null title is treated as empty.
        var value = (title ?? "").Trim();
        var index = IndexOf(sheet, field);
        // Returns false for an unknown column, a blank title or an unchanged title, so true always
        // means a change.
        if (index < 0 || value.Length == 0
            || string.Equals(_columns[index].Title, value, StringComparison.Ordinal))
        {
            return false;
        }

        _columns[index] = _columns[index] with { Title = value };
        return true;
    }

    /// <summary>Сдвигает столбец в файле поставки. <c>-1</c> — вверх, <c>+1</c> — вниз.</summary>
    public bool Move(string sheet, string field, int offset)
    {
        // Positions in the enabled list are used, not raw Order values. For orders 1, 3, 7 on
        // fields A, B, C, Move(B, +1) gives A, C, B, renumbered 1, 2, 3.
        var ordered = Enabled(sheet).ToList();
        var from = ordered.FindIndex(column => SameKey(column.Field, field));
        var to = from + offset;
        // to equals from only when the offset is zero.
        if (from < 0 || to < 0 || to >= ordered.Count || to == from)
        {
            return false;
        }

        var moving = ordered[from];
        ordered.RemoveAt(from);
        ordered.Insert(to, moving);
        Renumber(ordered);
        return true;
    }

    /// <summary>
    /// Убирает столбец из файла поставки. Загруженный столбец убирается совсем,
    /// его ключ запоминается, чтобы при сохранении убрать и отдельную настройку.
    /// </summary>
    public bool Remove(string sheet, string field)
    {
        var index = IndexOf(sheet, field);
        // A column that is already hidden cannot be removed again.
        if (index < 0 || !_columns[index].IsEnabled)
        {
            return false;
        }

        // Custom columns are deleted and their key is kept for the save. Standard columns are only
        // hidden, so AddStandard can bring them back.
        if (SupplyWorkbookFieldKeys.IsCustom(field))
        {
            _columns.RemoveAt(index);
            _removedCustomFields.Add(field);
        }
        else
        {
            _columns[index] = _columns[index] with { IsEnabled = false };
        }

        // Closes the gap so the enabled columns keep consecutive orders from 1.
        Renumber(Enabled(sheet));
        return true;
    }

    /// <summary>Возвращает стандартный столбец в файл поставки.</summary>
    public SupplyExcelColumnSetting? AddStandard(string sheet, string field)
    {
        var index = IndexOf(sheet, field);
        // Only a hidden column can be restored.
        if (index < 0 || _columns[index].IsEnabled)
        {
            return null;
        }

        // The column goes after the highest enabled Order: orders 1, 2, 5 give 6, and no enabled
        // columns give 1.
        var restored = _columns[index] with { IsEnabled = true, Order = NextOrder(sheet) };
        _columns[index] = restored;
        return restored;
    }

    /// <summary>Добавляет в шаблон свой столбец в конец файла поставки.</summary>
    public SupplyExcelColumnSetting AddCustom(string sheet, string title, bool isYesNo = false)
    {
        // Unlike Rename, bad input throws instead of returning false.
        var value = (title ?? "").Trim();
        if (value.Length == 0)
        {
            throw new InvalidOperationException("Введите название столбца.");
        }

        if (!HasSheet(sheet))
        {
            throw new InvalidOperationException("Такого шаблона нет.");
        }

        // Each call gets a fresh field key from NewCustom, so repeated titles do not collide.
        var column = new SupplyExcelColumnSetting
        {
            Sheet = sheet,
            Field = SupplyWorkbookFieldKeys.NewCustom(isYesNo),
            Title = value,
            Order = NextOrder(sheet),
            IsEnabled = true
        };
        _columns.Add(column);
        return column;
    }

    /// <summary>Возвращает шаблону стандартный набор столбцов.</summary>
    public void Reset(string sheet)
    {
        // Custom field keys are recorded before the columns are dropped, so saving can delete
        // their stored settings.
        foreach (var column in OfSheet(sheet).Where(column => SupplyWorkbookFieldKeys.IsCustom(column.Field)).ToArray())
        {
            _removedCustomFields.Add(column.Field);
        }

        // Every column of the sheet goes, hidden ones included, before the defaults are added.
        _columns.RemoveAll(column => SameKey(column.Sheet, sheet));
        // A custom sheet gets the custom-sheet defaults; a standard sheet takes its own slice of
        // the full default set.
        _columns.AddRange(SupplyWorkbookSheetKeys.IsCustom(sheet)
            ? SupplyExcelColumnDefaults.CreateForCustomSheet(sheet)
            : SupplyExcelColumnDefaults.Create().Where(column => SameKey(column.Sheet, sheet)));
    }

    public SupplyTemplateSheet AddSheet(string title)
    {
        var value = (title ?? "").Trim();
        if (value.Length == 0)
        {
            throw new InvalidOperationException("Введите название шаблона.");
        }

        var sheet = new SupplyExcelSheetSetting
        {
            Key = SupplyWorkbookSheetKeys.NewCustom(),
            Title = value,
            Order = _customSheets.Select(item => item.Order).DefaultIfEmpty().Max() + 1
        };
        _customSheets.Add(sheet);
        _columns.AddRange(SupplyExcelColumnDefaults.CreateForCustomSheet(sheet.Key));
        return new SupplyTemplateSheet(sheet.Key, sheet.Title, true);
    }

    public bool RenameSheet(string sheet, string title)
    {
        var value = (title ?? "").Trim();
        // Only custom sheets can be renamed; a standard key returns false.
        var index = _customSheets.FindIndex(item => SameKey(item.Key, sheet));
        if (index < 0 || value.Length == 0
            || string.Equals(_customSheets[index].Title, value, StringComparison.Ordinal))
        {
            return false;
        }

        _customSheets[index] = _customSheets[index] with { Title = value };
        return true;
    }

    public bool RemoveSheet(string sheet)
    {
        // Standard sheets cannot be removed; only custom ones are searched.
        var index = _customSheets.FindIndex(item => SameKey(item.Key, sheet));
        if (index < 0)
        {
            return false;
        }

        foreach (var column in OfSheet(sheet).Where(column => SupplyWorkbookFieldKeys.IsCustom(column.Field)).ToArray())
        {
            _removedCustomFields.Add(column.Field);
        }

        _columns.RemoveAll(column => SameKey(column.Sheet, sheet));
        _customSheets.RemoveAt(index);
        // The sheet key is recorded so saving can delete the stored sheet.
        _removedSheets.Add(sheet);
        return true;
    }

    /// <summary>Проверяет набор перед сохранением. Сохранять нельзя при ошибке.</summary>
    public void Validate()
    {
        // Hidden columns are checked too, because they are saved as well.
        if (_columns.Any(column => string.IsNullOrWhiteSpace(column.Title)))
        {
            throw new InvalidOperationException("Название столбца не может быть пустым.");
        }

        if (_customSheets.Any(sheet => string.IsNullOrWhiteSpace(sheet.Title)))
        {
            throw new InvalidOperationException("Название шаблона не может быть пустым.");
        }

        // Every sheet, standard and custom, must keep at least one enabled column.
        foreach (var sheet in Sheets)
        {
            if (Enabled(sheet.Key).Count == 0)
            {
                throw new InvalidOperationException(
                    "В файле «" + sheet.Title + "» должен остаться хотя бы один столбец.");
            }
        }
    }

    /// <summary>После успешного сохранения в базу.</summary>
    public void MarkSaved()
    {
        // Clearing before a save succeeds would lose the pending deletions.
        _removedCustomFields.Clear();
        _removedSheets.Clear();
    }

    private IEnumerable<SupplyExcelColumnSetting> OfSheet(string sheet) =>
        _columns.Where(column => SameKey(column.Sheet, sheet));

    private int IndexOf(string sheet, string field) =>
        _columns.FindIndex(column => SameKey(column.Sheet, sheet) && SameKey(column.Field, field));

    /// <summary>
    /// Only enabled columns count, so hidden columns with higher orders are ignored.
    /// </summary>
    private int NextOrder(string sheet) =>
        Enabled(sheet).Select(column => column.Order).DefaultIfEmpty().Max() + 1;

    /// <summary>Записывает новый порядок подряд.</summary>
    private void Renumber(IReadOnlyList<SupplyExcelColumnSetting> ordered)
    {
        // Each column is looked up again by sheet and field, because the list may be a snapshot
        // taken before _columns changed. The column at position i gets Order i + 1, and only when
        // the value differs.
        for (var index = 0; index < ordered.Count; index++)
        {
            var column = ordered[index];
            var current = IndexOf(column.Sheet, column.Field);
            if (current >= 0 && _columns[current].Order != index + 1)
            {
                _columns[current] = _columns[current] with { Order = index + 1 };
            }
        }
    }

    /// <summary>
    /// Sheet and field keys match without regard to case throughout the class.
    /// </summary>
    private static bool SameKey(string left, string right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
}
