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
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj82;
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
                    case 82:
                        {
                            this.obj82 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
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
                        this.Update_ViewModel_Status(obj.Status, phase);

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
            private void Update_ViewModel_Status(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    PricePromotionPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj82, obj, null);
                }
            }
        }
    }
}

#pragma warning restore 108 // new keyword hiding
#pragma warning restore 114 // new keyword hiding

namespace SelmeBex.Pages
{
    public sealed partial class PricePromotionPage
    {
        private partial class PricePromotionPage_obj60_Bindings
        {
            private global::SelmeBex.ViewModels.WbSearchProductOption dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            private bool removedDataContextHandler = false;
            private global::System.WeakReference obj60;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj61;
            private global::Microsoft.UI.Xaml.Controls.Border obj62;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj63;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj64;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj65;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj66;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj67;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj68;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj69;
            private global::Microsoft.UI.Xaml.Controls.Image obj70;
            private PricePromotionPage_obj60_BindingsTracking bindingsTracking;

            public PricePromotionPage_obj60_Bindings()
            {
                bindingsTracking = new PricePromotionPage_obj60_BindingsTracking(this);
            }

            public void Connect(int connectionId, object target)
            {
                switch (connectionId)
                {
                    case 60:
                        this.obj60 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target));
                        break;
                    case 61:
                        this.obj61 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                        break;
                    case 62:
                        this.obj62 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 63:
                        this.obj63 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 64:
                        this.obj64 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 65:
                        this.obj65 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 66:
                        this.obj66 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                        break;
                    case 67:
                        this.obj67 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 68:
                        this.obj68 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 69:
                        this.obj69 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 70:
                        this.obj70 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                        break;
                    default:
                        break;
                }
            }

            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                return null;
            }

            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }

            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotImplementedException();
            }

            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }

            public void ResetTemplate()
            {
                Recycle();
            }

            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                if (phase == 0)
                {
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        if (obj60.Target is global::Microsoft.UI.Xaml.Controls.Grid element)
                        {
                            element.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                Update_(global::WinRT.CastExtensions.As<global::SelmeBex.ViewModels.WbSearchProductOption>(item), 1 << phase);
            }

            public void Recycle()
            {
                bindingsTracking.ReleaseAllListeners();
            }

            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }

            public void Update()
            {
                Update_(dataRoot, NOT_PHASED);
                initialized = true;
            }

            public void StopTracking()
            {
                bindingsTracking.ReleaseAllListeners();
                initialized = false;
            }

            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            public bool SetDataRoot(object newDataRoot)
            {
                bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    dataRoot = global::WinRT.CastExtensions.As<global::SelmeBex.ViewModels.WbSearchProductOption>(newDataRoot);
                    return true;
                }
                return false;
            }
        }

        private partial class PricePromotionPage_obj1_Bindings
        {
            private void UpdateTwoWay_51()
            {
                if (initialized && dataRoot.ViewModel?.Editor is { } source)
                {
                    source.Keyword = this.obj51.Text;
                }
            }

            private void UpdateTwoWay_57()
            {
                if (initialized && dataRoot.ViewModel?.Editor is { } source && this.obj57.SelectedItem as global::SelmeBex.ViewModels.WbSearchProductOption is { } value)
                {
                    source.SelectedProduct = value;
                }
            }

            private void UpdateTwoWay_71()
            {
                if (initialized && dataRoot.ViewModel?.Editor is { } source && this.obj71.SelectedItem as global::SelmeBex.ViewModels.WbSearchStoreOption is { } value)
                {
                    source.SelectedStore = value;
                }
            }

            private void UpdateTwoWay_72()
            {
                if (initialized && dataRoot.ViewModel?.Editor is { } source)
                {
                    source.ProductSearch = this.obj72.Text;
                }
            }

            private void UpdateTwoWay_74()
            {
                if (initialized && dataRoot.ViewModel is { } source)
                {
                    source.SearchText = this.obj74.SearchText;
                }
            }

            private void UpdateTwoWay_75()
            {
                if (initialized && dataRoot.ViewModel is { } source && this.obj75.SelectedItem as global::SelmeBex.ViewModels.PriceMonitoringMarketplaceFilterOption is { } value)
                {
                    source.SelectedMarketplaceFilter = value;
                }
            }

            private void UpdateTwoWay_76()
            {
                if (initialized && dataRoot.ViewModel is { } source && this.obj76.SelectedItem as global::SelmeBex.ViewModels.MarketplaceStoreFilterOption is { } value)
                {
                    source.SelectedStoreFilter = value;
                }
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private class PricePromotionPage_obj1_BindingsTracking
            {
                private global::System.WeakReference<PricePromotionPage_obj1_Bindings> weakRefToBindingObj;
                private global::SelmeBex.ViewModels.PriceMonitoringViewModel cache_ViewModel;
                private global::SelmeBex.ViewModels.PriceMonitoringEditor cache_ViewModel_Editor;

                public PricePromotionPage_obj1_BindingsTracking(PricePromotionPage_obj1_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<PricePromotionPage_obj1_Bindings>(obj);
                }

                public PricePromotionPage_obj1_Bindings TryGetBindingObject()
                {
                    PricePromotionPage_obj1_Bindings bindings = null;
                    if (weakRefToBindingObj != null)
                    {
                        weakRefToBindingObj.TryGetTarget(out bindings);
                        if (bindings == null)
                        {
                            weakRefToBindingObj = null;
                            ReleaseAllListeners();
                        }
                    }
                    return bindings;
                }

                public void ReleaseAllListeners()
                {
                    UpdateChildListeners_ViewModel(null);
                    UpdateChildListeners_ViewModel_Editor(null);
                    UpdateChildListeners_ViewModel_Editor_SelectedProduct(null);
                    UpdateChildListeners_ViewModel_StoreFilters(null);
                }

                private global::SelmeBex.ViewModels.WbSearchProductOption cache_ViewModel_Editor_SelectedProduct;

                public void UpdateChildListeners_ViewModel_Editor_SelectedProduct(global::SelmeBex.ViewModels.WbSearchProductOption obj)
                {
                    if (obj != cache_ViewModel_Editor_SelectedProduct)
                    {
                        if (cache_ViewModel_Editor_SelectedProduct != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_ViewModel_Editor_SelectedProduct).PropertyChanged -= PropertyChanged_ViewModel_Editor_SelectedProduct;
                            cache_ViewModel_Editor_SelectedProduct = null;
                        }
                        if (obj != null)
                        {
                            cache_ViewModel_Editor_SelectedProduct = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_ViewModel_Editor_SelectedProduct;
                        }
                    }
                }

                // A change of the whole object pushes it to its target again.
                public void PropertyChanged_ViewModel_Editor_SelectedProduct(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    if (string.IsNullOrEmpty(e.PropertyName) && TryGetBindingObject() is { } bindings && sender is global::SelmeBex.ViewModels.WbSearchProductOption obj)
                    {
                        bindings.Update_ViewModel_Editor_SelectedProduct(obj, DATA_CHANGED);
                    }
                }

                private global::System.Collections.ObjectModel.ObservableCollection<global::SelmeBex.ViewModels.MarketplaceStoreFilterOption> cache_ViewModel_StoreFilters;

                public void UpdateChildListeners_ViewModel_StoreFilters(global::System.Collections.ObjectModel.ObservableCollection<global::SelmeBex.ViewModels.MarketplaceStoreFilterOption> obj)
                {
                    if (obj != cache_ViewModel_StoreFilters)
                    {
                        if (cache_ViewModel_StoreFilters != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_ViewModel_StoreFilters).PropertyChanged -= PropertyChanged_ViewModel_StoreFilters;
                            cache_ViewModel_StoreFilters = null;
                        }
                        if (obj != null)
                        {
                            cache_ViewModel_StoreFilters = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_ViewModel_StoreFilters;
                        }
                    }
                }

                // A change of the whole object pushes it to its target again.
                public void PropertyChanged_ViewModel_StoreFilters(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    if (string.IsNullOrEmpty(e.PropertyName) && TryGetBindingObject() is { } bindings && sender is global::System.Collections.ObjectModel.ObservableCollection<global::SelmeBex.ViewModels.MarketplaceStoreFilterOption> obj)
                    {
                        bindings.Update_ViewModel_StoreFilters(obj, DATA_CHANGED);
                    }
                }

                public void PropertyChanged_ViewModel(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    PricePromotionPage_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null && sender is global::SelmeBex.ViewModels.PriceMonitoringViewModel obj)
                    {
                        if (string.IsNullOrEmpty(e.PropertyName))
                        {
                                bindings.Update_ViewModel_Editor(obj.Editor, DATA_CHANGED);
                                bindings.Update_ViewModel_IsBusy(obj.IsBusy, DATA_CHANGED);
                                bindings.Update_ViewModel_SearchText(obj.SearchText, DATA_CHANGED);
                                bindings.Update_ViewModel_SelectedMarketplaceFilter(obj.SelectedMarketplaceFilter, DATA_CHANGED);
                                bindings.Update_ViewModel_StoreFilters(obj.StoreFilters, DATA_CHANGED);
                                bindings.Update_ViewModel_SelectedStoreFilter(obj.SelectedStoreFilter, DATA_CHANGED);
                                bindings.Update_ViewModel_CanStartRefresh(obj.CanStartRefresh, DATA_CHANGED);
                                bindings.Update_ViewModel_CanRun(obj.CanRun, DATA_CHANGED);
                                bindings.Update_ViewModel_RefreshButtonText(obj.RefreshButtonText, DATA_CHANGED);
                                bindings.Update_ViewModel_LastUpdatedText(obj.LastUpdatedText, DATA_CHANGED);
                                bindings.Update_ViewModel_Status(obj.Status, DATA_CHANGED);
                        }
                        else
                        {
                            switch (e.PropertyName)
                            {
                                case "Editor":
                                    bindings.Update_ViewModel_Editor(obj.Editor, DATA_CHANGED);
                                    break;
                                case "IsBusy":
                                    bindings.Update_ViewModel_IsBusy(obj.IsBusy, DATA_CHANGED);
                                    break;
                                case "SearchText":
                                    bindings.Update_ViewModel_SearchText(obj.SearchText, DATA_CHANGED);
                                    break;
                                case "SelectedMarketplaceFilter":
                                    bindings.Update_ViewModel_SelectedMarketplaceFilter(obj.SelectedMarketplaceFilter, DATA_CHANGED);
                                    break;
                                case "StoreFilters":
                                    bindings.Update_ViewModel_StoreFilters(obj.StoreFilters, DATA_CHANGED);
                                    break;
                                case "SelectedStoreFilter":
                                    bindings.Update_ViewModel_SelectedStoreFilter(obj.SelectedStoreFilter, DATA_CHANGED);
                                    break;
                                case "CanStartRefresh":
                                    bindings.Update_ViewModel_CanStartRefresh(obj.CanStartRefresh, DATA_CHANGED);
                                    break;
                                case "CanRun":
                                    bindings.Update_ViewModel_CanRun(obj.CanRun, DATA_CHANGED);
                                    break;
                                case "RefreshButtonText":
                                    bindings.Update_ViewModel_RefreshButtonText(obj.RefreshButtonText, DATA_CHANGED);
                                    break;
                                case "LastUpdatedText":
                                    bindings.Update_ViewModel_LastUpdatedText(obj.LastUpdatedText, DATA_CHANGED);
                                    break;
                                case "Status":
                                    bindings.Update_ViewModel_Status(obj.Status, DATA_CHANGED);
                                    break;
                            }
                        }
                    }
                }

                public void UpdateChildListeners_ViewModel(global::SelmeBex.ViewModels.PriceMonitoringViewModel obj)
                {
                    if (obj != cache_ViewModel)
                    {
                        if (cache_ViewModel != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_ViewModel).PropertyChanged -= PropertyChanged_ViewModel;
                            cache_ViewModel = null;
                        }
                        if (obj != null)
                        {
                            cache_ViewModel = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_ViewModel;
                        }
                    }
                }

                public void PropertyChanged_ViewModel_Editor(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    PricePromotionPage_obj1_Bindings bindings = TryGetBindingObject();
                    if (bindings != null && sender is global::SelmeBex.ViewModels.PriceMonitoringEditor obj)
                    {
                        if (string.IsNullOrEmpty(e.PropertyName))
                        {
                                bindings.Update_ViewModel_Editor_IsProductSelected(obj.IsProductSelected, DATA_CHANGED);
                                bindings.Update_ViewModel_Editor_CanSubmit(obj.CanSubmit, DATA_CHANGED);
                                bindings.Update_ViewModel_Editor_KeywordPlaceholderText(obj.KeywordPlaceholderText, DATA_CHANGED);
                                bindings.Update_ViewModel_Editor_Keyword(obj.Keyword, DATA_CHANGED);
                                bindings.Update_ViewModel_Editor_SelectedProductName(obj.SelectedProductName, DATA_CHANGED);
                                bindings.Update_ViewModel_Editor_SelectedProductDetailsText(obj.SelectedProductDetailsText, DATA_CHANGED);
                                bindings.Update_ViewModel_Editor_SelectedProductImageUrl(obj.SelectedProductImageUrl, DATA_CHANGED);
                                bindings.Update_ViewModel_Editor_SelectedProduct(obj.SelectedProduct, DATA_CHANGED);
                                bindings.Update_ViewModel_Editor_ProductListPlaceholderText(obj.ProductListPlaceholderText, DATA_CHANGED);
                                bindings.Update_ViewModel_Editor_IsProductListEmpty(obj.IsProductListEmpty, DATA_CHANGED);
                                bindings.Update_ViewModel_Editor_SelectedStore(obj.SelectedStore, DATA_CHANGED);
                                bindings.Update_ViewModel_Editor_ProductSearch(obj.ProductSearch, DATA_CHANGED);
                                bindings.Update_ViewModel_Editor_ProductCatalogStatusText(obj.ProductCatalogStatusText, DATA_CHANGED);
                        }
                        else
                        {
                            switch (e.PropertyName)
                            {
                                case "IsProductSelected":
                                    bindings.Update_ViewModel_Editor_IsProductSelected(obj.IsProductSelected, DATA_CHANGED);
                                    break;
                                case "CanSubmit":
                                    bindings.Update_ViewModel_Editor_CanSubmit(obj.CanSubmit, DATA_CHANGED);
                                    break;
                                case "KeywordPlaceholderText":
                                    bindings.Update_ViewModel_Editor_KeywordPlaceholderText(obj.KeywordPlaceholderText, DATA_CHANGED);
                                    break;
                                case "Keyword":
                                    bindings.Update_ViewModel_Editor_Keyword(obj.Keyword, DATA_CHANGED);
                                    break;
                                case "SelectedProductName":
                                    bindings.Update_ViewModel_Editor_SelectedProductName(obj.SelectedProductName, DATA_CHANGED);
                                    break;
                                case "SelectedProductDetailsText":
                                    bindings.Update_ViewModel_Editor_SelectedProductDetailsText(obj.SelectedProductDetailsText, DATA_CHANGED);
                                    break;
                                case "SelectedProductImageUrl":
                                    bindings.Update_ViewModel_Editor_SelectedProductImageUrl(obj.SelectedProductImageUrl, DATA_CHANGED);
                                    break;
                                case "SelectedProduct":
                                    bindings.Update_ViewModel_Editor_SelectedProduct(obj.SelectedProduct, DATA_CHANGED);
                                    break;
                                case "ProductListPlaceholderText":
                                    bindings.Update_ViewModel_Editor_ProductListPlaceholderText(obj.ProductListPlaceholderText, DATA_CHANGED);
                                    break;
                                case "IsProductListEmpty":
                                    bindings.Update_ViewModel_Editor_IsProductListEmpty(obj.IsProductListEmpty, DATA_CHANGED);
                                    break;
                                case "SelectedStore":
                                    bindings.Update_ViewModel_Editor_SelectedStore(obj.SelectedStore, DATA_CHANGED);
                                    break;
                                case "ProductSearch":
                                    bindings.Update_ViewModel_Editor_ProductSearch(obj.ProductSearch, DATA_CHANGED);
                                    break;
                                case "ProductCatalogStatusText":
                                    bindings.Update_ViewModel_Editor_ProductCatalogStatusText(obj.ProductCatalogStatusText, DATA_CHANGED);
                                    break;
                            }
                        }
                    }
                }

                public void UpdateChildListeners_ViewModel_Editor(global::SelmeBex.ViewModels.PriceMonitoringEditor obj)
                {
                    if (obj != cache_ViewModel_Editor)
                    {
                        if (cache_ViewModel_Editor != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_ViewModel_Editor).PropertyChanged -= PropertyChanged_ViewModel_Editor;
                            cache_ViewModel_Editor = null;
                        }
                        if (obj != null)
                        {
                            cache_ViewModel_Editor = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_ViewModel_Editor;
                        }
                    }
                }

                public void RegisterTwoWayListener_51(global::Microsoft.UI.Xaml.Controls.TextBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.TextBox.TextProperty, (sender, prop) => TryGetBindingObject()?.UpdateTwoWay_51());
                }
                public void RegisterTwoWayListener_57(global::Microsoft.UI.Xaml.Controls.ListView sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedItemProperty, (sender, prop) => TryGetBindingObject()?.UpdateTwoWay_57());
                }
                public void RegisterTwoWayListener_71(global::Microsoft.UI.Xaml.Controls.ComboBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedItemProperty, (sender, prop) => TryGetBindingObject()?.UpdateTwoWay_71());
                }
                public void RegisterTwoWayListener_72(global::Microsoft.UI.Xaml.Controls.TextBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.TextBox.TextProperty, (sender, prop) => TryGetBindingObject()?.UpdateTwoWay_72());
                }
                public void RegisterTwoWayListener_74(global::SelmeBex.Controls.DataTable.DataTableView sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::SelmeBex.Controls.DataTable.DataTableView.SearchTextProperty, (sender, prop) => TryGetBindingObject()?.UpdateTwoWay_74());
                }
                public void RegisterTwoWayListener_75(global::Microsoft.UI.Xaml.Controls.ComboBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedItemProperty, (sender, prop) => TryGetBindingObject()?.UpdateTwoWay_75());
                }
                public void RegisterTwoWayListener_76(global::Microsoft.UI.Xaml.Controls.ComboBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedItemProperty, (sender, prop) => TryGetBindingObject()?.UpdateTwoWay_76());
                }
            }
        }
    }
}

