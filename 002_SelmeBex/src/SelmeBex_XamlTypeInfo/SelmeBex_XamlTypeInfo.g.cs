namespace SelmeBex.SelmeBex_XamlTypeInfo{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Collections.ObjectModel;
    
    internal partial class XamlTypeInfoProvider {
        
        private int LookupTypeIndexByName(string typeName) {
            if ((this._typeNameTable == null)) {
                this.InitTypeTables();
            }
            for (int i = 0; i < _typeNameTable.Length; i++)
            {
                if (string.CompareOrdinal(_typeNameTable[i], typeName) == 0)
                {
                    return i;
                }
            }
            return -1;
        }
        
        private int LookupTypeIndexByType(global::System.Type type) {
            if ((this._typeTable == null)) {
                this.InitTypeTables();
            }
            for (int i = 0; (i < this._typeTable.Length); i = (i + 1)) {
                if ((type == this._typeTable[i])) {
                    return i;
                }
            }
            return -1;
        }
        private object Activate_0_XamlControlsResources() {
            return new global::Microsoft.UI.Xaml.Controls.XamlControlsResources();
        }
        private object Activate_7_ProgressBar() {
            return new global::Microsoft.UI.Xaml.Controls.ProgressBar();
        }
        private object Activate_15_BooleanVisibilityConverter() {
            return new global::SelmeBex.Controls.BooleanVisibilityConverter();
        }
        private object Activate_16_ProductPhotoImageSourceConverter() {
            return new global::SelmeBex.Pages.ProductPhotoImageSourceConverter();
        }
        private object Activate_17_ItemsRepeater() {
            return new global::Microsoft.UI.Xaml.Controls.ItemsRepeater();
        }
        private object Activate_21_ItemCollectionTransitionProvider() {
            return new global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider();
        }
        private object Activate_24_DashboardFacetFilterControl() {
            return new global::SelmeBex.Controls.DashboardFacetFilterControl();
        }
        private object Activate_27_StackLayout() {
            return new global::Microsoft.UI.Xaml.Controls.StackLayout();
        }
        private object Activate_28_VirtualizingLayout() {
            return new global::Microsoft.UI.Xaml.Controls.VirtualizingLayout();
        }
        private object Activate_32_DashboardMetricTrendChartControl() {
            return new global::SelmeBex.Controls.DashboardMetricTrendChartControl();
        }
        private object Activate_33_DashboardTrendMetricPickerControl() {
            return new global::SelmeBex.Controls.DashboardTrendMetricPickerControl();
        }
        private object Activate_34_HandCursorPanel() {
            return new global::SelmeBex.Controls.HandCursorPanel();
        }
        private object Activate_37_DashboardWidgetSettingsControl() {
            return new global::SelmeBex.Controls.DashboardWidgetSettingsControl();
        }
        private object Activate_38_ObservableCollection() {
            return new global::System.Collections.ObjectModel.ObservableCollection<global::SelmeBex.ViewModels.DashboardMetricEditorRow>();
        }
        private object Activate_39_Collection() {
            return new global::System.Collections.ObjectModel.Collection<global::SelmeBex.ViewModels.DashboardMetricEditorRow>();
        }
        private object Activate_40_DashboardMetricEditorRow() {
            return new global::SelmeBex.ViewModels.DashboardMetricEditorRow();
        }
        private object Activate_45_DataTableColumnEditControl() {
            return new global::SelmeBex.Controls.DataTable.DataTableColumnEditControl();
        }
        private object Activate_46_DataTableColumnFilterControl() {
            return new global::SelmeBex.Controls.DataTable.DataTableColumnFilterControl();
        }
        private object Activate_49_DataTableColumnSettingsControl() {
            return new global::SelmeBex.Controls.DataTable.DataTableColumnSettingsControl();
        }
        private object Activate_51_DataTableCellTemplateSelector() {
            return new global::SelmeBex.Controls.DataTable.DataTableCellTemplateSelector();
        }
        private object Activate_53_DataTableView() {
            return new global::SelmeBex.Controls.DataTable.DataTableView();
        }
        private object Activate_54_DataTableRowDetailTemplateSelector() {
            return new global::SelmeBex.Controls.DataTable.DataTableRowDetailTemplateSelector();
        }
        private object Activate_55_ColumnResizeHandle() {
            return new global::SelmeBex.Controls.ColumnResizeHandle();
        }
        private object Activate_56_ColumnGripPanel() {
            return new global::SelmeBex.Controls.DataTable.ColumnGripPanel();
        }
        private object Activate_58_ProgressRing() {
            return new global::Microsoft.UI.Xaml.Controls.ProgressRing();
        }
        private object Activate_61_DataTableRowHost() {
            return new global::SelmeBex.Controls.DataTable.DataTableRowHost();
        }
        private object Activate_62_DataTableCellsCanvas() {
            return new global::SelmeBex.Controls.DataTable.DataTableCellsCanvas();
        }
        private object Activate_63_PeriodRangePicker() {
            return new global::SelmeBex.Controls.PeriodRangePicker();
        }
        private object Activate_73_InfoBar() {
            return new global::Microsoft.UI.Xaml.Controls.InfoBar();
        }
        private object Activate_79_InfoBarTemplateSettings() {
            return new global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings();
        }
        private object Activate_82_HandCursorGrid() {
            return new global::SelmeBex.Controls.HandCursorGrid();
        }
        private object Activate_83_InitialStoreSyncProgressControl() {
            return new global::SelmeBex.Controls.InitialStoreSyncProgressControl();
        }
        private object Activate_84_WebView2() {
            return new global::Microsoft.UI.Xaml.Controls.WebView2();
        }
        private object Activate_87_Expander() {
            return new global::Microsoft.UI.Xaml.Controls.Expander();
        }
        private object Activate_92_OperationalMetricHelpButton() {
            return new SelmeBex.Controls.Operational.OperationalMetricHelpButton();
        }
        private object Activate_96_FieldHintHeader() {
            return new global::SelmeBex.Controls.FieldHintHeader();
        }
        private object Activate_99_InteractiveCellPanel() {
            return new global::SelmeBex.Controls.InteractiveCellPanel();
        }
        private object Activate_102_MicaBackdrop() {
            return new global::Microsoft.UI.Xaml.Media.MicaBackdrop();
        }
        private object Activate_105_TitleBar() {
            return new global::Microsoft.UI.Xaml.Controls.TitleBar();
        }
        private object Activate_107_TitleBarTemplateSettings() {
            return new global::Microsoft.UI.Xaml.Controls.TitleBarTemplateSettings();
        }
        private object Activate_108_NavigationView() {
            return new global::Microsoft.UI.Xaml.Controls.NavigationView();
        }
        private object Activate_118_NavigationViewTemplateSettings() {
            return new global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings();
        }
        private object Activate_120_NavigationViewItem() {
            return new global::Microsoft.UI.Xaml.Controls.NavigationViewItem();
        }
        private object Activate_123_InfoBadge() {
            return new global::Microsoft.UI.Xaml.Controls.InfoBadge();
        }
        private object Activate_124_ImageIcon() {
            return new global::Microsoft.UI.Xaml.Controls.ImageIcon();
        }
        private object Activate_131_AdvertisingStoreFilterControl() {
            return new global::SelmeBex.Pages.AdvertisingStoreFilterControl();
        }
        private object Activate_132_WbAdvertisingCampaignsWorkspaceControl() {
            return new global::SelmeBex.Pages.WbAdvertisingCampaignsWorkspaceControl();
        }
        private object Activate_137_WbAdvertisingInsightsViewModel() {
            return new global::SelmeBex.ViewModels.WbAdvertisingInsightsViewModel();
        }
        private object Activate_138_DashboardSummaryReportControl() {
            return new global::SelmeBex.Pages.DashboardSummaryReportControl();
        }
        private object Activate_139_UniformGridLayout() {
            return new global::Microsoft.UI.Xaml.Controls.UniformGridLayout();
        }
        private object Activate_145_NumberBox() {
            return new global::Microsoft.UI.Xaml.Controls.NumberBox();
        }
        private object Activate_156_DecimalFormatter() {
            return new global::Windows.Globalization.NumberFormatting.DecimalFormatter();
        }
        private object Activate_158_IncrementNumberRounder() {
            return new global::Windows.Globalization.NumberFormatting.IncrementNumberRounder();
        }
        private object Activate_160_CostsSupplyHint() {
            return new global::SelmeBex.Pages.CostsSupplyHint();
        }
        private object Activate_161_CostsEditorView() {
            return new global::SelmeBex.Pages.CostsEditorView();
        }
        private object Activate_168_ProductAnalyticsValueSignalConverter() {
            return new global::SelmeBex.Pages.ProductAnalyticsValueSignalConverter();
        }
        private object Activate_174_TabView() {
            return new global::Microsoft.UI.Xaml.Controls.TabView();
        }
        private object Activate_177_TabViewItem() {
            return new global::Microsoft.UI.Xaml.Controls.TabViewItem();
        }
        private object Activate_179_TabViewItemTemplateSettings() {
            return new global::Microsoft.UI.Xaml.Controls.TabViewItemTemplateSettings();
        }
        private object Activate_180_RadioButtons() {
            return new global::Microsoft.UI.Xaml.Controls.RadioButtons();
        }
        private object Activate_185_WrapPanel() {
            return new global::SelmeBex.Controls.WrapPanel();
        }
        private object Activate_190_WbCampaignKeywordsControl() {
            return new global::SelmeBex.Pages.WbCampaignKeywordsControl();
        }
        private object Activate_191_ObservableCollection() {
            return new global::System.Collections.ObjectModel.ObservableCollection<object>();
        }
        private object Activate_192_Collection() {
            return new global::System.Collections.ObjectModel.Collection<object>();
        }
        private object Activate_193_WbAdvertisingCampaignDetailsPage() {
            return new global::SelmeBex.Pages.WbAdvertisingCampaignDetailsPage();
        }
        private object Activate_194_WbAdvertisingInsightsControl() {
            return new global::SelmeBex.Pages.WbAdvertisingInsightsControl();
        }
        private object Activate_195_TreeViewNode() {
            return new global::Microsoft.UI.Xaml.Controls.TreeViewNode();
        }
        private void StaticInitializer_0_XamlControlsResources() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources).TypeHandle);
        }
        private void StaticInitializer_4_Color() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Windows.UI.Color).TypeHandle);
        }
        private void StaticInitializer_5_ValueType() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.ValueType).TypeHandle);
        }
        private void StaticInitializer_6_Byte() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Byte).TypeHandle);
        }
        private void StaticInitializer_7_ProgressBar() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBar).TypeHandle);
        }
        private void StaticInitializer_9_ProgressBarTemplateSettings() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings).TypeHandle);
        }
        private void StaticInitializer_11_AppUpdateDialog() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.AppUpdateDialog).TypeHandle);
        }
        private void StaticInitializer_14_AppUpdateViewModel() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.ViewModels.AppUpdateViewModel).TypeHandle);
        }
        private void StaticInitializer_15_BooleanVisibilityConverter() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.BooleanVisibilityConverter).TypeHandle);
        }
        private void StaticInitializer_16_ProductPhotoImageSourceConverter() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Pages.ProductPhotoImageSourceConverter).TypeHandle);
        }
        private void StaticInitializer_17_ItemsRepeater() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemsRepeater).TypeHandle);
        }
        private void StaticInitializer_21_ItemCollectionTransitionProvider() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider).TypeHandle);
        }
        private void StaticInitializer_22_ItemsSourceView() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ItemsSourceView).TypeHandle);
        }
        private void StaticInitializer_23_Layout() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.Layout).TypeHandle);
        }
        private void StaticInitializer_24_DashboardFacetFilterControl() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.DashboardFacetFilterControl).TypeHandle);
        }
        private void StaticInitializer_26_DashboardFacetFilter() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.ViewModels.DashboardFacetFilter).TypeHandle);
        }
        private void StaticInitializer_27_StackLayout() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.StackLayout).TypeHandle);
        }
        private void StaticInitializer_28_VirtualizingLayout() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.VirtualizingLayout).TypeHandle);
        }
        private void StaticInitializer_30_IndexBasedLayoutOrientation() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation).TypeHandle);
        }
        private void StaticInitializer_31_Enum() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Enum).TypeHandle);
        }
        private void StaticInitializer_32_DashboardMetricTrendChartControl() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.DashboardMetricTrendChartControl).TypeHandle);
        }
        private void StaticInitializer_33_DashboardTrendMetricPickerControl() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.DashboardTrendMetricPickerControl).TypeHandle);
        }
        private void StaticInitializer_34_HandCursorPanel() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.HandCursorPanel).TypeHandle);
        }
        private void StaticInitializer_37_DashboardWidgetSettingsControl() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.DashboardWidgetSettingsControl).TypeHandle);
        }
        private void StaticInitializer_38_ObservableCollection() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::SelmeBex.ViewModels.DashboardMetricEditorRow>).TypeHandle);
        }
        private void StaticInitializer_39_Collection() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::SelmeBex.ViewModels.DashboardMetricEditorRow>).TypeHandle);
        }
        private void StaticInitializer_40_DashboardMetricEditorRow() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.ViewModels.DashboardMetricEditorRow).TypeHandle);
        }
        private void StaticInitializer_43_Nullable() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Nullable<decimal>).TypeHandle);
        }
        private void StaticInitializer_44_Decimal() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Decimal).TypeHandle);
        }
        private void StaticInitializer_45_DataTableColumnEditControl() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.DataTable.DataTableColumnEditControl).TypeHandle);
        }
        private void StaticInitializer_46_DataTableColumnFilterControl() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.DataTable.DataTableColumnFilterControl).TypeHandle);
        }
        private void StaticInitializer_47_IReadOnlyList() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IReadOnlyList<string>).TypeHandle);
        }
        private void StaticInitializer_48_TableNumericFilter() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Domain.Tables.TableNumericFilter).TypeHandle);
        }
        private void StaticInitializer_49_DataTableColumnSettingsControl() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.DataTable.DataTableColumnSettingsControl).TypeHandle);
        }
        private void StaticInitializer_51_DataTableCellTemplateSelector() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.DataTable.DataTableCellTemplateSelector).TypeHandle);
        }
        private void StaticInitializer_53_DataTableView() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.DataTable.DataTableView).TypeHandle);
        }
        private void StaticInitializer_54_DataTableRowDetailTemplateSelector() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.DataTable.DataTableRowDetailTemplateSelector).TypeHandle);
        }
        private void StaticInitializer_55_ColumnResizeHandle() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.ColumnResizeHandle).TypeHandle);
        }
        private void StaticInitializer_56_ColumnGripPanel() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.DataTable.ColumnGripPanel).TypeHandle);
        }
        private void StaticInitializer_58_ProgressRing() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing).TypeHandle);
        }
        private void StaticInitializer_60_ProgressRingTemplateSettings() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings).TypeHandle);
        }
        private void StaticInitializer_61_DataTableRowHost() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.DataTable.DataTableRowHost).TypeHandle);
        }
        private void StaticInitializer_62_DataTableCellsCanvas() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.DataTable.DataTableCellsCanvas).TypeHandle);
        }
        private void StaticInitializer_63_PeriodRangePicker() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.PeriodRangePicker).TypeHandle);
        }
        private void StaticInitializer_64_Nullable() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Nullable<System.DateTimeOffset>).TypeHandle);
        }
        private void StaticInitializer_65_DateTimeOffset() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.DateTimeOffset).TypeHandle);
        }
        private void StaticInitializer_66_PeriodComparisonMode() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Domain.Insights.PeriodComparisonMode).TypeHandle);
        }
        private void StaticInitializer_67_PeriodRangePresetKind() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.PeriodRangePresetKind).TypeHandle);
        }
        private void StaticInitializer_69_DataTableModel() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.ViewModels.DataTable.DataTableModel).TypeHandle);
        }
        private void StaticInitializer_70_IDataTableHost() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.ViewModels.DataTable.IDataTableHost).TypeHandle);
        }
        private void StaticInitializer_71_GridLength() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.GridLength).TypeHandle);
        }
        private void StaticInitializer_72_DataTableRow() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.ViewModels.DataTable.DataTableRow).TypeHandle);
        }
        private void StaticInitializer_73_InfoBar() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBar).TypeHandle);
        }
        private void StaticInitializer_74_InfoBarSeverity() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBarSeverity).TypeHandle);
        }
        private void StaticInitializer_76_ICommand() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Windows.Input.ICommand).TypeHandle);
        }
        private void StaticInitializer_79_InfoBarTemplateSettings() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings).TypeHandle);
        }
        private void StaticInitializer_80_FeedbackDialog() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.FeedbackDialog).TypeHandle);
        }
        private void StaticInitializer_81_FeedbackViewModel() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.ViewModels.FeedbackViewModel).TypeHandle);
        }
        private void StaticInitializer_82_HandCursorGrid() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.HandCursorGrid).TypeHandle);
        }
        private void StaticInitializer_83_InitialStoreSyncProgressControl() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.InitialStoreSyncProgressControl).TypeHandle);
        }
        private void StaticInitializer_84_WebView2() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.WebView2).TypeHandle);
        }
        private void StaticInitializer_85_CoreWebView2() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.Web.WebView2.Core.CoreWebView2).TypeHandle);
        }
        private void StaticInitializer_86_Uri() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Uri).TypeHandle);
        }
        private void StaticInitializer_87_Expander() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.Expander).TypeHandle);
        }
        private void StaticInitializer_88_ExpandDirection() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ExpandDirection).TypeHandle);
        }
        private void StaticInitializer_89_ExpanderTemplateSettings() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings).TypeHandle);
        }
        private void StaticInitializer_90_LicenseDialog() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.LicenseDialog).TypeHandle);
        }
        private void StaticInitializer_91_LicenseViewModel() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.ViewModels.LicenseViewModel).TypeHandle);
        }
        private void StaticInitializer_92_OperationalMetricHelpButton() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.Operational.OperationalMetricHelpButton).TypeHandle);
        }
        private void StaticInitializer_96_FieldHintHeader() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.FieldHintHeader).TypeHandle);
        }
        private void StaticInitializer_99_InteractiveCellPanel() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.InteractiveCellPanel).TypeHandle);
        }
        private void StaticInitializer_100_SupplyProductDataControl() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.Controls.SupplyProductDataControl).TypeHandle);
        }
        private void StaticInitializer_101_SupplyProductDataViewModel() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.ViewModels.SupplyProductDataViewModel).TypeHandle);
        }
        private void StaticInitializer_102_MicaBackdrop() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Media.MicaBackdrop).TypeHandle);
        }
        private void StaticInitializer_104_MicaKind() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Composition.SystemBackdrops.MicaKind).TypeHandle);
        }
        private void StaticInitializer_105_TitleBar() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TitleBar).TypeHandle);
        }
        private void StaticInitializer_107_TitleBarTemplateSettings() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TitleBarTemplateSettings).TypeHandle);
        }
        private void StaticInitializer_108_NavigationView() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationView).TypeHandle);
        }
        private void StaticInitializer_109_NavigationViewBackButtonVisible() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible).TypeHandle);
        }
        private void StaticInitializer_110_NavigationViewPaneDisplayMode() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode).TypeHandle);
        }
        private void StaticInitializer_111_IList() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::System.Collections.Generic.IList<object>).TypeHandle);
        }
        private void StaticInitializer_113_NavigationViewDisplayMode() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode).TypeHandle);
        }
        private void StaticInitializer_115_NavigationViewOverflowLabelMode() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode).TypeHandle);
        }
        private void StaticInitializer_116_NavigationViewSelectionFollowsFocus() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus).TypeHandle);
        }
        private void StaticInitializer_117_NavigationViewShoulderNavigationEnabled() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled).TypeHandle);
        }
        private void StaticInitializer_118_NavigationViewTemplateSettings() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings).TypeHandle);
        }
        private void StaticInitializer_119_Thickness() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Thickness).TypeHandle);
        }
        private void StaticInitializer_120_NavigationViewItem() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItem).TypeHandle);
        }
        private void StaticInitializer_121_NavigationViewItemBase() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItemBase).TypeHandle);
        }
        private void StaticInitializer_123_InfoBadge() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.InfoBadge).TypeHandle);
        }
        private void StaticInitializer_124_ImageIcon() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.ImageIcon).TypeHandle);
        }
        private void StaticInitializer_126_MainWindow() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.MainWindow).TypeHandle);
        }
        private void StaticInitializer_128_LicenseAccessViewModel() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.ViewModels.LicenseAccessViewModel).TypeHandle);
        }

        private global::System.Collections.Generic.Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByName = new global::System.Collections.Generic.Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlType>();
        private global::System.Collections.Generic.Dictionary<global::System.Type, global::Microsoft.UI.Xaml.Markup.IXamlType> _xamlTypeCacheByType = new global::System.Collections.Generic.Dictionary<global::System.Type, global::Microsoft.UI.Xaml.Markup.IXamlType>();
        private global::System.Collections.Generic.Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlMember> _xamlMembers = new global::System.Collections.Generic.Dictionary<string, global::Microsoft.UI.Xaml.Markup.IXamlMember>();
        private global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> _otherProviders;
        private string[] _typeNameTable = null;
        private global::System.Type[] _typeTable = null;

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByType(global::System.Type type)
        {
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType;
            lock (_xamlTypeCacheByType)
            {
                if (_xamlTypeCacheByType.TryGetValue(type, out xamlType))
                {
                    return xamlType;
                }
                int typeIndex = LookupTypeIndexByType(type);
                if (typeIndex != -1)
                {
                    xamlType = CreateXamlType(typeIndex);
                }
                var userXamlType = xamlType as XamlUserType;
                if (xamlType == null || (userXamlType != null && userXamlType.IsReturnTypeStub && !userXamlType.IsLocalType))
                {
                    var libXamlType = CheckOtherMetadataProvidersForType(type);
                    if (libXamlType != null && (libXamlType.IsConstructible || xamlType == null))
                    {
                        xamlType = libXamlType;
                    }
                }
                if (xamlType != null)
                {
                    _xamlTypeCacheByName[xamlType.FullName] = xamlType;
                    _xamlTypeCacheByType[xamlType.UnderlyingType] = xamlType;
                }
            }
            return xamlType;
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlTypeByName(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }
            global::Microsoft.UI.Xaml.Markup.IXamlType xamlType;
            lock (_xamlTypeCacheByType)
            {
                if (_xamlTypeCacheByName.TryGetValue(typeName, out xamlType))
                {
                    return xamlType;
                }
                int typeIndex = LookupTypeIndexByName(typeName);
                if (typeIndex != -1)
                {
                    xamlType = CreateXamlType(typeIndex);
                }
                var userXamlType = xamlType as XamlUserType;
                if (xamlType == null || (userXamlType != null && userXamlType.IsReturnTypeStub && !userXamlType.IsLocalType))
                {
                    var libXamlType = CheckOtherMetadataProvidersForName(typeName);
                    if (libXamlType != null && (libXamlType.IsConstructible || xamlType == null))
                    {
                        xamlType = libXamlType;
                    }
                }
                if (xamlType != null)
                {
                    _xamlTypeCacheByName[xamlType.FullName] = xamlType;
                    _xamlTypeCacheByType[xamlType.UnderlyingType] = xamlType;
                }
            }
            return xamlType;
        }

        public global::Microsoft.UI.Xaml.Markup.IXamlMember GetMemberByLongName(string longMemberName)
        {
            if (string.IsNullOrEmpty(longMemberName))
            {
                return null;
            }
            global::Microsoft.UI.Xaml.Markup.IXamlMember xamlMember;
            lock (_xamlMembers)
            {
                if (_xamlMembers.TryGetValue(longMemberName, out xamlMember))
                {
                    return xamlMember;
                }
                xamlMember = CreateXamlMember(longMemberName);
                if (xamlMember != null)
                {
                    _xamlMembers.Add(longMemberName, xamlMember);
                }
            }
            return xamlMember;
        }

        // The XAML names follow the types: the XAML intrinsics by their short name, the rest by
        // full name, generic arguments in angle brackets.
        private void InitTypeTables()
        {
            _typeTable = new global::System.Type[] {
                typeof(global::Microsoft.UI.Xaml.Controls.XamlControlsResources),
                typeof(global::Microsoft.UI.Xaml.ResourceDictionary),
                typeof(global::System.Object),
                typeof(global::System.Boolean),
                typeof(global::Windows.UI.Color),
                typeof(global::System.ValueType),
                typeof(global::System.Byte),
                typeof(global::Microsoft.UI.Xaml.Controls.ProgressBar),
                typeof(global::Microsoft.UI.Xaml.Controls.Primitives.RangeBase),
                typeof(global::Microsoft.UI.Xaml.Controls.ProgressBarTemplateSettings),
                typeof(global::Microsoft.UI.Xaml.DependencyObject),
                typeof(global::SelmeBex.Controls.AppUpdateDialog),
                typeof(global::Microsoft.UI.Xaml.Controls.ContentDialog),
                typeof(global::Microsoft.UI.Xaml.Controls.ContentControl),
                typeof(global::SelmeBex.ViewModels.AppUpdateViewModel),
                typeof(global::SelmeBex.Controls.BooleanVisibilityConverter),
                typeof(global::SelmeBex.Pages.ProductPhotoImageSourceConverter),
                typeof(global::Microsoft.UI.Xaml.Controls.ItemsRepeater),
                typeof(global::Microsoft.UI.Xaml.FrameworkElement),
                typeof(global::Microsoft.UI.Xaml.Media.Brush),
                typeof(global::System.Double),
                typeof(global::Microsoft.UI.Xaml.Controls.ItemCollectionTransitionProvider),
                typeof(global::Microsoft.UI.Xaml.Controls.ItemsSourceView),
                typeof(global::Microsoft.UI.Xaml.Controls.Layout),
                typeof(global::SelmeBex.Controls.DashboardFacetFilterControl),
                typeof(global::Microsoft.UI.Xaml.Controls.UserControl),
                typeof(global::SelmeBex.ViewModels.DashboardFacetFilter),
                typeof(global::Microsoft.UI.Xaml.Controls.StackLayout),
                typeof(global::Microsoft.UI.Xaml.Controls.VirtualizingLayout),
                typeof(global::Microsoft.UI.Xaml.Controls.Orientation),
                typeof(global::Microsoft.UI.Xaml.Controls.IndexBasedLayoutOrientation),
                typeof(global::System.Enum),
                typeof(global::SelmeBex.Controls.DashboardMetricTrendChartControl),
                typeof(global::SelmeBex.Controls.DashboardTrendMetricPickerControl),
                typeof(global::SelmeBex.Controls.HandCursorPanel),
                typeof(global::Microsoft.UI.Xaml.Controls.Grid),
                typeof(global::Microsoft.UI.Xaml.Controls.Panel),
                typeof(global::SelmeBex.Controls.DashboardWidgetSettingsControl),
                typeof(global::System.Collections.ObjectModel.ObservableCollection<global::SelmeBex.ViewModels.DashboardMetricEditorRow>),
                typeof(global::System.Collections.ObjectModel.Collection<global::SelmeBex.ViewModels.DashboardMetricEditorRow>),
                typeof(global::SelmeBex.ViewModels.DashboardMetricEditorRow),
                typeof(global::System.String),
                typeof(global::System.Int32),
                typeof(global::System.Nullable<global::System.Decimal>),
                typeof(global::System.Decimal),
                typeof(global::SelmeBex.Controls.DataTable.DataTableColumnEditControl),
                typeof(global::SelmeBex.Controls.DataTable.DataTableColumnFilterControl),
                typeof(global::System.Collections.Generic.IReadOnlyList<global::System.String>),
                typeof(global::SelmeBex.Domain.Tables.TableNumericFilter),
                typeof(global::SelmeBex.Controls.DataTable.DataTableColumnSettingsControl),
                typeof(global::Microsoft.UI.Xaml.Visibility),
                typeof(global::SelmeBex.Controls.DataTable.DataTableCellTemplateSelector),
                typeof(global::Microsoft.UI.Xaml.Controls.DataTemplateSelector),
                typeof(global::SelmeBex.Controls.DataTable.DataTableView),
                typeof(global::SelmeBex.Controls.DataTable.DataTableRowDetailTemplateSelector),
                typeof(global::SelmeBex.Controls.ColumnResizeHandle),
                typeof(global::SelmeBex.Controls.DataTable.ColumnGripPanel),
                typeof(global::Microsoft.UI.Xaml.Controls.ScrollViewer),
                typeof(global::Microsoft.UI.Xaml.Controls.ProgressRing),
                typeof(global::Microsoft.UI.Xaml.Controls.Control),
                typeof(global::Microsoft.UI.Xaml.Controls.ProgressRingTemplateSettings),
                typeof(global::SelmeBex.Controls.DataTable.DataTableRowHost),
                typeof(global::SelmeBex.Controls.DataTable.DataTableCellsCanvas),
                typeof(global::SelmeBex.Controls.PeriodRangePicker),
                typeof(global::System.Nullable<global::System.DateTimeOffset>),
                typeof(global::System.DateTimeOffset),
                typeof(global::SelmeBex.Domain.Insights.PeriodComparisonMode),
                typeof(global::SelmeBex.Controls.PeriodRangePresetKind),
                typeof(global::Microsoft.UI.Xaml.DataTemplate),
                typeof(global::SelmeBex.ViewModels.DataTable.DataTableModel),
                typeof(global::SelmeBex.ViewModels.DataTable.IDataTableHost),
                typeof(global::Microsoft.UI.Xaml.GridLength),
                typeof(global::SelmeBex.ViewModels.DataTable.DataTableRow),
                typeof(global::Microsoft.UI.Xaml.Controls.InfoBar),
                typeof(global::Microsoft.UI.Xaml.Controls.InfoBarSeverity),
                typeof(global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase),
                typeof(global::System.Windows.Input.ICommand),
                typeof(global::Microsoft.UI.Xaml.Style),
                typeof(global::Microsoft.UI.Xaml.Controls.IconSource),
                typeof(global::Microsoft.UI.Xaml.Controls.InfoBarTemplateSettings),
                typeof(global::SelmeBex.Controls.FeedbackDialog),
                typeof(global::SelmeBex.ViewModels.FeedbackViewModel),
                typeof(global::SelmeBex.Controls.HandCursorGrid),
                typeof(global::SelmeBex.Controls.InitialStoreSyncProgressControl),
                typeof(global::Microsoft.UI.Xaml.Controls.WebView2),
                typeof(global::Microsoft.Web.WebView2.Core.CoreWebView2),
                typeof(global::System.Uri),
                typeof(global::Microsoft.UI.Xaml.Controls.Expander),
                typeof(global::Microsoft.UI.Xaml.Controls.ExpandDirection),
                typeof(global::Microsoft.UI.Xaml.Controls.ExpanderTemplateSettings),
                typeof(global::SelmeBex.Controls.LicenseDialog),
                typeof(global::SelmeBex.ViewModels.LicenseViewModel),
                typeof(global::SelmeBex.Controls.Operational.OperationalMetricHelpButton),
                typeof(global::Microsoft.UI.Xaml.Controls.ToolTipService),
                typeof(global::Microsoft.UI.Xaml.Controls.Button),
                typeof(global::Microsoft.UI.Xaml.Controls.Flyout),
                typeof(global::SelmeBex.Controls.FieldHintHeader),
                typeof(global::Microsoft.UI.Xaml.Controls.StackPanel),
                typeof(global::Microsoft.UI.Xaml.Controls.TextBlock),
                typeof(global::SelmeBex.Controls.InteractiveCellPanel),
                typeof(global::SelmeBex.Controls.SupplyProductDataControl),
                typeof(global::SelmeBex.ViewModels.SupplyProductDataViewModel),
                typeof(global::Microsoft.UI.Xaml.Media.MicaBackdrop),
                typeof(global::Microsoft.UI.Xaml.Media.SystemBackdrop),
                typeof(global::Microsoft.UI.Composition.SystemBackdrops.MicaKind),
                typeof(global::Microsoft.UI.Xaml.Controls.TitleBar),
                typeof(global::Microsoft.UI.Xaml.UIElement),
                typeof(global::Microsoft.UI.Xaml.Controls.TitleBarTemplateSettings),
                typeof(global::Microsoft.UI.Xaml.Controls.NavigationView),
                typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible),
                typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode),
                typeof(global::System.Collections.Generic.IList<global::System.Object>),
                typeof(global::Microsoft.UI.Xaml.Controls.AutoSuggestBox),
                typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewDisplayMode),
                typeof(global::Microsoft.UI.Xaml.Controls.StyleSelector),
                typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode),
                typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus),
                typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled),
                typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewTemplateSettings),
                typeof(global::Microsoft.UI.Xaml.Thickness),
                typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItem),
                typeof(global::Microsoft.UI.Xaml.Controls.NavigationViewItemBase),
                typeof(global::Microsoft.UI.Xaml.Controls.IconElement),
                typeof(global::Microsoft.UI.Xaml.Controls.InfoBadge),
                typeof(global::Microsoft.UI.Xaml.Controls.ImageIcon),
                typeof(global::Microsoft.UI.Xaml.Media.ImageSource),
                typeof(global::SelmeBex.MainWindow),
                typeof(global::Microsoft.UI.Xaml.Window),
                typeof(global::SelmeBex.ViewModels.LicenseAccessViewModel),
                typeof(global::SelmeBex.ViewModels.OnboardingViewModel),
                typeof(global::SelmeBex.ViewModels.InitialStoreSyncProgressViewModel),
                typeof(global::SelmeBex.Pages.AdvertisingStoreFilterControl),
                typeof(global::SelmeBex.Pages.WbAdvertisingCampaignsWorkspaceControl),
                typeof(global::SelmeBex.ViewModels.AutoAdsViewModel),
                typeof(global::SelmeBex.Pages.AutoAdsPage),
                typeof(global::Microsoft.UI.Xaml.Controls.Page),
                typeof(global::SelmeBex.ViewModels.WbCampaignBulkOperationsViewModel),
                typeof(global::SelmeBex.ViewModels.WbAdvertisingInsightsViewModel),
                typeof(global::SelmeBex.Pages.DashboardSummaryReportControl),
                typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayout),
                typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification),
                typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch),
                typeof(global::SelmeBex.Controls.ThemeBrush),
                typeof(global::SelmeBex.Pages.BusinessDashboardPage),
                typeof(global::SelmeBex.ViewModels.MarketplaceComparisonViewModel),
                typeof(global::Microsoft.UI.Xaml.Controls.NumberBox),
                typeof(global::Windows.Globalization.NumberFormatting.INumberFormatter2),
                typeof(global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase),
                typeof(global::Microsoft.UI.Xaml.Media.SolidColorBrush),
                typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode),
                typeof(global::Microsoft.UI.Xaml.TextReadingOrder),
                typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode),
                typeof(global::SelmeBex.Pages.CalculatorPage),
                typeof(global::SelmeBex.ViewModels.WbUnitCalculatorViewModel),
                typeof(global::SelmeBex.ViewModels.OzonUnitCalculatorViewModel),
                typeof(global::SelmeBex.ViewModels.CalculatorHistoryViewModel),
                typeof(global::Windows.Globalization.NumberFormatting.DecimalFormatter),
                typeof(global::Windows.Globalization.NumberFormatting.INumberRounder),
                typeof(global::Windows.Globalization.NumberFormatting.IncrementNumberRounder),
                typeof(global::Windows.Globalization.NumberFormatting.RoundingAlgorithm),
                typeof(global::SelmeBex.Pages.CostsSupplyHint),
                typeof(global::SelmeBex.Pages.CostsEditorView),
                typeof(global::SelmeBex.ViewModels.CostsViewModel),
                typeof(global::SelmeBex.Pages.CostsPage),
                typeof(global::SelmeBex.Pages.OperationalPage),
                typeof(global::SelmeBex.ViewModels.OperationalViewModel),
                typeof(global::SelmeBex.ViewModels.InsightsViewModel),
                typeof(global::SelmeBex.Pages.OzonAdvertisingCampaignSettingsControl),
                typeof(global::SelmeBex.Pages.ProductAnalyticsValueSignalConverter),
                typeof(global::SelmeBex.Pages.PricePromotionPage),
                typeof(global::SelmeBex.ViewModels.PriceMonitoringViewModel),
                typeof(global::SelmeBex.Pages.ProfitabilityPage),
                typeof(global::SelmeBex.Pages.ProfitAndLossPage),
                typeof(global::SelmeBex.ViewModels.ProfitAndLossViewModel),
                typeof(global::Microsoft.UI.Xaml.Controls.TabView),
                typeof(global::Microsoft.UI.Xaml.Controls.TabViewWidthMode),
                typeof(global::Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode),
                typeof(global::Microsoft.UI.Xaml.Controls.TabViewItem),
                typeof(global::Microsoft.UI.Xaml.Controls.ListViewItem),
                typeof(global::Microsoft.UI.Xaml.Controls.TabViewItemTemplateSettings),
                typeof(global::Microsoft.UI.Xaml.Controls.RadioButtons),
                typeof(global::SelmeBex.Pages.SettingsPage),
                typeof(global::SelmeBex.ViewModels.SettingsViewModel),
                typeof(global::SelmeBex.ViewModels.WindowsStartupSettingsViewModel),
                typeof(global::SelmeBex.ViewModels.NavigationMenuSettingsViewModel),
                typeof(global::SelmeBex.Controls.WrapPanel),
                typeof(global::Microsoft.UI.Xaml.VerticalAlignment),
                typeof(global::SelmeBex.Pages.SupplyExcelPage),
                typeof(global::SelmeBex.ViewModels.SupplyExcelViewModel),
                typeof(global::SelmeBex.Pages.SupplyReferencePage),
                typeof(global::SelmeBex.Pages.WbCampaignKeywordsControl),
                typeof(global::System.Collections.ObjectModel.ObservableCollection<global::System.Object>),
                typeof(global::System.Collections.ObjectModel.Collection<global::System.Object>),
                typeof(global::SelmeBex.Pages.WbAdvertisingCampaignDetailsPage),
                typeof(global::SelmeBex.Pages.WbAdvertisingInsightsControl),
                typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode),
                typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>),
            };
            _typeNameTable = global::System.Array.ConvertAll(_typeTable, XamlTypeName);
        }

        internal static string XamlTypeName(global::System.Type type)
        {
            if (type == typeof(object) || type == typeof(string) || (type.IsPrimitive && type.Namespace == "System"))
            {
                return type.Name;
            }
            if (!type.IsGenericType)
            {
                return type.FullName;
            }
            var definition = type.GetGenericTypeDefinition().FullName;
            return definition + "<" + string.Join(", ", global::System.Array.ConvertAll(type.GetGenericArguments(), XamlTypeName)) + ">";
        }

        private static void RunClassConstructor(global::System.Type type) => global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        private void StaticInitializer_129_OnboardingViewModel() => RunClassConstructor(typeof(global::SelmeBex.ViewModels.OnboardingViewModel));
        private void StaticInitializer_130_InitialStoreSyncProgressViewModel() => RunClassConstructor(typeof(global::SelmeBex.ViewModels.InitialStoreSyncProgressViewModel));
        private void StaticInitializer_131_AdvertisingStoreFilterControl() => RunClassConstructor(typeof(global::SelmeBex.Pages.AdvertisingStoreFilterControl));
        private void StaticInitializer_132_WbAdvertisingCampaignsWorkspaceControl() => RunClassConstructor(typeof(global::SelmeBex.Pages.WbAdvertisingCampaignsWorkspaceControl));
        private void StaticInitializer_133_AutoAdsViewModel() => RunClassConstructor(typeof(global::SelmeBex.ViewModels.AutoAdsViewModel));
        private void StaticInitializer_134_AutoAdsPage() => RunClassConstructor(typeof(global::SelmeBex.Pages.AutoAdsPage));
        private void StaticInitializer_136_WbCampaignBulkOperationsViewModel() => RunClassConstructor(typeof(global::SelmeBex.ViewModels.WbCampaignBulkOperationsViewModel));
        private void StaticInitializer_137_WbAdvertisingInsightsViewModel() => RunClassConstructor(typeof(global::SelmeBex.ViewModels.WbAdvertisingInsightsViewModel));
        private void StaticInitializer_138_DashboardSummaryReportControl() => RunClassConstructor(typeof(global::SelmeBex.Pages.DashboardSummaryReportControl));
        private void StaticInitializer_139_UniformGridLayout() => RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayout));
        private void StaticInitializer_140_UniformGridLayoutItemsJustification() => RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsJustification));
        private void StaticInitializer_141_UniformGridLayoutItemsStretch() => RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.UniformGridLayoutItemsStretch));
        private void StaticInitializer_142_ThemeBrush() => RunClassConstructor(typeof(global::SelmeBex.Controls.ThemeBrush));
        private void StaticInitializer_143_BusinessDashboardPage() => RunClassConstructor(typeof(global::SelmeBex.Pages.BusinessDashboardPage));
        private void StaticInitializer_144_MarketplaceComparisonViewModel() => RunClassConstructor(typeof(global::SelmeBex.ViewModels.MarketplaceComparisonViewModel));
        private void StaticInitializer_145_NumberBox() => RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NumberBox));
        private void StaticInitializer_146_INumberFormatter2() => RunClassConstructor(typeof(global::Windows.Globalization.NumberFormatting.INumberFormatter2));
        private void StaticInitializer_149_NumberBoxSpinButtonPlacementMode() => RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxSpinButtonPlacementMode));
        private void StaticInitializer_151_NumberBoxValidationMode() => RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.NumberBoxValidationMode));
        private void StaticInitializer_152_CalculatorPage() => RunClassConstructor(typeof(global::SelmeBex.Pages.CalculatorPage));
        private void StaticInitializer_153_WbUnitCalculatorViewModel() => RunClassConstructor(typeof(global::SelmeBex.ViewModels.WbUnitCalculatorViewModel));
        private void StaticInitializer_154_OzonUnitCalculatorViewModel() => RunClassConstructor(typeof(global::SelmeBex.ViewModels.OzonUnitCalculatorViewModel));
        private void StaticInitializer_155_CalculatorHistoryViewModel() => RunClassConstructor(typeof(global::SelmeBex.ViewModels.CalculatorHistoryViewModel));
        private void StaticInitializer_156_DecimalFormatter() => RunClassConstructor(typeof(global::Windows.Globalization.NumberFormatting.DecimalFormatter));
        private void StaticInitializer_157_INumberRounder() => RunClassConstructor(typeof(global::Windows.Globalization.NumberFormatting.INumberRounder));
        private void StaticInitializer_158_IncrementNumberRounder() => RunClassConstructor(typeof(global::Windows.Globalization.NumberFormatting.IncrementNumberRounder));
        private void StaticInitializer_159_RoundingAlgorithm() => RunClassConstructor(typeof(global::Windows.Globalization.NumberFormatting.RoundingAlgorithm));
        private void StaticInitializer_160_CostsSupplyHint() => RunClassConstructor(typeof(global::SelmeBex.Pages.CostsSupplyHint));
        private void StaticInitializer_161_CostsEditorView() => RunClassConstructor(typeof(global::SelmeBex.Pages.CostsEditorView));
        private void StaticInitializer_162_CostsViewModel() => RunClassConstructor(typeof(global::SelmeBex.ViewModels.CostsViewModel));
        private void StaticInitializer_163_CostsPage() => RunClassConstructor(typeof(global::SelmeBex.Pages.CostsPage));
        private void StaticInitializer_164_OperationalPage() => RunClassConstructor(typeof(global::SelmeBex.Pages.OperationalPage));
        private void StaticInitializer_165_OperationalViewModel() => RunClassConstructor(typeof(global::SelmeBex.ViewModels.OperationalViewModel));
        private void StaticInitializer_166_InsightsViewModel() => RunClassConstructor(typeof(global::SelmeBex.ViewModels.InsightsViewModel));
        private void StaticInitializer_167_OzonAdvertisingCampaignSettingsControl() => RunClassConstructor(typeof(global::SelmeBex.Pages.OzonAdvertisingCampaignSettingsControl));
        private void StaticInitializer_168_ProductAnalyticsValueSignalConverter() => RunClassConstructor(typeof(global::SelmeBex.Pages.ProductAnalyticsValueSignalConverter));
        private void StaticInitializer_169_PricePromotionPage() => RunClassConstructor(typeof(global::SelmeBex.Pages.PricePromotionPage));
        private void StaticInitializer_170_PriceMonitoringViewModel() => RunClassConstructor(typeof(global::SelmeBex.ViewModels.PriceMonitoringViewModel));
        private void StaticInitializer_171_ProfitabilityPage() => RunClassConstructor(typeof(global::SelmeBex.Pages.ProfitabilityPage));
        private void StaticInitializer_172_ProfitAndLossPage() => RunClassConstructor(typeof(global::SelmeBex.Pages.ProfitAndLossPage));
        private void StaticInitializer_173_ProfitAndLossViewModel() => RunClassConstructor(typeof(global::SelmeBex.ViewModels.ProfitAndLossViewModel));
        private void StaticInitializer_174_TabView() => RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TabView));
        private void StaticInitializer_175_TabViewWidthMode() => RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TabViewWidthMode));
        private void StaticInitializer_176_TabViewCloseButtonOverlayMode() => RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TabViewCloseButtonOverlayMode));
        private void StaticInitializer_177_TabViewItem() => RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TabViewItem));
        private void StaticInitializer_179_TabViewItemTemplateSettings() => RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TabViewItemTemplateSettings));
        private void StaticInitializer_180_RadioButtons() => RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.RadioButtons));
        private void StaticInitializer_181_SettingsPage() => RunClassConstructor(typeof(global::SelmeBex.Pages.SettingsPage));
        private void StaticInitializer_182_SettingsViewModel() => RunClassConstructor(typeof(global::SelmeBex.ViewModels.SettingsViewModel));
        private void StaticInitializer_183_WindowsStartupSettingsViewModel() => RunClassConstructor(typeof(global::SelmeBex.ViewModels.WindowsStartupSettingsViewModel));
        private void StaticInitializer_184_NavigationMenuSettingsViewModel() => RunClassConstructor(typeof(global::SelmeBex.ViewModels.NavigationMenuSettingsViewModel));
        private void StaticInitializer_185_WrapPanel() => RunClassConstructor(typeof(global::SelmeBex.Controls.WrapPanel));
        private void StaticInitializer_187_SupplyExcelPage() => RunClassConstructor(typeof(global::SelmeBex.Pages.SupplyExcelPage));
        private void StaticInitializer_188_SupplyExcelViewModel() => RunClassConstructor(typeof(global::SelmeBex.ViewModels.SupplyExcelViewModel));
        private void StaticInitializer_189_SupplyReferencePage() => RunClassConstructor(typeof(global::SelmeBex.Pages.SupplyReferencePage));
        private void StaticInitializer_190_WbCampaignKeywordsControl() => RunClassConstructor(typeof(global::SelmeBex.Pages.WbCampaignKeywordsControl));
        private void StaticInitializer_191_ObservableCollection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.ObservableCollection<global::System.Object>));
        private void StaticInitializer_192_Collection() => RunClassConstructor(typeof(global::System.Collections.ObjectModel.Collection<global::System.Object>));
        private void StaticInitializer_193_WbAdvertisingCampaignDetailsPage() => RunClassConstructor(typeof(global::SelmeBex.Pages.WbAdvertisingCampaignDetailsPage));
        private void StaticInitializer_194_WbAdvertisingInsightsControl() => RunClassConstructor(typeof(global::SelmeBex.Pages.WbAdvertisingInsightsControl));
        private void StaticInitializer_195_TreeViewNode() => RunClassConstructor(typeof(global::Microsoft.UI.Xaml.Controls.TreeViewNode));
        private void StaticInitializer_196_IList() => RunClassConstructor(typeof(global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.TreeViewNode>));
        private void MapAdd_0_XamlControlsResources(object instance, object key, object item) => ((global::System.Collections.Generic.IDictionary<object, object>)instance).Add(key, item);
        private void VectorAdd_38_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::SelmeBex.ViewModels.DashboardMetricEditorRow>)instance).Add((global::SelmeBex.ViewModels.DashboardMetricEditorRow)item);
        private void VectorAdd_39_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::SelmeBex.ViewModels.DashboardMetricEditorRow>)instance).Add((global::SelmeBex.ViewModels.DashboardMetricEditorRow)item);
        private void VectorAdd_111_IList(object instance, object item) => ((global::System.Collections.Generic.ICollection<object>)instance).Add(item);
        private void VectorAdd_191_ObservableCollection(object instance, object item) => ((global::System.Collections.Generic.ICollection<object>)instance).Add(item);
        private void VectorAdd_192_Collection(object instance, object item) => ((global::System.Collections.Generic.ICollection<object>)instance).Add(item);
        private void VectorAdd_196_IList(object instance, object item) => ((global::System.Collections.Generic.ICollection<global::Microsoft.UI.Xaml.Controls.TreeViewNode>)instance).Add((global::Microsoft.UI.Xaml.Controls.TreeViewNode)item);
    }

    internal partial class XamlSystemBaseType : global::Microsoft.UI.Xaml.Markup.IXamlType
    {
        public XamlSystemBaseType(string fullName, global::System.Type underlyingType)
        {
            FullName = fullName;
            UnderlyingType = underlyingType;
        }

        public string FullName { get; }
        public global::System.Type UnderlyingType { get; }
        public virtual global::Microsoft.UI.Xaml.Markup.IXamlType BaseType => throw new global::System.NotImplementedException();
        public virtual global::Microsoft.UI.Xaml.Markup.IXamlType BoxedType => throw new global::System.NotImplementedException();
        public virtual global::Microsoft.UI.Xaml.Markup.IXamlMember ContentProperty => throw new global::System.NotImplementedException();
        public virtual bool IsArray => throw new global::System.NotImplementedException();
        public virtual bool IsCollection => throw new global::System.NotImplementedException();
        public virtual bool IsConstructible => throw new global::System.NotImplementedException();
        public virtual bool IsDictionary => throw new global::System.NotImplementedException();
        public virtual bool IsMarkupExtension => throw new global::System.NotImplementedException();
        public virtual bool IsBindable => throw new global::System.NotImplementedException();
        public virtual global::Microsoft.UI.Xaml.Markup.IXamlType ItemType => throw new global::System.NotImplementedException();
        public virtual global::Microsoft.UI.Xaml.Markup.IXamlType KeyType => throw new global::System.NotImplementedException();
        public virtual object ActivateInstance() => throw new global::System.NotImplementedException();
        public virtual void AddToMap(object instance, object key, object item) => throw new global::System.NotImplementedException();
        public virtual void AddToVector(object instance, object item) => throw new global::System.NotImplementedException();
        public virtual void RunInitializer() => throw new global::System.NotImplementedException();
        public virtual object CreateFromString(string input) => throw new global::System.NotImplementedException();
        public virtual global::Microsoft.UI.Xaml.Markup.IXamlMember GetMember(string name) => throw new global::System.NotImplementedException();
    }

    internal partial class XamlUserType : XamlSystemBaseType
    {
        private readonly XamlTypeInfoProvider _provider;
        private readonly global::Microsoft.UI.Xaml.Markup.IXamlType _baseType;
        private global::Microsoft.UI.Xaml.Markup.IXamlType _boxedType;
        private bool _isBindable;
        private string _contentPropertyName;
        private global::System.Collections.Generic.Dictionary<string, string> _memberNames;
        private global::System.Collections.Generic.Dictionary<string, object> _enumValues;

        public XamlUserType(XamlTypeInfoProvider provider, string fullName, global::System.Type fullType, global::Microsoft.UI.Xaml.Markup.IXamlType baseType)
            : base(fullName, fullType)
        {
            _provider = provider;
            _baseType = baseType;
        }

        public global::System.Func<object> Activator { get; set; }
        public global::System.Action StaticInitializer { get; set; }
        public global::System.Action<object, object> CollectionAdd { get; set; }
        public global::System.Action<object, object, object> DictionaryAdd { get; set; }
        public global::System.Func<object, object> BoxInstance { get; set; }
        public bool IsReturnTypeStub { get; private set; }
        public bool IsLocalType { get; private set; }

        public override global::Microsoft.UI.Xaml.Markup.IXamlType BaseType => _baseType;
        public override global::Microsoft.UI.Xaml.Markup.IXamlType BoxedType => _boxedType;
        public override global::Microsoft.UI.Xaml.Markup.IXamlMember ContentProperty => _provider.GetMemberByLongName(_contentPropertyName);
        public override bool IsArray => false;
        public override bool IsCollection => CollectionAdd != null;
        public override bool IsConstructible => Activator != null;
        public override bool IsDictionary => DictionaryAdd != null;
        public override bool IsMarkupExtension => false;
        public override bool IsBindable => _isBindable;
        public override global::Microsoft.UI.Xaml.Markup.IXamlType ItemType => null;
        public override global::Microsoft.UI.Xaml.Markup.IXamlType KeyType => null;
        public override object ActivateInstance() => Activator();
        public override void AddToMap(object instance, object key, object item) => DictionaryAdd(instance, key, item);
        public override void AddToVector(object instance, object item) => CollectionAdd(instance, item);
        public override void RunInitializer() => StaticInitializer();

        public override global::Microsoft.UI.Xaml.Markup.IXamlMember GetMember(string name) =>
            _memberNames != null && _memberNames.TryGetValue(name, out var longName) ? _provider.GetMemberByLongName(longName) : null;

        public override object CreateFromString(string input)
        {
            if (BoxedType != null)
            {
                return BoxInstance(BoxedType.CreateFromString(input));
            }
            if (_enumValues != null && global::System.Enum.TryParse(UnderlyingType, input, true, out var value))
            {
                return global::System.Convert.ChangeType(value, global::System.Enum.GetUnderlyingType(UnderlyingType));
            }
            throw new global::System.ArgumentException(input, FullName);
        }

        public object BoxType<T>(object instance) where T : struct => new global::System.Nullable<T>((T)instance);
        public void SetBoxedType(global::Microsoft.UI.Xaml.Markup.IXamlType boxedType) => _boxedType = boxedType;
        public void SetContentPropertyName(string contentPropertyName) => _contentPropertyName = contentPropertyName;
        public void SetIsBindable() => _isBindable = true;
        public void SetIsReturnTypeStub() => IsReturnTypeStub = true;
        public void SetIsLocalType() => IsLocalType = true;

        public void AddMemberName(string shortName)
        {
            _memberNames ??= new global::System.Collections.Generic.Dictionary<string, string>();
            _memberNames.Add(shortName, FullName + "." + shortName);
        }

        public void AddEnumValue(string name, object value)
        {
            _enumValues ??= new global::System.Collections.Generic.Dictionary<string, object>();
            _enumValues.Add(name, value);
        }
    }

    internal partial class XamlMember : global::Microsoft.UI.Xaml.Markup.IXamlMember
    {
        private readonly XamlTypeInfoProvider _provider;
        private readonly string _typeName;

        public XamlMember(XamlTypeInfoProvider provider, string name, string typeName)
        {
            _provider = provider;
            Name = name;
            _typeName = typeName;
        }

        public string Name { get; }
        public string TargetTypeName { get; set; }
        public bool IsAttachable { get; set; }
        public bool IsDependencyProperty { get; set; }
        public bool IsReadOnly { get; set; }
        public global::System.Func<object, object> Getter { get; set; }
        public global::System.Action<object, object> Setter { get; set; }
        public global::Microsoft.UI.Xaml.Markup.IXamlType Type => _provider.GetXamlTypeByName(_typeName);
        public global::Microsoft.UI.Xaml.Markup.IXamlType TargetType => _provider.GetXamlTypeByName(TargetTypeName);
        public object GetValue(object instance) => Getter != null ? Getter(instance) : throw new global::System.InvalidOperationException("GetValue");
        public void SetValue(object instance, object value)
        {
            if (Setter == null)
            {
                throw new global::System.InvalidOperationException("SetValue");
            }
            Setter(instance, value);
        }
    }
}
