#pragma warning disable 1591

namespace SelmeBex.Pages
{
    /// <summary>
    /// CostsEditorView
    /// </summary>
    public sealed partial class CostsEditorView : global::Microsoft.UI.Xaml.Controls.UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private partial class CostsEditorView_obj82_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            global::SelmeBex.Pages.CostsEditorView.ICostsEditorView_Bindings
        {
            /// <summary>
            /// Callback handler for DataContext changes.
            /// </summary>
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args) 
            {
                if (SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }

            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args) 
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)(args.Phase), out nextPhase);
                return nextPhase;
            }

            public void ResetTemplate() 
            {
                Recycle();
            }

            /// <summary>
            /// Processes the bindings for containers as part of a recycling scenario. Make sure
            /// to call this function on newly created containers so they can participate correctly
            /// in bindings recycling.
            /// </summary>
            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                if (phase == 0)
                {
                    nextPhase = -1;
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        var element = this.obj82.Target as global::Microsoft.UI.Xaml.Controls.Grid;
                        if (element != null)
                        {
                            element.DataContextChanged -= this.DataContextChangedHandler;
                        }
                    }

                    this.initialized = true;
                }
                // Update bindings...
                Update_(global::WinRT.CastExtensions.As<global::SelmeBex.ViewModels.DataTable.CostsTableCell>(item), (1 << (int)phase));
            }

            public void Recycle()
            {
                bindingsTracking.ReleaseAllListeners();
                
                
            }

            /// <summary>
            /// Initializes the component.
            /// </summary>
            public void Initialize()
            {
                if (initialized == false)
                {
                    Update();
                }
            }

            /// <summary>
            /// Updates the bindings.
            /// </summary>
            public void Update()
            {
                this.Update_(this.dataRoot, NOT_PHASED);
                this.initialized = true;
            }

            public void StopTracking()
            {
                bindingsTracking.ReleaseAllListeners();
            this.initialized = false;
            }

            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            /// <summary>
            /// Sets the data root of the bindings.
            /// All the bindings will try to target the properties
            /// from the updated data root. Returns true if root
            /// is of the correct type, false if not.
            /// </summary>
            public bool SetDataRoot(object newDataRoot)
            {
                bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    this.dataRoot = global::WinRT.CastExtensions.As<global::SelmeBex.ViewModels.DataTable.CostsTableCell>(newDataRoot);
                    return true;
                }
                return false;
            }


            // Update methods for each path node used in binding steps.
            private void Update_(global::SelmeBex.ViewModels.DataTable.CostsTableCell obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_(obj);
                if (obj != null)
                {
                    if((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_Width(obj.Width, phase);
                        Update_Product(obj.Product, phase);
                    }
                }
            }
            private void Update_Width(double obj, int phase)
            {
                if((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    if(this.obj82.Target as global::Microsoft.UI.Xaml.Controls.Grid != null)
                    {
                        global::SelmeBex.Pages.CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj82.Target as global::Microsoft.UI.Xaml.Controls.Grid, obj);
                    }
                }
            }
            private void Update_Product(global::SelmeBex.ViewModels.UnitCostProductRow obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_Product(obj);
                if (obj != null)
                {
                    if((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_Product_UnitCostPlaceholder(obj.UnitCostPlaceholder, phase);
                        Update_Product_UnitCostTooltip(obj.UnitCostTooltip, phase);
                        Update_Product_DisplayUnitCost(obj.DisplayUnitCost, phase);
                    }
                }
            }
            private void Update_Product_UnitCostPlaceholder(string obj, int phase)
            {
                if((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::SelmeBex.Pages.CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_NumberBox_PlaceholderText(this.obj83, obj, null);
                }
            }
            private void Update_Product_UnitCostTooltip(string obj, int phase)
            {
                if((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::SelmeBex.Pages.CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj83, obj, null);
                }
            }
            private void Update_Product_DisplayUnitCost(double obj, int phase)
            {
                if((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::SelmeBex.Pages.CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_NumberBox_Value(this.obj83, obj);
                }
            }

            // Update methods for each path node used in two-way binding steps.
            private void UpdateTwoWay_83_Value()
            {
                if (this.initialized)
                {
                    if (this.dataRoot != null)
                    {
                        if (this.dataRoot.Product != null)
                        {
                            this.dataRoot.Product.DisplayUnitCost = this.obj83.Value;
                        }
                    }
                }
            }

            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCode]
            private class CostsEditorView_obj82_BindingsTracking
            {
                private global::System.WeakReference<CostsEditorView.CostsEditorView_obj82_Bindings> weakRefToBindingObj;

                public CostsEditorView_obj82_BindingsTracking(global::SelmeBex.Pages.CostsEditorView.CostsEditorView_obj82_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<CostsEditorView.CostsEditorView_obj82_Bindings>(obj);
                }

                public global::SelmeBex.Pages.CostsEditorView.CostsEditorView_obj82_Bindings TryGetBindingObject()
                {
                    global::SelmeBex.Pages.CostsEditorView.CostsEditorView_obj82_Bindings bindingObj = null;
                    if (weakRefToBindingObj != null)
                    {
                        weakRefToBindingObj.TryGetTarget(out bindingObj);
                        if (bindingObj == null)
                        {
                            weakRefToBindingObj = null;
                            ReleaseAllListeners();
                        }
                    }
                    return bindingObj;
                }

                public void ReleaseAllListeners()
                {
                    UpdateChildListeners_(null);

                    UpdateChildListeners_Product(null);
                }

                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    global::SelmeBex.Pages.CostsEditorView.CostsEditorView_obj82_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        string propName = e.PropertyName;
                        global::SelmeBex.ViewModels.DataTable.CostsTableCell obj = sender as global::SelmeBex.ViewModels.DataTable.CostsTableCell;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (obj != null)
                            {
                                bindingObj.Update_Width(obj.Width, DATA_CHANGED);
                                bindingObj.Update_Product(obj.Product, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch(propName)
                            {
                                case "Width":
                                {
                                    if (obj != null)
                                    {
                                        bindingObj.Update_Width(obj.Width, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "Product":
                                {
                                    if (obj != null)
                                    {
                                        bindingObj.Update_Product(obj.Product, DATA_CHANGED);
                                    }
                                    break;
                                }
                            }
                        }
                    }    
                }

                public void UpdateChildListeners_(global::SelmeBex.ViewModels.DataTable.CostsTableCell obj)
                {
                    global::SelmeBex.Pages.CostsEditorView.CostsEditorView_obj82_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        if (bindingObj.dataRoot != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)bindingObj.dataRoot).PropertyChanged -= PropertyChanged_;
                        }
                        if (obj != null)
                        {
                            bindingObj.dataRoot = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_;
                        }
                    }            
                }

                global::SelmeBex.ViewModels.UnitCostProductRow cache_Product = null;

                public void PropertyChanged_Product(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    global::SelmeBex.Pages.CostsEditorView.CostsEditorView_obj82_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        string propName = e.PropertyName;
                        global::SelmeBex.ViewModels.UnitCostProductRow obj = sender as global::SelmeBex.ViewModels.UnitCostProductRow;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (obj != null)
                            {
                                bindingObj.Update_Product_UnitCostPlaceholder(obj.UnitCostPlaceholder, DATA_CHANGED);
                                bindingObj.Update_Product_UnitCostTooltip(obj.UnitCostTooltip, DATA_CHANGED);
                                bindingObj.Update_Product_DisplayUnitCost(obj.DisplayUnitCost, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch(propName)
                            {
                                case "UnitCostPlaceholder":
                                {
                                    if (obj != null)
                                    {
                                        bindingObj.Update_Product_UnitCostPlaceholder(obj.UnitCostPlaceholder, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "UnitCostTooltip":
                                {
                                    if (obj != null)
                                    {
                                        bindingObj.Update_Product_UnitCostTooltip(obj.UnitCostTooltip, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "DisplayUnitCost":
                                {
                                    if (obj != null)
                                    {
                                        bindingObj.Update_Product_DisplayUnitCost(obj.DisplayUnitCost, DATA_CHANGED);
                                    }
                                    break;
                                }
                            }
                        }
                    }    
                }

                public void UpdateChildListeners_Product(global::SelmeBex.ViewModels.UnitCostProductRow obj)
                {
                    if (obj != cache_Product)
                    {
                        if (cache_Product != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_Product).PropertyChanged -= PropertyChanged_Product;
                            cache_Product = null;
                        }
                        if (obj != null)
                        {
                            cache_Product = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_Product;
                        }
                    }
                }

                public void RegisterTwoWayListener_83(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, (sender, prop) =>
                    {
                        var bindingObj = TryGetBindingObject();
                        if (bindingObj != null)
                        {
                            bindingObj.UpdateTwoWay_83_Value();
                        }
                    });
                }
            }
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IDataTemplateExtension")]
        [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.SelmeBexVtableClasses.SelmeBex_Pages_PricePromotionPage_PricePromotionPage_obj29_BindingsWinRTTypeDetails))]
        private partial class CostsEditorView_obj85_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            global::SelmeBex.Pages.CostsEditorView.ICostsEditorView_Bindings
        {
            private global::SelmeBex.ViewModels.DataTable.CostsTableCell dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = 1 << 31;
            private const int DATA_CHANGED = 1 << 30;


            private global::System.WeakReference<global::Microsoft.UI.Xaml.FrameworkElement> converterLookupRoot;


            private global::Microsoft.UI.Xaml.ResourceDictionary localResources;

            private bool removedDataContextHandler = false;

            /// <summary>
            /// obj85 element
            /// </summary>
            private global::System.WeakReference obj85;


            /// <summary>
            /// obj86 element
            /// </summary>
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj86;


            /// <summary>
            /// obj87 element
            /// </summary>
            private global::Microsoft.UI.Xaml.Controls.Button obj87;


            /// <summary>
            /// obj88 element
            /// </summary>
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj88;


            /// <summary>
            /// obj89 element
            /// </summary>
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj89;


            /// <summary>
            /// obj90 element
            /// </summary>
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj90;


            /// <summary>
            /// obj91 element
            /// </summary>
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj91;


            /// <summary>
            /// obj92 element
            /// </summary>
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj92;


            /// <summary>
            /// obj93 element
            /// </summary>
            private global::Microsoft.UI.Xaml.Controls.Border obj93;


            /// <summary>
            /// obj94 element
            /// </summary>
            private global::Microsoft.UI.Xaml.Controls.Border obj94;


            /// <summary>
            /// obj95 element
            /// </summary>
            private global::Microsoft.UI.Xaml.Controls.Image obj95;


            /// <summary>
            /// obj96 element
            /// </summary>
            private global::Microsoft.UI.Xaml.Controls.Image obj96;

            private global::SelmeBex.Pages.CostsEditorView.CostsEditorView_obj85_Bindings.CostsEditorView_obj85_BindingsTracking bindingsTracking;

            public CostsEditorView_obj85_Bindings()
            {
                bindingsTracking = new global::SelmeBex.Pages.CostsEditorView.CostsEditorView_obj85_Bindings.CostsEditorView_obj85_BindingsTracking(this);
            }
            // IComponentConnector

            public void Connect(int connectionId, global::System.Object target)
            {
                switch(connectionId)
                {
                    case 85:
                        this.obj85 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::SelmeBex.Controls.InteractiveCellPanel>(target));
                        break;
                    case 86:
                        this.obj86 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                        break;
                    case 87:
                        this.obj87 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                        break;
                    case 88:
                        this.obj88 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                        break;
                    case 89:
                        this.obj89 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 90:
                        this.obj90 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 91:
                        this.obj91 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 92:
                        this.obj92 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 93:
                        this.obj93 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 94:
                        this.obj94 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 95:
                        this.obj95 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                        break;
                    case 96:
                        this.obj96 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                        break;
                     default:
                        break;
                }
            }

            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCode]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                return returnValue;
            }

            /// <summary>
            /// Callback handler for DataContext changes.
            /// </summary>
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args) 
            {
                if (SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }

            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args) 
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)(args.Phase), out nextPhase);
                return nextPhase;
            }

            public void ResetTemplate() 
            {
                Recycle();
            }

            /// <summary>
            /// Processes the bindings for containers as part of a recycling scenario. Make sure
            /// to call this function on newly created containers so they can participate correctly
            /// in bindings recycling.
            /// </summary>
            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                if (phase == 0)
                {
                    nextPhase = -1;
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        var element = this.obj85.Target as global::SelmeBex.Controls.InteractiveCellPanel;
                        if (element != null)
                        {
                            element.DataContextChanged -= this.DataContextChangedHandler;
                        }
                    }

                    this.initialized = true;
                }
                // Update bindings...
                Update_(global::WinRT.CastExtensions.As<global::SelmeBex.ViewModels.DataTable.CostsTableCell>(item), (1 << (int)phase));
            }

            public void Recycle()
            {
                bindingsTracking.ReleaseAllListeners();
                
            }

            /// <summary>
            /// Initializes the component.
            /// </summary>
            public void Initialize()
            {
                if (initialized == false)
                {
                    Update();
                }
            }

            /// <summary>
            /// Updates the bindings.
            /// </summary>
            public void Update()
            {
                this.Update_(this.dataRoot, NOT_PHASED);
                this.initialized = true;
            }

            public void StopTracking()
            {
                bindingsTracking.ReleaseAllListeners();
            this.initialized = false;
            }

            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            /// <summary>
            /// Sets the data root of the bindings.
            /// All the bindings will try to target the properties
            /// from the updated data root. Returns true if root
            /// is of the correct type, false if not.
            /// </summary>
            public bool SetDataRoot(object newDataRoot)
            {
                bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    this.dataRoot = global::WinRT.CastExtensions.As<global::SelmeBex.ViewModels.DataTable.CostsTableCell>(newDataRoot);
                    return true;
                }
                return false;
            }

            public void SetConverterLookupRoot(global::Microsoft.UI.Xaml.FrameworkElement rootElement)
            {
                this.converterLookupRoot = new global::System.WeakReference<global::Microsoft.UI.Xaml.FrameworkElement>(rootElement);
            }


            public global::Microsoft.UI.Xaml.Data.IValueConverter LookupConverter(string key)
            {
                if (this.localResources == null)
                {
                    global::Microsoft.UI.Xaml.FrameworkElement __rootElement;
                    this.converterLookupRoot.TryGetTarget(out __rootElement);
                    this.localResources = __rootElement.Resources;
                    this.converterLookupRoot = null;
                }
                if (this.localResources.ContainsKey(key))
                {
                    return (global::Microsoft.UI.Xaml.Data.IValueConverter)this.localResources[key];
                }
                return (global::Microsoft.UI.Xaml.Data.IValueConverter)global::Microsoft.UI.Xaml.Application.Current.Resources[key];
            }



            // Update methods for each path node used in binding steps.
            private void Update_(global::SelmeBex.ViewModels.DataTable.CostsTableCell obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_(obj);
                if (obj != null)
                {
                    if((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_Width(obj.Width, phase);
                        Update_Product(obj.Product, phase);
                    }
                }
            }
            private void Update_Width(double obj, int phase)
            {
                if((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    if(this.obj85.Target as global::SelmeBex.Controls.InteractiveCellPanel != null)
                    {
                        global::SelmeBex.Pages.CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj85.Target as global::SelmeBex.Controls.InteractiveCellPanel, obj);
                    }
                }
            }
            private void Update_Product(global::SelmeBex.ViewModels.UnitCostProductRow obj, int phase)
            {
                this.bindingsTracking.UpdateChildListeners_Product(obj);
                if (obj != null)
                {
                    if((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_Product_HasSizes(obj.HasSizes, phase);
                        Update_Product_ArticleVisibility(obj.ArticleVisibility, phase);
                        Update_Product_SizesTooltip(obj.SizesTooltip, phase);
                        Update_Product_SizesVisibility(obj.SizesVisibility, phase);
                        Update_Product_SizesGlyph(obj.SizesGlyph, phase);
                        Update_Product_SizesText(obj.SizesText, phase);
                    }
                    if((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Product_VendorCode(obj.VendorCode, phase);
                        Update_Product_NmIdText(obj.NmIdText, phase);
                        Update_Product_NmIdTooltip(obj.NmIdTooltip, phase);
                        Update_Product_DisplayName(obj.DisplayName, phase);
                        Update_Product_WbVisibility(obj.WbVisibility, phase);
                        Update_Product_OzonVisibility(obj.OzonVisibility, phase);
                    }
                    if((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_Product_PhotoUrl(obj.PhotoUrl, phase);
                    }
                }
            }
            private void Update_Product_HasSizes(bool obj, int phase)
            {
                if((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    if(this.obj85.Target as global::SelmeBex.Controls.InteractiveCellPanel != null)
                    {
                        global::SelmeBex.Pages.CostsEditorView.XamlBindingSetters.Set_SelmeBex_Controls_InteractiveCellPanel_IsInteractive(this.obj85.Target as global::SelmeBex.Controls.InteractiveCellPanel, obj);
                    }
                }
            }
            private void Update_Product_ArticleVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::SelmeBex.Pages.CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj86, obj);
                }
            }
            private void Update_Product_SizesTooltip(string obj, int phase)
            {
                if((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::SelmeBex.Pages.CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj87, obj, null);
                }
            }
            private void Update_Product_SizesVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::SelmeBex.Pages.CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj87, obj);
                }
            }
            private void Update_Product_SizesGlyph(string obj, int phase)
            {
                if((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::SelmeBex.Pages.CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(this.obj88, obj, null);
                }
            }
            private void Update_Product_SizesText(string obj, int phase)
            {
                if((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::SelmeBex.Pages.CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj89, obj, null);
                }
            }
            private void Update_Product_VendorCode(string obj, int phase)
            {
                if((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::SelmeBex.Pages.CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj90, obj, null);
                }
            }
            private void Update_Product_NmIdText(string obj, int phase)
            {
                if((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::SelmeBex.Pages.CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj91, obj, null);
                }
            }
            private void Update_Product_NmIdTooltip(string obj, int phase)
            {
                if((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::SelmeBex.Pages.CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj91, obj, null);
                }
            }
            private void Update_Product_DisplayName(string obj, int phase)
            {
                if((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::SelmeBex.Pages.CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj92, obj, null);
                    global::SelmeBex.Pages.CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj92, obj, null);
                }
            }
            private void Update_Product_WbVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::SelmeBex.Pages.CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj93, obj);
                }
            }
            private void Update_Product_OzonVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
            {
                if((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    global::SelmeBex.Pages.CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj94, obj);
                }
            }
            private void Update_Product_PhotoUrl(string obj, int phase)
            {
                if((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    global::SelmeBex.Pages.CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Image_Source(this.obj95, (global::Microsoft.UI.Xaml.Media.ImageSource)this.LookupConverter("ProductPhotoImageSourceConverter").Convert(obj, typeof(global::Microsoft.UI.Xaml.Media.ImageSource), "preview", null), null);
                    global::SelmeBex.Pages.CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Image_Source(this.obj96, (global::Microsoft.UI.Xaml.Media.ImageSource)this.LookupConverter("ProductPhotoImageSourceConverter").Convert(obj, typeof(global::Microsoft.UI.Xaml.Media.ImageSource), null, null), null);
                }
            }

            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCode]
            private partial class CostsEditorView_obj85_BindingsTracking
            {
                private global::System.WeakReference<CostsEditorView.CostsEditorView_obj85_Bindings> weakRefToBindingObj;

                global::SelmeBex.ViewModels.UnitCostProductRow cache_Product = null;

                public CostsEditorView_obj85_BindingsTracking(global::SelmeBex.Pages.CostsEditorView.CostsEditorView_obj85_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<CostsEditorView.CostsEditorView_obj85_Bindings>(obj);
                }

                public global::SelmeBex.Pages.CostsEditorView.CostsEditorView_obj85_Bindings TryGetBindingObject()
                {
                    global::SelmeBex.Pages.CostsEditorView.CostsEditorView_obj85_Bindings bindingObj = null;
                    if (weakRefToBindingObj != null)
                    {
                        weakRefToBindingObj.TryGetTarget(out bindingObj);
                        if (bindingObj == null)
                        {
                            weakRefToBindingObj = null;
                            ReleaseAllListeners();
                        }
                    }
                    return bindingObj;
                }

                public void ReleaseAllListeners()
                {
                    UpdateChildListeners_(null);

                    UpdateChildListeners_Product(null);
                }

                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    global::SelmeBex.Pages.CostsEditorView.CostsEditorView_obj85_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        string propName = e.PropertyName;
                        global::SelmeBex.ViewModels.DataTable.CostsTableCell obj = sender as global::SelmeBex.ViewModels.DataTable.CostsTableCell;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (obj != null)
                            {
                                bindingObj.Update_Width(obj.Width, DATA_CHANGED);
                                bindingObj.Update_Product(obj.Product, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch(propName)
                            {
                                case "Width":
                                {
                                    if (obj != null)
                                    {
                                        bindingObj.Update_Width(obj.Width, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "Product":
                                {
                                    if (obj != null)
                                    {
                                        bindingObj.Update_Product(obj.Product, DATA_CHANGED);
                                    }
                                    break;
                                }
                            }
                        }
                    }    
                }

                public void UpdateChildListeners_(global::SelmeBex.ViewModels.DataTable.CostsTableCell obj)
                {
                    global::SelmeBex.Pages.CostsEditorView.CostsEditorView_obj85_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        if (bindingObj.dataRoot != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)bindingObj.dataRoot).PropertyChanged -= PropertyChanged_;
                        }
                        if (obj != null)
                        {
                            bindingObj.dataRoot = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_;
                        }
                    }            
                }
            }
        }
    }
}

#pragma warning restore 1591
