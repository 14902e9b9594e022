/*
 * Edits a list of dashboard widget rows. Configure copies the current rows into Rows, which holds
 * the full order, while the search box filters them into a separate collection that the list view
 * shows. Reordering is allowed only when the search is empty, and a finished drag writes the shown
 * order back into Rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SelmeBex.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SelmeBex.Controls;

public sealed partial class DashboardWidgetSettingsControl : UserControl
{
/// <summary>
/// Reset passes these to ReplaceRows, which adds Copy() results rather than these rows themselves.
/// </summary>
private IReadOnlyList<DashboardMetricEditorRow> _defaults = Array.Empty<DashboardMetricEditorRow>();
private readonly ObservableCollection<DashboardMetricEditorRow> _visibleRows = new();

public ObservableCollection<DashboardMetricEditorRow> Rows { get; } = new();

public DashboardWidgetSettingsControl()
{
InitializeComponent();
WidgetList.ItemsSource = _visibleRows;
}

public void Configure(IEnumerable<DashboardMetricEditorRow> current, IEnumerable<DashboardMetricEditorRow> defaults)
{
_defaults = defaults.Select(row => row.Copy()).ToArray();
ReplaceRows(current);
}

private void SelectAllButton_Click(object sender, RoutedEventArgs e)
{
foreach (var row in _visibleRows) row.IsVisible = true;
}

private void ResetButton_Click(object sender, RoutedEventArgs e)
{
// Clearing the text can raise TextChanged and rebuild the view, and ReplaceRows then rebuilds it
// again with the default rows.
WidgetSearchBox.Text = "";
ReplaceRows(_defaults);
}

private void WidgetSearchBox_TextChanged(object sender, TextChangedEventArgs e) => RebuildVisibleRows();

private void WidgetList_DragItemsCompleted(ListViewBase sender, DragItemsCompletedEventArgs args)
{
// A filtered view is a subset, so copying it back would drop the hidden rows from Rows.
if (WidgetSearchBox.Text.Trim().Length != 0) return;
Rows.Clear();
foreach (var row in _visibleRows) Rows.Add(row);
}

private void ReplaceRows(IEnumerable<DashboardMetricEditorRow> source)
{
Rows.Clear();
foreach (var row in source) Rows.Add(row.Copy());
RebuildVisibleRows();
}

private void RebuildVisibleRows()
{
var needle = WidgetSearchBox.Text.Trim();
_visibleRows.Clear();
foreach (var row in Rows)
if (needle.Length == 0 || row.Name.Contains(needle, StringComparison.CurrentCultureIgnoreCase)) _visibleRows.Add(row);
var filtered = needle.Length != 0;
WidgetList.CanReorderItems = !filtered;
WidgetList.CanDragItems = !filtered;
WidgetList.AllowDrop = !filtered;
// An empty result shows its message before the reorder hint.
WidgetSearchHint.Text = _visibleRows.Count == 0 ? "Ничего не найдено" : filtered ? "Порядок виджетов меняется при пустом поиске" : "";
WidgetSearchHint.Visibility = WidgetSearchHint.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
}
}
