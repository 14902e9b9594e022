#pragma warning disable 1591

namespace SelmeBex.Controls.DataTable
{
    public sealed partial class DataTableView : global::Microsoft.UI.Xaml.Controls.UserControl, global::System.ComponentModel.INotifyPropertyChanged
    {
        private partial class DataTableView_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, IDataTableView_Bindings
        {
            private partial class DataTableView_obj1_BindingsTracking
            {
                /// <summary>
                /// Handles a property-change event raised by the control; its parameters match
                /// PropertyChangedEventHandler. It resolves the bindings object, then either
                /// refreshes every tracked property or dispatches on the single property name. For
                /// example, an event whose PropertyName is "SearchText" ends in one call,
                /// Update_SearchText(obj.SearchText, DATA_CHANGED). The other forty-eight targets
                /// keep their current values.
                /// </summary>
                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    // When TryGetBindingObject yields null, the check below turns the whole event
                    // into a no-op instead of calling Update_ methods on a null reference.
                    DataTableView_obj1_Bindings bindings = this.TryGetBindingObject();
                    // Everything else in this handler sits inside this test, so without a bindings
                    // object not even the sender cast runs.
                    if (bindings != null)
                    {
                        // The name is read once and used both for the empty test and as the switch
                        // key.
                        string propertyName = e.PropertyName;
                        // The sender is cast with as, so an event from any object that is not a
                        // DataTableView leaves obj null. Every branch below checks obj before
                        // reading a property, so such an event changes nothing.
                        global::SelmeBex.Controls.DataTable.DataTableView obj = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        // Under the INotifyPropertyChanged convention, a null or empty property
                        // name means all properties may have changed. This branch therefore
                        // rereads every tracked property instead of looking up one. A PropertyName
                        // of "" and one of null take the same path.
                        if (string.IsNullOrEmpty(propertyName))
                        {
                            // The switch cases each test obj on their own, but the refresh-all
                            // path tests it once for the whole batch.
                            if (obj != null)
                            {
                                // The forty-nine updates run in the listed order, and each reads
                                // its property at the moment of its call. If any getter or Update_
                                // method throws, the exception leaves the handler and the
                                // remaining updates in this pass do not run.
                                bindings.Update_FilterBarVisibility(obj.FilterBarVisibility, DATA_CHANGED);
                                bindings.Update_SelectionVisibility(obj.SelectionVisibility, DATA_CHANGED);
                                // Rows is read and forwarded like every other entry; this handler
                                // does not compare it with any earlier value before passing it on.
                                bindings.Update_Rows(obj.Rows, DATA_CHANGED);
                                bindings.Update_EmptyVisibility(obj.EmptyVisibility, DATA_CHANGED);
                                bindings.Update_BusyVisibility(obj.BusyVisibility, DATA_CHANGED);
                                bindings.Update_IsTableBusy(obj.IsTableBusy, DATA_CHANGED);
                                bindings.Update_BusyMessage(obj.BusyMessage, DATA_CHANGED);
                                bindings.Update_EmptyStateTitle(obj.EmptyStateTitle, DATA_CHANGED);
                                bindings.Update_EmptyStateDescription(obj.EmptyStateDescription, DATA_CHANGED);
                                bindings.Update_EmptyStateActionContent(obj.EmptyStateActionContent, DATA_CHANGED);
                                bindings.Update_EmptyStateActionVisibility(obj.EmptyStateActionVisibility, DATA_CHANGED);
                                bindings.Update_EmptyStateResetVisibility(obj.EmptyStateResetVisibility, DATA_CHANGED);
                                // The frozen and scrolling pane widths, the column sets and the
                                // sticky-row values that follow are refreshed in this same pass.
                                // After an empty-name event they all reflect what the getters
                                // returned during one sequence of reads.
                                bindings.Update_FrozenPaneWidth(obj.FrozenPaneWidth, DATA_CHANGED);
                                bindings.Update_ScrollingPaneWidth(obj.ScrollingPaneWidth, DATA_CHANGED);
                                bindings.Update_ScrollingColumns(obj.ScrollingColumns, DATA_CHANGED);
                                bindings.Update_ExpanderChromeLength(obj.ExpanderChromeLength, DATA_CHANGED);
                                bindings.Update_StickyRowExpanderVisibility(obj.StickyRowExpanderVisibility, DATA_CHANGED);
                                bindings.Update_FrozenColumns(obj.FrozenColumns, DATA_CHANGED);
                                // Header, sticky-row and selection values come next.
                                // HeaderCornerContent and StickyTemplate are also refreshed by
                                // their own dependency-property callbacks further down.
                                bindings.Update_HeaderCaptionVisibility(obj.HeaderCaptionVisibility, DATA_CHANGED);
                                bindings.Update_HeaderCornerContent(obj.HeaderCornerContent, DATA_CHANGED);
                                bindings.Update_StickyCell(obj.StickyCell, DATA_CHANGED);
                                bindings.Update_StickyTemplate(obj.StickyTemplate, DATA_CHANGED);
                                bindings.Update_StickyRowVisibility(obj.StickyRowVisibility, DATA_CHANGED);
                                bindings.Update_StickyRow(obj.StickyRow, DATA_CHANGED);
                                bindings.Update_SelectionSummary(obj.SelectionSummary, DATA_CHANGED);
                                bindings.Update_ToolbarActions(obj.ToolbarActions, DATA_CHANGED);
                                bindings.Update_RowSettingsCaption(obj.RowSettingsCaption, DATA_CHANGED);
                                bindings.Update_RowSettingsVisibility(obj.RowSettingsVisibility, DATA_CHANGED);
                                bindings.Update_ColumnSettingsVisibility(obj.ColumnSettingsVisibility, DATA_CHANGED);
                                bindings.Update_SearchAutomationName(obj.SearchAutomationName, DATA_CHANGED);
                                // The three search values are separate reads. After this pass the
                                // automation name, placeholder and text all match the control,
                                // even if only one of them changed.
                                bindings.Update_SearchPlaceholderText(obj.SearchPlaceholderText, DATA_CHANGED);
                                bindings.Update_SearchText(obj.SearchText, DATA_CHANGED);
                                bindings.Update_SearchVisibility(obj.SearchVisibility, DATA_CHANGED);
                                bindings.Update_GroupingOptions(obj.GroupingOptions, DATA_CHANGED);
                                // GroupingIndex is read after GroupingOptions, so when both are
                                // refreshed here the options target is updated first.
                                bindings.Update_GroupingIndex(obj.GroupingIndex, DATA_CHANGED);
                                bindings.Update_GroupingVisibility(obj.GroupingVisibility, DATA_CHANGED);
                                bindings.Update_LeadingToolbarContent(obj.LeadingToolbarContent, DATA_CHANGED);
                                bindings.Update_ToolbarResetVisibility(obj.ToolbarResetVisibility, DATA_CHANGED);
                                // Both date ranges, the comparison mode and the comparison toggle
                                // are reread as separate values. This handler does not check that
                                // a from date precedes its to date; it only forwards what the
                                // getters return.
                                bindings.Update_ComparisonDateFrom(obj.ComparisonDateFrom, DATA_CHANGED);
                                bindings.Update_ComparisonDateTo(obj.ComparisonDateTo, DATA_CHANGED);
                                bindings.Update_ComparisonMode(obj.ComparisonMode, DATA_CHANGED);
                                bindings.Update_DateFrom(obj.DateFrom, DATA_CHANGED);
                                bindings.Update_DateTo(obj.DateTo, DATA_CHANGED);
                                bindings.Update_ShowComparisonToggle(obj.ShowComparisonToggle, DATA_CHANGED);
                                // PeriodPickerVisibility comes after the four dates and the
                                // comparison values, so in this pass the dates are updated before
                                // the picker's visibility.
                                bindings.Update_PeriodPickerVisibility(obj.PeriodPickerVisibility, DATA_CHANGED);
                                bindings.Update_FilterContent(obj.FilterContent, DATA_CHANGED);
                                bindings.Update_ExportCaption(obj.ExportCaption, DATA_CHANGED);
                                bindings.Update_ExportToolTip(obj.ExportToolTip, DATA_CHANGED);
                                // This is the last of the forty-nine refresh-all calls. A property
                                // added to the control needs its own line here and a matching case
                                // in the switch below. Otherwise an empty-name event and a named
                                // event would disagree about it.
                                bindings.Update_ExportVisibility(obj.ExportVisibility, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            // A switch on a string compares with ordinal, case-sensitive equality,
                            // so each literal must match the event's PropertyName exactly. "Rows"
                            // reaches Update_Rows, but "rows", or any name with no case here,
                            // matches nothing and the event is dropped without error.
                            switch (propertyName)
                            {
                                // Each case rereads the property from obj because
                                // PropertyChangedEventArgs carries only the name. The obj test is
                                // repeated in every case because obj was computed once before the
                                // switch.
                                case "FilterBarVisibility":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_FilterBarVisibility(obj.FilterBarVisibility, DATA_CHANGED);
                                    }
                                    // C# forbids falling through from one non-empty case to the
                                    // next, so every case ends with break.
                                    break;
                                }
                                // SelectionVisibility is refreshed alone; SelectionSummary, which
                                // shares its area, needs its own named event or an empty-name
                                // event.
                                case "SelectionVisibility":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_SelectionVisibility(obj.SelectionVisibility, DATA_CHANGED);
                                    }
                                    break;
                                }
                                // A Rows event refreshes only the rows target. Related values such
                                // as EmptyVisibility are not touched here and change only if their
                                // own event is raised.
                                case "Rows":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_Rows(obj.Rows, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "EmptyVisibility":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_EmptyVisibility(obj.EmptyVisibility, DATA_CHANGED);
                                    }
                                    break;
                                }
                                // BusyVisibility, IsTableBusy and BusyMessage are three separate
                                // cases, so an event for one of them updates only that one target.
                                case "BusyVisibility":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_BusyVisibility(obj.BusyVisibility, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "IsTableBusy":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_IsTableBusy(obj.IsTableBusy, DATA_CHANGED);
                                    }
                                    break;
                                }
                                // BusyMessage is also handled by
                                // DependencyPropertyChanged_BusyMessage below. If a named event
                                // and a dependency-property callback both arrive for it,
                                // Update_BusyMessage runs once for each.
                                case "BusyMessage":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_BusyMessage(obj.BusyMessage, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "EmptyStateTitle":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_EmptyStateTitle(obj.EmptyStateTitle, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "EmptyStateDescription":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_EmptyStateDescription(obj.EmptyStateDescription, DATA_CHANGED);
                                    }
                                    break;
                                }
                                // EmptyStateActionContent is forwarded as whatever object the
                                // getter returns. Only the sender cast is tested, never the value
                                // itself.
                                case "EmptyStateActionContent":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_EmptyStateActionContent(obj.EmptyStateActionContent, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "EmptyStateActionVisibility":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_EmptyStateActionVisibility(obj.EmptyStateActionVisibility, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "EmptyStateResetVisibility":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_EmptyStateResetVisibility(obj.EmptyStateResetVisibility, DATA_CHANGED);
                                    }
                                    break;
                                }
                                // The two pane widths are independent cases. An event for
                                // FrozenPaneWidth leaves the scrolling pane's target as it was
                                // unless a ScrollingPaneWidth event follows.
                                case "FrozenPaneWidth":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_FrozenPaneWidth(obj.FrozenPaneWidth, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "ScrollingPaneWidth":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_ScrollingPaneWidth(obj.ScrollingPaneWidth, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "ScrollingColumns":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_ScrollingColumns(obj.ScrollingColumns, DATA_CHANGED);
                                    }
                                    break;
                                }
                                // ExpanderChromeLength and StickyRowExpanderVisibility are
                                // unrelated in this handler; each name updates only its own
                                // target.
                                case "ExpanderChromeLength":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_ExpanderChromeLength(obj.ExpanderChromeLength, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "StickyRowExpanderVisibility":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_StickyRowExpanderVisibility(obj.StickyRowExpanderVisibility, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "FrozenColumns":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_FrozenColumns(obj.FrozenColumns, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "HeaderCaptionVisibility":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_HeaderCaptionVisibility(obj.HeaderCaptionVisibility, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "HeaderCornerContent":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_HeaderCornerContent(obj.HeaderCornerContent, DATA_CHANGED);
                                    }
                                    break;
                                }
                                // StickyCell, StickyTemplate, StickyRowVisibility and StickyRow
                                // each have their own case. Of these, only StickyTemplate also has
                                // a dependency-property callback here.
                                case "StickyCell":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_StickyCell(obj.StickyCell, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "StickyTemplate":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_StickyTemplate(obj.StickyTemplate, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "StickyRowVisibility":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_StickyRowVisibility(obj.StickyRowVisibility, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "StickyRow":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_StickyRow(obj.StickyRow, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "SelectionSummary":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_SelectionSummary(obj.SelectionSummary, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "ToolbarActions":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_ToolbarActions(obj.ToolbarActions, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "RowSettingsCaption":
                                {
                                    if (obj != null)
                                    {
                                        // RowSettingsCaption also has a dependency-property
                                        // callback below, so it can be refreshed from either path.
                                        bindings.Update_RowSettingsCaption(obj.RowSettingsCaption, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "RowSettingsVisibility":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_RowSettingsVisibility(obj.RowSettingsVisibility, DATA_CHANGED);
                                    }
                                    break;
                                }
                                // ColumnSettingsVisibility has no callback of its own, so it
                                // changes only through this case or the refresh-all branch.
                                case "ColumnSettingsVisibility":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_ColumnSettingsVisibility(obj.ColumnSettingsVisibility, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "SearchAutomationName":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_SearchAutomationName(obj.SearchAutomationName, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "SearchPlaceholderText":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_SearchPlaceholderText(obj.SearchPlaceholderText, DATA_CHANGED);
                                    }
                                    break;
                                }
                                // SearchText is reachable three ways: the refresh-all branch, this
                                // case and DependencyPropertyChanged_SearchText. All three end in
                                // the same Update_SearchText call with DATA_CHANGED.
                                case "SearchText":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_SearchText(obj.SearchText, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "SearchVisibility":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_SearchVisibility(obj.SearchVisibility, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "GroupingOptions":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_GroupingOptions(obj.GroupingOptions, DATA_CHANGED);
                                    }
                                    break;
                                }
                                // GroupingIndex is forwarded as read; this handler does not check
                                // it against GroupingOptions. The two are refreshed by separate
                                // events unless an empty-name event refreshes both.
                                case "GroupingIndex":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_GroupingIndex(obj.GroupingIndex, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "GroupingVisibility":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_GroupingVisibility(obj.GroupingVisibility, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "LeadingToolbarContent":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_LeadingToolbarContent(obj.LeadingToolbarContent, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "ToolbarResetVisibility":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_ToolbarResetVisibility(obj.ToolbarResetVisibility, DATA_CHANGED);
                                    }
                                    break;
                                }
                                // The comparison range cases mirror DateFrom and DateTo below, and
                                // each of the four dates is refreshed on its own. A range change
                                // raised as two events therefore passes through a state where only
                                // one end has been updated.
                                case "ComparisonDateFrom":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_ComparisonDateFrom(obj.ComparisonDateFrom, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "ComparisonDateTo":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_ComparisonDateTo(obj.ComparisonDateTo, DATA_CHANGED);
                                    }
                                    break;
                                }
                                // ComparisonMode is forwarded as read. The comparison dates keep
                                // their current values unless their own events or callbacks fire.
                                case "ComparisonMode":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_ComparisonMode(obj.ComparisonMode, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "DateFrom":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_DateFrom(obj.DateFrom, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "DateTo":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_DateTo(obj.DateTo, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "ShowComparisonToggle":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_ShowComparisonToggle(obj.ShowComparisonToggle, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "PeriodPickerVisibility":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_PeriodPickerVisibility(obj.PeriodPickerVisibility, DATA_CHANGED);
                                    }
                                    break;
                                }
                                // FilterContent is forwarded as the object the getter returns,
                                // with no null test on the value itself.
                                case "FilterContent":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_FilterContent(obj.FilterContent, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "ExportCaption":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_ExportCaption(obj.ExportCaption, DATA_CHANGED);
                                    }
                                    break;
                                }
                                // ExportToolTip sits between ExportCaption and ExportVisibility.
                                // All three export values can be refreshed only by this switch or
                                // the refresh-all branch.
                                case "ExportToolTip":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_ExportToolTip(obj.ExportToolTip, DATA_CHANGED);
                                    }
                                    break;
                                }
                                // This is the last case. A PropertyName not in this list leaves
                                // the switch without a match, and the handler returns with no
                                // update.
                                case "ExportVisibility":
                                {
                                    if (obj != null)
                                    {
                                        bindings.Update_ExportVisibility(obj.ExportVisibility, DATA_CHANGED);
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
                /// <summary>
                /// Handles a dependency-property change for BusyMessage; its parameters match the
                /// DependencyPropertyChangedCallback delegate used with
                /// DependencyObject.RegisterPropertyChangedCallback. The prop argument is ignored
                /// because the method already knows which property it serves. It rereads
                /// BusyMessage from the sender and passes it on with DATA_CHANGED.
                /// </summary>
                public void DependencyPropertyChanged_BusyMessage(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    // As in PropertyChanged_, a null result from TryGetBindingObject ends the
                    // callback with no update.
                    DataTableView_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        // A sender that is not a DataTableView gives null here, and the callback
                        // does nothing.
                        global::SelmeBex.Controls.DataTable.DataTableView obj = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (obj != null)
                        {
                            bindings.Update_BusyMessage(obj.BusyMessage, DATA_CHANGED);
                        }
                    }
                }
                /// <summary>
                /// Same shape as the BusyMessage callback, serving EmptyStateTitle. With the next
                /// two callbacks it covers the empty state's title, description and action content.
                /// EmptyStateActionVisibility and EmptyStateResetVisibility have no callback here
                /// and change only through PropertyChanged_.
                /// </summary>
                public void DependencyPropertyChanged_EmptyStateTitle(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    DataTableView_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        global::SelmeBex.Controls.DataTable.DataTableView obj = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (obj != null)
                        {
                            bindings.Update_EmptyStateTitle(obj.EmptyStateTitle, DATA_CHANGED);
                        }
                    }
                }
                /// <summary>
                /// Refreshes only the description target; the title keeps its value unless its own
                /// callback or event fires.
                /// </summary>
                public void DependencyPropertyChanged_EmptyStateDescription(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    DataTableView_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        global::SelmeBex.Controls.DataTable.DataTableView obj = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (obj != null)
                        {
                            bindings.Update_EmptyStateDescription(obj.EmptyStateDescription, DATA_CHANGED);
                        }
                    }
                }
                /// <summary>
                /// Passes EmptyStateActionContent through as whatever object the getter returns.
                /// Only the sender and the bindings object are tested, not the value.
                /// </summary>
                public void DependencyPropertyChanged_EmptyStateActionContent(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    DataTableView_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        global::SelmeBex.Controls.DataTable.DataTableView obj = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (obj != null)
                        {
                            bindings.Update_EmptyStateActionContent(obj.EmptyStateActionContent, DATA_CHANGED);
                        }
                    }
                }
                /// <summary>
                /// Serves HeaderCornerContent. HeaderCaptionVisibility, its neighbour in the
                /// switch, has no callback of its own here.
                /// </summary>
                public void DependencyPropertyChanged_HeaderCornerContent(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    DataTableView_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        global::SelmeBex.Controls.DataTable.DataTableView obj = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (obj != null)
                        {
                            bindings.Update_HeaderCornerContent(obj.HeaderCornerContent, DATA_CHANGED);
                        }
                    }
                }
                /// <summary>
                /// Serves StickyTemplate, the only one of the four sticky-row values with a
                /// dependency-property callback here.
                /// </summary>
                public void DependencyPropertyChanged_StickyTemplate(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    DataTableView_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        global::SelmeBex.Controls.DataTable.DataTableView obj = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (obj != null)
                        {
                            bindings.Update_StickyTemplate(obj.StickyTemplate, DATA_CHANGED);
                        }
                    }
                }
                /// <summary>
                /// Serves ToolbarActions. A new value reaches Update_ToolbarActions through this
                /// callback or the named event, and if both occur for one change the update runs
                /// twice.
                /// </summary>
                public void DependencyPropertyChanged_ToolbarActions(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    DataTableView_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        global::SelmeBex.Controls.DataTable.DataTableView obj = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (obj != null)
                        {
                            bindings.Update_ToolbarActions(obj.ToolbarActions, DATA_CHANGED);
                        }
                    }
                }
                /// <summary>
                /// Serves RowSettingsCaption. RowSettingsVisibility and ColumnSettingsVisibility
                /// are updated only through PropertyChanged_.
                /// </summary>
                public void DependencyPropertyChanged_RowSettingsCaption(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    DataTableView_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        global::SelmeBex.Controls.DataTable.DataTableView obj = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (obj != null)
                        {
                            bindings.Update_RowSettingsCaption(obj.RowSettingsCaption, DATA_CHANGED);
                        }
                    }
                }
                /// <summary>
                /// Serves SearchAutomationName. Because prop is ignored, registering this method
                /// for a different property would still refresh SearchAutomationName rather than
                /// that property.
                /// </summary>
                public void DependencyPropertyChanged_SearchAutomationName(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    DataTableView_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        global::SelmeBex.Controls.DataTable.DataTableView obj = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (obj != null)
                        {
                            bindings.Update_SearchAutomationName(obj.SearchAutomationName, DATA_CHANGED);
                        }
                    }
                }
                /// <summary>
                /// Serves SearchPlaceholderText, read from the sender at callback time rather than
                /// from anything carried by prop.
                /// </summary>
                public void DependencyPropertyChanged_SearchPlaceholderText(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    DataTableView_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        global::SelmeBex.Controls.DataTable.DataTableView obj = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (obj != null)
                        {
                            bindings.Update_SearchPlaceholderText(obj.SearchPlaceholderText, DATA_CHANGED);
                        }
                    }
                }
                /// <summary>
                /// Serves SearchText. SearchVisibility, by contrast, has no callback here and needs
                /// a named or empty-name event.
                /// </summary>
                public void DependencyPropertyChanged_SearchText(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    DataTableView_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        global::SelmeBex.Controls.DataTable.DataTableView obj = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (obj != null)
                        {
                            bindings.Update_SearchText(obj.SearchText, DATA_CHANGED);
                        }
                    }
                }
                /// <summary>
                /// Serves GroupingOptions. GroupingIndex has its own callback next, so a change to
                /// both gives two separate updates, in whatever order the callbacks fire.
                /// </summary>
                public void DependencyPropertyChanged_GroupingOptions(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    DataTableView_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        global::SelmeBex.Controls.DataTable.DataTableView obj = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (obj != null)
                        {
                            bindings.Update_GroupingOptions(obj.GroupingOptions, DATA_CHANGED);
                        }
                    }
                }
                /// <summary>
                /// Serves GroupingIndex, forwarded unchecked; this callback does no clamping
                /// against the option count.
                /// </summary>
                public void DependencyPropertyChanged_GroupingIndex(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    DataTableView_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        global::SelmeBex.Controls.DataTable.DataTableView obj = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (obj != null)
                        {
                            bindings.Update_GroupingIndex(obj.GroupingIndex, DATA_CHANGED);
                        }
                    }
                }
                /// <summary>
                /// Serves LeadingToolbarContent. ToolbarResetVisibility has no callback and is
                /// refreshed only by PropertyChanged_.
                /// </summary>
                public void DependencyPropertyChanged_LeadingToolbarContent(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    DataTableView_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        global::SelmeBex.Controls.DataTable.DataTableView obj = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (obj != null)
                        {
                            bindings.Update_LeadingToolbarContent(obj.LeadingToolbarContent, DATA_CHANGED);
                        }
                    }
                }
                /// <summary>
                /// Serves ComparisonDateFrom. DateFrom and DateTo have no callback here and rely on
                /// PropertyChanged_.
                /// </summary>
                public void DependencyPropertyChanged_ComparisonDateFrom(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    DataTableView_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        global::SelmeBex.Controls.DataTable.DataTableView obj = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (obj != null)
                        {
                            bindings.Update_ComparisonDateFrom(obj.ComparisonDateFrom, DATA_CHANGED);
                        }
                    }
                }
                /// <summary>
                /// Serves ComparisonDateTo, the last of the sixteen callbacks. ComparisonMode and
                /// ShowComparisonToggle are refreshed only through named or empty-name events.
                /// </summary>
                public void DependencyPropertyChanged_ComparisonDateTo(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    DataTableView_obj1_Bindings bindings = this.TryGetBindingObject();
                    if (bindings != null)
                    {
                        global::SelmeBex.Controls.DataTable.DataTableView obj = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (obj != null)
                        {
                            bindings.Update_ComparisonDateTo(obj.ComparisonDateTo, DATA_CHANGED);
                        }
                    }
                }
            }
        }
    }
}

#pragma warning restore 1591
