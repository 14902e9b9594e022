/*
 * Pushes values from a DataTableView's own properties into the elements held in fields obj36
 * through obj114, and writes two of those values back to the view. Update_ is the entry point. It
 * first refreshes the child listeners on the tracking helper. Then, if the view is non-null and
 * the phase carries a masked bit, it calls one Update_ method per property, and each of those
 * hands the value to a DataTableView.XamlBindingSetters setter for one element property. Search
 * text and grouping index flow back to the view through the UpdateTwoWay methods, and the nested
 * tracking class holds this bindings object only through a weak reference.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml.Controls;

namespace SelmeBex.Controls.DataTable;

public sealed partial class DataTableView : UserControl, INotifyPropertyChanged, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private partial class DataTableView_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::SelmeBex.Controls.DataTable.DataTableView.IDataTableView_Bindings
    {
        /// <summary>
        /// The mask is bits 0, 30 and 31, and a phase passes if it shares any of them. For example,
        /// phase 1 gives 1 &amp; mask = 1, so values are pushed. Phase 2 gives 2 &amp; mask = 0, so
        /// every property push is skipped.
        /// </summary>
        private const int UpdatePhaseMask = (1 << 0) | (1 << 30) | (1 << 31);

        /// <summary>
        /// Setup is tied to the moment the source element starts loading: the method does nothing
        /// but call Initialize, which sets the initialized flag that the UpdateTwoWay methods test.
        /// </summary>
        public void Loading(global::Microsoft.UI.Xaml.FrameworkElement src, object data)
        {
            this.Initialize();
        }

        private void Update_(DataTableView obj, int phase)
        {
            // Listeners are refreshed before the null test below, so a null view still reaches
            // UpdateChildListeners_. That is the same null call ReleaseAllListeners makes to drop
            // them.
            this.bindingsTracking.UpdateChildListeners_(obj);
            // If obj is null or the phase fails the mask, no setter runs, and every target element
            // keeps whatever value it last received.
            if (obj != null && (phase & UpdatePhaseMask) != 0)
            {
                // The calls run in rising order of the target element field, from obj36 to obj113.
                // Several consecutive calls feed the same element, for example four for obj102 and
                // seven for obj111, so a new property belongs beside the others for its element.
                this.Update_FilterBarVisibility(obj.FilterBarVisibility, phase);
                this.Update_SelectionVisibility(obj.SelectionVisibility, phase);
                // Rows is typed object, so whatever the view holds is handed to obj44's
                // ItemsSource without any conversion here.
                this.Update_Rows(obj.Rows, phase);
                this.Update_EmptyVisibility(obj.EmptyVisibility, phase);
                this.Update_BusyVisibility(obj.BusyVisibility, phase);
                this.Update_IsTableBusy(obj.IsTableBusy, phase);
                this.Update_BusyMessage(obj.BusyMessage, phase);
                this.Update_EmptyStateTitle(obj.EmptyStateTitle, phase);
                this.Update_EmptyStateDescription(obj.EmptyStateDescription, phase);
                this.Update_EmptyStateActionContent(obj.EmptyStateActionContent, phase);
                this.Update_EmptyStateActionVisibility(obj.EmptyStateActionVisibility, phase);
                this.Update_EmptyStateResetVisibility(obj.EmptyStateResetVisibility, phase);
                this.Update_FrozenPaneWidth(obj.FrozenPaneWidth, phase);
                this.Update_ScrollingPaneWidth(obj.ScrollingPaneWidth, phase);
                this.Update_ScrollingColumns(obj.ScrollingColumns, phase);
                this.Update_ExpanderChromeLength(obj.ExpanderChromeLength, phase);
                this.Update_StickyRowExpanderVisibility(obj.StickyRowExpanderVisibility, phase);
                this.Update_FrozenColumns(obj.FrozenColumns, phase);
                this.Update_HeaderCaptionVisibility(obj.HeaderCaptionVisibility, phase);
                this.Update_HeaderCornerContent(obj.HeaderCornerContent, phase);
                this.Update_StickyCell(obj.StickyCell, phase);
                this.Update_StickyTemplate(obj.StickyTemplate, phase);
                this.Update_StickyRowVisibility(obj.StickyRowVisibility, phase);
                // The sticky row is bound one level deeper than the other properties: its own
                // ExpansionGlyph is read inside Update_StickyRow, not here.
                this.Update_StickyRow(obj.StickyRow, phase);
                this.Update_SelectionSummary(obj.SelectionSummary, phase);
                this.Update_ToolbarActions(obj.ToolbarActions, phase);
                this.Update_RowSettingsCaption(obj.RowSettingsCaption, phase);
                this.Update_RowSettingsVisibility(obj.RowSettingsVisibility, phase);
                this.Update_ColumnSettingsVisibility(obj.ColumnSettingsVisibility, phase);
                this.Update_SearchAutomationName(obj.SearchAutomationName, phase);
                this.Update_SearchPlaceholderText(obj.SearchPlaceholderText, phase);
                this.Update_SearchText(obj.SearchText, phase);
                this.Update_SearchVisibility(obj.SearchVisibility, phase);
                // GroupingOptions is pushed before GroupingIndex. The selected index set on obj103
                // therefore refers to the items source that was just assigned, not to the previous
                // one.
                this.Update_GroupingOptions(obj.GroupingOptions, phase);
                this.Update_GroupingIndex(obj.GroupingIndex, phase);
                this.Update_GroupingVisibility(obj.GroupingVisibility, phase);
                this.Update_LeadingToolbarContent(obj.LeadingToolbarContent, phase);
                this.Update_ToolbarResetVisibility(obj.ToolbarResetVisibility, phase);
                this.Update_ComparisonDateFrom(obj.ComparisonDateFrom, phase);
                this.Update_ComparisonDateTo(obj.ComparisonDateTo, phase);
                this.Update_ComparisonMode(obj.ComparisonMode, phase);
                this.Update_DateFrom(obj.DateFrom, phase);
                this.Update_DateTo(obj.DateTo, phase);
                this.Update_ShowComparisonToggle(obj.ShowComparisonToggle, phase);
                this.Update_PeriodPickerVisibility(obj.PeriodPickerVisibility, phase);
                this.Update_FilterContent(obj.FilterContent, phase);
                this.Update_ExportCaption(obj.ExportCaption, phase);
                this.Update_ExportToolTip(obj.ExportToolTip, phase);
                this.Update_ExportVisibility(obj.ExportVisibility, phase);
            }
        }
        private void Update_FilterBarVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            // This repeats the mask test from Update_, so the method follows the same phase rule
            // when called on its own; it sets the Visibility of obj36.
            if ((phase & UpdatePhaseMask) != 0)
            {
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj36, obj);
            }
        }
        private void Update_SelectionVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj38, obj);
            }
        }
        private void Update_Rows(object obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // The value becomes the ItemsSource of obj44, the list that displays the table
                // rows.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj44, obj, null);
            }
        }
        private void Update_EmptyVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj45, obj);
            }
        }
        private void Update_BusyVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj46, obj);
            }
        }
        private void Update_IsTableBusy(bool obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // The active state of the progress ring in obj47 comes from IsTableBusy alone.
                // BusyVisibility on obj46 is pushed separately, and nothing in this class keeps
                // the two values consistent.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ProgressRing_IsActive(this.obj47, obj);
            }
        }
        private void Update_BusyMessage(string obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // The message lands in the Text of the TextBlock in obj48.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj48, obj, null);
            }
        }
        private void Update_EmptyStateTitle(string obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj49, obj, null);
            }
        }
        private void Update_EmptyStateDescription(string obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj50, obj, null);
            }
        }
        private void Update_EmptyStateActionContent(string obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // obj51 receives two separate values: this string as its Content, and
                // EmptyStateActionVisibility below as its Visibility.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj51, obj, null);
            }
        }
        private void Update_EmptyStateActionVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj51, obj);
            }
        }
        private void Update_EmptyStateResetVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // The reset element obj52 has its own visibility, set independently of the action
                // element obj51.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj52, obj);
            }
        }
        private void Update_FrozenPaneWidth(double obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // FrozenPaneWidth is a double set directly as the Width of obj83, so the frozen
                // pane's size is whatever the view reports.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj83, obj);
            }
        }
        private void Update_ScrollingPaneWidth(double obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // obj85 gets both this Width and, in Update_ScrollingColumns, its ItemsSource, so
                // the scrolling pane's size and column list come from two separate properties.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj85, obj);
            }
        }
        private void Update_ScrollingColumns(object obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj85, obj, null);
            }
        }
        private void Update_ExpanderChromeLength(global::Microsoft.UI.Xaml.GridLength obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // The target here is a ColumnDefinition, so the value is a GridLength rather than
                // a double, and it is set as the Width of column obj87.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ColumnDefinition_Width(this.obj87, obj);
            }
        }
        private void Update_StickyRowExpanderVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // This visibility applies to obj88 only; the sticky row as a whole is shown or
                // hidden through obj91 in Update_StickyRowVisibility.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj88, obj);
            }
        }
        private void Update_FrozenColumns(object obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // obj89 receives the frozen column list here and, in
                // Update_HeaderCaptionVisibility, a Visibility as well.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj89, obj, null);
            }
        }
        private void Update_HeaderCaptionVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // One value drives two elements, so obj89 and obj90 are always shown or hidden
                // together whenever this runs.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj89, obj);
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj90, obj);
            }
        }
        private void Update_HeaderCornerContent(object obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // obj90's Content is set independently of its Visibility, which comes from
                // HeaderCaptionVisibility.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentPresenter_Content(this.obj90, obj, null);
            }
        }
        private void Update_StickyCell(object obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // obj91 gets three values from three properties: StickyCell as its Content,
                // StickyTemplate as its ContentTemplate and StickyRowVisibility as its Visibility.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj91, obj, null);
            }
        }
        private void Update_StickyTemplate(global::Microsoft.UI.Xaml.DataTemplate obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_ContentTemplate(this.obj91, obj, null);
            }
        }
        private void Update_StickyRowVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj91, obj);
            }
        }
        private void Update_StickyRow(global::SelmeBex.ViewModels.DataTable.DataTableRow obj, int phase)
        {
            // The tracking helper is given the new row, or null, before the null test, so
            // listeners follow whichever row is current. If the row is null, the glyph in obj92 is
            // left unchanged.
            this.bindingsTracking.UpdateChildListeners_StickyRow(obj);
            if (obj != null && (phase & UpdatePhaseMask) != 0)
            {
                // Only ExpansionGlyph is read from the row; it is the sole nested member bound in
                // this class.
                this.Update_StickyRow_ExpansionGlyph(obj.ExpansionGlyph, phase);
            }
        }
        private void Update_StickyRow_ExpansionGlyph(string obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // The string is set as the Glyph of the FontIcon in obj92.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(this.obj92, obj, null);
            }
        }
        private void Update_SelectionSummary(string obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // The selection summary goes to the Text of obj93, independent of
                // SelectionVisibility, which controls obj38.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj93, obj, null);
            }
        }
        private void Update_ToolbarActions(object obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentPresenter_Content(this.obj97, obj, null);
            }
        }
        private void Update_RowSettingsCaption(string obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // A single caption serves two purposes: it is the accessible name of obj98 and the
                // visible Text of obj101.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(this.obj98, obj, null);
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj101, obj, null);
            }
        }
        private void Update_RowSettingsVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj98, obj);
            }
        }
        private void Update_ColumnSettingsVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // Column settings have only a visibility binding here, on obj99, and no caption of
                // their own.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj99, obj);
            }
        }
        private void Update_SearchAutomationName(string obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // obj102 receives four values (accessible name, placeholder, text and visibility),
                // and its Text also flows back through UpdateTwoWay_102_Text.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(this.obj102, obj, null);
            }
        }
        private void Update_SearchPlaceholderText(string obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_AutoSuggestBox_PlaceholderText(this.obj102, obj, null);
            }
        }
        private void Update_SearchText(string obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // This is the view-to-control direction of the search text; the reverse direction
                // is handled by UpdateTwoWay_102_Text.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_AutoSuggestBox_Text(this.obj102, obj, null);
            }
        }
        private void Update_SearchVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj102, obj);
            }
        }
        private void Update_GroupingOptions(object obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // The grouping choices become obj103's items; Update_GroupingIndex then selects
                // one of them by position.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj103, obj, null);
            }
        }
        private void Update_GroupingIndex(int obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // The index is pushed as an int with no range check here; it is the same value
                // that UpdateTwoWay_103_SelectedIndex reads back from obj103.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedIndex(this.obj103, obj);
            }
        }
        private void Update_GroupingVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj103, obj);
            }
        }
        private void Update_LeadingToolbarContent(object obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentPresenter_Content(this.obj104, obj, null);
            }
        }
        private void Update_ToolbarResetVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // This visibility belongs to the toolbar's reset element obj105 and is separate
                // from EmptyStateResetVisibility, which controls obj52.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj105, obj);
            }
        }
        private void Update_ComparisonDateFrom(global::System.DateTimeOffset? obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // The nullable date is forwarded to the PeriodRangePicker in obj111 as it stands,
                // including null.
                DataTableView.XamlBindingSetters.Set_SelmeBex_Controls_PeriodRangePicker_ComparisonDateFrom(this.obj111, obj, null);
            }
        }
        private void Update_ComparisonDateTo(global::System.DateTimeOffset? obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                DataTableView.XamlBindingSetters.Set_SelmeBex_Controls_PeriodRangePicker_ComparisonDateTo(this.obj111, obj, null);
            }
        }
        private void Update_ComparisonMode(global::SelmeBex.Domain.Insights.PeriodComparisonMode obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // ComparisonMode is a non-nullable enum, and its setter takes only the element and
                // the value.
                DataTableView.XamlBindingSetters.Set_SelmeBex_Controls_PeriodRangePicker_ComparisonMode(this.obj111, obj);
            }
        }
        private void Update_DateFrom(global::System.DateTimeOffset? obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                DataTableView.XamlBindingSetters.Set_SelmeBex_Controls_PeriodRangePicker_DateFrom(this.obj111, obj, null);
            }
        }
        private void Update_DateTo(global::System.DateTimeOffset? obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                DataTableView.XamlBindingSetters.Set_SelmeBex_Controls_PeriodRangePicker_DateTo(this.obj111, obj, null);
            }
        }
        private void Update_ShowComparisonToggle(bool obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // This bool decides whether the picker in obj111 shows its comparison toggle; it
                // is separate from the picker's own Visibility below.
                DataTableView.XamlBindingSetters.Set_SelmeBex_Controls_PeriodRangePicker_ShowComparisonToggle(this.obj111, obj);
            }
        }
        private void Update_PeriodPickerVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj111, obj);
            }
        }
        private void Update_FilterContent(object obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // Any object can serve as the filter content; it is placed as the Content of the
                // ContentPresenter in obj112.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentPresenter_Content(this.obj112, obj, null);
            }
        }
        private void Update_ExportCaption(string obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // The export caption is used twice: as the accessible name of obj113 and as the
                // Text of obj114.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Automation_AutomationProperties_Name(this.obj113, obj, null);
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj114, obj, null);
            }
        }
        private void Update_ExportToolTip(string obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                // The tooltip goes on obj113, the same element that carries the export caption as
                // its accessible name.
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj113, obj, null);
            }
        }
        private void Update_ExportVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            if ((phase & UpdatePhaseMask) != 0)
            {
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj113, obj);
            }
        }
        private void UpdateTwoWay_102_Text()
        {
            // Write-back happens only after Initialize has run and while a view is attached. Text
            // changes that occur during setup, or when no view is attached, do not reach the view.
            if (this.initialized && this.dataRoot != null)
            {
                // This copies the control's current Text into the view's SearchText, closing the
                // loop with Update_SearchText.
                this.dataRoot.SearchText = this.obj102.Text;
            }
        }
        private void UpdateTwoWay_103_SelectedIndex()
        {
            if (this.initialized && this.dataRoot != null)
            {
                // This copies the selection position of obj103 into GroupingIndex, the reverse of
                // Update_GroupingIndex.
                this.dataRoot.GroupingIndex = this.obj103.SelectedIndex;
            }
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        private partial class DataTableView_obj1_BindingsTracking
        {
            /// <summary>
            /// The tracking helper refers to the bindings object only weakly, so the helper alone
            /// does not keep the bindings alive. The field is set to null once the target is found
            /// to be gone.
            /// </summary>
            private global::System.WeakReference<DataTableView.DataTableView_obj1_Bindings> weakRefToBindingObj; 

            public DataTableView_obj1_BindingsTracking(DataTableView.DataTableView_obj1_Bindings obj)
            {
                weakRefToBindingObj = new global::System.WeakReference<DataTableView.DataTableView_obj1_Bindings>(obj);
            }

            /// <summary>
            /// This returns the bindings object, or null if it has been collected. The first call
            /// that finds the target gone also drops all listeners.
            /// </summary>
            public DataTableView.DataTableView_obj1_Bindings TryGetBindingObject()
            {
                DataTableView.DataTableView_obj1_Bindings obj = null;
                if (weakRefToBindingObj != null)
                {
                    // TryGetTarget leaves obj null when the target has been collected, which is
                    // the case handled just below.
                    weakRefToBindingObj.TryGetTarget(out obj);
                    if (obj == null)
                    {
                        // Clearing the field means later calls skip the lookup and return null
                        // straight away, so ReleaseAllListeners runs only once on this path.
                        weakRefToBindingObj = null;
                        ReleaseAllListeners();
                    }
                }
                return obj;
            }

            public void ReleaseAllListeners()
            {
                // Passing null to both update methods is how listeners are dropped, for the root
                // view and for the sticky row alike.
                UpdateChildListeners_(null);
                UpdateChildListeners_StickyRow(null);
            }

            /// <summary>
            /// Each long field is named after one bound property. long is the token type that
            /// DependencyObject.RegisterPropertyChangedCallback returns and that
            /// UnregisterPropertyChangedCallback takes. Properties such as the visibilities, Rows
            /// and the pane widths have no token here.
            /// </summary>
            private long tokenDPC_BusyMessage;
            private long tokenDPC_EmptyStateTitle;
            private long tokenDPC_EmptyStateDescription;
            private long tokenDPC_EmptyStateActionContent;
            private long tokenDPC_HeaderCornerContent;
            private long tokenDPC_StickyTemplate;
            private long tokenDPC_ToolbarActions;
            private long tokenDPC_RowSettingsCaption;
            private long tokenDPC_SearchAutomationName;
            private long tokenDPC_SearchPlaceholderText;
            private long tokenDPC_SearchText;
            private long tokenDPC_GroupingOptions;
            private long tokenDPC_GroupingIndex;
            private long tokenDPC_LeadingToolbarContent;
            private long tokenDPC_ComparisonDateFrom;
            private long tokenDPC_ComparisonDateTo;
            private long tokenDPC_ComparisonMode;
            private long tokenDPC_DateFrom;
            private long tokenDPC_DateTo;
            private long tokenDPC_ShowComparisonToggle;
            private long tokenDPC_FilterContent;
            private long tokenDPC_ExportCaption;
            private long tokenDPC_ExportToolTip;
            /// <summary>
            /// This field holds a DataTableRow strongly, unlike the weak reference to the bindings
            /// object. It is the same type that Update_StickyRow passes to
            /// UpdateChildListeners_StickyRow.
            /// </summary>
            private SelmeBex.ViewModels.DataTable.DataTableRow cache_StickyRow;
        }
    }
}
