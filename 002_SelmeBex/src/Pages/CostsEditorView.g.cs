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

namespace SelmeBex.Pages
{
    public sealed partial class CostsEditorView
    {
        private partial class CostsEditorView_obj85_Bindings
        {
            private partial class CostsEditorView_obj85_BindingsTracking
            {
                public void PropertyChanged_Product(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    global::SelmeBex.Pages.CostsEditorView.CostsEditorView_obj85_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null)
                    {
                        string propName = e.PropertyName;
                        global::SelmeBex.ViewModels.UnitCostProductRow obj = sender as global::SelmeBex.ViewModels.UnitCostProductRow;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (obj != null)
                            {
                                bindingObj.Update_Product_HasSizes(obj.HasSizes, DATA_CHANGED);
                                bindingObj.Update_Product_ArticleVisibility(obj.ArticleVisibility, DATA_CHANGED);
                                bindingObj.Update_Product_SizesTooltip(obj.SizesTooltip, DATA_CHANGED);
                                bindingObj.Update_Product_SizesVisibility(obj.SizesVisibility, DATA_CHANGED);
                                bindingObj.Update_Product_SizesGlyph(obj.SizesGlyph, DATA_CHANGED);
                                bindingObj.Update_Product_SizesText(obj.SizesText, DATA_CHANGED);
                                bindingObj.Update_Product_VendorCode(obj.VendorCode, DATA_CHANGED);
                                bindingObj.Update_Product_NmIdText(obj.NmIdText, DATA_CHANGED);
                                bindingObj.Update_Product_NmIdTooltip(obj.NmIdTooltip, DATA_CHANGED);
                                bindingObj.Update_Product_DisplayName(obj.DisplayName, DATA_CHANGED);
                                bindingObj.Update_Product_WbVisibility(obj.WbVisibility, DATA_CHANGED);
                                bindingObj.Update_Product_OzonVisibility(obj.OzonVisibility, DATA_CHANGED);
                                bindingObj.Update_Product_PhotoUrl(obj.PhotoUrl, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch (propName)
                            {
                                case "HasSizes":
                                    if (obj != null)
                                    {
                                        bindingObj.Update_Product_HasSizes(obj.HasSizes, DATA_CHANGED);
                                    }
                                    break;
                                case "ArticleVisibility":
                                    if (obj != null)
                                    {
                                        bindingObj.Update_Product_ArticleVisibility(obj.ArticleVisibility, DATA_CHANGED);
                                    }
                                    break;
                                case "SizesTooltip":
                                    if (obj != null)
                                    {
                                        bindingObj.Update_Product_SizesTooltip(obj.SizesTooltip, DATA_CHANGED);
                                    }
                                    break;
                                case "SizesVisibility":
                                    if (obj != null)
                                    {
                                        bindingObj.Update_Product_SizesVisibility(obj.SizesVisibility, DATA_CHANGED);
                                    }
                                    break;
                                case "SizesGlyph":
                                    if (obj != null)
                                    {
                                        bindingObj.Update_Product_SizesGlyph(obj.SizesGlyph, DATA_CHANGED);
                                    }
                                    break;
                                case "SizesText":
                                    if (obj != null)
                                    {
                                        bindingObj.Update_Product_SizesText(obj.SizesText, DATA_CHANGED);
                                    }
                                    break;
                                case "VendorCode":
                                    if (obj != null)
                                    {
                                        bindingObj.Update_Product_VendorCode(obj.VendorCode, DATA_CHANGED);
                                    }
                                    break;
                                case "NmIdText":
                                    if (obj != null)
                                    {
                                        bindingObj.Update_Product_NmIdText(obj.NmIdText, DATA_CHANGED);
                                    }
                                    break;
                                case "NmIdTooltip":
                                    if (obj != null)
                                    {
                                        bindingObj.Update_Product_NmIdTooltip(obj.NmIdTooltip, DATA_CHANGED);
                                    }
                                    break;
                                case "DisplayName":
                                    if (obj != null)
                                    {
                                        bindingObj.Update_Product_DisplayName(obj.DisplayName, DATA_CHANGED);
                                    }
                                    break;
                                case "WbVisibility":
                                    if (obj != null)
                                    {
                                        bindingObj.Update_Product_WbVisibility(obj.WbVisibility, DATA_CHANGED);
                                    }
                                    break;
                                case "OzonVisibility":
                                    if (obj != null)
                                    {
                                        bindingObj.Update_Product_OzonVisibility(obj.OzonVisibility, DATA_CHANGED);
                                    }
                                    break;
                                case "PhotoUrl":
                                    if (obj != null)
                                    {
                                        bindingObj.Update_Product_PhotoUrl(obj.PhotoUrl, DATA_CHANGED);
                                    }
                                    break;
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
            }
        }

        private partial class CostsEditorView_obj82_Bindings
        {
            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotImplementedException();
            }
        }

        private partial class CostsEditorView_obj85_Bindings
        {
            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotImplementedException();
            }
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        private partial class CostsEditorView_obj72_Bindings
        {
            private global::SelmeBex.ViewModels.DataTable.CostsTableCell dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            private bool removedDataContextHandler = false;
            private global::System.WeakReference obj72;
            private global::Microsoft.UI.Xaml.Controls.NumberBox obj73;
            private CostsEditorView_obj72_BindingsTracking bindingsTracking;

            public CostsEditorView_obj72_Bindings()
            {
                bindingsTracking = new CostsEditorView_obj72_BindingsTracking(this);
            }

            public void Connect(int connectionId, object target)
            {
                switch (connectionId)
                {
                    case 72:
                        this.obj72 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target));
                        break;
                    case 73:
                        this.obj73 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.NumberBox>(target);
                        bindingsTracking.RegisterTwoWayListener_73(this.obj73);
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
                        if (this.obj72.Target is global::Microsoft.UI.Xaml.Controls.Grid element)
                        {
                            element.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                Update_(global::WinRT.CastExtensions.As<global::SelmeBex.ViewModels.DataTable.CostsTableCell>(item), 1 << phase);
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
                    dataRoot = global::WinRT.CastExtensions.As<global::SelmeBex.ViewModels.DataTable.CostsTableCell>(newDataRoot);
                    return true;
                }
                return false;
            }

            private void Update_(global::SelmeBex.ViewModels.DataTable.CostsTableCell obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_(obj);
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_Width(obj.Width, phase);
                        Update_BarcodeCost(obj.BarcodeCost, phase);
                    }
                }
            }

