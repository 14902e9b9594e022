#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace SelmeBex.Pages
{
    public sealed partial class PricePromotionPage : global::Microsoft.UI.Xaml.Controls.Page, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {


        private partial class PricePromotionPage_obj60_Bindings: global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, IPricePromotionPage_Bindings
        {
            private void Update_(global::SelmeBex.ViewModels.WbSearchProductOption obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_(obj);
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        this.Update_IsSelected(obj.IsSelected, phase);

                    }
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        this.Update_IsWildberries(obj.IsWildberries, phase);
                        this.Update_IsOzon(obj.IsOzon, phase);
                        this.Update_StoreDisplayName(obj.StoreDisplayName, phase);
                        this.Update_HasSizes(obj.HasSizes, phase);
                        this.Update_SizesText(obj.SizesText, phase);
                        this.Update_Name(obj.Name, phase);
                        this.Update_IdentityText(obj.IdentityText, phase);
                        this.Update_ImageDisplayUrl(obj.ImageDisplayUrl, phase);
                    }
                }
            }
            private void Update_IsSelected(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    this.Update_IsSelected_Cast_IsSelected_To_Visibility((obj) ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);

                }
            }
            private void Update_IsSelected_Cast_IsSelected_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj61, obj);
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj62, obj);
                }
            }
            private void Update_IsWildberries(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    this.Update_IsWildberries_Cast_IsWildberries_To_Visibility((obj) ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);

                }
            }
            private void Update_IsWildberries_Cast_IsWildberries_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj63, obj);
                }
            }
            private void Update_IsOzon(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    this.Update_IsOzon_Cast_IsOzon_To_Visibility((obj) ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);

                }
            }
            private void Update_IsOzon_Cast_IsOzon_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj64, obj);
                }
            }
            private void Update_StoreDisplayName(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj65, obj, null);
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj65, obj, null);
                }
            }
            private void Update_HasSizes(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    this.Update_HasSizes_Cast_HasSizes_To_Visibility((obj) ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);

                }
            }
            private void Update_HasSizes_Cast_HasSizes_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj66, obj);
                }
            }
            private void Update_SizesText(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj67, obj, null);
                }
            }
            private void Update_Name(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj68, obj, null);
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj68, obj, null);
                }
            }
            private void Update_IdentityText(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj69, obj, null);
                }
            }
            private void Update_ImageDisplayUrl(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Image_Source(this.obj70, (global::Microsoft.UI.Xaml.Media.ImageSource) global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.ImageSource), obj), null);
                }
            }
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private class PricePromotionPage_obj60_BindingsTracking
            {
                global::System.WeakReference<PricePromotionPage_obj60_Bindings> weakRefToBindingObj; 

                public PricePromotionPage_obj60_BindingsTracking(PricePromotionPage_obj60_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<PricePromotionPage_obj60_Bindings>(obj);
                }

                public PricePromotionPage_obj60_Bindings TryGetBindingObject()
                {
                    PricePromotionPage_obj60_Bindings bindingObject = null;
                    if (weakRefToBindingObj != null)
                    {
                        weakRefToBindingObj.TryGetTarget(out bindingObject);
                        if (bindingObject == null)
                        {
                            weakRefToBindingObj = null;
                            ReleaseAllListeners();
                        }
                    }
                    return bindingObject;
                }

                public void ReleaseAllListeners()
                {
                    UpdateChildListeners_(null);
                }

                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    var bindingObject = TryGetBindingObject();
                    if (bindingObject != null)
                    {
                        string propName = e.PropertyName;
                        var dataRoot = sender as global::SelmeBex.ViewModels.WbSearchProductOption;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (dataRoot != null)
                            {
                                bindingObject.Update_IsSelected(dataRoot.IsSelected, DATA_CHANGED);
                            }
                        }
                        else if (propName == "IsSelected")
                        {
                            if (dataRoot != null)
                            {
                                bindingObject.Update_IsSelected(dataRoot.IsSelected, DATA_CHANGED);
                            }
                        }
                    }
                }
                public void UpdateChildListeners_(global::SelmeBex.ViewModels.WbSearchProductOption obj)
                {
                    var bindingObject = TryGetBindingObject();
                    if (bindingObject != null)
                    {
                        if (bindingObject.dataRoot != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)bindingObject.dataRoot).PropertyChanged -= PropertyChanged_;
                        }

                        if (obj != null)
                        {
                            bindingObject.dataRoot = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_;
                        }
                    }
                }
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.Markup.IComponentConnector")]
        [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.SelmeBexVtableClasses.SelmeBex_MainWindowWinRTTypeDetails))]
        private partial class PricePromotionPage_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, IPricePromotionPage_Bindings
        {
            private global::Microsoft.UI.Xaml.Controls.ContentDialog obj49;
            private global::Microsoft.UI.Xaml.Controls.ContentDialog obj50;
            private global::Microsoft.UI.Xaml.Controls.TextBox obj51;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj52;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj53;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj54;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj55;
            private global::Microsoft.UI.Xaml.Controls.Image obj56;
            private global::Microsoft.UI.Xaml.Controls.ListView obj57;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj58;
            private global::Microsoft.UI.Xaml.Controls.ComboBox obj71;
            private global::Microsoft.UI.Xaml.Controls.TextBox obj72;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj73;
            private global::SelmeBex.Controls.DataTable.DataTableView obj74;
            private global::Microsoft.UI.Xaml.Controls.ComboBox obj75;
            private global::Microsoft.UI.Xaml.Controls.ComboBox obj76;
            private global::Microsoft.UI.Xaml.Controls.Button obj77;
            private global::Microsoft.UI.Xaml.Controls.Button obj78;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj79;
            private global::Microsoft.UI.Xaml.Controls.ProgressRing obj80;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj81;
            private PricePromotionPage dataRoot;
            private bool initialized; 
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            private PricePromotionPage_obj1_BindingsTracking bindingsTracking;
            public PricePromotionPage_obj1_Bindings()
            {
                this.bindingsTracking = new PricePromotionPage_obj1_BindingsTracking(this);
            }

            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                    case 49:
                        {
                            this.obj49 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentDialog>(target);
                        }
                        break;
                    case 50:
                        {
                            this.obj50 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentDialog>(target);
                        }
                        break;
                    case 51:
                        {
                            this.obj51 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                            this.bindingsTracking.RegisterTwoWayListener_51(this.obj51);
                        }
                        break;
                    case 52:
                        {
                            this.obj52 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        }
                        break;
                    case 53:
                        {
                            this.obj53 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        }
                        break;
                    case 54:
                        {
                            this.obj54 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        }
                        break;
                    case 55:
                        {
                            this.obj55 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        }
                        break;
                    case 56:
                        {
                            this.obj56 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                        }
                        break;
                    case 57:
                        {
                            this.obj57 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                            this.bindingsTracking.RegisterTwoWayListener_57(this.obj57);
                        }
                        break;
                    case 58:
                        {
                            this.obj58 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        }
                        break;
                    case 71:
                        {
                            this.obj71 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                            this.bindingsTracking.RegisterTwoWayListener_71(this.obj71);
                        }
                        break;
                    case 72:
                        {
                            this.obj72 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                            this.bindingsTracking.RegisterTwoWayListener_72(this.obj72);
                        }
                        break;
                    case 73:
                        {
                            this.obj73 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        }
                        break;
                    case 74:
                        {
                            this.obj74 = global::WinRT.CastExtensions.As<global::SelmeBex.Controls.DataTable.DataTableView>(target);
                            this.bindingsTracking.RegisterTwoWayListener_74(this.obj74);
                        }
                        break;
                    case 75:
                        {
                            this.obj75 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                            this.bindingsTracking.RegisterTwoWayListener_75(this.obj75);
                        }
                        break;
                    case 76:
                        {
                            this.obj76 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                            this.bindingsTracking.RegisterTwoWayListener_76(this.obj76);
                        }
                        break;
                    case 77:
                        {
                            this.obj77 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        }
                        break;
                    case 78:
                        {
                            this.obj78 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        }
                        break;
                    case 79:
                        {
                            this.obj79 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        }
                        break;
                    case 80:
                        {
                            this.obj80 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                        }
                        break;
                    case 81:
                        {
                            this.obj81 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        }
                        break;
                    default:
                        break;
                }
            }
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                return returnValue;
            }

            public void Initialize()
            {
                if (!this.initialized)
                {
                    this.Update();
                }
            }
            
            public void Update()
            {
                this.Update_(this.dataRoot, NOT_PHASED);
                this.initialized = true;
            }

            public void StopTracking()
            {
                this.bindingsTracking.ReleaseAllListeners();
                this.initialized = false;
            }

            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            public bool SetDataRoot(object newDataRoot)
            {
                this.bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    this.dataRoot = global::WinRT.CastExtensions.As<global::SelmeBex.Pages.PricePromotionPage>(newDataRoot);
                    return true;
                }
                return false;
            }

            public void Activated(object obj, global::Microsoft.UI.Xaml.WindowActivatedEventArgs data)
            {
                this.Initialize();
            }
            
            public void Loading(global::Microsoft.UI.Xaml.FrameworkElement src, object data)
            {
                this.Initialize();
            }


            private void Update_(global::SelmeBex.Pages.PricePromotionPage obj, int phase)
            {
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        this.Update_ViewModel(obj.ViewModel, phase);

                    }
                }
                this.Update_SelmeBex_Domain_Help_PricesHints_SearchQuery("Слова, которые покупатель набирает в поиске: например, «белые кроссовки». Сбор цен идёт по региону Москва.", phase);
                this.Update_SelmeBex_Domain_Help_PricesHints_Vpn("На время сбора отключайте VPN.", phase);
            }
            private void Update_ViewModel(global::SelmeBex.ViewModels.PriceMonitoringViewModel obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel(obj);
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        this.Update_ViewModel_Editor(obj.Editor, phase);
                        this.Update_ViewModel_IsBusy(obj.IsBusy, phase);

                    }
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        this.Update_ViewModel_Table(obj.Table, phase);

                    }
                    if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        this.Update_ViewModel_SearchText(obj.SearchText, phase);

                    }
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        this.Update_ViewModel_MarketplaceFilters(obj.MarketplaceFilters, phase);

                    }
                    if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        this.Update_ViewModel_SelectedMarketplaceFilter(obj.SelectedMarketplaceFilter, phase);
                        this.Update_ViewModel_StoreFilters(obj.StoreFilters, phase);
                        this.Update_ViewModel_SelectedStoreFilter(obj.SelectedStoreFilter, phase);
                        this.Update_ViewModel_CanStartRefresh(obj.CanStartRefresh, phase);
                        this.Update_ViewModel_CanRun(obj.CanRun, phase);
                        this.Update_ViewModel_RefreshButtonText(obj.RefreshButtonText, phase);
                        this.Update_ViewModel_LastUpdatedText(obj.LastUpdatedText, phase);

                    }
                }
            }
            private void Update_ViewModel_Editor(global::SelmeBex.ViewModels.PriceMonitoringEditor obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_Editor(obj);
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        this.Update_ViewModel_Editor_IsProductSelected(obj.IsProductSelected, phase);
                        this.Update_ViewModel_Editor_CanSubmit(obj.CanSubmit, phase);
                        this.Update_ViewModel_Editor_KeywordPlaceholderText(obj.KeywordPlaceholderText, phase);
                        this.Update_ViewModel_Editor_Keyword(obj.Keyword, phase);
                        this.Update_ViewModel_Editor_SelectedProductName(obj.SelectedProductName, phase);
                        this.Update_ViewModel_Editor_SelectedProductDetailsText(obj.SelectedProductDetailsText, phase);
                        this.Update_ViewModel_Editor_SelectedProductImageUrl(obj.SelectedProductImageUrl, phase);

                    }
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        this.Update_ViewModel_Editor_ProductOptions(obj.ProductOptions, phase);

                    }
                    if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        this.Update_ViewModel_Editor_SelectedProduct(obj.SelectedProduct, phase);
                        this.Update_ViewModel_Editor_ProductListPlaceholderText(obj.ProductListPlaceholderText, phase);
                        this.Update_ViewModel_Editor_IsProductListEmpty(obj.IsProductListEmpty, phase);

                    }
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        this.Update_ViewModel_Editor_StoreOptions(obj.StoreOptions, phase);

                    }
                    if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        this.Update_ViewModel_Editor_SelectedStore(obj.SelectedStore, phase);
                        this.Update_ViewModel_Editor_ProductSearch(obj.ProductSearch, phase);
                        this.Update_ViewModel_Editor_ProductCatalogStatusText(obj.ProductCatalogStatusText, phase);

                    }
                }
            }
            private void Update_ViewModel_Editor_IsProductSelected(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentDialog_IsPrimaryButtonEnabled(this.obj49, obj);
                }
            }
            private void Update_ViewModel_Editor_CanSubmit(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentDialog_IsPrimaryButtonEnabled(this.obj50, obj);
                }
            }
            private void Update_ViewModel_Editor_KeywordPlaceholderText(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBox_PlaceholderText(this.obj51, obj, null);
                }
            }
            private void Update_ViewModel_Editor_Keyword(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBox_Text(this.obj51, obj, null);
                }
            }
            private void Update_SelmeBex_Domain_Help_PricesHints_SearchQuery(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj52, obj, null);
                }
            }
            private void Update_SelmeBex_Domain_Help_PricesHints_Vpn(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj53, obj, null);
                }
            }
            private void Update_ViewModel_Editor_SelectedProductName(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj54, obj, null);
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj54, obj, null);
                }
            }
            private void Update_ViewModel_Editor_SelectedProductDetailsText(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj55, obj, null);
                }
            }
            private void Update_ViewModel_Editor_SelectedProductImageUrl(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Image_Source(this.obj56, (global::Microsoft.UI.Xaml.Media.ImageSource) global::Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(global::Microsoft.UI.Xaml.Media.ImageSource), obj), null);
                }
            }
            private void Update_ViewModel_Editor_ProductOptions(global::System.Collections.ObjectModel.ObservableCollection<global::SelmeBex.ViewModels.WbSearchProductOption> obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj57, obj, null);
                }
            }
            private void Update_ViewModel_Editor_SelectedProduct(global::SelmeBex.ViewModels.WbSearchProductOption obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_Editor_SelectedProduct(obj);
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(this.obj57, obj, null);
                }
            }
            private void Update_ViewModel_Editor_ProductListPlaceholderText(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj58, obj, null);
                }
            }
            private void Update_ViewModel_Editor_IsProductListEmpty(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    this.Update_ViewModel_Editor_IsProductListEmpty_Cast_IsProductListEmpty_To_Visibility((obj) ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed, phase);

                }
            }
            private void Update_ViewModel_Editor_IsProductListEmpty_Cast_IsProductListEmpty_To_Visibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj58, obj);
                }
            }
            private void Update_ViewModel_Editor_StoreOptions(global::System.Collections.ObjectModel.ObservableCollection<global::SelmeBex.ViewModels.WbSearchStoreOption> obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj71, obj, null);
                }
            }
            private void Update_ViewModel_Editor_SelectedStore(global::SelmeBex.ViewModels.WbSearchStoreOption obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(this.obj71, obj, null);
                }
            }
            private void Update_ViewModel_Editor_ProductSearch(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBox_Text(this.obj72, obj, null);
                }
            }
            private void Update_ViewModel_Editor_ProductCatalogStatusText(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj73, obj, null);
                }
            }
            private void Update_ViewModel_IsBusy(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_SelmeBex_Controls_DataTable_DataTableView_IsBusy(this.obj74, obj);
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ProgressRing_IsActive(this.obj80, obj);
                }
            }
            private void Update_ViewModel_Table(global::SelmeBex.ViewModels.DataTable.DataTableModel obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_SelmeBex_Controls_DataTable_DataTableView_Model(this.obj74, obj, null);
                }
            }
            private void Update_ViewModel_SearchText(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_SelmeBex_Controls_DataTable_DataTableView_SearchText(this.obj74, obj, null);
                }
            }
            private void Update_ViewModel_MarketplaceFilters(global::System.Collections.Generic.IReadOnlyList<global::SelmeBex.ViewModels.PriceMonitoringMarketplaceFilterOption> obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj75, obj, null);
                }
            }
            private void Update_ViewModel_SelectedMarketplaceFilter(global::SelmeBex.ViewModels.PriceMonitoringMarketplaceFilterOption obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(this.obj75, obj, null);
                }
            }
            private void Update_ViewModel_StoreFilters(global::System.Collections.ObjectModel.ObservableCollection<global::SelmeBex.ViewModels.MarketplaceStoreFilterOption> obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_ViewModel_StoreFilters(obj);
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj76, obj, null);
                }
            }
            private void Update_ViewModel_SelectedStoreFilter(global::SelmeBex.ViewModels.MarketplaceStoreFilterOption obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_Selector_SelectedItem(this.obj76, obj, null);
                }
            }
            private void Update_ViewModel_CanStartRefresh(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(this.obj77, obj);
                }
            }
            private void Update_ViewModel_CanRun(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(this.obj78, obj);
                }
            }
            private void Update_ViewModel_RefreshButtonText(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj79, obj, null);
                }
            }
            private void Update_ViewModel_LastUpdatedText(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj81, obj, null);
                }
            }
        }
    }
}

#pragma warning restore 108 // new keyword hiding
#pragma warning restore 114 // new keyword hiding
