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
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::MainWindow).TypeHandle);
        }
        private void StaticInitializer_128_LicenseAccessViewModel() {
            global::System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SelmeBex.ViewModels.LicenseAccessViewModel).TypeHandle);
        }
    }
}