            private void Update_Width(double obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0 && this.obj72.Target is global::Microsoft.UI.Xaml.Controls.Grid element)
                {
                    CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(element, obj);
                }
            }

            private void Update_BarcodeCost(global::SelmeBex.ViewModels.BarcodeUnitCostEditorRow obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_BarcodeCost(obj);
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_BarcodeCost_IsEditable(obj.IsEditable, phase);
                        Update_BarcodeCost_UnitCostTooltip(obj.UnitCostTooltip, phase);
                        Update_BarcodeCost_UnitCost(obj.UnitCost, phase);
                    }
                }
            }

            private void Update_BarcodeCost_IsEditable(bool obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(this.obj73, obj);
                }
            }

            private void Update_BarcodeCost_UnitCostTooltip(string obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj73, obj, null);
                }
            }

            private void Update_BarcodeCost_UnitCost(double obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_NumberBox_Value(this.obj73, obj);
                }
            }

            private void UpdateTwoWay_73_Value()
            {
                if (initialized && dataRoot?.BarcodeCost != null)
                {
                    dataRoot.BarcodeCost.UnitCost = this.obj73.Value;
                }
            }

            private partial class CostsEditorView_obj72_BindingsTracking
            {
                private global::System.WeakReference<CostsEditorView_obj72_Bindings> weakRefToBindingObj;
                private global::SelmeBex.ViewModels.BarcodeUnitCostEditorRow cache_BarcodeCost;

                public CostsEditorView_obj72_BindingsTracking(CostsEditorView_obj72_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<CostsEditorView_obj72_Bindings>(obj);
                }

                public CostsEditorView_obj72_Bindings TryGetBindingObject()
                {
                    CostsEditorView_obj72_Bindings bindingObj = null;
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
                    UpdateChildListeners_BarcodeCost(null);
                }

                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    CostsEditorView_obj72_Bindings bindingObj = TryGetBindingObject();
                    if (bindingObj != null && sender is global::SelmeBex.ViewModels.DataTable.CostsTableCell obj)
                    {
                        string propName = e.PropertyName;
                        if (string.IsNullOrEmpty(propName) || propName == "Width")
                        {
                            bindingObj.Update_Width(obj.Width, DATA_CHANGED);
                        }
                        if (string.IsNullOrEmpty(propName) || propName == "BarcodeCost")
                        {
                            bindingObj.Update_BarcodeCost(obj.BarcodeCost, DATA_CHANGED);
                        }
                    }
                }

                public void UpdateChildListeners_(global::SelmeBex.ViewModels.DataTable.CostsTableCell obj)
                {
                    CostsEditorView_obj72_Bindings bindingObj = TryGetBindingObject();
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

namespace SelmeBex.Pages
{
    public sealed partial class CostsEditorView
    {
        // Ids 72-96 belong to the compiled bindings of the keyed cell templates; 100 and up number
        // the named elements, events and {x:Bind}s of CostsEditorView.xaml in document order, and
        // 148 and up the elements joined later; a template element with an event keeps its bound id.
        private interface ICostsEditorView_Bindings
        {
            void Initialize();
            void Update();
            void StopTracking();
            void DisconnectUnloadedObject(int connectionId);
        }

        private abstract class XamlBindingSetters : global::SelmeBex.Controls.CompiledBindingSetters
        {
        }

        /// <summary>
        /// Connect()
        /// </summary>
        public void Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 100: // StoreExpenseSectionLabel
                    this.StoreExpenseSectionLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, "ViewModel.ExpenseStoreSummary", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 101:
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.ListView.ItemsSourceProperty, "ViewModel.ExpenseStoreOptions", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 102: // ArticleSectionLabel
                    this.ArticleSectionLabel = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, "ViewModel.ExpenseArticleSummary", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 103: // ExpenseArticleSearchBox
                    this.ExpenseArticleSearchBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.TextBox.TextProperty, "ViewModel.ExpenseArticleSearch", global::Microsoft.UI.Xaml.Data.BindingMode.TwoWay);
                    break;
                case 104:
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.ComboBox.ItemsSourceProperty, "ViewModel.ExpenseArticleStoreFilters", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.ComboBox.SelectedItemProperty, "ViewModel.ExpenseArticleStoreFilter", global::Microsoft.UI.Xaml.Data.BindingMode.TwoWay);
                    break;
                case 105:
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.ListView.ItemsSourceProperty, "ViewModel.ExpenseArticleOptions", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 106: // ProductCostsTab
                    this.ProductCostsTab = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target).Checked += this.CostsModeTab_Checked;
                    break;
                case 107: // SupplyCostsTab
                    this.SupplyCostsTab = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target).Checked += this.CostsModeTab_Checked;
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target).Click += this.SupplyCostsTab_Click;
                    break;
                case 108: // ExternalExpensesTab
                    this.ExternalExpensesTab = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target);
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RadioButton>(target).Checked += this.CostsModeTab_Checked;
                    break;
                case 109: // MarketplaceFilter
                    this.MarketplaceFilter = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.ComboBox.SelectedIndexProperty, "ViewModel.MarketplaceFilterIndex", global::Microsoft.UI.Xaml.Data.BindingMode.TwoWay);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.ComboBox.VisibilityProperty, "ViewModel.CatalogFilterVisibility", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 110: // StoreFilter
                    this.StoreFilter = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.ComboBox.ItemsSourceProperty, "ViewModel.StoreFilters", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.ComboBox.SelectedItemProperty, "ViewModel.SelectedStoreFilter", global::Microsoft.UI.Xaml.Data.BindingMode.TwoWay);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.ComboBox.VisibilityProperty, "ViewModel.CatalogFilterVisibility", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 111: // SupplyHint
                    this.SupplyHint = global::WinRT.CastExtensions.As<global::SelmeBex.Pages.CostsSupplyHint>(target);
                    this.XBind.Bind(target, global::SelmeBex.Pages.CostsSupplyHint.TextProperty, "ViewModel.SupplyHintText", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    this.XBind.Bind(target, global::SelmeBex.Pages.CostsSupplyHint.VisibilityProperty, "ViewModel.SupplyHintVisibility", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 112: // CostsTable
                    this.CostsTable = global::WinRT.CastExtensions.As<global::SelmeBex.Controls.DataTable.DataTableView>(target);
                    global::WinRT.CastExtensions.As<global::SelmeBex.Controls.DataTable.DataTableView>(target).EmptyStateActionInvoked += this.CostsTable_EmptyStateActionInvoked;
                    this.XBind.Bind(target, global::SelmeBex.Controls.DataTable.DataTableView.ColumnSettingsTitleProperty, "ViewModel.ColumnSettingsTitle", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    this.XBind.Bind(target, global::SelmeBex.Controls.DataTable.DataTableView.EmptyStateActionContentProperty, "ViewModel.EmptyStateActionText", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    this.XBind.Bind(target, global::SelmeBex.Controls.DataTable.DataTableView.EmptyStateDescriptionProperty, "ViewModel.EmptyStateDescription", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    this.XBind.Bind(target, global::SelmeBex.Controls.DataTable.DataTableView.EmptyStateTitleProperty, "ViewModel.EmptyStateTitle", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    this.XBind.Bind(target, global::SelmeBex.Controls.DataTable.DataTableView.IsBusyProperty, "ViewModel.IsBusy", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    this.XBind.Bind(target, global::SelmeBex.Controls.DataTable.DataTableView.ModelProperty, "ViewModel.ActiveTable", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    this.XBind.Bind(target, global::SelmeBex.Controls.DataTable.DataTableView.SearchAutomationNameProperty, "ViewModel.SearchPlaceholderText", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    this.XBind.Bind(target, global::SelmeBex.Controls.DataTable.DataTableView.SearchPlaceholderTextProperty, "ViewModel.SearchPlaceholderText", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    this.XBind.Bind(target, global::SelmeBex.Controls.DataTable.DataTableView.SearchTextProperty, "ViewModel.SearchText", global::Microsoft.UI.Xaml.Data.BindingMode.TwoWay);
                    break;
                case 85:
                    global::WinRT.CastExtensions.As<global::SelmeBex.Controls.InteractiveCellPanel>(target).Tapped += this.ProductTitleCell_Tapped;
                    break;
                case 87:
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.ProductSizesButton_Click;
                    break;
                case 115:
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.OpenSupplyButton_Click;
                    break;
                case 116:
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.ExpenseArticles_Click;
                    break;
                case 117:
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.EditExpenseStores;
                    break;
                case 118: // ImportCostsDialog
                    this.ImportCostsDialog = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentDialog>(target);
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentDialog>(target).PrimaryButtonClick += this.ImportCostsDialog_PrimaryButtonClick;
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.ContentDialog.TitleProperty, "ViewModel.ImportDialogTitle", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 119:
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target).Tapped += this.ImportDropZone_Tapped;
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target).DragOver += this.ImportDropZone_DragOver;
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target).Drop += this.ImportDropZone_Drop;
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target).Drop += this.ImportDrop;
                    break;
                case 120: // ImportFileNameText
                    this.ImportFileNameText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 121: // ImportPickFileButton
                    this.ImportPickFileButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.ImportPickFileButton_Click;
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Tapped += this.ImportPickFileButton_Tapped;
                    break;
                case 122: // ImportDialogStatusText
                    this.ImportDialogStatusText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 123: // ImportMarketplaceFilter
                    this.ImportMarketplaceFilter = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    break;
                case 124: // ImportStoreFilter
                    this.ImportStoreFilter = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    break;
                case 125: // ImportModeCombo
                    this.ImportModeCombo = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    break;
                case 126: // ImportTextBox
                    this.ImportTextBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                    break;
                case 127: // ImportTemplateHintText
                    this.ImportTemplateHintText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, "ViewModel.ImportTemplateHint", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 128: // ImportTemplateCopyButton
                    this.ImportTemplateCopyButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.DownloadCostsTemplateButton_Click;
                    break;
                case 129:
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, "ViewModel.ImportResultHint", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 130:
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.ProgressRing.IsActiveProperty, "ViewModel.IsBusy", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 131: // ExportXlsxButton
                    this.ExportXlsxButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.SaveButton_Click;
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.Button.IsEnabledProperty, "ViewModel.CanSave", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 132: // RefreshSupplyButton
                    this.RefreshSupplyButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.RefreshSuppliesButton_Click;
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.Button.IsEnabledProperty, "ViewModel.CanSave", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.ToolTipService.ToolTipProperty, "ViewModel.SupplyRefreshTooltip", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.Button.VisibilityProperty, "ViewModel.SupplyRefreshVisibility", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 133: // ImportButton
                    this.ImportButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.ImportFromExcelButton_Click;
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.Button.IsEnabledProperty, "ViewModel.CanSave", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.Button.VisibilityProperty, "ViewModel.ImportVisibility", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 134: // AddExpenseButton
                    this.AddExpenseButton = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.AddExternalExpenseButton_Click;
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.Button.VisibilityProperty, "ViewModel.AddExpenseVisibility", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 135:
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.BackToSupplyListButton_Click;
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.Button.VisibilityProperty, "ViewModel.SupplyBackVisibility", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 136: // Status
                    this.Status = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.TextBlock.TextProperty, "ViewModel.Status", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.ToolTipService.ToolTipProperty, "ViewModel.Status", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 137: // SaveToast
                    this.SaveToast = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                    break;
                case 138: // SaveToastText
                    this.SaveToastText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 139: // ImportWarningDialog
                    this.ImportWarningDialog = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentDialog>(target);
                    break;
                case 140: // ImportWarningText
                    this.ImportWarningText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 141: // ExpenseArticlesDialog
                    this.ExpenseArticlesDialog = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentDialog>(target);
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentDialog>(target).SecondaryButtonClick += this.ExpenseArticlesDialog_AllProductsClick;
                    break;
                case 142: // ExpenseArticlesSearchBox
                    this.ExpenseArticlesSearchBox = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBox>(target);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.TextBox.TextProperty, "ViewModel.ExpenseArticleSearch", global::Microsoft.UI.Xaml.Data.BindingMode.TwoWay);
                    break;
                case 143: // ExpenseArticlesList
                    this.ExpenseArticlesList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.ListView.ItemsSourceProperty, "ViewModel.ExpenseArticleOptions", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 144: // ExpenseStoresDialog
                    this.ExpenseStoresDialog = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentDialog>(target);
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentDialog>(target).SecondaryButtonClick += this.ExpenseStoresDialog_AllStoresClick;
                    break;
                case 145: // ExpenseStoresList
                    this.ExpenseStoresList = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.Controls.ListView.ItemsSourceProperty, "ViewModel.ExpenseStoreOptions", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 146: // RemoveExpenseDialog
                    this.RemoveExpenseDialog = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ContentDialog>(target);
                    break;
                case 147: // RemoveExpenseText
                    this.RemoveExpenseText = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 148:
                    this.XBind.Bind(target, global::Microsoft.UI.Xaml.UIElement.VisibilityProperty, "ViewModel.AddExpenseVisibility", global::Microsoft.UI.Xaml.Data.BindingMode.OneWay);
                    break;
                case 149:
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.ExpenseStoresButton_Click;
                    break;
                case 150:
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.ExpenseArticlesButton_Click;
                    break;
                case 151:
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target).Click += this.RemoveExpense;
                    break;
                case 152:
                    global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem>(target).Click += this.RemoveExternalExpenseButton_Click;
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
                case 72: // costs_barcode_unit_cost
                    {
                        var bindings = new CostsEditorView_obj72_Bindings();
                        element.DataContextChanged += bindings.DataContextChangedHandler;
                        global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element, bindings);
                        return bindings;
                    }
                case 75: // costs_barcode_size
                    {
                        var bindings = new CostsEditorView_obj75_Bindings();
                        element.DataContextChanged += bindings.DataContextChangedHandler;
                        global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element, bindings);
                        return bindings;
                    }
                case 79: // costs_product_fulfillment
                    {
                        var bindings = new CostsEditorView_obj79_Bindings();
                        element.DataContextChanged += bindings.DataContextChangedHandler;
                        global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element, bindings);
                        return bindings;
                    }
                case 82: // costs_product_unit_cost
                    {
                        var bindings = new CostsEditorView_obj82_Bindings();
                        element.DataContextChanged += bindings.DataContextChangedHandler;
                        global::Microsoft.UI.Xaml.DataTemplate.SetExtensionInstance(element, bindings);
                        return bindings;
                    }
                case 85: // costs_product_title
                    {
                        var bindings = new CostsEditorView_obj85_Bindings();
                        bindings.SetConverterLookupRoot(this);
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
