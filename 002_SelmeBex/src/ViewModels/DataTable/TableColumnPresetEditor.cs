/*
 * Manages the column-layout presets of one table during an editing session. It merges built-in
 * presets, produced by the policy from the defaults, with copies of the user's presets. It tracks
 * the selected preset id, the working Columns and a baseline layout. Comparing Columns with the
 * baseline detects unsaved column edits. Comparing the user list with a snapshot taken at
 * construction detects pending preset changes. Callers edit columns through SetColumns, and any
 * switch of selection is blocked while column edits are pending unless the caller discards them.
 * GetUserPresets returns the list to persist.
 */
using SelmeBex.Domain.Tables;

namespace SelmeBex.ViewModels.DataTable;

public sealed record ColumnPresetChoice(string Id, string Name, string Description);

public sealed class TableColumnPresetEditor
{
    public const string StandardId = "builtin:standard-columns";
    private readonly TableColumnCatalog _catalog;
    private readonly IReadOnlyList<TableColumnPreset> _builtIn;
    private readonly List<TableColumnPreset> _users;
    private readonly IReadOnlyList<TableColumnPreset> _originalUsers;
    private IReadOnlyList<TableColumnLayout> _currentLayout;
    private IReadOnlyList<TableColumnLayout> _baseline;
    private bool _showCurrent;

    public TableColumnPresetEditor(TableColumnCatalog catalog,
        IReadOnlyList<TableColumnLayout> current,
        IReadOnlyList<TableColumnLayout> defaults,
        IReadOnlyList<TableColumnPreset> users,
        IReadOnlyList<TableColumnPreset> builtIn,
        string selectedId = "")
    {
        _catalog = catalog;
        _currentLayout = current.ToArray();
        Columns = current.ToArray();
        // User presets and built-ins are copied with fresh column arrays, so later edits never
        // share arrays with the caller's lists.
        _originalUsers = users.Select(Copy).ToArray();
        _users = _originalUsers.ToList();
        _builtIn = TableColumnPresetPolicy.BuiltIn(defaults, builtIn).Select(Copy).ToArray();
        var all = _users.Concat(_builtIn).ToArray();
        // An explicit id wins. Otherwise the first preset, users before built-ins, whose columns
        // match the current layout is selected. If nothing matches, the id is empty, the baseline
        // is the current layout and the "Текущая настройка" choice is offered.
        var selected = all.FirstOrDefault(p => p.Id == selectedId)
            ?? all.FirstOrDefault(p => Matches(current, p.Columns));
        SelectedId = selected?.Id ?? "";
        _baseline = selected?.Columns ?? _currentLayout;
        _showCurrent = selected is null;
    }

    public string SelectedId { get; private set; }
    public IReadOnlyList<TableColumnLayout> Columns { get; private set; }
    public TableColumnPreset? Selected => AllPresets().FirstOrDefault(p => p.Id == SelectedId);
    public string SelectedName => Selected?.Name ?? "Текущая настройка";
    public bool CanEditSelected => _users.Any(p => p.Id == SelectedId);
    public bool HasColumnChanges => !Matches(Columns, _baseline);
    /// <summary>
    /// This is record equality, item by item, against the snapshot from construction. Any add,
    /// rename, delete or column save makes it true.
    /// </summary>
    public bool HasPresetChanges => !_users.SequenceEqual(_originalUsers);
    public bool HasUnsavedChanges => HasColumnChanges || HasPresetChanges;
    public int VisibleCount => Columns.Count(c => c.IsVisible);

    /// <summary>
    /// The order is: the optional current-setting entry, then the built-ins, then the user presets.
    /// Each user preset is described by its count of visible columns.
    /// </summary>
    public IReadOnlyList<ColumnPresetChoice> Choices =>
        (_showCurrent ? new ColumnPresetChoice[] { new("", "Текущая настройка", "Без шаблона") } : Array.Empty<ColumnPresetChoice>())
            .Concat(_builtIn.Select(p => new ColumnPresetChoice(p.Id, p.Name, p.Id == StandardId ? "Базовый набор" : "Готовый шаблон")))
            .Concat(_users.Select(p => new ColumnPresetChoice(p.Id, p.Name, $"Столбцов: {p.Columns.Count(c => c.IsVisible)}")))
            .ToArray();

    public IReadOnlyList<TableColumnPreset> GetUserPresets() => _users.Select(Copy).ToArray();

