/*
 * Drives the «Отображать все столбцы» toggle on a costs product table section. The section is
 * restored over a layout store in the test folder, and the table's column settings and change
 * event are hooked to the section's IDataTableHost. Clearing the toggle should leave only the
 * first column. Setting it again should bring back all three, with one property notification per
 * toggle.
 */
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.Tables;
using SelmeBex.Services.Persistence;
using SelmeBex.Services.Tables;
using SelmeBex.ViewModels;
using SelmeBex.ViewModels.DataTable;
using SytaBex.App.Tests.TestSupport;

namespace SytaBex.App.Tests.Jobs.Operations;

/// <summary>«Отображать все столбцы» on the costs product table, wired to its host as DataTableView wires it.</summary>
public sealed class SelectAllColumnsTests : TempFolderTest
{
    [Fact]
    public async Task SelectAllColumns_HidesAllButTheFirstThenShowsEveryColumnAgain()
    {
        var section = new CostsTableSection(CostsTableColumns.Products, "costs.products");
        // Restore runs with an empty layout state before the table is touched; the layout service
        // writes under Folder.
        section.Restore(new TableLayoutState(), new TableLayoutService(new DurableAppDataStore(Folder)));
        IDataTableHost host = section;
        var table = section.Table;
        var saves = new List<Task>();
        var raised = 0;
        table.ColumnSettings = host.GetColumnEditorRows;
        // The handler keeps the save task rather than awaiting it, so each save started by a
        // toggle is collected and awaited before the columns are checked.
        table.ColumnSettingsChanged += rows => saves.Add(host.SaveColumnLayoutAsync(rows));
        // Only SelectAllColumns notifications are counted; the final assertion expects exactly
        // two, one per toggle.
        table.PropertyChanged += (_, e) => raised += e.PropertyName == nameof(DataTableModel.SelectAllColumns) ? 1 : 0;
        Assert.True(table.SelectAllColumns);

        table.SelectAllColumns = false;
        await Task.WhenAll(saves);
        Assert.Equal(["Товар"], table.Columns.Select(column => column.Name));
        Assert.False(table.SelectAllColumns);

        table.SelectAllColumns = true;
        await Task.WhenAll(saves);
        Assert.Equal(3, table.Columns.Count);
        Assert.True(table.SelectAllColumns);
        Assert.Equal(2, raised);
    }
}
