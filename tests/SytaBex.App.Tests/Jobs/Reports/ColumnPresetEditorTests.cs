/*
 * Round-trips a user column preset through TableColumnPresetEditor and the operational view model
 * acting as IDataTableColumnPresetHost. A preset is created from the current columns and saved. It
 * is then reopened, one column is hidden, a clashing rename is refused, a valid rename is made,
 * and it is saved again. Finally it is deleted. The editor is rebuilt from what the host reloads,
 * so each step checks persisted presets rather than editor state.
 */
using SelmeBex.Domain.Operational;
using SelmeBex.Domain.Tables;
using SelmeBex.Services;
using SelmeBex.Services.Operational;
using SelmeBex.ViewModels;
using SelmeBex.ViewModels.DataTable;

namespace SytaBex.App.Tests.Jobs.Reports;

/// <summary>The column settings dialog's presets, edited as it edits them and kept by the operational table.</summary>
[Collection(ReportWorld.Name)]
public sealed class ColumnPresetEditorTests
{
    [Fact]
    public async Task PresetOverwrittenRenamedAndDeleted_TheHostKeepsEachResult()
    {
        using var world = new ReportWorld();
        using var operational = new OperationalViewModel(world.Operational, new OperationalMetricCustomizationService(world.Data),
            new InsightsDataService(), columnPresetStore: world.Tables);
        IDataTableColumnPresetHost host = operational;
        var catalog = OperationalTableColumns.Catalog;
        var current = TableColumnPresetMapper.Snapshot(((IDataTableHost)operational).GetColumnEditorRows());
        // Builds the editor from the catalog, the current columns, the default layout, the given
        // user presets and the host's built-ins, with the given id selected.
        TableColumnPresetEditor Open(IReadOnlyList<TableColumnPreset> users, string id) =>
            new(catalog, current, catalog.DefaultLayout(), users, host.BuiltInColumnPresets, id);
        var editor = Open([], "");
        Assert.True(editor.TryCreate("Продажи", false, out _));
        // The new preset's id is kept so it can be selected again after reload.
        var id = editor.SelectedId;
        await host.SaveColumnPresetsAsync(editor.GetUserPresets());

        editor = Open(await host.LoadColumnPresetsAsync(), id);
        // The first visible column other than the product key is the one hidden.
        var hidden = current.First(column => column.IsVisible && column.Key != OperationalTableColumns.ProductKey).Key;
        editor.SetColumns([.. current.Select(column => column.Key == hidden ? column with { IsVisible = false } : column)]);
        Assert.True(editor.SaveSelected());
        // «стандартный» is already a preset name, so the rename fails with this message.
        Assert.False(editor.TryRename("стандартный", out var error));
        Assert.Equal("Шаблон с таким названием уже существует.", error);
        Assert.True(editor.TryRename("Остатки", out _));
        await host.SaveColumnPresetsAsync(editor.GetUserPresets());

        // One user preset is stored, with the same id, the new name and the hidden column kept.
        var saved = Assert.Single(await host.LoadColumnPresetsAsync());
        Assert.Equal((id, "Остатки"), (saved.Id, saved.Name));
        Assert.False(saved.Columns.Single(column => column.Key == hidden).IsVisible);

        editor = Open([saved], id);
        Assert.True(editor.DeleteSelected());
        await host.SaveColumnPresetsAsync(editor.GetUserPresets());
        Assert.Empty(await host.LoadColumnPresetsAsync());
    }
}
