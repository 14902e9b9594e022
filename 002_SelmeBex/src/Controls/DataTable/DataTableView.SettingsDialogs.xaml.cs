/*
 * Opens content dialogs that edit column and row layouts, saves the results through `Host`, and
 * shows any save failure in a message dialog. The column dialog also feeds optional host
 * interfaces: group filter options, a catalog and presets are passed only when the host implements
 * them, and presets are saved only then. The handlers are `async void`, so each catches its own
 * save errors. `TableColumnWindow` turns column widths into cumulative edges and binary-searches
 * them to pick the column range to realize for a horizontal scroll offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.Controls.DataTable;

public sealed partial class DataTableView
{
    private async void ColumnSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (Host is null) return;
        // Presets are loaded first so that `Configure` gets the current `_columnPresets` and
        // `_activeColumnPresetId`.
        await LoadColumnPresetsAsync();
        var editor = new DataTableColumnSettingsControl
        {
            RequestedTheme = ActualTheme
        };
        editor.Configure(
            Host.GetColumnEditorRows(),
            DefaultColumnEditorRows(),
            "Столбцы",
            "Поиск столбца",
            true,
            (Host as IDataTableColumnGroupHost)?.GetColumnFilterOptions(),
            ColumnResetCaption,
            Host is IDataTableColumnPresetHost ? Model?.Catalog : null,
            _columnPresets,
            (Host as IDataTableColumnPresetHost)?.BuiltInColumnPresets,
            _activeColumnPresetId);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = ColumnSettingsTitle,
            Content = editor,
            PrimaryButtonText = editor.ApplyButtonText,
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary
        };
        // Raises the dialog's maximum width to 1160 for the wide editor.
        dialog.Resources["ContentDialogMaxWidth"] = 1160d;

        // Keeps the primary button caption in step with the editor's preset state while the dialog
        // is open.
        EventHandler presetStateChanged = (_, _) =>
        {
            dialog.PrimaryButtonText = editor.ApplyButtonText;
        };

        editor.PresetStateChanged += presetStateChanged;

        TypedEventHandler<ContentDialog, ContentDialogButtonClickEventArgs> applyRequested = (_, args) =>
        {
            // If inline validation fails, the click is cancelled and the dialog stays open with
            // the errors shown.
            if (!editor.TryValidateWithInlineErrors())
            {
                args.Cancel = true;
            }
        };
        dialog.PrimaryButtonClick += applyRequested;
        var result = await dialog.ShowAsync();
        // Any result other than Primary discards the edits.
        if (result != ContentDialogResult.Primary) return;
        try
        {
            // The layout is saved first; if that throws, the presets are not saved and the local
            // preset state is left unchanged.
            await Host.SaveColumnLayoutAsync(editor.GetRows());
            if (Host is IDataTableColumnPresetHost presetHost)
            {
                await presetHost.SaveColumnPresetsAsync(editor.GetUserPresets());
                // Local preset copies change only after the host save succeeds.
                _columnPresets = editor.GetUserPresets();
                _activeColumnPresetId = editor.SelectedPresetId;
            }
            RefreshColumnPresetCaption();
        }
        catch (Exception error) { await ShowMessageAsync(ColumnSettingsTitle, error.Message); }
    }

    // Rows changed by the model's SelectAllColumns («Отображать все столбцы») are saved like the
    // column settings dialog's result.
    private async void Model_ColumnSettingsChanged(IReadOnlyList<DataTableColumnEditorRow> rows)
    {
        if (Host is null) return;
        try
        {
            await Host.SaveColumnLayoutAsync(rows);
            RefreshColumnPresetCaption();
        }
        catch (Exception error) { await ShowMessageAsync(ColumnSettingsTitle, error.Message); }
    }

    private async void RowSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Hosts without row-settings support get no dialog and no message.
        if (Host is not IDataTableRowSettingsHost settingsHost) return;

        var editor = new DataTableColumnSettingsControl
        {
            RequestedTheme = ActualTheme
        };
        // If reading rows or filter options from the host fails, an error message is shown and the
        // dialog is never opened.
        try
        {
            editor.Configure(
                settingsHost.GetRowEditorRows(),
                null,
                RowSettingsCaption,
                "Поиск товара",
                false,
                settingsHost.GetRowFilterOptions(),
                "Сбросить",
                null,
                null,
                null,
                string.Empty);
        }
        catch (Exception error)
        {
            await ShowMessageAsync(RowSettingsTitle, error.Message);
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = RowSettingsTitle,
            Content = editor,
            MinWidth = 700,
            PrimaryButtonText = "Применить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // Unlike the column dialog, the rows are not validated before saving.
        try { await settingsHost.SaveRowLayoutAsync(editor.GetRows()); }
        catch (Exception error) { await ShowMessageAsync(RowSettingsTitle, error.Message); }
    }

    private async Task ShowMessageAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            RequestedTheme = ActualTheme,
            Title = title,
            Content = message,
            CloseButtonText = "Закрыть"
        };
        await dialog.ShowAsync();
    }
}

/// <summary>Cumulative column edges used to find the column range to realize for a
/// horizontal scroll offset and viewport.</summary>
internal sealed class TableColumnWindow
{
    /// <summary>
    /// `_edges[i]` is the left x of column i; it holds Count+1 values, starting at 0 and never
    /// decreasing.
    /// </summary>
    private readonly double[] _edges;
    public TableColumnWindow(IEnumerable<double> widths)
    {
        var edges = new List<double> { 0.0 };
        foreach (var width in widths)
            edges.Add(edges[^1] + (double.IsFinite(width) ? Math.Max(0.0, width) : 0.0));
        _edges = edges.ToArray();
    }
    public int Count => _edges.Length - 1;
    public double Width => _edges[^1];
    public double Start(int index) => _edges[index];
    public double CellWidth(int index) => _edges[index + 1] - _edges[index];
    /// <summary>
    /// Returns a half-open range [First, Last) that widens the viewport by `reserve` on each side.
    /// Example: ten columns of 100 (edges 0..1000), offset 500, viewport 200: start=260, end=940,
    /// first=UpperBound(260)-1=2, last=LowerBound(940)=10, so columns 2 through 9.
    /// </summary>
    public (int First, int Last) Find(double offset, double viewport, double reserve = 240.0)
    {
        // With no columns, or a viewport that is not a positive finite number, the result is the
        // empty range (0, 0).
        if (Count == 0 || !double.IsFinite(viewport) || viewport <= 0) return (0, 0);
        // The offset is clamped into [0, Width]; a non-finite offset becomes 0.
        offset = double.IsFinite(offset) ? Math.Clamp(offset, 0.0, Width) : 0.0;
        var start = Math.Max(0.0, offset - reserve);
        var end = Math.Min(Width, offset + viewport + reserve);
        // Because `start` is at least 0 and `_edges[0]` is 0, `UpperBound` is at least 1, so
        // `first` is the column containing `start` and is never negative.
        var first = UpperBound(start) - 1;
        var last = LowerBound(end);
        // If `start` equals `Width`, `first` is Count and the result is the empty range (Count,
        // Count); taking the Max keeps Last from falling below First.
        return (Math.Min(first, Count), Math.Min(Math.Max(first, last), Count));
    }
    /// <summary>
    /// True when the range's edges span the visible span, clipped to `Width`, so the realized
    /// columns need no new `Find`; an empty range never covers.
    /// </summary>
    public bool Covers((int First, int Last) range, double offset, double viewport) =>
        viewport > 0 && range.Last > range.First &&
        offset >= _edges[range.First] && Math.Min(Width, offset + viewport) <= _edges[range.Last];
    /// <summary>
    /// Returns the first edge index whose value is at least `value`, or Count+1 if there is none.
    /// </summary>
    private int LowerBound(double value)
    {
        var low = 0; var high = _edges.Length;
        while (low < high) { var mid = low + ((high - low) / 2); if (_edges[mid] < value) low = mid + 1; else high = mid; }
        return low;
    }
    /// <summary>
    /// Returns the first edge index whose value is strictly greater than `value`, or Count+1 if
    /// there is none.
    /// </summary>
    private int UpperBound(double value)
    {
        var low = 0; var high = _edges.Length;
        while (low < high) { var mid = low + ((high - low) / 2); if (_edges[mid] <= value) low = mid + 1; else high = mid; }
        return low;
    }
}