namespace SelmeBex.Pages
{
    public sealed partial class PricePromotionPage
    {
        // Ids 1-82 belong to the compiled bindings of PricePromotionPage.xaml (obj1: the page,
        // obj60: the product option template). Its named elements and events are bound ones too, so
        // they keep those ids.
        private interface IPricePromotionPage_Bindings
        {
            void Initialize();
            void Update();
            void StopTracking();
            void DisconnectUnloadedObject(int connectionId);
        }

        private abstract class XamlBindingSetters : global::SelmeBex.Controls.CompiledBindingSetters
        {
        }

        private IPricePromotionPage_Bindings Bindings;

        private global::SelmeBex.Controls.DataTable.DataTableView PriceTable;
        private global::Microsoft.UI.Xaml.Controls.ContentDialog AddPriceTargetDialog;
        private global::Microsoft.UI.Xaml.Controls.ContentDialog AddPriceKeywordDialog;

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
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///Pages/PricePromotionPage.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
        }

        /// <summary>
        /// Connect()
        /// </summary>
        public void Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 78:
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.OnAddButtonClick;
                    break;
                case 77:
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.OnRefreshButtonClick;
                    break;
                case 74: // PriceTable
                    this.PriceTable = global::WinRT.CastExtensions.As<global::SelmeBex.Controls.DataTable.DataTableView>(target);
                    break;
                case 49: // AddPriceTargetDialog
                    this.AddPriceTargetDialog = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentDialog>(target);
                    break;
                case 50: // AddPriceKeywordDialog
                    this.AddPriceKeywordDialog = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentDialog>(target);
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
            var element = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.FrameworkElement>(target);
            switch (connectionId)
            {
                case 1: // PricePromotionPage
                    {
                        var bindings = new PricePromotionPage_obj1_Bindings();
                        bindings.SetDataRoot(this);
                        this.Bindings = bindings;
                        element.Loading += bindings.Loading;
                        return bindings;
                    }
                case 60: // product option template of AddPriceTargetDialog
                    {
                        var bindings = new PricePromotionPage_obj60_Bindings();
                        element.DataContextChanged += bindings.DataContextChangedHandler;
                        global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element, bindings);
                        return bindings;
                    }
                default:
                    return null;
            }
        }
    }
}
