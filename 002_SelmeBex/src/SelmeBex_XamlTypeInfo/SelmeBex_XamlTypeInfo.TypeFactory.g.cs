namespace SelmeBex.SelmeBex_XamlTypeInfo
{
    using global::System;
    using global::System.Xml;
    using global::Microsoft.UI.Xaml;
    using global::Microsoft.UI.Xaml.Controls;
    using global::Microsoft.UI.Xaml.Controls.Primitives;
    using global::Microsoft.UI.Xaml.Data;
    using global::Microsoft.UI.Xaml.Input;
    using global::Microsoft.UI.Xaml.Interop;
    using global::Microsoft.UI.Xaml.Media;
    using global::Microsoft.UI.Xaml.Media.Animation;
    using global::Microsoft.UI.Xaml.Navigation;
    using global::Microsoft.UI.Xaml.Shapes;
    using global::Windows.Foundation;
    using global::Windows.UI.Text;
    using global::Microsoft.UI.Xaml.Markup;
    
    
    internal partial class XamlTypeInfoProvider
    {
        private Microsoft.UI.Xaml.Markup.IXamlType CreateXamlType(int typeIndex)
        {
            Microsoft.UI.Xaml.Markup.IXamlType xamlType = null;
            global::System.String typeName = _typeNameTable[typeIndex];
            global::System.Type userType = _typeTable[typeIndex];
            switch (typeIndex)
            {
            case 0:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.ResourceDictionary"));
                    userTypeInfo.Activator = Activate_0_XamlControlsResources;
                    userTypeInfo.StaticInitializer = StaticInitializer_0_XamlControlsResources;
                    userTypeInfo.DictionaryAdd = MapAdd_0_XamlControlsResources;
                    userTypeInfo.AddMemberName("UseCompactResources");
                    xamlType = userTypeInfo;
                }
                break;
    
            case 1:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
    
            case 2:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
    
            case 3:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
    
            case 4:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    userTypeInfo.StaticInitializer = StaticInitializer_4_Color;
                    userTypeInfo.AddMemberName("A");
                    userTypeInfo.AddMemberName("R");
                    userTypeInfo.AddMemberName("G");
                    userTypeInfo.AddMemberName("B");
                    xamlType = userTypeInfo;
                }
                break;
    
            case 5:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_5_ValueType;
                    xamlType = userTypeInfo;
                }
                break;
    
            case 6:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    userTypeInfo.StaticInitializer = StaticInitializer_6_Byte;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                }
                break;
    
            case 7:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Primitives.RangeBase"));
                    userTypeInfo.Activator = Activate_7_ProgressBar;
                    userTypeInfo.StaticInitializer = StaticInitializer_7_ProgressBar;
                    userTypeInfo.AddMemberName("IsIndeterminate");
                    userTypeInfo.AddMemberName("ShowError");
                    userTypeInfo.AddMemberName("ShowPaused");
                    userTypeInfo.AddMemberName("TemplateSettings");
                    xamlType = userTypeInfo;
                }
                break;
    
            case 8:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
    
            case 9:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userTypeInfo.StaticInitializer = StaticInitializer_9_ProgressBarTemplateSettings;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                }
                break;
    
            case 10:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
    
            case 11:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"));
                    userTypeInfo.StaticInitializer = StaticInitializer_11_AppUpdateDialog;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.AddMemberName("InstallerStarted");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;
    
            case 12:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
    
            case 13:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;
    
            case 14:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_14_AppUpdateViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 15:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.Activator = Activate_15_BooleanVisibilityConverter;
                    userTypeInfo.StaticInitializer = StaticInitializer_15_BooleanVisibilityConverter;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 16:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.Activator = Activate_16_ProductPhotoImageSourceConverter;
                    userTypeInfo.StaticInitializer = StaticInitializer_16_ProductPhotoImageSourceConverter;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 17:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.FrameworkElement"));
                    userTypeInfo.Activator = Activate_17_ItemsRepeater;
                    userTypeInfo.StaticInitializer = StaticInitializer_17_ItemsRepeater;
                    userTypeInfo.SetContentPropertyName("Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemTemplate");
                    userTypeInfo.AddMemberName("ItemTemplate");
                    userTypeInfo.AddMemberName("Background");
                    userTypeInfo.AddMemberName("HorizontalCacheLength");
                    userTypeInfo.AddMemberName("ItemTransitionProvider");
                    userTypeInfo.AddMemberName("ItemsSource");
                    userTypeInfo.AddMemberName("ItemsSourceView");
                    userTypeInfo.AddMemberName("Layout");
                    userTypeInfo.AddMemberName("VerticalCacheLength");
                    xamlType = userTypeInfo;
                }
                break;

            case 18:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 19:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 20:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 21:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_21_ItemCollectionTransitionProvider;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                }
                break;

            case 22:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_22_ItemsSourceView;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                }
                break;

            case 23:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userTypeInfo.StaticInitializer = StaticInitializer_23_Layout;
                    userTypeInfo.AddMemberName("IndexBasedLayoutOrientation");
                    xamlType = userTypeInfo;
                }
                break;

            case 24:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_24_DashboardFacetFilterControl;
                    userTypeInfo.StaticInitializer = StaticInitializer_24_DashboardFacetFilterControl;
                    userTypeInfo.AddMemberName("Facet");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 25:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 26:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_26_DashboardFacetFilter;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 27:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.VirtualizingLayout"));
                    userTypeInfo.Activator = Activate_27_StackLayout;
                    userTypeInfo.StaticInitializer = StaticInitializer_27_StackLayout;
                    userTypeInfo.AddMemberName("Orientation");
                    userTypeInfo.AddMemberName("Spacing");
                    xamlType = userTypeInfo;
                }
                break;

            case 28:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Layout"));
                    userTypeInfo.Activator = Activate_28_VirtualizingLayout;
                    userTypeInfo.StaticInitializer = StaticInitializer_28_VirtualizingLayout;
                    xamlType = userTypeInfo;
                }
                break;

            case 29:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 30:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_30_IndexBasedLayoutOrientation;
                    userTypeInfo.AddEnumValue("None", Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation.None);
                    userTypeInfo.AddEnumValue("TopToBottom", Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation.TopToBottom);
                    userTypeInfo.AddEnumValue("LeftToRight", Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation.LeftToRight);
                    xamlType = userTypeInfo;
                }
                break;

            case 31:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    userTypeInfo.StaticInitializer = StaticInitializer_31_Enum;
                    xamlType = userTypeInfo;
                }
                break;

            case 32:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_32_DashboardMetricTrendChartControl;
                    userTypeInfo.StaticInitializer = StaticInitializer_32_DashboardMetricTrendChartControl;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 33:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_33_DashboardTrendMetricPickerControl;
                    userTypeInfo.StaticInitializer = StaticInitializer_33_DashboardTrendMetricPickerControl;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 34:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Grid"));
                    userTypeInfo.Activator = Activate_34_HandCursorPanel;
                    userTypeInfo.StaticInitializer = StaticInitializer_34_HandCursorPanel;
                    userTypeInfo.AddMemberName("HoverBackground");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 35:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 36:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 37:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_37_DashboardWidgetSettingsControl;
                    userTypeInfo.StaticInitializer = StaticInitializer_37_DashboardWidgetSettingsControl;
                    userTypeInfo.AddMemberName("Rows");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 38:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<SelmeBex.ViewModels.DashboardMetricEditorRow>"));
                    userTypeInfo.StaticInitializer = StaticInitializer_38_ObservableCollection;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.CollectionAdd = VectorAdd_38_ObservableCollection;
                    xamlType = userTypeInfo;
                }
                break;

            case 39:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.Activator = Activate_39_Collection;
                    userTypeInfo.StaticInitializer = StaticInitializer_39_Collection;
                    userTypeInfo.CollectionAdd = VectorAdd_39_Collection;
                    xamlType = userTypeInfo;
                }
                break;

            case 40:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.Activator = Activate_40_DashboardMetricEditorRow;
                    userTypeInfo.StaticInitializer = StaticInitializer_40_DashboardMetricEditorRow;
                    userTypeInfo.AddMemberName("Key");
                    userTypeInfo.AddMemberName("Name");
                    userTypeInfo.AddMemberName("IsCustom");
                    userTypeInfo.AddMemberName("Order");
                    userTypeInfo.AddMemberName("IsVisible");
                    userTypeInfo.AddMemberName("SizeIndex");
                    userTypeInfo.AddMemberName("AlertBelow");
                    userTypeInfo.AddMemberName("AlertAbove");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 41:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 42:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 43:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    userTypeInfo.SetBoxedType(GetXamlTypeByName("System.Decimal"));
                    userTypeInfo.BoxInstance = userTypeInfo.BoxType<Decimal>;
                    userTypeInfo.StaticInitializer = StaticInitializer_43_Nullable;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                }
                break;

            case 44:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    userTypeInfo.StaticInitializer = StaticInitializer_44_Decimal;
                    xamlType = userTypeInfo;
                }
                break;

            case 45:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_45_DataTableColumnEditControl;
                    userTypeInfo.StaticInitializer = StaticInitializer_45_DataTableColumnEditControl;
                    userTypeInfo.AddMemberName("Title");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 46:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_46_DataTableColumnFilterControl;
                    userTypeInfo.StaticInitializer = StaticInitializer_46_DataTableColumnFilterControl;
                    userTypeInfo.AddMemberName("SelectedValues");
                    userTypeInfo.AddMemberName("NumericFilter");
                    userTypeInfo.AddMemberName("IsNumeric");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 47:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                    userTypeInfo.StaticInitializer = StaticInitializer_47_IReadOnlyList;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                }
                break;

            case 48:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_48_TableNumericFilter;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 49:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_49_DataTableColumnSettingsControl;
                    userTypeInfo.StaticInitializer = StaticInitializer_49_DataTableColumnSettingsControl;
                    userTypeInfo.AddMemberName("ApplyButtonText");
                    userTypeInfo.AddMemberName("SelectedPresetId");
                    userTypeInfo.AddMemberName("ListCaption");
                    userTypeInfo.AddMemberName("SearchPlaceholder");
                    userTypeInfo.AddMemberName("ResetCaption");
                    userTypeInfo.AddMemberName("FilterVisibility");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 50:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 51:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.DataTemplateSelector"));
                    userTypeInfo.Activator = Activate_51_DataTableCellTemplateSelector;
                    userTypeInfo.StaticInitializer = StaticInitializer_51_DataTableCellTemplateSelector;
                    userTypeInfo.AddMemberName("Frozen");
                    userTypeInfo.AddMemberName("Owner");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 52:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 53:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_53_DataTableView;
                    userTypeInfo.StaticInitializer = StaticInitializer_53_DataTableView;
                    userTypeInfo.AddMemberName("ShowFilterBar");
                    userTypeInfo.AddMemberName("ShowPeriodPicker");
                    userTypeInfo.AddMemberName("DateFrom");
                    userTypeInfo.AddMemberName("DateTo");
                    userTypeInfo.AddMemberName("ComparisonDateFrom");
                    userTypeInfo.AddMemberName("ComparisonDateTo");
                    userTypeInfo.AddMemberName("ComparisonMode");
                    userTypeInfo.AddMemberName("ShowComparisonToggle");
                    userTypeInfo.AddMemberName("FilterContent");
                    userTypeInfo.AddMemberName("FilterBarVisibility");
                    userTypeInfo.AddMemberName("PeriodPickerVisibility");
                    userTypeInfo.AddMemberName("ShowSearch");
                    userTypeInfo.AddMemberName("SearchText");
                    userTypeInfo.AddMemberName("SearchPlaceholderText");
                    userTypeInfo.AddMemberName("SearchAutomationName");
                    userTypeInfo.AddMemberName("GroupingOptions");
                    userTypeInfo.AddMemberName("GroupingIndex");
                    userTypeInfo.AddMemberName("LeadingToolbarContent");
                    userTypeInfo.AddMemberName("ToolbarActions");
                    userTypeInfo.AddMemberName("HeaderCornerContent");
                    userTypeInfo.AddMemberName("ShowColumnSettings");
                    userTypeInfo.AddMemberName("ColumnSettingsTitle");
                    userTypeInfo.AddMemberName("ColumnResetCaption");
                    userTypeInfo.AddMemberName("StickyTemplate");
                    userTypeInfo.AddMemberName("ShowRowSettings");
                    userTypeInfo.AddMemberName("RowSettingsTitle");
                    userTypeInfo.AddMemberName("RowSettingsCaption");
                    userTypeInfo.AddMemberName("RowSettingsVisibility");
                    userTypeInfo.AddMemberName("ShowExport");
                    userTypeInfo.AddMemberName("ExportCaption");
                    userTypeInfo.AddMemberName("ExportToolTip");
                    userTypeInfo.AddMemberName("SearchVisibility");
                    userTypeInfo.AddMemberName("GroupingVisibility");
                    userTypeInfo.AddMemberName("ColumnSettingsVisibility");
                    userTypeInfo.AddMemberName("ExportVisibility");
                    userTypeInfo.AddMemberName("IsBusy");
                    userTypeInfo.AddMemberName("BusyMessage");
                    userTypeInfo.AddMemberName("IsTableBusy");
                    userTypeInfo.AddMemberName("BusyVisibility");
                    userTypeInfo.AddMemberName("FilterStackBreakpoint");
                    userTypeInfo.AddMemberName("ToolbarCompactBreakpoint");
                    userTypeInfo.AddMemberName("StretchFilterContent");
                    userTypeInfo.AddMemberName("KeyboardCellNavigationEnabled");
                    userTypeInfo.AddMemberName("IsToolbarCompact");
                    userTypeInfo.AddMemberName("Model");
                    userTypeInfo.AddMemberName("Host");
                    userTypeInfo.AddMemberName("Rows");
                    userTypeInfo.AddMemberName("FrozenColumns");
                    userTypeInfo.AddMemberName("ScrollingColumns");
                    userTypeInfo.AddMemberName("FrozenPaneWidth");
                    userTypeInfo.AddMemberName("ExpanderChromeLength");
                    userTypeInfo.AddMemberName("ScrollingPaneWidth");
                    userTypeInfo.AddMemberName("EmptyVisibility");
                    userTypeInfo.AddMemberName("SelectionVisibility");
                    userTypeInfo.AddMemberName("SelectionSummary");
                    userTypeInfo.AddMemberName("CellTemplate");
                    userTypeInfo.AddMemberName("FrozenCellTemplate");
                    userTypeInfo.AddMemberName("CellTemplates");
                    userTypeInfo.AddMemberName("RowDetailTemplate");
                    userTypeInfo.AddMemberName("EmptyStateTitle");
                    userTypeInfo.AddMemberName("EmptyStateDescription");
                    userTypeInfo.AddMemberName("EmptyStateActionContent");
                    userTypeInfo.AddMemberName("EmptyStateActionVisibility");
                    userTypeInfo.AddMemberName("EmptyStateResetVisibility");
                    userTypeInfo.AddMemberName("ShowToolbarReset");
                    userTypeInfo.AddMemberName("ToolbarResetVisibility");
                    userTypeInfo.AddMemberName("StickyRow");
                    userTypeInfo.AddMemberName("StickyCell");
                    userTypeInfo.AddMemberName("StickyRowVisibility");
                    userTypeInfo.AddMemberName("StickyRowExpanderVisibility");
                    userTypeInfo.AddMemberName("HeaderCaptionVisibility");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 54:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.DataTemplateSelector"));
                    userTypeInfo.Activator = Activate_54_DataTableRowDetailTemplateSelector;
                    userTypeInfo.StaticInitializer = StaticInitializer_54_DataTableRowDetailTemplateSelector;
                    userTypeInfo.AddMemberName("Owner");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 55:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Grid"));
                    userTypeInfo.Activator = Activate_55_ColumnResizeHandle;
                    userTypeInfo.StaticInitializer = StaticInitializer_55_ColumnResizeHandle;
                    userTypeInfo.AddMemberName("ActiveGuideBrush");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 56:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("SelmeBex.Controls.HandCursorPanel"));
                    userTypeInfo.Activator = Activate_56_ColumnGripPanel;
                    userTypeInfo.StaticInitializer = StaticInitializer_56_ColumnGripPanel;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 57:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 58:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userTypeInfo.Activator = Activate_58_ProgressRing;
                    userTypeInfo.StaticInitializer = StaticInitializer_58_ProgressRing;
                    userTypeInfo.AddMemberName("IsActive");
                    userTypeInfo.AddMemberName("IsIndeterminate");
                    userTypeInfo.AddMemberName("Maximum");
                    userTypeInfo.AddMemberName("Minimum");
                    userTypeInfo.AddMemberName("TemplateSettings");
                    userTypeInfo.AddMemberName("Value");
                    xamlType = userTypeInfo;
                }
                break;

            case 59:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 60:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userTypeInfo.StaticInitializer = StaticInitializer_60_ProgressRingTemplateSettings;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                }
                break;

            case 61:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Grid"));
                    userTypeInfo.Activator = Activate_61_DataTableRowHost;
                    userTypeInfo.StaticInitializer = StaticInitializer_61_DataTableRowHost;
                    userTypeInfo.AddMemberName("FrozenPaneName");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 62:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Panel"));
                    userTypeInfo.Activator = Activate_62_DataTableCellsCanvas;
                    userTypeInfo.StaticInitializer = StaticInitializer_62_DataTableCellsCanvas;
                    userTypeInfo.AddMemberName("Cells");
                    userTypeInfo.AddMemberName("CellTemplateSelector");
                    userTypeInfo.AddMemberName("HorizontalOffset");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 63:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_63_PeriodRangePicker;
                    userTypeInfo.StaticInitializer = StaticInitializer_63_PeriodRangePicker;
                    userTypeInfo.AddMemberName("ComparisonDateFrom");
                    userTypeInfo.AddMemberName("ComparisonDateTo");
                    userTypeInfo.AddMemberName("ComparisonMode");
                    userTypeInfo.AddMemberName("DateFrom");
                    userTypeInfo.AddMemberName("DateTo");
                    userTypeInfo.AddMemberName("ShowComparisonToggle");
                    userTypeInfo.AddMemberName("MinDate");
                    userTypeInfo.AddMemberName("MaxDate");
                    userTypeInfo.AddMemberName("PresetKind");
                    userTypeInfo.AddMemberName("LabelText");
                    userTypeInfo.AddMemberName("UseInclusiveEndDate");
                    userTypeInfo.AddMemberName("CalendarPickerMinWidth");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 64:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    userTypeInfo.SetBoxedType(GetXamlTypeByName("System.DateTimeOffset"));
                    userTypeInfo.BoxInstance = userTypeInfo.BoxType<DateTimeOffset>;
                    userTypeInfo.StaticInitializer = StaticInitializer_64_Nullable;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                }
                break;

            case 65:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    userTypeInfo.StaticInitializer = StaticInitializer_65_DateTimeOffset;
                    xamlType = userTypeInfo;
                }
                break;

            case 66:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_66_PeriodComparisonMode;
                    userTypeInfo.AddEnumValue("None", SelmeBex.Domain.Insights.PeriodComparisonMode.None);
                    userTypeInfo.AddEnumValue("PreviousPeriod", SelmeBex.Domain.Insights.PeriodComparisonMode.PreviousPeriod);
                    userTypeInfo.AddEnumValue("CustomPeriod", SelmeBex.Domain.Insights.PeriodComparisonMode.CustomPeriod);
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 67:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_67_PeriodRangePresetKind;
                    userTypeInfo.AddEnumValue("Standard", SelmeBex.Controls.PeriodRangePresetKind.Standard);
                    userTypeInfo.AddEnumValue("Last90Days", SelmeBex.Controls.PeriodRangePresetKind.Last90Days);
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 68:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 69:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_69_DataTableModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 70:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                    userTypeInfo.StaticInitializer = StaticInitializer_70_IDataTableHost;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 71:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    userTypeInfo.StaticInitializer = StaticInitializer_71_GridLength;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                }
                break;

            case 72:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_72_DataTableRow;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 73:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userTypeInfo.Activator = Activate_73_InfoBar;
                    userTypeInfo.StaticInitializer = StaticInitializer_73_InfoBar;
                    userTypeInfo.SetContentPropertyName("Microsoft.UI.Xaml.Controls.InfoBar.Content");
                    userTypeInfo.AddMemberName("Content");
                    userTypeInfo.AddMemberName("IsClosable");
                    userTypeInfo.AddMemberName("IsOpen");
                    userTypeInfo.AddMemberName("Message");
                    userTypeInfo.AddMemberName("Severity");
                    userTypeInfo.AddMemberName("ActionButton");
                    userTypeInfo.AddMemberName("CloseButtonCommand");
                    userTypeInfo.AddMemberName("CloseButtonCommandParameter");
                    userTypeInfo.AddMemberName("CloseButtonStyle");
                    userTypeInfo.AddMemberName("ContentTemplate");
                    userTypeInfo.AddMemberName("IconSource");
                    userTypeInfo.AddMemberName("IsIconVisible");
                    userTypeInfo.AddMemberName("TemplateSettings");
                    userTypeInfo.AddMemberName("Title");
                    xamlType = userTypeInfo;
                }
                break;

            case 74:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_74_InfoBarSeverity;
                    userTypeInfo.AddEnumValue("Informational", Microsoft.UI.Xaml.Controls.InfoBarSeverity.Informational);
                    userTypeInfo.AddEnumValue("Success", Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
                    userTypeInfo.AddEnumValue("Warning", Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning);
                    userTypeInfo.AddEnumValue("Error", Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error);
                    xamlType = userTypeInfo;
                }
                break;

            case 75:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 76:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                    userTypeInfo.StaticInitializer = StaticInitializer_76_ICommand;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                }
                break;

            case 77:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 78:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 79:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userTypeInfo.StaticInitializer = StaticInitializer_79_InfoBarTemplateSettings;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                }
                break;

            case 80:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"));
                    userTypeInfo.StaticInitializer = StaticInitializer_80_FeedbackDialog;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 81:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_81_FeedbackViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 82:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Grid"));
                    userTypeInfo.Activator = Activate_82_HandCursorGrid;
                    userTypeInfo.StaticInitializer = StaticInitializer_82_HandCursorGrid;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 83:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_83_InitialStoreSyncProgressControl;
                    userTypeInfo.StaticInitializer = StaticInitializer_83_InitialStoreSyncProgressControl;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 84:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.FrameworkElement"));
                    userTypeInfo.Activator = Activate_84_WebView2;
                    userTypeInfo.StaticInitializer = StaticInitializer_84_WebView2;
                    userTypeInfo.AddMemberName("CanGoBack");
                    userTypeInfo.AddMemberName("CanGoForward");
                    userTypeInfo.AddMemberName("CoreWebView2");
                    userTypeInfo.AddMemberName("DefaultBackgroundColor");
                    userTypeInfo.AddMemberName("Source");
                    xamlType = userTypeInfo;
                }
                break;

            case 85:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_85_CoreWebView2;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                }
                break;

            case 86:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_86_Uri;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                }
                break;

            case 87:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                    userTypeInfo.Activator = Activate_87_Expander;
                    userTypeInfo.StaticInitializer = StaticInitializer_87_Expander;
                    userTypeInfo.AddMemberName("Header");
                    userTypeInfo.AddMemberName("ExpandDirection");
                    userTypeInfo.AddMemberName("HeaderTemplate");
                    userTypeInfo.AddMemberName("HeaderTemplateSelector");
                    userTypeInfo.AddMemberName("IsExpanded");
                    userTypeInfo.AddMemberName("TemplateSettings");
                    xamlType = userTypeInfo;
                }
                break;

            case 88:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_88_ExpandDirection;
                    userTypeInfo.AddEnumValue("Down", Microsoft.UI.Xaml.Controls.ExpandDirection.Down);
                    userTypeInfo.AddEnumValue("Up", Microsoft.UI.Xaml.Controls.ExpandDirection.Up);
                    xamlType = userTypeInfo;
                }
                break;

            case 89:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userTypeInfo.StaticInitializer = StaticInitializer_89_ExpanderTemplateSettings;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                }
                break;

            case 90:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentDialog"));
                    userTypeInfo.StaticInitializer = StaticInitializer_90_LicenseDialog;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 91:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_91_LicenseViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 92:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_92_OperationalMetricHelpButton;
                    userTypeInfo.StaticInitializer = StaticInitializer_92_OperationalMetricHelpButton;
                    userTypeInfo.AddMemberName("Title");
                    userTypeInfo.AddMemberName("Explanation");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 93:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 94:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 95:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 96:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.StackPanel"));
                    userTypeInfo.Activator = Activate_96_FieldHintHeader;
                    userTypeInfo.StaticInitializer = StaticInitializer_96_FieldHintHeader;
                    userTypeInfo.AddMemberName("AutoBrush");
                    userTypeInfo.AddMemberName("Label");
                    userTypeInfo.AddMemberName("Hint");
                    userTypeInfo.AddMemberName("IsAuto");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 97:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 98:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 99:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("SelmeBex.Controls.HandCursorPanel"));
                    userTypeInfo.Activator = Activate_99_InteractiveCellPanel;
                    userTypeInfo.StaticInitializer = StaticInitializer_99_InteractiveCellPanel;
                    userTypeInfo.AddMemberName("IsInteractive");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 100:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.StaticInitializer = StaticInitializer_100_SupplyProductDataControl;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 101:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_101_SupplyProductDataViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 102:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Media.SystemBackdrop"));
                    userTypeInfo.Activator = Activate_102_MicaBackdrop;
                    userTypeInfo.StaticInitializer = StaticInitializer_102_MicaBackdrop;
                    userTypeInfo.AddMemberName("Kind");
                    xamlType = userTypeInfo;
                }
                break;

            case 103:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 104:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_104_MicaKind;
                    userTypeInfo.AddEnumValue("Base", Microsoft.UI.Composition.SystemBackdrops.MicaKind.Base);
                    userTypeInfo.AddEnumValue("BaseAlt", Microsoft.UI.Composition.SystemBackdrops.MicaKind.BaseAlt);
                    xamlType = userTypeInfo;
                }
                break;

            case 105:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userTypeInfo.Activator = Activate_105_TitleBar;
                    userTypeInfo.StaticInitializer = StaticInitializer_105_TitleBar;
                    userTypeInfo.SetContentPropertyName("Microsoft.UI.Xaml.Controls.TitleBar.Content");
                    userTypeInfo.AddMemberName("Content");
                    userTypeInfo.AddMemberName("IsBackButtonVisible");
                    userTypeInfo.AddMemberName("IsPaneToggleButtonVisible");
                    userTypeInfo.AddMemberName("LeftHeader");
                    userTypeInfo.AddMemberName("RightHeader");
                    userTypeInfo.AddMemberName("IconSource");
                    userTypeInfo.AddMemberName("IsBackButtonEnabled");
                    userTypeInfo.AddMemberName("Subtitle");
                    userTypeInfo.AddMemberName("TemplateSettings");
                    userTypeInfo.AddMemberName("Title");
                    xamlType = userTypeInfo;
                }
                break;

            case 106:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 107:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userTypeInfo.StaticInitializer = StaticInitializer_107_TitleBarTemplateSettings;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                }
                break;

            case 108:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                    userTypeInfo.Activator = Activate_108_NavigationView;
                    userTypeInfo.StaticInitializer = StaticInitializer_108_NavigationView;
                    userTypeInfo.AddMemberName("AlwaysShowHeader");
                    userTypeInfo.AddMemberName("CompactPaneLength");
                    userTypeInfo.AddMemberName("IsBackButtonVisible");
                    userTypeInfo.AddMemberName("IsPaneToggleButtonVisible");
                    userTypeInfo.AddMemberName("IsPaneOpen");
                    userTypeInfo.AddMemberName("IsSettingsVisible");
                    userTypeInfo.AddMemberName("OpenPaneLength");
                    userTypeInfo.AddMemberName("PaneDisplayMode");
                    userTypeInfo.AddMemberName("PaneToggleButtonStyle");
                    userTypeInfo.AddMemberName("PaneHeader");
                    userTypeInfo.AddMemberName("MenuItems");
                    userTypeInfo.AddMemberName("AutoSuggestBox");
                    userTypeInfo.AddMemberName("CompactModeThresholdWidth");
                    userTypeInfo.AddMemberName("ContentOverlay");
                    userTypeInfo.AddMemberName("DisplayMode");
                    userTypeInfo.AddMemberName("ExpandedModeThresholdWidth");
                    userTypeInfo.AddMemberName("FooterMenuItems");
                    userTypeInfo.AddMemberName("FooterMenuItemsSource");
                    userTypeInfo.AddMemberName("Header");
                    userTypeInfo.AddMemberName("HeaderTemplate");
                    userTypeInfo.AddMemberName("IsBackEnabled");
                    userTypeInfo.AddMemberName("IsPaneVisible");
                    userTypeInfo.AddMemberName("IsTitleBarAutoPaddingEnabled");
                    userTypeInfo.AddMemberName("MenuItemContainerStyle");
                    userTypeInfo.AddMemberName("MenuItemContainerStyleSelector");
                    userTypeInfo.AddMemberName("MenuItemTemplate");
                    userTypeInfo.AddMemberName("MenuItemTemplateSelector");
                    userTypeInfo.AddMemberName("MenuItemsSource");
                    userTypeInfo.AddMemberName("OverflowLabelMode");
                    userTypeInfo.AddMemberName("PaneCustomContent");
                    userTypeInfo.AddMemberName("PaneFooter");
                    userTypeInfo.AddMemberName("PaneTitle");
                    userTypeInfo.AddMemberName("SelectedItem");
                    userTypeInfo.AddMemberName("SelectionFollowsFocus");
                    userTypeInfo.AddMemberName("SettingsItem");
                    userTypeInfo.AddMemberName("ShoulderNavigationEnabled");
                    userTypeInfo.AddMemberName("TemplateSettings");
                    xamlType = userTypeInfo;
                }
                break;

            case 109:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_109_NavigationViewBackButtonVisible;
                    userTypeInfo.AddEnumValue("Collapsed", Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Collapsed);
                    userTypeInfo.AddEnumValue("Visible", Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Visible);
                    userTypeInfo.AddEnumValue("Auto", Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible.Auto);
                    xamlType = userTypeInfo;
                }
                break;

            case 110:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_110_NavigationViewPaneDisplayMode;
                    userTypeInfo.AddEnumValue("Auto", Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Auto);
                    userTypeInfo.AddEnumValue("Left", Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Left);
                    userTypeInfo.AddEnumValue("Top", Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.Top);
                    userTypeInfo.AddEnumValue("LeftCompact", Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftCompact);
                    userTypeInfo.AddEnumValue("LeftMinimal", Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftMinimal);
                    xamlType = userTypeInfo;
                }
                break;

            case 111:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                    userTypeInfo.StaticInitializer = StaticInitializer_111_IList;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.CollectionAdd = VectorAdd_111_IList;
                    xamlType = userTypeInfo;
                }
                break;

            case 112:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 113:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_113_NavigationViewDisplayMode;
                    userTypeInfo.AddEnumValue("Minimal", Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Minimal);
                    userTypeInfo.AddEnumValue("Compact", Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Compact);
                    userTypeInfo.AddEnumValue("Expanded", Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode.Expanded);
                    xamlType = userTypeInfo;
                }
                break;

            case 114:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 115:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_115_NavigationViewOverflowLabelMode;
                    userTypeInfo.AddEnumValue("MoreLabel", Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.MoreLabel);
                    userTypeInfo.AddEnumValue("NoLabel", Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode.NoLabel);
                    xamlType = userTypeInfo;
                }
                break;

            case 116:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_116_NavigationViewSelectionFollowsFocus;
                    userTypeInfo.AddEnumValue("Disabled", Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Disabled);
                    userTypeInfo.AddEnumValue("Enabled", Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus.Enabled);
                    xamlType = userTypeInfo;
                }
                break;

            case 117:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_117_NavigationViewShoulderNavigationEnabled;
                    userTypeInfo.AddEnumValue("WhenSelectionFollowsFocus", Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.WhenSelectionFollowsFocus);
                    userTypeInfo.AddEnumValue("Always", Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Always);
                    userTypeInfo.AddEnumValue("Never", Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled.Never);
                    xamlType = userTypeInfo;
                }
                break;

            case 118:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userTypeInfo.StaticInitializer = StaticInitializer_118_NavigationViewTemplateSettings;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                }
                break;

            case 119:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.ValueType"));
                    userTypeInfo.StaticInitializer = StaticInitializer_119_Thickness;
                    userTypeInfo.AddMemberName("Left");
                    userTypeInfo.AddMemberName("Top");
                    userTypeInfo.AddMemberName("Right");
                    userTypeInfo.AddMemberName("Bottom");
                    xamlType = userTypeInfo;
                }
                break;

            case 120:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.NavigationViewItemBase"));
                    userTypeInfo.Activator = Activate_120_NavigationViewItem;
                    userTypeInfo.StaticInitializer = StaticInitializer_120_NavigationViewItem;
                    userTypeInfo.AddMemberName("Icon");
                    userTypeInfo.AddMemberName("CompactPaneLength");
                    userTypeInfo.AddMemberName("HasUnrealizedChildren");
                    userTypeInfo.AddMemberName("InfoBadge");
                    userTypeInfo.AddMemberName("IsChildSelected");
                    userTypeInfo.AddMemberName("IsExpanded");
                    userTypeInfo.AddMemberName("MenuItems");
                    userTypeInfo.AddMemberName("MenuItemsSource");
                    userTypeInfo.AddMemberName("SelectsOnInvoked");
                    xamlType = userTypeInfo;
                }
                break;

            case 121:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ContentControl"));
                    userTypeInfo.StaticInitializer = StaticInitializer_121_NavigationViewItemBase;
                    userTypeInfo.AddMemberName("IsSelected");
                    xamlType = userTypeInfo;
                }
                break;

            case 122:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 123:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userTypeInfo.StaticInitializer = StaticInitializer_123_InfoBadge;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                }
                break;

            case 124:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.IconElement"));
                    userTypeInfo.Activator = Activate_124_ImageIcon;
                    userTypeInfo.StaticInitializer = StaticInitializer_124_ImageIcon;
                    userTypeInfo.AddMemberName("Source");
                    xamlType = userTypeInfo;
                }
                break;

            case 125:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 126:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Window"));
                    userTypeInfo.StaticInitializer = StaticInitializer_126_MainWindow;
                    userTypeInfo.AddMemberName("LicenseAccess");
                    userTypeInfo.AddMemberName("Onboarding");
                    userTypeInfo.AddMemberName("Updates");
                    userTypeInfo.AddMemberName("InitialStoreSyncProgress");
                    userTypeInfo.AddMemberName("IsSystemTrayAvailable");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 127:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 128:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_128_LicenseAccessViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 129:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_129_OnboardingViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 130:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_130_InitialStoreSyncProgressViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 131:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_131_AdvertisingStoreFilterControl;
                    userTypeInfo.StaticInitializer = StaticInitializer_131_AdvertisingStoreFilterControl;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 132:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_132_WbAdvertisingCampaignsWorkspaceControl;
                    userTypeInfo.StaticInitializer = StaticInitializer_132_WbAdvertisingCampaignsWorkspaceControl;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 133:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_133_AutoAdsViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 134:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userTypeInfo.StaticInitializer = StaticInitializer_134_AutoAdsPage;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.AddMemberName("BulkViewModel");
                    userTypeInfo.AddMemberName("InsightsViewModel");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 135:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 136:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_136_WbCampaignBulkOperationsViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 137:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_137_WbAdvertisingInsightsViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 138:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_138_DashboardSummaryReportControl;
                    userTypeInfo.StaticInitializer = StaticInitializer_138_DashboardSummaryReportControl;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 139:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.VirtualizingLayout"));
                    userTypeInfo.Activator = Activate_139_UniformGridLayout;
                    userTypeInfo.StaticInitializer = StaticInitializer_139_UniformGridLayout;
                    userTypeInfo.AddMemberName("ItemsJustification");
                    userTypeInfo.AddMemberName("ItemsStretch");
                    userTypeInfo.AddMemberName("MaximumRowsOrColumns");
                    userTypeInfo.AddMemberName("MinColumnSpacing");
                    userTypeInfo.AddMemberName("MinItemHeight");
                    userTypeInfo.AddMemberName("MinItemWidth");
                    userTypeInfo.AddMemberName("MinRowSpacing");
                    userTypeInfo.AddMemberName("Orientation");
                    xamlType = userTypeInfo;
                }
                break;

            case 140:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_140_UniformGridLayoutItemsJustification;
                    userTypeInfo.AddEnumValue("Start", Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.Start);
                    userTypeInfo.AddEnumValue("Center", Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.Center);
                    userTypeInfo.AddEnumValue("End", Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.End);
                    userTypeInfo.AddEnumValue("SpaceAround", Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.SpaceAround);
                    userTypeInfo.AddEnumValue("SpaceBetween", Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.SpaceBetween);
                    userTypeInfo.AddEnumValue("SpaceEvenly", Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification.SpaceEvenly);
                    xamlType = userTypeInfo;
                }
                break;

            case 141:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_141_UniformGridLayoutItemsStretch;
                    userTypeInfo.AddEnumValue("None", Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch.None);
                    userTypeInfo.AddEnumValue("Fill", Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch.Fill);
                    userTypeInfo.AddEnumValue("Uniform", Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch.Uniform);
                    xamlType = userTypeInfo;
                }
                break;

            case 142:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_142_ThemeBrush;
                    userTypeInfo.AddMemberName("BackgroundKey");
                    userTypeInfo.AddMemberName("ForegroundKey");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 143:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userTypeInfo.StaticInitializer = StaticInitializer_143_BusinessDashboardPage;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 144:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_144_MarketplaceComparisonViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 145:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userTypeInfo.Activator = Activate_145_NumberBox;
                    userTypeInfo.StaticInitializer = StaticInitializer_145_NumberBox;
                    userTypeInfo.AddMemberName("Minimum");
                    userTypeInfo.AddMemberName("Value");
                    userTypeInfo.AddMemberName("Header");
                    userTypeInfo.AddMemberName("SmallChange");
                    userTypeInfo.AddMemberName("Maximum");
                    userTypeInfo.AddMemberName("AcceptsExpression");
                    userTypeInfo.AddMemberName("Description");
                    userTypeInfo.AddMemberName("HeaderTemplate");
                    userTypeInfo.AddMemberName("IsWrapEnabled");
                    userTypeInfo.AddMemberName("LargeChange");
                    userTypeInfo.AddMemberName("NumberFormatter");
                    userTypeInfo.AddMemberName("PlaceholderText");
                    userTypeInfo.AddMemberName("PreventKeyboardDisplayOnProgrammaticFocus");
                    userTypeInfo.AddMemberName("SelectionFlyout");
                    userTypeInfo.AddMemberName("SelectionHighlightColor");
                    userTypeInfo.AddMemberName("SpinButtonPlacementMode");
                    userTypeInfo.AddMemberName("Text");
                    userTypeInfo.AddMemberName("TextReadingOrder");
                    userTypeInfo.AddMemberName("ValidationMode");
                    xamlType = userTypeInfo;
                }
                break;

            case 146:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                    userTypeInfo.StaticInitializer = StaticInitializer_146_INumberFormatter2;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                }
                break;

            case 147:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 148:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 149:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_149_NumberBoxSpinButtonPlacementMode;
                    userTypeInfo.AddEnumValue("Hidden", Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Hidden);
                    userTypeInfo.AddEnumValue("Compact", Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Compact);
                    userTypeInfo.AddEnumValue("Inline", Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode.Inline);
                    xamlType = userTypeInfo;
                }
                break;

            case 150:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 151:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_151_NumberBoxValidationMode;
                    userTypeInfo.AddEnumValue("InvalidInputOverwritten", Microsoft.UI.Xaml.Controls.NumberBoxValidationMode.InvalidInputOverwritten);
                    userTypeInfo.AddEnumValue("Disabled", Microsoft.UI.Xaml.Controls.NumberBoxValidationMode.Disabled);
                    xamlType = userTypeInfo;
                }
                break;

            case 152:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userTypeInfo.StaticInitializer = StaticInitializer_152_CalculatorPage;
                    userTypeInfo.AddMemberName("Wb");
                    userTypeInfo.AddMemberName("Ozon");
                    userTypeInfo.AddMemberName("History");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 153:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_153_WbUnitCalculatorViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 154:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_154_OzonUnitCalculatorViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 155:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_155_CalculatorHistoryViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 156:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.Activator = Activate_156_DecimalFormatter;
                    userTypeInfo.StaticInitializer = StaticInitializer_156_DecimalFormatter;
                    userTypeInfo.AddMemberName("FractionDigits");
                    userTypeInfo.AddMemberName("IntegerDigits");
                    userTypeInfo.AddMemberName("IsGrouped");
                    userTypeInfo.AddMemberName("NumberRounder");
                    userTypeInfo.AddMemberName("GeographicRegion");
                    userTypeInfo.AddMemberName("IsDecimalPointAlwaysDisplayed");
                    userTypeInfo.AddMemberName("IsZeroSigned");
                    userTypeInfo.AddMemberName("Languages");
                    userTypeInfo.AddMemberName("NumeralSystem");
                    userTypeInfo.AddMemberName("ResolvedGeographicRegion");
                    userTypeInfo.AddMemberName("ResolvedLanguage");
                    userTypeInfo.AddMemberName("SignificantDigits");
                    xamlType = userTypeInfo;
                }
                break;

            case 157:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                    userTypeInfo.StaticInitializer = StaticInitializer_157_INumberRounder;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                }
                break;

            case 158:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.Activator = Activate_158_IncrementNumberRounder;
                    userTypeInfo.StaticInitializer = StaticInitializer_158_IncrementNumberRounder;
                    userTypeInfo.AddMemberName("Increment");
                    userTypeInfo.AddMemberName("RoundingAlgorithm");
                    xamlType = userTypeInfo;
                }
                break;

            case 159:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_159_RoundingAlgorithm;
                    userTypeInfo.AddEnumValue("None", Windows.Globalization.NumberFormatting.RoundingAlgorithm.None);
                    userTypeInfo.AddEnumValue("RoundDown", Windows.Globalization.NumberFormatting.RoundingAlgorithm.RoundDown);
                    userTypeInfo.AddEnumValue("RoundUp", Windows.Globalization.NumberFormatting.RoundingAlgorithm.RoundUp);
                    userTypeInfo.AddEnumValue("RoundTowardsZero", Windows.Globalization.NumberFormatting.RoundingAlgorithm.RoundTowardsZero);
                    userTypeInfo.AddEnumValue("RoundAwayFromZero", Windows.Globalization.NumberFormatting.RoundingAlgorithm.RoundAwayFromZero);
                    userTypeInfo.AddEnumValue("RoundHalfDown", Windows.Globalization.NumberFormatting.RoundingAlgorithm.RoundHalfDown);
                    userTypeInfo.AddEnumValue("RoundHalfUp", Windows.Globalization.NumberFormatting.RoundingAlgorithm.RoundHalfUp);
                    userTypeInfo.AddEnumValue("RoundHalfTowardsZero", Windows.Globalization.NumberFormatting.RoundingAlgorithm.RoundHalfTowardsZero);
                    userTypeInfo.AddEnumValue("RoundHalfAwayFromZero", Windows.Globalization.NumberFormatting.RoundingAlgorithm.RoundHalfAwayFromZero);
                    userTypeInfo.AddEnumValue("RoundHalfToEven", Windows.Globalization.NumberFormatting.RoundingAlgorithm.RoundHalfToEven);
                    userTypeInfo.AddEnumValue("RoundHalfToOdd", Windows.Globalization.NumberFormatting.RoundingAlgorithm.RoundHalfToOdd);
                    xamlType = userTypeInfo;
                }
                break;

            case 160:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_160_CostsSupplyHint;
                    userTypeInfo.StaticInitializer = StaticInitializer_160_CostsSupplyHint;
                    userTypeInfo.AddMemberName("Text");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 161:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_161_CostsEditorView;
                    userTypeInfo.StaticInitializer = StaticInitializer_161_CostsEditorView;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 162:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_162_CostsViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 163:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userTypeInfo.StaticInitializer = StaticInitializer_163_CostsPage;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 164:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userTypeInfo.StaticInitializer = StaticInitializer_164_OperationalPage;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.AddMemberName("Insights");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 165:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_165_OperationalViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 166:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_166_InsightsViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 167:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.StaticInitializer = StaticInitializer_167_OzonAdvertisingCampaignSettingsControl;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 168:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.Activator = Activate_168_ProductAnalyticsValueSignalConverter;
                    userTypeInfo.StaticInitializer = StaticInitializer_168_ProductAnalyticsValueSignalConverter;
                    userTypeInfo.AddMemberName("NeutralStyle");
                    userTypeInfo.AddMemberName("PositiveStyle");
                    userTypeInfo.AddMemberName("WarningStyle");
                    userTypeInfo.AddMemberName("NegativeStyle");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 169:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userTypeInfo.StaticInitializer = StaticInitializer_169_PricePromotionPage;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 170:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_170_PriceMonitoringViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 171:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userTypeInfo.StaticInitializer = StaticInitializer_171_ProfitabilityPage;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 172:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userTypeInfo.StaticInitializer = StaticInitializer_172_ProfitAndLossPage;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 173:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_173_ProfitAndLossViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 174:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userTypeInfo.Activator = Activate_174_TabView;
                    userTypeInfo.StaticInitializer = StaticInitializer_174_TabView;
                    userTypeInfo.SetContentPropertyName("Microsoft.UI.Xaml.Controls.TabView.TabItems");
                    userTypeInfo.AddMemberName("TabItems");
                    userTypeInfo.AddMemberName("IsAddTabButtonVisible");
                    userTypeInfo.AddMemberName("TabWidthMode");
                    userTypeInfo.AddMemberName("AddTabButtonCommand");
                    userTypeInfo.AddMemberName("AddTabButtonCommandParameter");
                    userTypeInfo.AddMemberName("AllowDropTabs");
                    userTypeInfo.AddMemberName("CanDragTabs");
                    userTypeInfo.AddMemberName("CanReorderTabs");
                    userTypeInfo.AddMemberName("CanTearOutTabs");
                    userTypeInfo.AddMemberName("CloseButtonOverlayMode");
                    userTypeInfo.AddMemberName("SelectedIndex");
                    userTypeInfo.AddMemberName("SelectedItem");
                    userTypeInfo.AddMemberName("TabItemTemplate");
                    userTypeInfo.AddMemberName("TabItemTemplateSelector");
                    userTypeInfo.AddMemberName("TabItemsSource");
                    userTypeInfo.AddMemberName("TabStripFooter");
                    userTypeInfo.AddMemberName("TabStripFooterTemplate");
                    userTypeInfo.AddMemberName("TabStripHeader");
                    userTypeInfo.AddMemberName("TabStripHeaderTemplate");
                    xamlType = userTypeInfo;
                }
                break;

            case 175:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_175_TabViewWidthMode;
                    userTypeInfo.AddEnumValue("Equal", Microsoft.UI.Xaml.Controls.TabViewWidthMode.Equal);
                    userTypeInfo.AddEnumValue("SizeToContent", Microsoft.UI.Xaml.Controls.TabViewWidthMode.SizeToContent);
                    userTypeInfo.AddEnumValue("Compact", Microsoft.UI.Xaml.Controls.TabViewWidthMode.Compact);
                    xamlType = userTypeInfo;
                }
                break;

            case 176:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Enum"));
                    userTypeInfo.StaticInitializer = StaticInitializer_176_TabViewCloseButtonOverlayMode;
                    userTypeInfo.AddEnumValue("Auto", Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode.Auto);
                    userTypeInfo.AddEnumValue("OnPointerOver", Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode.OnPointerOver);
                    userTypeInfo.AddEnumValue("Always", Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode.Always);
                    xamlType = userTypeInfo;
                }
                break;

            case 177:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.ListViewItem"));
                    userTypeInfo.Activator = Activate_177_TabViewItem;
                    userTypeInfo.StaticInitializer = StaticInitializer_177_TabViewItem;
                    userTypeInfo.AddMemberName("Header");
                    userTypeInfo.AddMemberName("IsClosable");
                    userTypeInfo.AddMemberName("HeaderTemplate");
                    userTypeInfo.AddMemberName("IconSource");
                    userTypeInfo.AddMemberName("TabViewTemplateSettings");
                    xamlType = userTypeInfo;
                }
                break;

            case 178:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 179:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userTypeInfo.StaticInitializer = StaticInitializer_179_TabViewItemTemplateSettings;
                    userTypeInfo.SetIsReturnTypeStub();
                    xamlType = userTypeInfo;
                }
                break;

            case 180:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Control"));
                    userTypeInfo.Activator = Activate_180_RadioButtons;
                    userTypeInfo.StaticInitializer = StaticInitializer_180_RadioButtons;
                    userTypeInfo.SetContentPropertyName("Microsoft.UI.Xaml.Controls.RadioButtons.Items");
                    userTypeInfo.AddMemberName("Items");
                    userTypeInfo.AddMemberName("Header");
                    userTypeInfo.AddMemberName("SelectedIndex");
                    userTypeInfo.AddMemberName("HeaderTemplate");
                    userTypeInfo.AddMemberName("ItemTemplate");
                    userTypeInfo.AddMemberName("ItemsSource");
                    userTypeInfo.AddMemberName("MaxColumns");
                    userTypeInfo.AddMemberName("SelectedItem");
                    xamlType = userTypeInfo;
                }
                break;

            case 181:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userTypeInfo.StaticInitializer = StaticInitializer_181_SettingsPage;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.AddMemberName("StartupViewModel");
                    userTypeInfo.AddMemberName("MenuViewModel");
                    userTypeInfo.AddMemberName("SelectedTabIndex");
                    userTypeInfo.AddMemberName("OpenStoreId");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 182:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_182_SettingsViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 183:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_183_WindowsStartupSettingsViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 184:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_184_NavigationMenuSettingsViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 185:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Panel"));
                    userTypeInfo.Activator = Activate_185_WrapPanel;
                    userTypeInfo.StaticInitializer = StaticInitializer_185_WrapPanel;
                    userTypeInfo.AddMemberName("HorizontalSpacing");
                    userTypeInfo.AddMemberName("LineAlignment");
                    userTypeInfo.AddMemberName("VerticalSpacing");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 186:
                xamlType = new XamlSystemBaseType(typeName, userType);
                break;

            case 187:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userTypeInfo.StaticInitializer = StaticInitializer_187_SupplyExcelPage;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.AddMemberName("ProductDataViewModel");
                    userTypeInfo.AddMemberName("SupplySearchText");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 188:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.StaticInitializer = StaticInitializer_188_SupplyExcelViewModel;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 189:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.Page"));
                    userTypeInfo.StaticInitializer = StaticInitializer_189_SupplyReferencePage;
                    userTypeInfo.AddMemberName("ViewModel");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 190:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_190_WbCampaignKeywordsControl;
                    userTypeInfo.StaticInitializer = StaticInitializer_190_WbCampaignKeywordsControl;
                    userTypeInfo.AddMemberName("VisibleKeywordStatistics");
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 191:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("System.Collections.ObjectModel.Collection`1<Object>"));
                    userTypeInfo.StaticInitializer = StaticInitializer_191_ObservableCollection;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.CollectionAdd = VectorAdd_191_ObservableCollection;
                    xamlType = userTypeInfo;
                }
                break;

            case 192:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Object"));
                    userTypeInfo.Activator = Activate_192_Collection;
                    userTypeInfo.StaticInitializer = StaticInitializer_192_Collection;
                    userTypeInfo.CollectionAdd = VectorAdd_192_Collection;
                    xamlType = userTypeInfo;
                }
                break;

            case 193:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_193_WbAdvertisingCampaignDetailsPage;
                    userTypeInfo.StaticInitializer = StaticInitializer_193_WbAdvertisingCampaignDetailsPage;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 194:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.Controls.UserControl"));
                    userTypeInfo.Activator = Activate_194_WbAdvertisingInsightsControl;
                    userTypeInfo.StaticInitializer = StaticInitializer_194_WbAdvertisingInsightsControl;
                    userTypeInfo.SetIsLocalType();
                    xamlType = userTypeInfo;
                }
                break;

            case 195:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, GetXamlTypeByName("Microsoft.UI.Xaml.DependencyObject"));
                    userTypeInfo.Activator = Activate_195_TreeViewNode;
                    userTypeInfo.StaticInitializer = StaticInitializer_195_TreeViewNode;
                    userTypeInfo.AddMemberName("Children");
                    userTypeInfo.AddMemberName("Content");
                    userTypeInfo.AddMemberName("Depth");
                    userTypeInfo.AddMemberName("HasChildren");
                    userTypeInfo.AddMemberName("HasUnrealizedChildren");
                    userTypeInfo.AddMemberName("IsExpanded");
                    userTypeInfo.AddMemberName("Parent");
                    userTypeInfo.SetIsBindable();
                    xamlType = userTypeInfo;
                }
                break;

            case 196:
                {
                    XamlUserType userTypeInfo = new XamlUserType(this, typeName, userType, null);
                    userTypeInfo.StaticInitializer = StaticInitializer_196_IList;
                    userTypeInfo.SetIsReturnTypeStub();
                    userTypeInfo.CollectionAdd = VectorAdd_196_IList;
                    xamlType = userTypeInfo;
                }
                break;

            }
            return xamlType;
        }
    }
}
