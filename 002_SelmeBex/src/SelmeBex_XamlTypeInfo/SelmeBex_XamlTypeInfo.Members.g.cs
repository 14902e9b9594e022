#pragma warning disable 1591

namespace SelmeBex.SelmeBex_XamlTypeInfo
{
    using global::System;
    using global::Microsoft.UI.Xaml;
    using global::Microsoft.UI.Xaml.Data;
    using global::Microsoft.UI.Xaml.Input;
    using global::Microsoft.UI.Xaml.Media;
    using global::Microsoft.UI.Xaml.Media.Animation;
    using global::Microsoft.UI.Xaml.Navigation;
    using global::Microsoft.UI.Xaml.Shapes;
    using global::Microsoft.UI.Xaml.Controls;
    using global::Microsoft.UI.Xaml.Controls.Primitives;
    using global::Microsoft.UI.Xaml.Automation;
    using global::Microsoft.UI.Xaml.Documents;
    using Microsoft.UI.Xaml.Markup;
    using Microsoft.UI.Xaml.Interop;
    using Microsoft.UI.Xaml;
    using global::System.Collections.Generic;

    partial class XamlTypeInfoProvider
    {
        List<IXamlMetadataProvider> OtherProviders
        {
            get
            {
                if (_otherProviders == null)
                {
                    _otherProviders = new List<IXamlMetadataProvider>();
                    IXamlMetadataProvider p;
                    p = new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();
                    _otherProviders.Add(p);
                }
                return _otherProviders;
            }
        }

        IXamlType CheckOtherMetadataProvidersForName(string typeName)
        {
            IXamlType xamlType = null;
            IXamlType userType = null;

            foreach (IXamlMetadataProvider p in OtherProviders)
            {
                xamlType = p.GetXamlType(typeName);
                if (xamlType != null)
                {
                    if (xamlType.IsConstructible)
                    {
                        return xamlType;
                    }
                    userType = xamlType;
                }
            }

            return userType;
        }

        IXamlType CheckOtherMetadataProvidersForType(Type type)
        {
            IXamlType xamlType = null;
            IXamlType userType = null;

            foreach (IXamlMetadataProvider p in OtherProviders)
            {
                xamlType = p.GetXamlType(type);
                if (xamlType != null)
                {
                    if (xamlType.IsConstructible)
                    {
                        return xamlType;
                    }
                    userType = xamlType;
                }
            }
            return userType;
        }

        object get_0_XamlControlsResources_UseCompactResources(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources;
        }
        void set_0_XamlControlsResources_UseCompactResources(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources = (global::System.Boolean)Value;
        }

        object get_1_Color_A(object instance)
        {
            return ((global::Windows.UI.Color)instance).A;
        }
        void set_1_Color_A(object instance, object Value)
        {
            global::Windows.UI.Color inst = (global::Windows.UI.Color)instance;
            inst.A = (global::System.Byte)Value;
        }

        object get_2_Color_R(object instance)
        {
            return ((global::Windows.UI.Color)instance).R;
        }
        void set_2_Color_R(object instance, object Value)
        {
            global::Windows.UI.Color inst = (global::Windows.UI.Color)instance;
            inst.R = (global::System.Byte)Value;
        }

        object get_3_Color_G(object instance)
        {
            return ((global::Windows.UI.Color)instance).G;
        }
        void set_3_Color_G(object instance, object Value)
        {
            global::Windows.UI.Color inst = (global::Windows.UI.Color)instance;
            inst.G = (global::System.Byte)Value;
        }

        object get_4_Color_B(object instance)
        {
            return ((global::Windows.UI.Color)instance).B;
        }
        void set_4_Color_B(object instance, object Value)
        {
            global::Windows.UI.Color inst = (global::Windows.UI.Color)instance;
            inst.B = (global::System.Byte)Value;
        }

