using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;

namespace SelmeBex.Pages
{
    /// <summary>
    /// SupplyExcelPage
    /// </summary>
    public sealed partial class SupplyExcelPage : global::Microsoft.UI.Xaml.Controls.Page, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        // Ids 70-136 belong to the compiled bindings of the templates; 140 and up number the
        // named elements, events and {x:Bind}s of SupplyExcelPage.xaml in document order; a template
        // element with an event keeps its bound id.
        private interface ISupplyExcelPage_Bindings
        {
            void Initialize();
            void Update();
            void StopTracking();
            void DisconnectUnloadedObject(int connectionId);
        }

        private abstract class XamlBindingSetters : global::SelmeBex.Controls.CompiledBindingSetters
        {
        }

        private global::Microsoft.UI.Xaml.Controls.Grid SupplyWorkspace;
        private global::Microsoft.UI.Xaml.Controls.ComboBox StoreFilterBox;
        private global::SelmeBex.Controls.PeriodRangePicker AnalysisPeriodPicker;
        private global::Microsoft.UI.Xaml.Controls.Button RecalculateButton;
        private global::Microsoft.UI.Xaml.Controls.Button FormulaButton;
        private global::Microsoft.UI.Xaml.Controls.TextBlock FormulaDescriptionHint;
        private global::Microsoft.UI.Xaml.Controls.CheckBox SelectAllCheckBox;
        private global::Microsoft.UI.Xaml.Controls.NumberBox PurchaseDaysInput;
        private global::SelmeBex.Controls.FieldHintHeader PurchaseDaysHint;
        private global::Microsoft.UI.Xaml.Controls.NumberBox LeadTimeDaysInput;
        private global::SelmeBex.Controls.FieldHintHeader LeadTimeDaysHint;
        private global::Microsoft.UI.Xaml.Controls.NumberBox SafetyStockPercentInput;
        private global::SelmeBex.Controls.FieldHintHeader SafetyStockPercentHint;
        private global::Microsoft.UI.Xaml.Controls.TextBlock FormulaDescriptionText;
        private global::SelmeBex.Controls.DataTable.DataTableView ProductsTable;
        private global::Microsoft.UI.Xaml.Controls.CheckBox IncludeFulfillmentCheckBox;
        private global::Microsoft.UI.Xaml.Controls.CheckBox IncludeBuyerCheckBox;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl CustomSheetsList;
        private global::Microsoft.UI.Xaml.Controls.TextBlock CreateBlockMessageText;
        private global::Microsoft.UI.Xaml.Controls.Button BulkQuantityButton;
        private global::Microsoft.UI.Xaml.Controls.Button OpenReferencesButton;
        private global::Microsoft.UI.Xaml.Controls.Flyout SupplySheetFlyout;
        private global::Microsoft.UI.Xaml.Controls.Button ConfirmCreateWorkbookButton;
        private global::Microsoft.UI.Xaml.Controls.ContentControl SupplyReferenceHost;
        private global::Microsoft.UI.Xaml.Controls.ContentDialog BulkQuantityDialog;
        private global::Microsoft.UI.Xaml.Controls.RadioButton BulkQuantityIncrease;
        private global::Microsoft.UI.Xaml.Controls.RadioButton BulkQuantityDecrease;
        private global::Microsoft.UI.Xaml.Controls.RadioButton BulkQuantityAmountMode;
        private global::Microsoft.UI.Xaml.Controls.RadioButton BulkQuantityPercentMode;
        private global::Microsoft.UI.Xaml.Controls.TextBlock BulkQuantityValueLabel;
        private global::Microsoft.UI.Xaml.Controls.NumberBox BulkQuantityValueBox;
        private global::Microsoft.UI.Xaml.Controls.TextBlock BulkQuantityValueSuffix;
        private global::Microsoft.UI.Xaml.Controls.TextBlock BulkQuantityHint;
        private global::Microsoft.UI.Xaml.Controls.StackPanel BulkQuantityApplyingBanner;
        private global::Microsoft.UI.Xaml.Controls.ProgressRing BulkQuantityApplyingRing;
        private global::Microsoft.UI.Xaml.Controls.TextBlock BulkQuantityPreviewText;

