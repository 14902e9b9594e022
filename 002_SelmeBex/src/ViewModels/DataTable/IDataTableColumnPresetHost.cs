/*
 * Defines what a column-preset owner supplies: a scope key, a context key that defaults to it,
 * built-in presets that default to none, asynchronous load and save, and a key-title-caption edit
 * record.
 */
using SelmeBex.Domain.Tables;
using System.Threading.Tasks;

namespace SelmeBex.ViewModels.DataTable;

public interface IDataTableColumnPresetHost
{
    string ColumnPresetScopeKey { get; }

    string ColumnPresetContextKey => ColumnPresetScopeKey;

    IReadOnlyList<TableColumnPreset> BuiltInColumnPresets => [];

    Task<IReadOnlyList<TableColumnPreset>> LoadColumnPresetsAsync();

    Task SaveColumnPresetsAsync(IReadOnlyList<TableColumnPreset> presets);
}

public sealed record DataTableColumnEditState(
    string Key,
    string Title,
    string RemoveCaption);