        object get_5_ProgressBar_IsIndeterminate(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).IsIndeterminate;
        }
        void set_5_ProgressBar_IsIndeterminate(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).IsIndeterminate = (global::System.Boolean)Value;
        }

        object get_6_ProgressBar_ShowError(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowError;
        }
        void set_6_ProgressBar_ShowError(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowError = (global::System.Boolean)Value;
        }

        object get_7_ProgressBar_ShowPaused(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowPaused;
        }
        void set_7_ProgressBar_ShowPaused(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowPaused = (global::System.Boolean)Value;
        }

        object get_8_ProgressBar_TemplateSettings(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).TemplateSettings;
        }

        object get_9_AppUpdateDialog_ViewModel(object instance)
        {
            return ((global::SelmeBex.Controls.AppUpdateDialog)instance).ViewModel;
        }

        object get_10_AppUpdateDialog_InstallerStarted(object instance)
        {
            return ((global::SelmeBex.Controls.AppUpdateDialog)instance).InstallerStarted;
        }

        object get_11_ItemsRepeater_ItemTemplate(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).ItemTemplate;
        }
        void set_11_ItemsRepeater_ItemTemplate(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).ItemTemplate = (global::System.Object)Value;
        }

        object get_12_ItemsRepeater_Background(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).Background;
        }
        void set_12_ItemsRepeater_Background(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).Background = (global::Microsoft.UI.Xaml.Media.Brush)Value;
        }

        object get_13_ItemsRepeater_HorizontalCacheLength(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).HorizontalCacheLength;
        }
        void set_13_ItemsRepeater_HorizontalCacheLength(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).HorizontalCacheLength = (global::System.Double)Value;
        }

        object get_14_ItemsRepeater_ItemTransitionProvider(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).ItemTransitionProvider;
        }
        void set_14_ItemsRepeater_ItemTransitionProvider(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).ItemTransitionProvider = (global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider)Value;
        }

        object get_15_ItemsRepeater_ItemsSource(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).ItemsSource;
        }
        void set_15_ItemsRepeater_ItemsSource(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).ItemsSource = (global::System.Object)Value;
        }

        object get_16_ItemsRepeater_ItemsSourceView(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).ItemsSourceView;
        }

        object get_17_ItemsRepeater_Layout(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).Layout;
        }
        void set_17_ItemsRepeater_Layout(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).Layout = (global::Microsoft.UI.Xaml.Controls.Layout)Value;
        }

        object get_18_ItemsRepeater_VerticalCacheLength(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).VerticalCacheLength;
        }
        void set_18_ItemsRepeater_VerticalCacheLength(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ItemsRepeater)instance).VerticalCacheLength = (global::System.Double)Value;
        }

        object get_19_DashboardFacetFilterControl_Facet(object instance)
        {
            return ((global::SelmeBex.Controls.DashboardFacetFilterControl)instance).Facet;
        }
        void set_19_DashboardFacetFilterControl_Facet(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DashboardFacetFilterControl)instance).Facet = (global::SelmeBex.ViewModels.DashboardFacetFilter)Value;
        }

        object get_20_StackLayout_Orientation(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.StackLayout)instance).Orientation;
        }
        void set_20_StackLayout_Orientation(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.StackLayout)instance).Orientation = (global::Microsoft.UI.Xaml.Controls.Orientation)Value;
        }

        object get_21_StackLayout_Spacing(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.StackLayout)instance).Spacing;
        }
        void set_21_StackLayout_Spacing(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.StackLayout)instance).Spacing = (global::System.Double)Value;
        }

        object get_22_Layout_IndexBasedLayoutOrientation(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.Layout)instance).IndexBasedLayoutOrientation;
        }

        object get_23_HandCursorPanel_HoverBackground(object instance)
        {
            return ((global::SelmeBex.Controls.HandCursorPanel)instance).HoverBackground;
        }
        void set_23_HandCursorPanel_HoverBackground(object instance, object Value)
        {
            ((global::SelmeBex.Controls.HandCursorPanel)instance).HoverBackground = (global::Microsoft.UI.Xaml.Media.Brush)Value;
        }

        object get_24_DashboardWidgetSettingsControl_Rows(object instance)
        {
            return ((global::SelmeBex.Controls.DashboardWidgetSettingsControl)instance).Rows;
        }

        object get_25_DashboardMetricEditorRow_Key(object instance)
        {
            return ((global::SelmeBex.ViewModels.DashboardMetricEditorRow)instance).Key;
        }
        void set_25_DashboardMetricEditorRow_Key(object instance, object Value)
        {
            ((global::SelmeBex.ViewModels.DashboardMetricEditorRow)instance).Key = (global::System.String)Value;
        }

        object get_26_DashboardMetricEditorRow_Name(object instance)
        {
            return ((global::SelmeBex.ViewModels.DashboardMetricEditorRow)instance).Name;
        }
        void set_26_DashboardMetricEditorRow_Name(object instance, object Value)
        {
            ((global::SelmeBex.ViewModels.DashboardMetricEditorRow)instance).Name = (global::System.String)Value;
        }

        object get_27_DashboardMetricEditorRow_IsCustom(object instance)
        {
            return ((global::SelmeBex.ViewModels.DashboardMetricEditorRow)instance).IsCustom;
        }
        void set_27_DashboardMetricEditorRow_IsCustom(object instance, object Value)
        {
            ((global::SelmeBex.ViewModels.DashboardMetricEditorRow)instance).IsCustom = (global::System.Boolean)Value;
        }

        object get_28_DashboardMetricEditorRow_Order(object instance)
        {
            return ((global::SelmeBex.ViewModels.DashboardMetricEditorRow)instance).Order;
        }
        void set_28_DashboardMetricEditorRow_Order(object instance, object Value)
        {
            ((global::SelmeBex.ViewModels.DashboardMetricEditorRow)instance).Order = (global::System.Int32)Value;
        }

        object get_29_DashboardMetricEditorRow_IsVisible(object instance)
        {
            return ((global::SelmeBex.ViewModels.DashboardMetricEditorRow)instance).IsVisible;
        }
        void set_29_DashboardMetricEditorRow_IsVisible(object instance, object Value)
        {
            ((global::SelmeBex.ViewModels.DashboardMetricEditorRow)instance).IsVisible = (global::System.Boolean)Value;
        }

        object get_30_DashboardMetricEditorRow_SizeIndex(object instance)
        {
            return ((global::SelmeBex.ViewModels.DashboardMetricEditorRow)instance).SizeIndex;
        }
        void set_30_DashboardMetricEditorRow_SizeIndex(object instance, object Value)
        {
            ((global::SelmeBex.ViewModels.DashboardMetricEditorRow)instance).SizeIndex = (global::System.Int32)Value;
        }

        object get_31_DashboardMetricEditorRow_AlertBelow(object instance)
        {
            return ((global::SelmeBex.ViewModels.DashboardMetricEditorRow)instance).AlertBelow;
        }
        void set_31_DashboardMetricEditorRow_AlertBelow(object instance, object Value)
        {
            ((global::SelmeBex.ViewModels.DashboardMetricEditorRow)instance).AlertBelow = (global::System.Nullable<global::System.Decimal>)Value;
        }

        object get_32_DashboardMetricEditorRow_AlertAbove(object instance)
        {
            return ((global::SelmeBex.ViewModels.DashboardMetricEditorRow)instance).AlertAbove;
        }
        void set_32_DashboardMetricEditorRow_AlertAbove(object instance, object Value)
        {
            ((global::SelmeBex.ViewModels.DashboardMetricEditorRow)instance).AlertAbove = (global::System.Nullable<global::System.Decimal>)Value;
        }

        object get_33_DataTableColumnEditControl_Title(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableColumnEditControl)instance).Title;
        }

        object get_34_DataTableColumnFilterControl_SelectedValues(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableColumnFilterControl)instance).SelectedValues;
        }

        object get_35_DataTableColumnFilterControl_NumericFilter(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableColumnFilterControl)instance).NumericFilter;
        }

        object get_36_DataTableColumnFilterControl_IsNumeric(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableColumnFilterControl)instance).IsNumeric;
        }

        object get_37_DataTableColumnSettingsControl_ApplyButtonText(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableColumnSettingsControl)instance).ApplyButtonText;
        }

        object get_38_DataTableColumnSettingsControl_SelectedPresetId(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableColumnSettingsControl)instance).SelectedPresetId;
        }

        object get_39_DataTableColumnSettingsControl_ListCaption(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableColumnSettingsControl)instance).ListCaption;
        }

        object get_40_DataTableColumnSettingsControl_SearchPlaceholder(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableColumnSettingsControl)instance).SearchPlaceholder;
        }

        object get_41_DataTableColumnSettingsControl_ResetCaption(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableColumnSettingsControl)instance).ResetCaption;
        }

        object get_42_DataTableColumnSettingsControl_FilterVisibility(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableColumnSettingsControl)instance).FilterVisibility;
        }

        object get_43_DataTableCellTemplateSelector_Frozen(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableCellTemplateSelector)instance).Frozen;
        }
        void set_43_DataTableCellTemplateSelector_Frozen(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableCellTemplateSelector)instance).Frozen = (global::System.Boolean)Value;
        }

        object get_44_DataTableCellTemplateSelector_Owner(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableCellTemplateSelector)instance).Owner;
        }
        void set_44_DataTableCellTemplateSelector_Owner(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableCellTemplateSelector)instance).Owner = (global::SelmeBex.Controls.DataTable.DataTableView)Value;
        }

        object get_45_DataTableRowDetailTemplateSelector_Owner(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableRowDetailTemplateSelector)instance).Owner;
        }
        void set_45_DataTableRowDetailTemplateSelector_Owner(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableRowDetailTemplateSelector)instance).Owner = (global::SelmeBex.Controls.DataTable.DataTableView)Value;
        }

        object get_46_ColumnResizeHandle_ActiveGuideBrush(object instance)
        {
            return ((global::SelmeBex.Controls.ColumnResizeHandle)instance).ActiveGuideBrush;
        }
        void set_46_ColumnResizeHandle_ActiveGuideBrush(object instance, object Value)
        {
            ((global::SelmeBex.Controls.ColumnResizeHandle)instance).ActiveGuideBrush = (global::Microsoft.UI.Xaml.Media.Brush)Value;
        }

        object get_47_ProgressRing_IsActive(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive;
        }
        void set_47_ProgressRing_IsActive(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive = (global::System.Boolean)Value;
        }

        object get_48_ProgressRing_IsIndeterminate(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate;
        }
        void set_48_ProgressRing_IsIndeterminate(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate = (global::System.Boolean)Value;
        }

        object get_49_ProgressRing_Maximum(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum;
        }
        void set_49_ProgressRing_Maximum(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum = (global::System.Double)Value;
        }

        object get_50_ProgressRing_Minimum(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum;
        }
        void set_50_ProgressRing_Minimum(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum = (global::System.Double)Value;
        }

        object get_51_ProgressRing_TemplateSettings(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).TemplateSettings;
        }

        object get_52_ProgressRing_Value(object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value;
        }
        void set_52_ProgressRing_Value(object instance, object Value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value = (global::System.Double)Value;
        }

        object get_53_DataTableRowHost_FrozenPaneName(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableRowHost)instance).FrozenPaneName;
        }
        void set_53_DataTableRowHost_FrozenPaneName(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableRowHost)instance).FrozenPaneName = (global::System.String)Value;
        }

        object get_54_DataTableCellsCanvas_Cells(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableCellsCanvas)instance).Cells;
        }
        void set_54_DataTableCellsCanvas_Cells(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableCellsCanvas)instance).Cells = (global::System.Object)Value;
        }

        object get_55_DataTableCellsCanvas_CellTemplateSelector(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableCellsCanvas)instance).CellTemplateSelector;
        }
        void set_55_DataTableCellsCanvas_CellTemplateSelector(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableCellsCanvas)instance).CellTemplateSelector = (global::Microsoft.UI.Xaml.Controls.DataTemplateSelector)Value;
        }

        object get_56_DataTableCellsCanvas_HorizontalOffset(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableCellsCanvas)instance).HorizontalOffset;
        }
        void set_56_DataTableCellsCanvas_HorizontalOffset(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableCellsCanvas)instance).HorizontalOffset = (global::System.Double)Value;
        }

        object get_57_PeriodRangePicker_ComparisonDateFrom(object instance)
        {
            return ((global::SelmeBex.Controls.PeriodRangePicker)instance).ComparisonDateFrom;
        }
        void set_57_PeriodRangePicker_ComparisonDateFrom(object instance, object Value)
        {
            ((global::SelmeBex.Controls.PeriodRangePicker)instance).ComparisonDateFrom = (global::System.Nullable<global::System.DateTimeOffset>)Value;
        }

        object get_58_PeriodRangePicker_ComparisonDateTo(object instance)
        {
            return ((global::SelmeBex.Controls.PeriodRangePicker)instance).ComparisonDateTo;
        }
        void set_58_PeriodRangePicker_ComparisonDateTo(object instance, object Value)
        {
            ((global::SelmeBex.Controls.PeriodRangePicker)instance).ComparisonDateTo = (global::System.Nullable<global::System.DateTimeOffset>)Value;
        }

        object get_59_PeriodRangePicker_ComparisonMode(object instance)
        {
            return ((global::SelmeBex.Controls.PeriodRangePicker)instance).ComparisonMode;
        }
        void set_59_PeriodRangePicker_ComparisonMode(object instance, object Value)
        {
            ((global::SelmeBex.Controls.PeriodRangePicker)instance).ComparisonMode = (global::SelmeBex.Domain.Insights.PeriodComparisonMode)Value;
        }

        object get_60_PeriodRangePicker_DateFrom(object instance)
        {
            return ((global::SelmeBex.Controls.PeriodRangePicker)instance).DateFrom;
        }
        void set_60_PeriodRangePicker_DateFrom(object instance, object Value)
        {
            ((global::SelmeBex.Controls.PeriodRangePicker)instance).DateFrom = (global::System.Nullable<global::System.DateTimeOffset>)Value;
        }

        object get_61_PeriodRangePicker_DateTo(object instance)
        {
            return ((global::SelmeBex.Controls.PeriodRangePicker)instance).DateTo;
        }
        void set_61_PeriodRangePicker_DateTo(object instance, object Value)
        {
            ((global::SelmeBex.Controls.PeriodRangePicker)instance).DateTo = (global::System.Nullable<global::System.DateTimeOffset>)Value;
        }

        object get_62_PeriodRangePicker_ShowComparisonToggle(object instance)
        {
            return ((global::SelmeBex.Controls.PeriodRangePicker)instance).ShowComparisonToggle;
        }
        void set_62_PeriodRangePicker_ShowComparisonToggle(object instance, object Value)
        {
            ((global::SelmeBex.Controls.PeriodRangePicker)instance).ShowComparisonToggle = (global::System.Boolean)Value;
        }

        object get_63_PeriodRangePicker_MinDate(object instance)
        {
            return ((global::SelmeBex.Controls.PeriodRangePicker)instance).MinDate;
        }
        void set_63_PeriodRangePicker_MinDate(object instance, object Value)
        {
            ((global::SelmeBex.Controls.PeriodRangePicker)instance).MinDate = (global::System.DateTimeOffset)Value;
        }

        object get_64_PeriodRangePicker_MaxDate(object instance)
        {
            return ((global::SelmeBex.Controls.PeriodRangePicker)instance).MaxDate;
        }
        void set_64_PeriodRangePicker_MaxDate(object instance, object Value)
        {
            ((global::SelmeBex.Controls.PeriodRangePicker)instance).MaxDate = (global::System.DateTimeOffset)Value;
        }

        object get_65_PeriodRangePicker_PresetKind(object instance)
        {
            return ((global::SelmeBex.Controls.PeriodRangePicker)instance).PresetKind;
        }
        void set_65_PeriodRangePicker_PresetKind(object instance, object Value)
        {
            ((global::SelmeBex.Controls.PeriodRangePicker)instance).PresetKind = (global::SelmeBex.Controls.PeriodRangePresetKind)Value;
        }

        object get_66_PeriodRangePicker_LabelText(object instance)
        {
            return ((global::SelmeBex.Controls.PeriodRangePicker)instance).LabelText;
        }
        void set_66_PeriodRangePicker_LabelText(object instance, object Value)
        {
            ((global::SelmeBex.Controls.PeriodRangePicker)instance).LabelText = (global::System.String)Value;
        }

        object get_67_DataTableView_ShowFilterBar(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableView)instance).ShowFilterBar;
        }
        void set_67_DataTableView_ShowFilterBar(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableView)instance).ShowFilterBar = (global::System.Boolean)Value;
        }

        object get_68_DataTableView_ShowPeriodPicker(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableView)instance).ShowPeriodPicker;
        }
        void set_68_DataTableView_ShowPeriodPicker(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableView)instance).ShowPeriodPicker = (global::System.Boolean)Value;
        }

        object get_69_DataTableView_DateFrom(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableView)instance).DateFrom;
        }
        void set_69_DataTableView_DateFrom(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableView)instance).DateFrom = (global::System.Nullable<global::System.DateTimeOffset>)Value;
        }

        object get_70_DataTableView_DateTo(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableView)instance).DateTo;
        }
        void set_70_DataTableView_DateTo(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableView)instance).DateTo = (global::System.Nullable<global::System.DateTimeOffset>)Value;
        }

        object get_71_DataTableView_ComparisonDateFrom(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableView)instance).ComparisonDateFrom;
        }
        void set_71_DataTableView_ComparisonDateFrom(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableView)instance).ComparisonDateFrom = (global::System.Nullable<global::System.DateTimeOffset>)Value;
        }

        object get_72_DataTableView_ComparisonDateTo(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableView)instance).ComparisonDateTo;
        }
        void set_72_DataTableView_ComparisonDateTo(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableView)instance).ComparisonDateTo = (global::System.Nullable<global::System.DateTimeOffset>)Value;
        }

        object get_73_DataTableView_ComparisonMode(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableView)instance).ComparisonMode;
        }
        void set_73_DataTableView_ComparisonMode(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableView)instance).ComparisonMode = (global::SelmeBex.Domain.Insights.PeriodComparisonMode)Value;
        }

        object get_74_DataTableView_ShowComparisonToggle(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableView)instance).ShowComparisonToggle;
        }
        void set_74_DataTableView_ShowComparisonToggle(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableView)instance).ShowComparisonToggle = (global::System.Boolean)Value;
        }

        object get_75_DataTableView_FilterContent(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableView)instance).FilterContent;
        }
        void set_75_DataTableView_FilterContent(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableView)instance).FilterContent = (global::System.Object)Value;
        }

        object get_76_DataTableView_FilterBarVisibility(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableView)instance).FilterBarVisibility;
        }

        object get_77_DataTableView_PeriodPickerVisibility(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableView)instance).PeriodPickerVisibility;
        }

        object get_78_DataTableView_ShowSearch(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableView)instance).ShowSearch;
        }
        void set_78_DataTableView_ShowSearch(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableView)instance).ShowSearch = (global::System.Boolean)Value;
        }

        object get_79_DataTableView_SearchText(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableView)instance).SearchText;
        }
        void set_79_DataTableView_SearchText(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableView)instance).SearchText = (global::System.String)Value;
        }

        object get_80_DataTableView_SearchPlaceholderText(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableView)instance).SearchPlaceholderText;
        }
        void set_80_DataTableView_SearchPlaceholderText(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableView)instance).SearchPlaceholderText = (global::System.String)Value;
        }

        object get_81_DataTableView_SearchAutomationName(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableView)instance).SearchAutomationName;
        }
        void set_81_DataTableView_SearchAutomationName(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableView)instance).SearchAutomationName = (global::System.String)Value;
        }

        object get_82_DataTableView_GroupingOptions(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableView)instance).GroupingOptions;
        }
        void set_82_DataTableView_GroupingOptions(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableView)instance).GroupingOptions = (global::System.Object)Value;
        }

        object get_83_DataTableView_GroupingIndex(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableView)instance).GroupingIndex;
        }
        void set_83_DataTableView_GroupingIndex(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableView)instance).GroupingIndex = (global::System.Int32)Value;
        }

        object get_84_DataTableView_LeadingToolbarContent(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableView)instance).LeadingToolbarContent;
        }
        void set_84_DataTableView_LeadingToolbarContent(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableView)instance).LeadingToolbarContent = (global::System.Object)Value;
        }

        object get_85_DataTableView_ToolbarActions(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableView)instance).ToolbarActions;
        }
        void set_85_DataTableView_ToolbarActions(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableView)instance).ToolbarActions = (global::System.Object)Value;
        }

        object get_86_DataTableView_HeaderCornerContent(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableView)instance).HeaderCornerContent;
        }
        void set_86_DataTableView_HeaderCornerContent(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableView)instance).HeaderCornerContent = (global::System.Object)Value;
        }

        object get_87_DataTableView_ShowColumnSettings(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableView)instance).ShowColumnSettings;
        }
        void set_87_DataTableView_ShowColumnSettings(object instance, object Value)
        {
            ((global::SelmeBex.Controls.DataTable.DataTableView)instance).ShowColumnSettings = (global::System.Boolean)Value;
        }

        object get_88_DataTableView_ColumnSettingsTitle(object instance)
        {
            return ((global::SelmeBex.Controls.DataTable.DataTableView)instance).ColumnSettingsTitle;
        }

        private global::System.Collections.Generic.Dictionary<string, (global::System.Func<object, object> Get, global::System.Action<object, object> Set)> _accessors;

        // Members with a generated accessor use it; any other member of a listed type is reached
        // through reflection: a CLR property, or an attached property's static Get/Set pair.
        private IXamlMember CreateXamlMember(string longMemberName)
        {
            int split = longMemberName.LastIndexOf('.');
            if (split <= 0 || GetXamlTypeByName(longMemberName.Substring(0, split)) is not XamlUserType userType)
            {
                return null;
            }
            string name = longMemberName.Substring(split + 1);
            Type type = userType.UnderlyingType;
            const global::System.Reflection.BindingFlags Static = global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Static | global::System.Reflection.BindingFlags.FlattenHierarchy;
            var property = type.GetProperty(name, global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance);
            var field = property == null ? type.GetField(name, global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance) : null;
            var attachedGetter = property == null && field == null ? type.GetMethod("Get" + name, Static) : null;
            if (property == null && field == null && attachedGetter == null)
            {
                return null;
            }
            var attachedSetter = attachedGetter != null ? type.GetMethod("Set" + name, Static) : null;
            var member = new XamlMember(this, name, XamlTypeName(property?.PropertyType ?? field?.FieldType ?? attachedGetter.ReturnType))
            {
                IsAttachable = attachedGetter != null,
                IsDependencyProperty = type.GetProperty(name + "Property", Static) != null || type.GetField(name + "Property", Static) != null,
                TargetTypeName = attachedGetter != null ? XamlTypeName(attachedGetter.GetParameters()[0].ParameterType) : userType.FullName,
            };
            _accessors ??= new global::System.Collections.Generic.Dictionary<string, (global::System.Func<object, object> Get, global::System.Action<object, object> Set)>
            {
                ["Microsoft.UI.Xaml.Controls.XamlControlsResources.UseCompactResources"] = (get_0_XamlControlsResources_UseCompactResources, set_0_XamlControlsResources_UseCompactResources),
                ["Windows.UI.Color.A"] = (get_1_Color_A, set_1_Color_A),
                ["Windows.UI.Color.R"] = (get_2_Color_R, set_2_Color_R),
                ["Windows.UI.Color.G"] = (get_3_Color_G, set_3_Color_G),
                ["Windows.UI.Color.B"] = (get_4_Color_B, set_4_Color_B),
                ["Microsoft.UI.Xaml.Controls.ProgressBar.IsIndeterminate"] = (get_5_ProgressBar_IsIndeterminate, set_5_ProgressBar_IsIndeterminate),
                ["Microsoft.UI.Xaml.Controls.ProgressBar.ShowError"] = (get_6_ProgressBar_ShowError, set_6_ProgressBar_ShowError),
                ["Microsoft.UI.Xaml.Controls.ProgressBar.ShowPaused"] = (get_7_ProgressBar_ShowPaused, set_7_ProgressBar_ShowPaused),
                ["Microsoft.UI.Xaml.Controls.ProgressBar.TemplateSettings"] = (get_8_ProgressBar_TemplateSettings, null),
                ["SelmeBex.Controls.AppUpdateDialog.ViewModel"] = (get_9_AppUpdateDialog_ViewModel, null),
                ["SelmeBex.Controls.AppUpdateDialog.InstallerStarted"] = (get_10_AppUpdateDialog_InstallerStarted, null),
                ["Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemTemplate"] = (get_11_ItemsRepeater_ItemTemplate, set_11_ItemsRepeater_ItemTemplate),
                ["Microsoft.UI.Xaml.Controls.ItemsRepeater.Background"] = (get_12_ItemsRepeater_Background, set_12_ItemsRepeater_Background),
                ["Microsoft.UI.Xaml.Controls.ItemsRepeater.HorizontalCacheLength"] = (get_13_ItemsRepeater_HorizontalCacheLength, set_13_ItemsRepeater_HorizontalCacheLength),
                ["Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemTransitionProvider"] = (get_14_ItemsRepeater_ItemTransitionProvider, set_14_ItemsRepeater_ItemTransitionProvider),
                ["Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemsSource"] = (get_15_ItemsRepeater_ItemsSource, set_15_ItemsRepeater_ItemsSource),
                ["Microsoft.UI.Xaml.Controls.ItemsRepeater.ItemsSourceView"] = (get_16_ItemsRepeater_ItemsSourceView, null),
                ["Microsoft.UI.Xaml.Controls.ItemsRepeater.Layout"] = (get_17_ItemsRepeater_Layout, set_17_ItemsRepeater_Layout),
                ["Microsoft.UI.Xaml.Controls.ItemsRepeater.VerticalCacheLength"] = (get_18_ItemsRepeater_VerticalCacheLength, set_18_ItemsRepeater_VerticalCacheLength),
                ["SelmeBex.Controls.DashboardFacetFilterControl.Facet"] = (get_19_DashboardFacetFilterControl_Facet, set_19_DashboardFacetFilterControl_Facet),
                ["Microsoft.UI.Xaml.Controls.StackLayout.Orientation"] = (get_20_StackLayout_Orientation, set_20_StackLayout_Orientation),
                ["Microsoft.UI.Xaml.Controls.StackLayout.Spacing"] = (get_21_StackLayout_Spacing, set_21_StackLayout_Spacing),
                ["Microsoft.UI.Xaml.Controls.Layout.IndexBasedLayoutOrientation"] = (get_22_Layout_IndexBasedLayoutOrientation, null),
                ["SelmeBex.Controls.HandCursorPanel.HoverBackground"] = (get_23_HandCursorPanel_HoverBackground, set_23_HandCursorPanel_HoverBackground),
                ["SelmeBex.Controls.DashboardWidgetSettingsControl.Rows"] = (get_24_DashboardWidgetSettingsControl_Rows, null),
                ["SelmeBex.ViewModels.DashboardMetricEditorRow.Key"] = (get_25_DashboardMetricEditorRow_Key, set_25_DashboardMetricEditorRow_Key),
                ["SelmeBex.ViewModels.DashboardMetricEditorRow.Name"] = (get_26_DashboardMetricEditorRow_Name, set_26_DashboardMetricEditorRow_Name),
                ["SelmeBex.ViewModels.DashboardMetricEditorRow.IsCustom"] = (get_27_DashboardMetricEditorRow_IsCustom, set_27_DashboardMetricEditorRow_IsCustom),
                ["SelmeBex.ViewModels.DashboardMetricEditorRow.Order"] = (get_28_DashboardMetricEditorRow_Order, set_28_DashboardMetricEditorRow_Order),
                ["SelmeBex.ViewModels.DashboardMetricEditorRow.IsVisible"] = (get_29_DashboardMetricEditorRow_IsVisible, set_29_DashboardMetricEditorRow_IsVisible),
                ["SelmeBex.ViewModels.DashboardMetricEditorRow.SizeIndex"] = (get_30_DashboardMetricEditorRow_SizeIndex, set_30_DashboardMetricEditorRow_SizeIndex),
                ["SelmeBex.ViewModels.DashboardMetricEditorRow.AlertBelow"] = (get_31_DashboardMetricEditorRow_AlertBelow, set_31_DashboardMetricEditorRow_AlertBelow),
                ["SelmeBex.ViewModels.DashboardMetricEditorRow.AlertAbove"] = (get_32_DashboardMetricEditorRow_AlertAbove, set_32_DashboardMetricEditorRow_AlertAbove),
                ["SelmeBex.Controls.DataTable.DataTableColumnEditControl.Title"] = (get_33_DataTableColumnEditControl_Title, null),
                ["SelmeBex.Controls.DataTable.DataTableColumnFilterControl.SelectedValues"] = (get_34_DataTableColumnFilterControl_SelectedValues, null),
                ["SelmeBex.Controls.DataTable.DataTableColumnFilterControl.NumericFilter"] = (get_35_DataTableColumnFilterControl_NumericFilter, null),
                ["SelmeBex.Controls.DataTable.DataTableColumnFilterControl.IsNumeric"] = (get_36_DataTableColumnFilterControl_IsNumeric, null),
                ["SelmeBex.Controls.DataTable.DataTableColumnSettingsControl.ApplyButtonText"] = (get_37_DataTableColumnSettingsControl_ApplyButtonText, null),
                ["SelmeBex.Controls.DataTable.DataTableColumnSettingsControl.SelectedPresetId"] = (get_38_DataTableColumnSettingsControl_SelectedPresetId, null),
                ["SelmeBex.Controls.DataTable.DataTableColumnSettingsControl.ListCaption"] = (get_39_DataTableColumnSettingsControl_ListCaption, null),
                ["SelmeBex.Controls.DataTable.DataTableColumnSettingsControl.SearchPlaceholder"] = (get_40_DataTableColumnSettingsControl_SearchPlaceholder, null),
                ["SelmeBex.Controls.DataTable.DataTableColumnSettingsControl.ResetCaption"] = (get_41_DataTableColumnSettingsControl_ResetCaption, null),
                ["SelmeBex.Controls.DataTable.DataTableColumnSettingsControl.FilterVisibility"] = (get_42_DataTableColumnSettingsControl_FilterVisibility, null),
                ["SelmeBex.Controls.DataTable.DataTableCellTemplateSelector.Frozen"] = (get_43_DataTableCellTemplateSelector_Frozen, set_43_DataTableCellTemplateSelector_Frozen),
                ["SelmeBex.Controls.DataTable.DataTableCellTemplateSelector.Owner"] = (get_44_DataTableCellTemplateSelector_Owner, set_44_DataTableCellTemplateSelector_Owner),
                ["SelmeBex.Controls.DataTable.DataTableRowDetailTemplateSelector.Owner"] = (get_45_DataTableRowDetailTemplateSelector_Owner, set_45_DataTableRowDetailTemplateSelector_Owner),
                ["SelmeBex.Controls.ColumnResizeHandle.ActiveGuideBrush"] = (get_46_ColumnResizeHandle_ActiveGuideBrush, set_46_ColumnResizeHandle_ActiveGuideBrush),
                ["Microsoft.UI.Xaml.Controls.ProgressRing.IsActive"] = (get_47_ProgressRing_IsActive, set_47_ProgressRing_IsActive),
                ["Microsoft.UI.Xaml.Controls.ProgressRing.IsIndeterminate"] = (get_48_ProgressRing_IsIndeterminate, set_48_ProgressRing_IsIndeterminate),
                ["Microsoft.UI.Xaml.Controls.ProgressRing.Maximum"] = (get_49_ProgressRing_Maximum, set_49_ProgressRing_Maximum),
                ["Microsoft.UI.Xaml.Controls.ProgressRing.Minimum"] = (get_50_ProgressRing_Minimum, set_50_ProgressRing_Minimum),
                ["Microsoft.UI.Xaml.Controls.ProgressRing.TemplateSettings"] = (get_51_ProgressRing_TemplateSettings, null),
                ["Microsoft.UI.Xaml.Controls.ProgressRing.Value"] = (get_52_ProgressRing_Value, set_52_ProgressRing_Value),
                ["SelmeBex.Controls.DataTable.DataTableRowHost.FrozenPaneName"] = (get_53_DataTableRowHost_FrozenPaneName, set_53_DataTableRowHost_FrozenPaneName),
                ["SelmeBex.Controls.DataTable.DataTableCellsCanvas.Cells"] = (get_54_DataTableCellsCanvas_Cells, set_54_DataTableCellsCanvas_Cells),
                ["SelmeBex.Controls.DataTable.DataTableCellsCanvas.CellTemplateSelector"] = (get_55_DataTableCellsCanvas_CellTemplateSelector, set_55_DataTableCellsCanvas_CellTemplateSelector),
                ["SelmeBex.Controls.DataTable.DataTableCellsCanvas.HorizontalOffset"] = (get_56_DataTableCellsCanvas_HorizontalOffset, set_56_DataTableCellsCanvas_HorizontalOffset),
                ["SelmeBex.Controls.PeriodRangePicker.ComparisonDateFrom"] = (get_57_PeriodRangePicker_ComparisonDateFrom, set_57_PeriodRangePicker_ComparisonDateFrom),
                ["SelmeBex.Controls.PeriodRangePicker.ComparisonDateTo"] = (get_58_PeriodRangePicker_ComparisonDateTo, set_58_PeriodRangePicker_ComparisonDateTo),
                ["SelmeBex.Controls.PeriodRangePicker.ComparisonMode"] = (get_59_PeriodRangePicker_ComparisonMode, set_59_PeriodRangePicker_ComparisonMode),
                ["SelmeBex.Controls.PeriodRangePicker.DateFrom"] = (get_60_PeriodRangePicker_DateFrom, set_60_PeriodRangePicker_DateFrom),
                ["SelmeBex.Controls.PeriodRangePicker.DateTo"] = (get_61_PeriodRangePicker_DateTo, set_61_PeriodRangePicker_DateTo),
                ["SelmeBex.Controls.PeriodRangePicker.ShowComparisonToggle"] = (get_62_PeriodRangePicker_ShowComparisonToggle, set_62_PeriodRangePicker_ShowComparisonToggle),
                ["SelmeBex.Controls.PeriodRangePicker.MinDate"] = (get_63_PeriodRangePicker_MinDate, set_63_PeriodRangePicker_MinDate),
                ["SelmeBex.Controls.PeriodRangePicker.MaxDate"] = (get_64_PeriodRangePicker_MaxDate, set_64_PeriodRangePicker_MaxDate),
                ["SelmeBex.Controls.PeriodRangePicker.PresetKind"] = (get_65_PeriodRangePicker_PresetKind, set_65_PeriodRangePicker_PresetKind),
                ["SelmeBex.Controls.PeriodRangePicker.LabelText"] = (get_66_PeriodRangePicker_LabelText, set_66_PeriodRangePicker_LabelText),
                ["SelmeBex.Controls.DataTable.DataTableView.ShowFilterBar"] = (get_67_DataTableView_ShowFilterBar, set_67_DataTableView_ShowFilterBar),
                ["SelmeBex.Controls.DataTable.DataTableView.ShowPeriodPicker"] = (get_68_DataTableView_ShowPeriodPicker, set_68_DataTableView_ShowPeriodPicker),
                ["SelmeBex.Controls.DataTable.DataTableView.DateFrom"] = (get_69_DataTableView_DateFrom, set_69_DataTableView_DateFrom),
                ["SelmeBex.Controls.DataTable.DataTableView.DateTo"] = (get_70_DataTableView_DateTo, set_70_DataTableView_DateTo),
                ["SelmeBex.Controls.DataTable.DataTableView.ComparisonDateFrom"] = (get_71_DataTableView_ComparisonDateFrom, set_71_DataTableView_ComparisonDateFrom),
                ["SelmeBex.Controls.DataTable.DataTableView.ComparisonDateTo"] = (get_72_DataTableView_ComparisonDateTo, set_72_DataTableView_ComparisonDateTo),
                ["SelmeBex.Controls.DataTable.DataTableView.ComparisonMode"] = (get_73_DataTableView_ComparisonMode, set_73_DataTableView_ComparisonMode),
                ["SelmeBex.Controls.DataTable.DataTableView.ShowComparisonToggle"] = (get_74_DataTableView_ShowComparisonToggle, set_74_DataTableView_ShowComparisonToggle),
                ["SelmeBex.Controls.DataTable.DataTableView.FilterContent"] = (get_75_DataTableView_FilterContent, set_75_DataTableView_FilterContent),
                ["SelmeBex.Controls.DataTable.DataTableView.FilterBarVisibility"] = (get_76_DataTableView_FilterBarVisibility, null),
                ["SelmeBex.Controls.DataTable.DataTableView.PeriodPickerVisibility"] = (get_77_DataTableView_PeriodPickerVisibility, null),
                ["SelmeBex.Controls.DataTable.DataTableView.ShowSearch"] = (get_78_DataTableView_ShowSearch, set_78_DataTableView_ShowSearch),
                ["SelmeBex.Controls.DataTable.DataTableView.SearchText"] = (get_79_DataTableView_SearchText, set_79_DataTableView_SearchText),
                ["SelmeBex.Controls.DataTable.DataTableView.SearchPlaceholderText"] = (get_80_DataTableView_SearchPlaceholderText, set_80_DataTableView_SearchPlaceholderText),
                ["SelmeBex.Controls.DataTable.DataTableView.SearchAutomationName"] = (get_81_DataTableView_SearchAutomationName, set_81_DataTableView_SearchAutomationName),
                ["SelmeBex.Controls.DataTable.DataTableView.GroupingOptions"] = (get_82_DataTableView_GroupingOptions, set_82_DataTableView_GroupingOptions),
                ["SelmeBex.Controls.DataTable.DataTableView.GroupingIndex"] = (get_83_DataTableView_GroupingIndex, set_83_DataTableView_GroupingIndex),
                ["SelmeBex.Controls.DataTable.DataTableView.LeadingToolbarContent"] = (get_84_DataTableView_LeadingToolbarContent, set_84_DataTableView_LeadingToolbarContent),
                ["SelmeBex.Controls.DataTable.DataTableView.ToolbarActions"] = (get_85_DataTableView_ToolbarActions, set_85_DataTableView_ToolbarActions),
                ["SelmeBex.Controls.DataTable.DataTableView.HeaderCornerContent"] = (get_86_DataTableView_HeaderCornerContent, set_86_DataTableView_HeaderCornerContent),
                ["SelmeBex.Controls.DataTable.DataTableView.ShowColumnSettings"] = (get_87_DataTableView_ShowColumnSettings, set_87_DataTableView_ShowColumnSettings),
                ["SelmeBex.Controls.DataTable.DataTableView.ColumnSettingsTitle"] = (get_88_DataTableView_ColumnSettingsTitle, null),
            };
            _accessors.TryGetValue(longMemberName, out var accessor);
            if (attachedGetter != null)
            {
                member.Getter = instance => attachedGetter.Invoke(null, new[] { instance });
                member.Setter = attachedSetter == null ? null : (instance, value) => attachedSetter.Invoke(null, new[] { instance, value });
            }
            else if (property != null)
            {
                member.Getter = accessor.Get ?? property.GetValue;
                member.Setter = accessor.Set ?? (property.SetMethod?.IsPublic == true ? property.SetValue : null);
            }
            else
            {
                member.Getter = accessor.Get ?? field.GetValue;
                member.Setter = accessor.Set ?? (field.IsInitOnly ? null : field.SetValue);
            }
            member.IsReadOnly = member.Setter == null;
            return member;
        }
    }
}
#pragma warning restore 1591