        private global::SelmeBex.Controls.ComponentBindings _xBind;

        private global::SelmeBex.Controls.ComponentBindings XBind => _xBind ??= new global::SelmeBex.Controls.ComponentBindings(this);

        private bool _contentLoaded;

        /// <summary>
        /// InitializeComponent()
        /// </summary>
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }

            _contentLoaded = true;
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///Pages/SupplyExcelPage.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
        }

        /// <summary>
        /// Connect()
        /// </summary>
        public void Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 140: // SupplyWorkspace
                    this.SupplyWorkspace = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    break;
                case 141: // StoreFilterBox
                    this.StoreFilterBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.ComboBox.ItemsSourceProperty, "ViewModel.StoreFilters", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.ComboBox.SelectedItemProperty, "ViewModel.SelectedStoreFilter", global::Microsoft.UI.Xaml.Data.BindingMode.TwoWay);
                    break;
                case 142: // AnalysisPeriodPicker
                    this.AnalysisPeriodPicker = global::WinRT.CastExtensions.As<global::SelmeBex.Controls.PeriodRangePicker>(target);
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.DependencyObject>(target).SetValue(global::Microsoft.UI.Xaml.Controls.ToolTipService.ToolTipProperty, global::SelmeBex.Domain.Help.SupplyHints.SeasonalDemand);
                    break;
                case 143: // RecalculateButton
                    this.RecalculateButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.Button.IsEnabledProperty, "ViewModel.CanLoad", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 144: // FormulaButton
                    this.FormulaButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.ToolTipService.ToolTipProperty, "ViewModel.FormulaDescription", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 145: // FormulaDescriptionHint
                    this.FormulaDescriptionHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.ToolTipService.ToolTipProperty, "ViewModel.FormulaDescription", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 146: // SelectAllCheckBox
                    this.SelectAllCheckBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                    break;
                case 147: // PurchaseDaysInput
                    this.PurchaseDaysInput = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, "ViewModel.PurchaseDays", global::Microsoft.UI.Xaml.Data.BindingMode.TwoWay);
                    break;
                case 148: // PurchaseDaysHint
                    this.PurchaseDaysHint = global::WinRT.CastExtensions.As<global::SelmeBex.Controls.FieldHintHeader>(target);
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.DependencyObject>(target).SetValue(global::SelmeBex.Controls.FieldHintHeader.HintProperty, global::SelmeBex.Domain.Help.SupplyHints.PurchaseDays);
                    break;
                case 149: // LeadTimeDaysInput
                    this.LeadTimeDaysInput = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, "ViewModel.LeadTimeDays", global::Microsoft.UI.Xaml.Data.BindingMode.TwoWay);
                    break;
                case 150: // LeadTimeDaysHint
                    this.LeadTimeDaysHint = global::WinRT.CastExtensions.As<global::SelmeBex.Controls.FieldHintHeader>(target);
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.DependencyObject>(target).SetValue(global::SelmeBex.Controls.FieldHintHeader.HintProperty, global::SelmeBex.Domain.Help.SupplyHints.LeadTimeDays);
                    break;
                case 151: // SafetyStockPercentInput
                    this.SafetyStockPercentInput = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, "ViewModel.SafetyStockPercent", global::Microsoft.UI.Xaml.Data.BindingMode.TwoWay);
                    break;
                case 152: // SafetyStockPercentHint
                    this.SafetyStockPercentHint = global::WinRT.CastExtensions.As<global::SelmeBex.Controls.FieldHintHeader>(target);
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.DependencyObject>(target).SetValue(global::SelmeBex.Controls.FieldHintHeader.HintProperty, global::SelmeBex.Domain.Help.SupplyHints.SafetyStockPercent);
                    break;
                case 153: // FormulaDescriptionText
                    this.FormulaDescriptionText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, "ViewModel.FormulaDescription", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 154: // ProductsTable
                    this.ProductsTable = global::WinRT.CastExtensions.As<global::SelmeBex.Controls.DataTable.DataTableView>(target);
                    this.XBind.Bind(target, global::SelmeBex.Controls.DataTable.DataTableView.SearchTextProperty, "SupplySearchText", global::Microsoft.UI.Xaml.Data.BindingMode.TwoWay);
                    this.XBind.Bind(target, global::SelmeBex.Controls.DataTable.DataTableView.ModelProperty, "ViewModel.ProductTable", global::Microsoft.UI.Xaml.Data.BindingMode.OneTime);
                    this.XBind.Bind(target, global::SelmeBex.Controls.DataTable.DataTableView.IsBusyProperty, "ViewModel.IsBusy", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    this.XBind.Bind(target, global::SelmeBex.Controls.DataTable.DataTableView.EmptyStateTitleProperty, "ViewModel.EmptyStateTitle", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    this.XBind.Bind(target, global::SelmeBex.Controls.DataTable.DataTableView.EmptyStateDescriptionProperty, "ViewModel.EmptyStateDescription", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    this.XBind.Bind(target, global::SelmeBex.Controls.DataTable.DataTableView.BusyMessageProperty, "ViewModel.BusyMessage", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 76:
                    global::WinRT.CastExtensions.As<global::SelmeBex.Controls.InteractiveCellPanel>(target).Tapped += this.ProductTitleCell_Tapped;
                    break;
                case 79:
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.ProductSizesButton_Click;
                    break;
                case 157: // IncludeFulfillmentCheckBox
                    this.IncludeFulfillmentCheckBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.CheckBox.IsCheckedProperty, "ViewModel.IncludeFulfillment", global::Microsoft.UI.Xaml.Data.BindingMode.TwoWay);
                    break;
                case 158: // IncludeBuyerCheckBox
                    this.IncludeBuyerCheckBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.CheckBox.IsCheckedProperty, "ViewModel.IncludeBuyer", global::Microsoft.UI.Xaml.Data.BindingMode.TwoWay);
                    break;
                case 159: // CustomSheetsList
                    this.CustomSheetsList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>(target);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.ItemsControl.ItemsSourceProperty, "ViewModel.CustomSheets", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 160:
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.DependencyObject>(target).SetValue(global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, global::SelmeBex.Domain.Help.SupplyHints.ExportTitle);
                    break;
                case 161:
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.DependencyObject>(target).SetValue(global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, global::SelmeBex.Domain.Help.SupplyHints.ExportSelection);
                    break;
                case 162:
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.DependencyObject>(target).SetValue(global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, global::SelmeBex.Domain.Help.SupplyHints.ExportFilterTitle);
                    break;
                case 163:
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.DependencyObject>(target).SetValue(global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, global::SelmeBex.Domain.Help.SupplyHints.ExportFilter);
                    break;
                case 164: // CreateBlockMessageText
                    this.CreateBlockMessageText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, "ViewModel.CreateBlockMessage", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.TextBlock.VisibilityProperty, "ViewModel.HasCreateBlockMessage", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay, "BooleanVisibilityConverter");
                    break;
                case 165: // BulkQuantityButton
                    this.BulkQuantityButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.BulkQuantityButton_Click;
                    break;
                case 166: // OpenReferencesButton
                    this.OpenReferencesButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.OpenReferencesButton_Click;
                    break;
                case 167:
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.Button.IsEnabledProperty, "ViewModel.CanCreate", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 168: // SupplySheetFlyout
                    this.SupplySheetFlyout = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Flyout>(target);
                    break;
                case 169: // ConfirmCreateWorkbookButton
                    this.ConfirmCreateWorkbookButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    break;
                case 170:
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.DependencyObject>(target).SetValue(global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, global::SelmeBex.Domain.Help.SupplyHints.SectionTitle);
                    break;
                case 171:
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.DependencyObject>(target).SetValue(global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, global::SelmeBex.Domain.Help.SupplyHints.SectionOverview);
                    break;
                case 172: // SupplyReferenceHost
                    this.SupplyReferenceHost = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentControl>(target);
                    break;
                case 173: // BulkQuantityDialog
                    this.BulkQuantityDialog = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentDialog>(target);
                    break;
                case 174: // BulkQuantityIncrease
                    this.BulkQuantityIncrease = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                    break;
                case 175: // BulkQuantityDecrease
                    this.BulkQuantityDecrease = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                    break;
                case 176: // BulkQuantityAmountMode
                    this.BulkQuantityAmountMode = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                    break;
                case 177: // BulkQuantityPercentMode
                    this.BulkQuantityPercentMode = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                    break;
                case 178: // BulkQuantityValueLabel
                    this.BulkQuantityValueLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 179: // BulkQuantityValueBox
                    this.BulkQuantityValueBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                    break;
                case 180: // BulkQuantityValueSuffix
                    this.BulkQuantityValueSuffix = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 181: // BulkQuantityHint
                    this.BulkQuantityHint = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 182: // BulkQuantityApplyingBanner
                    this.BulkQuantityApplyingBanner = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                    break;
                case 183: // BulkQuantityApplyingRing
                    this.BulkQuantityApplyingRing = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                    break;
                case 184: // BulkQuantityPreviewText
                    this.BulkQuantityPreviewText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// GetBindingConnector(int connectionId, object target)
        /// </summary>
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            // Asked for every connected element; SupplySheetFlyout (168) is no FrameworkElement.
            var element = target as global::Microsoft.UI.Xaml.FrameworkElement;
            switch (connectionId)
            {
                case 70: // supply_sales
                    {
                        var bindings = new SupplyExcelPage_obj70_Bindings();
                        element.DataContextChanged += bindings.DataContextChangedHandler;
                        global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element, bindings);
                        return bindings;
                    }
                case 73: // supply_recommendation
                    {
                        var bindings = new SupplyExcelPage_obj73_Bindings();
                        element.DataContextChanged += bindings.DataContextChangedHandler;
                        global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element, bindings);
                        return bindings;
                    }
                case 76: // supply_product
                    {
                        var bindings = new SupplyExcelPage_obj76_Bindings();
                        bindings.SetConverterLookupRoot(this);
                        element.DataContextChanged += bindings.DataContextChangedHandler;
                        global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element, bindings);
                        return bindings;
                    }
                case 85: // supply_select
                    {
                        var bindings = new SupplyExcelPage_obj85_Bindings();
                        element.DataContextChanged += bindings.DataContextChangedHandler;
                        global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element, bindings);
                        return bindings;
                    }
                case 116: // store filter item
                    {
                        var bindings = new SupplyExcelPage_obj116_Bindings();
                        element.DataContextChanged += bindings.DataContextChangedHandler;
                        global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element, bindings);
                        return bindings;
                    }
                case 136: // custom sheet item
                    {
                        var bindings = new SupplyExcelPage_obj136_Bindings();
                        element.DataContextChanged += bindings.DataContextChangedHandler;
                        global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element, bindings);
                        return bindings;
                    }
                default:
                    return null;
            }
        }

        private const string CellTemplateNamespaces =
            "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";

        // Cell with the number of days the current stock lasts.
        private static DataTemplate CreateDaysOfStockCellTemplate()
        {
            return LoadCellTemplate(
                "<Grid Width=\"{Binding Width}\">" +
                "<TextBlock Text=\"{Binding Row.DaysOfStockText}\"/>" +
                "</Grid>");
        }

        // Cell with the quantity in stock.
        private static DataTemplate CreateStockQuantityCellTemplate()
        {
            return LoadCellTemplate(
                "<Grid Width=\"{Binding Width}\">" +
                "<TextBlock Text=\"{Binding Row.StockQuantity, Mode=OneTime}\"/>" +
                "</Grid>");
        }

        // Cell with the buyout rate and its hint as a tooltip.
        private static DataTemplate CreateBuyoutRateCellTemplate()
        {
            return LoadCellTemplate(
                "<Grid Width=\"{Binding Width}\">" +
                "<TextBlock Text=\"{Binding Row.BuyoutRateText}\" " +
                "ToolTipService.ToolTip=\"{Binding Row.BuyoutHintText}\"/>" +
                "</Grid>");
        }

        private static DataTemplate CreateTextCellTemplate()
        {
            return LoadCellTemplate(
                "<Grid>" +
                "<TextBlock/>" +
                "</Grid>");
        }

        private static DataTemplate LoadCellTemplate(string content)
        {
            return (DataTemplate)XamlReader.Load(
                "<DataTemplate " + CellTemplateNamespaces + ">" + content + "</DataTemplate>");
        }
    }
}
