/*
 * Persists table column layouts and named column presets as two JSON files through the durable
 * app-data store, each file holding entries keyed by section. Saves use UpdateJsonAsync to change
 * a single section, so the other sections in the same file are kept. Every read and update passes
 * the store a factory that creates an empty state. Section merges a stored layout with a column
 * catalog to produce a complete layout.
 */
using System.Text.Json;
using SelmeBex.Domain.Tables;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Tables;

public sealed class TableLayoutService
{
    private const string FileName = "table-layouts.json";
    private const string PresetFileName = "table-column-presets.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly DurableAppDataStore _store;

    /// <summary>
    /// When no store is injected, the store from CreateDefault is used.
    /// </summary>
    public TableLayoutService(DurableAppDataStore? store = null)
    {
        _store = store ?? DurableAppDataStore.CreateDefault();
    }

    public Task<TableLayoutState> LoadAsync()
        => _store.ReadJsonAsync(
            FileName,
            static () => new TableLayoutState(), JsonOptions);

    public Task SaveSectionAsync(string sectionKey, TableSectionLayout layout)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sectionKey);
        ArgumentNullException.ThrowIfNull(layout);
        return _store.UpdateJsonAsync(
            FileName,
            static () => new TableLayoutState(),
            state => state.With(sectionKey, layout),
            JsonOptions);
    }

    /// <summary>
    /// Читает пресеты колонок только указанного раздела.
    /// </summary>
    public async Task<IReadOnlyList<TableColumnPreset>> LoadPresetsAsync(string sectionKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sectionKey);
        var state = await _store.ReadJsonAsync(
            PresetFileName,
            static () => new TableColumnPresetState(), JsonOptions).ConfigureAwait(false);
        return state.Section(sectionKey);
    }

    /// <summary>
    /// Сохраняет пресеты только переданного каталога, сохраняя пресеты остальных разделов.
    /// </summary>
    public Task SavePresetsAsync(string sectionKey, IReadOnlyList<TableColumnPreset> presets)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sectionKey);
        // Presets are validated before the file is touched, and only the validated list is
        // written.
        var validated = TableColumnPresetPolicy.Validate(presets);
        return _store.UpdateJsonAsync(
            PresetFileName,
            static () => new TableColumnPresetState(), state => state.With(sectionKey, validated),
            JsonOptions);
    }

    /// <summary>
    /// Builds a complete layout even when the section has no saved entry. Columns are normalized
    /// against the catalog, receiving null when nothing is stored. The sort key defaults to empty
    /// and sorting defaults to descending. The grouping index is clamped to zero or above, so a
    /// stored -2 becomes 0.
    /// </summary>
    public static TableSectionLayout Section(TableLayoutState state, string sectionKey, TableColumnCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(catalog);
        // Unlike the save methods, this does not check sectionKey before looking it up.
        var layout = state.Section(sectionKey);
        return new TableSectionLayout
        {
            Columns = TableLayoutPolicy.Normalize(catalog, layout?.Columns),
            SortKey = layout?.SortKey ?? "",
            SortDescending = layout?.SortDescending ?? true,
            GroupingIndex = Math.Max(0, layout?.GroupingIndex ?? 0)
        };
    }
}