    public void SetColumns(IReadOnlyList<TableColumnLayout> columns) => Columns = columns.ToArray();

    public bool TrySelect(string id, bool discardChanges = false)
    {
        // Reselecting the current id always succeeds without touching Columns.
        if (id == SelectedId) return true;
        var target = AllPresets().FirstOrDefault(p => p.Id == id);
        // The switch fails for a non-empty id that matches no preset, or when columns are edited
        // and discardChanges is false. An empty id goes back to the current layout.
        if (id.Length > 0 && target is null || (HasColumnChanges && !discardChanges)) return false;
        SelectedId = id;
        _baseline = target?.Columns ?? _currentLayout;
        // A copy is taken, so the working Columns never is the baseline array itself.
        Columns = _baseline.ToArray();
        return true;
    }

    /// <summary>
    /// Only user presets can be saved. Columns are written only when they differ, and afterwards
    /// the baseline is reset so HasColumnChanges reads false.
    /// </summary>
    public bool SaveSelected()
    {
        var index = _users.FindIndex(p => p.Id == SelectedId);
        if (index < 0) return false;
        if (HasColumnChanges) _users[index] = _users[index] with { Columns = Columns.ToArray() };
        _baseline = _users[index].Columns;
        return true;
    }

    public bool TryCreate(string name, bool useDefaults, out string error)
    {
        // The new preset takes the first built-in's columns when useDefaults is set, and the
        // working Columns otherwise. It then becomes the selection with no pending column edits.
        if (!ValidateName(name, null, out error)) return false;
        var preset = new TableColumnPreset
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = name.Trim(),
            Columns = (useDefaults ? _builtIn[0].Columns : Columns).ToArray()
        };
        _users.Add(preset);
        SelectedId = preset.Id;
        Columns = preset.Columns.ToArray();
        _baseline = preset.Columns;
        return true;
    }

    public bool TryRename(string name, out string error)
    {
        // This message is kept when the selection is not a user preset. ValidateName replaces it
        // otherwise.
        error = "Можно переименовать только свой шаблон.";
        var index = _users.FindIndex(p => p.Id == SelectedId);
        // Passing SelectedId as the excluded id lets a preset keep its own name, for example
        // changing only its letter case.
        if (index < 0 || !ValidateName(name, SelectedId, out error)) return false;
        _users[index] = _users[index] with { Name = name.Trim() };
        return true;
    }

    public bool DeleteSelected()
    {
        var index = _users.FindIndex(p => p.Id == SelectedId);
        if (index < 0) return false;
        _users.RemoveAt(index);
        // The working columns become the new current layout, and selection falls back to the
        // always-shown current-setting entry.
        _currentLayout = Columns.ToArray();
        _baseline = _currentLayout;
        _showCurrent = true;
        SelectedId = "";
        return true;
    }

    public string SuggestCopyName()
    {
        // The stem is cut to 45 characters, leaving room for the suffix under the 60-character
        // limit. Copies are numbered " — копия", " — копия 2", " — копия 3" and so on, until no
        // built-in or user preset has the name, ignoring case.
        var stem = SelectedName[..Math.Min(SelectedName.Length, 45)];
        var name = stem + " — копия";
        int n = 2;
        while (AllPresets().Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
            name = $"{stem} — копия {n++}";
        return name;
    }

    /// <summary>
    /// The name is trimmed first and must be 1–60 characters long. It must also be unique, ignoring
    /// case, among all built-in and user presets except exceptId. An empty error string means the
    /// name is valid.
    /// </summary>
    private bool ValidateName(string name, string? exceptId, out string error)
    {
        name = name.Trim();
        error = name.Length is < 1 or > 60 ? "Введите название от 1 до 60 символов."
            : AllPresets().Any(p => p.Id != exceptId && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) ? "Шаблон с таким названием уже существует."
            : "";
        return error.Length == 0;
    }

    /// <summary>
    /// Built-ins come first here, unlike the users-first search in the constructor.
    /// </summary>
    private IEnumerable<TableColumnPreset> AllPresets() => _builtIn.Concat(_users);
    private bool Matches(IReadOnlyList<TableColumnLayout> left, IReadOnlyList<TableColumnLayout> right) => TableColumnPresetPolicy.Matches(_catalog, left, right);
    private static TableColumnPreset Copy(TableColumnPreset preset) => preset with { Columns = preset.Columns.ToArray() };
}
