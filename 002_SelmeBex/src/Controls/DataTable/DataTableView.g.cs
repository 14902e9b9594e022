#pragma warning disable CS0419
#pragma warning disable CS1591
#pragma warning disable CA1416
#pragma warning disable CS0169

namespace SelmeBex.Controls.DataTable
{
    public sealed partial class DataTableView : global::Microsoft.UI.Xaml.Controls.UserControl, global::System.ComponentModel.INotifyPropertyChanged
    {

        private partial class DataTableView_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, IDataTableView_Bindings
        {

            private partial class DataTableView_obj1_BindingsTracking
            {

                public void DependencyPropertyChanged_ComparisonMode(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    global::SelmeBex.Controls.DataTable.DataTableView.DataTableView_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        DataTableView that = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (that != null)
                        {
                            bindings.Update_ComparisonMode(that.ComparisonMode, DATA_CHANGED);
                        }
                    }
                }
                public void DependencyPropertyChanged_DateFrom(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    global::SelmeBex.Controls.DataTable.DataTableView.DataTableView_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        DataTableView that = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (that != null)
                        {
                            bindings.Update_DateFrom(that.DateFrom, DATA_CHANGED);
                        }
                    }
                }
                public void DependencyPropertyChanged_DateTo(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    global::SelmeBex.Controls.DataTable.DataTableView.DataTableView_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        DataTableView that = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (that != null)
                        {
                            bindings.Update_DateTo(that.DateTo, DATA_CHANGED);
                        }
                    }
                }
                public void DependencyPropertyChanged_ShowComparisonToggle(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    global::SelmeBex.Controls.DataTable.DataTableView.DataTableView_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        DataTableView that = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (that != null)
                        {
                            bindings.Update_ShowComparisonToggle(that.ShowComparisonToggle, DATA_CHANGED);
                        }
                    }
                }
                public void DependencyPropertyChanged_FilterContent(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    global::SelmeBex.Controls.DataTable.DataTableView.DataTableView_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        DataTableView that = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (that != null)
                        {
                            bindings.Update_FilterContent(that.FilterContent, DATA_CHANGED);
                        }
                    }
                }
                public void DependencyPropertyChanged_ExportCaption(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    global::SelmeBex.Controls.DataTable.DataTableView.DataTableView_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        DataTableView that = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (that != null)
                        {
                            bindings.Update_ExportCaption(that.ExportCaption, DATA_CHANGED);
                        }
                    }
                }
                public void DependencyPropertyChanged_ExportToolTip(global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop)
                {
                    global::SelmeBex.Controls.DataTable.DataTableView.DataTableView_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        DataTableView that = sender as global::SelmeBex.Controls.DataTable.DataTableView;
                        if (that != null)
                        {
                            bindings.Update_ExportToolTip(that.ExportToolTip, DATA_CHANGED);
                        }
                    }
                }


                public void UpdateChildListeners_(global::SelmeBex.Controls.DataTable.DataTableView obj)
                {
                    global::SelmeBex.Controls.DataTable.DataTableView.DataTableView_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        if (bindings.dataRoot != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)bindings.dataRoot).PropertyChanged -= this.PropertyChanged_;
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.BusyMessageProperty, tokenDPC_BusyMessage);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.EmptyStateTitleProperty, tokenDPC_EmptyStateTitle);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.EmptyStateDescriptionProperty, tokenDPC_EmptyStateDescription);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.EmptyStateActionContentProperty, tokenDPC_EmptyStateActionContent);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.HeaderCornerContentProperty, tokenDPC_HeaderCornerContent);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.StickyTemplateProperty, tokenDPC_StickyTemplate);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.ToolbarActionsProperty, tokenDPC_ToolbarActions);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.RowSettingsCaptionProperty, tokenDPC_RowSettingsCaption);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.SearchAutomationNameProperty, tokenDPC_SearchAutomationName);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.SearchPlaceholderTextProperty, tokenDPC_SearchPlaceholderText);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.SearchTextProperty, tokenDPC_SearchText);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.GroupingOptionsProperty, tokenDPC_GroupingOptions);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.GroupingIndexProperty, tokenDPC_GroupingIndex);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.LeadingToolbarContentProperty, tokenDPC_LeadingToolbarContent);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.ComparisonDateFromProperty, tokenDPC_ComparisonDateFrom);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.ComparisonDateToProperty, tokenDPC_ComparisonDateTo);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.ComparisonModeProperty, tokenDPC_ComparisonMode);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.DateFromProperty, tokenDPC_DateFrom);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.DateToProperty, tokenDPC_DateTo);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.ShowComparisonToggleProperty, tokenDPC_ShowComparisonToggle);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.FilterContentProperty, tokenDPC_FilterContent);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.ExportCaptionProperty, tokenDPC_ExportCaption);
                            bindings.dataRoot.UnregisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.ExportToolTipProperty, tokenDPC_ExportToolTip);
                        }
                        if (obj != null)
                        {
                            bindings.dataRoot = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += this.PropertyChanged_;
                            tokenDPC_BusyMessage = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.BusyMessageProperty, DependencyPropertyChanged_BusyMessage);
                            tokenDPC_EmptyStateTitle = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.EmptyStateTitleProperty, DependencyPropertyChanged_EmptyStateTitle);
                            tokenDPC_EmptyStateDescription = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.EmptyStateDescriptionProperty, DependencyPropertyChanged_EmptyStateDescription);
                            tokenDPC_EmptyStateActionContent = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.EmptyStateActionContentProperty, DependencyPropertyChanged_EmptyStateActionContent);
                            tokenDPC_HeaderCornerContent = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.HeaderCornerContentProperty, DependencyPropertyChanged_HeaderCornerContent);
                            tokenDPC_StickyTemplate = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.StickyTemplateProperty, DependencyPropertyChanged_StickyTemplate);
                            tokenDPC_ToolbarActions = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.ToolbarActionsProperty, DependencyPropertyChanged_ToolbarActions);
                            tokenDPC_RowSettingsCaption = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.RowSettingsCaptionProperty, DependencyPropertyChanged_RowSettingsCaption);
                            tokenDPC_SearchAutomationName = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.SearchAutomationNameProperty, DependencyPropertyChanged_SearchAutomationName);
                            tokenDPC_SearchPlaceholderText = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.SearchPlaceholderTextProperty, DependencyPropertyChanged_SearchPlaceholderText);
                            tokenDPC_SearchText = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.SearchTextProperty, DependencyPropertyChanged_SearchText);
                            tokenDPC_GroupingOptions = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.GroupingOptionsProperty, DependencyPropertyChanged_GroupingOptions);
                            tokenDPC_GroupingIndex = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.GroupingIndexProperty, DependencyPropertyChanged_GroupingIndex);
                            tokenDPC_LeadingToolbarContent = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.LeadingToolbarContentProperty, DependencyPropertyChanged_LeadingToolbarContent);
                            tokenDPC_ComparisonDateFrom = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.ComparisonDateFromProperty, DependencyPropertyChanged_ComparisonDateFrom);
                            tokenDPC_ComparisonDateTo = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.ComparisonDateToProperty, DependencyPropertyChanged_ComparisonDateTo);
                            tokenDPC_ComparisonMode = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.ComparisonModeProperty, DependencyPropertyChanged_ComparisonMode);
                            tokenDPC_DateFrom = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.DateFromProperty, DependencyPropertyChanged_DateFrom);
                            tokenDPC_DateTo = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.DateToProperty, DependencyPropertyChanged_DateTo);
                            tokenDPC_ShowComparisonToggle = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.ShowComparisonToggleProperty, DependencyPropertyChanged_ShowComparisonToggle);
                            tokenDPC_FilterContent = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.FilterContentProperty, DependencyPropertyChanged_FilterContent);
                            tokenDPC_ExportCaption = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.ExportCaptionProperty, DependencyPropertyChanged_ExportCaption);
                            tokenDPC_ExportToolTip = obj.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.ExportToolTipProperty, DependencyPropertyChanged_ExportToolTip);
                        }
                    }
                }

                public void PropertyChanged_StickyRow(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    global::SelmeBex.Controls.DataTable.DataTableView.DataTableView_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;

                        global::SelmeBex.ViewModels.DataTable.DataTableRow propValue = sender as global::SelmeBex.ViewModels.DataTable.DataTableRow;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (propValue != null)
                            {
                                bindings.Update_StickyRow_ExpansionGlyph((System.String)propValue.ExpansionGlyph, DATA_CHANGED);

                             }
                        }
                        else if (propName == "ExpansionGlyph")
                        {
                            if (propValue != null)
                            {
                                bindings.Update_StickyRow_ExpansionGlyph((System.String)propValue.ExpansionGlyph, DATA_CHANGED);
                             }
                        }
                    }
                }
                public void UpdateChildListeners_StickyRow(global::SelmeBex.ViewModels.DataTable.DataTableRow obj)
                {
                    if (obj != cache_StickyRow)
                    {
                        if (cache_StickyRow != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_StickyRow).PropertyChanged -= PropertyChanged_StickyRow;
                            cache_StickyRow = null;
                        }
                        if (obj != null)
                        {
                            cache_StickyRow = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_StickyRow;
                        }
                    }
                }
                public void RegisterTwoWayListener_102(global::Microsoft.UI.Xaml.Controls.AutoSuggestBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(Microsoft.UI.Xaml.Controls.AutoSuggestBox.TextProperty, (sender, prop) =>
                    {
                        global::SelmeBex.Controls.DataTable.DataTableView.DataTableView_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_102_Text();
                        }
                    });
                }
                public void RegisterTwoWayListener_103(global::Microsoft.UI.Xaml.Controls.ComboBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedIndexProperty, (sender, prop) =>
                    {
                        global::SelmeBex.Controls.DataTable.DataTableView.DataTableView_obj1_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_103_SelectedIndex();
                        }
                    });
                }
            }
        }
    }
}

#pragma warning restore CA1416
#pragma warning restore CS0169
#pragma warning restore CS1591
#pragma warning restore CS0419
