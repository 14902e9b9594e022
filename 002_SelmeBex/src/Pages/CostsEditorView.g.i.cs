#pragma warning disable 1591

#pragma warning disable 169

#pragma warning disable 219



namespace SelmeBex.Pages
{
    public sealed partial class CostsEditorView : global::Microsoft.UI.Xaml.Controls.UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private partial class CostsEditorView_obj72_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            ICostsEditorView_Bindings
        {
            private partial class CostsEditorView_obj72_BindingsTracking
            {
                public void PropertyChanged_BarcodeCost(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    CostsEditorView_obj72_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        global::SelmeBex.ViewModels.BarcodeUnitCostEditorRow dataSource = sender as global::SelmeBex.ViewModels.BarcodeUnitCostEditorRow;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (dataSource != null)
                            {
                                bindings.Update_BarcodeCost_IsEditable(dataSource.IsEditable, DATA_CHANGED);
                                bindings.Update_BarcodeCost_UnitCostTooltip(dataSource.UnitCostTooltip, DATA_CHANGED);
                                bindings.Update_BarcodeCost_UnitCost(dataSource.UnitCost, DATA_CHANGED);
                            }
                        }
                        else if (propName == "IsEditable")
                        {
                            if (dataSource != null)
                            {
                                bindings.Update_BarcodeCost_IsEditable(dataSource.IsEditable, DATA_CHANGED);
                            }
                        }
                        else if (propName == "UnitCostTooltip")
                        {
                            if (dataSource != null)
                            {
                                bindings.Update_BarcodeCost_UnitCostTooltip(dataSource.UnitCostTooltip, DATA_CHANGED);
                            }
                        }
                        else if (propName == "UnitCost")
                        {
                            if (dataSource != null)
                            {
                                bindings.Update_BarcodeCost_UnitCost(dataSource.UnitCost, DATA_CHANGED);
                            }
                        }
                    }
                }
                public void UpdateChildListeners_BarcodeCost(global::SelmeBex.ViewModels.BarcodeUnitCostEditorRow obj)
                {
                    if (obj != cache_BarcodeCost)
                    {
                        if (cache_BarcodeCost != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_BarcodeCost).PropertyChanged -= PropertyChanged_BarcodeCost;
                            cache_BarcodeCost = null;
                        }
                        if (obj != null)
                        {
                            cache_BarcodeCost = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_BarcodeCost;
                        }
                    }

                }
                public void RegisterTwoWayListener_73(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, (sender, prop) =>
                    {
                        CostsEditorView_obj72_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_73_Value();
                        }

                    });

                }
            }
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        private class CostsEditorView_obj75_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            ICostsEditorView_Bindings
        {
            private global::SelmeBex.ViewModels.DataTable.CostsTableCell dataRoot = null;

            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            private bool removedDataContextHandler = false;
            private global::System.WeakReference obj75;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj76;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj77;

        private CostsEditorView_obj75_BindingsTracking bindingsTracking;

        public CostsEditorView_obj75_Bindings()
        {
            bindingsTracking = new CostsEditorView_obj75_BindingsTracking(this);
        }

        public void Connect(int connectionId, object target)
        {
            switch(connectionId)
            {
                case 75:
                {
                    this.obj75 = new global::System.WeakReference((global::System.Object)(target as global::Microsoft.UI.Xaml.Controls.Grid));
                }
                break;
                case 76:
                {
                    this.obj76 = (global::Microsoft.UI.Xaml.Controls.TextBlock)(target);
                }
                break;
                case 77:
                {
                    this.obj77 = (global::Microsoft.UI.Xaml.Controls.TextBlock)(target);
                }
                break;
                default:
                    break;
            }

        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCode]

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
            return false;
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

        public void ProcessBindings(object item, int itemIndex, int phase, out int nextPhase)
        {
            nextPhase = -1;
            if (phase == 0)
            {
                nextPhase = -1;

                SetDataRoot(item);

                if (!this.removedDataContextHandler)
                {
                    this.removedDataContextHandler = true;
                    global::Microsoft.UI.Xaml.Controls.Grid element75 = obj75.Target as global::Microsoft.UI.Xaml.Controls.Grid;
                    if (element75 != null)
                    {
                        element75.DataContextChanged -= this.DataContextChangedHandler;
                    }
                }
                initialized = true;
            }
            Update_(item as global::SelmeBex.ViewModels.DataTable.CostsTableCell, 1 << phase);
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
                dataRoot = newDataRoot as global::SelmeBex.ViewModels.DataTable.CostsTableCell;
                return true;
            }
            return false;
        }

            // Update methods for each path node used in binding steps.
            private void Update_(global::SelmeBex.ViewModels.DataTable.CostsTableCell obj, int phase)
            {

                // SelmeBex.ViewModels.DataTable.CostsTableCell: 
                //    property System.Double CostsTableCell.Width
                //    property SelmeBex.ViewModels.BarcodeUnitCostEditorRow CostsTableCell.BarcodeCost
                bindingsTracking.UpdateChildListeners_(obj);
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_Width(obj.Width, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_BarcodeCost(obj.BarcodeCost, phase);
                    }
                }
            }
            private void Update_Width(global::System.Double obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    if(obj75.Target as global::Microsoft.UI.Xaml.Controls.Grid != null)
                    {
                        CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width((global::Microsoft.UI.Xaml.Controls.Grid) obj75.Target as global::Microsoft.UI.Xaml.Controls.Grid, obj);
                    }
                }
            }
            private void Update_BarcodeCost(global::SelmeBex.ViewModels.BarcodeUnitCostEditorRow obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_BarcodeCost(obj);
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_BarcodeCost_SizeText(obj.SizeText, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_BarcodeCost_SizeCaptionText(obj.SizeCaptionText, phase);
                    }
                }
            }
            private void Update_BarcodeCost_SizeText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj76, obj, null);
                }
            }
            private void Update_BarcodeCost_SizeCaptionText(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj77, obj, null);
                    CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(obj77, obj, null);
                }
            }
            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCode]
            private class CostsEditorView_obj75_BindingsTracking
            {

                private global::System.WeakReference<CostsEditorView_obj75_Bindings> weakRefToBindingObj; 

                public CostsEditorView_obj75_BindingsTracking(CostsEditorView_obj75_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<CostsEditorView_obj75_Bindings>(obj);
                }

                public CostsEditorView_obj75_Bindings TryGetBindingObject()
                {
                    CostsEditorView_obj75_Bindings bindingObj = null;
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
                    CostsEditorView_obj75_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        global::SelmeBex.ViewModels.DataTable.CostsTableCell dataSource = sender as global::SelmeBex.ViewModels.DataTable.CostsTableCell;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (dataSource != null)
                            {
                                bindings.Update_Width(dataSource.Width, DATA_CHANGED);
                                bindings.Update_BarcodeCost(dataSource.BarcodeCost, DATA_CHANGED);
                            }
                        }
                        else if (propName == "Width")
                        {
                            if (dataSource != null)
                            {
                                bindings.Update_Width(dataSource.Width, DATA_CHANGED);
                            }
                        }
                        else if (propName == "BarcodeCost")
                        {
                            if (dataSource != null)
                            {
                                bindings.Update_BarcodeCost(dataSource.BarcodeCost, DATA_CHANGED);
                            }
                        }
                    }
                }

                public void UpdateChildListeners_(global::SelmeBex.ViewModels.DataTable.CostsTableCell obj)
                {
                    CostsEditorView_obj75_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        if (bindings.dataRoot != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged) bindings.dataRoot).PropertyChanged -= this.PropertyChanged_;
                        }
                        if (obj != null)
                        {
                            bindings.dataRoot = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += this.PropertyChanged_;
                        }
                    }

                }

                private global::SelmeBex.ViewModels.BarcodeUnitCostEditorRow cache_BarcodeCost = null;
                public void PropertyChanged_BarcodeCost(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    CostsEditorView_obj75_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        global::SelmeBex.ViewModels.BarcodeUnitCostEditorRow dataSource = sender as global::SelmeBex.ViewModels.BarcodeUnitCostEditorRow;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (dataSource != null)
                            {
                                bindings.Update_BarcodeCost_SizeCaptionText(dataSource.SizeCaptionText, DATA_CHANGED);
                            }
                        }
                        else if (propName == "SizeCaptionText")
                        {
                            if (dataSource != null)
                            {
                                bindings.Update_BarcodeCost_SizeCaptionText(dataSource.SizeCaptionText, DATA_CHANGED);
                            }
                        }
                    }
                }
                public void UpdateChildListeners_BarcodeCost(global::SelmeBex.ViewModels.BarcodeUnitCostEditorRow obj)
                {
                    if (obj != cache_BarcodeCost)
                    {
                        if (cache_BarcodeCost != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_BarcodeCost).PropertyChanged -= PropertyChanged_BarcodeCost;
                            cache_BarcodeCost = null;
                        }
                        if (obj != null)
                        {
                            cache_BarcodeCost = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_BarcodeCost;
                        }
                    }

                }
            }
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        private class CostsEditorView_obj79_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            ICostsEditorView_Bindings
        {
            private global::SelmeBex.ViewModels.DataTable.CostsTableCell dataRoot = null;

            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            private bool removedDataContextHandler = false;
            private global::System.WeakReference obj79;
            private global::Microsoft.UI.Xaml.Controls.NumberBox obj80;

        private CostsEditorView_obj79_BindingsTracking bindingsTracking;

        public CostsEditorView_obj79_Bindings()
        {
            bindingsTracking = new CostsEditorView_obj79_BindingsTracking(this);
        }

        public void Connect(int connectionId, object target)
        {
            switch(connectionId)
            {
                case 79:
                {
                    this.obj79 = new global::System.WeakReference((global::System.Object)(target as global::Microsoft.UI.Xaml.Controls.Grid));
                }
                break;
                case 80:
                {
                    this.obj80 = (global::Microsoft.UI.Xaml.Controls.NumberBox)(target as global::Microsoft.UI.Xaml.Controls.NumberBox);
                    bindingsTracking.RegisterTwoWayListener_80(this.obj80);
                }
                break;
                default:
                    break;
            }

        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCode]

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
            return false;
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

        public void ProcessBindings(object item, int itemIndex, int phase, out int nextPhase)
        {
            nextPhase = -1;
            if (phase == 0)
            {
                nextPhase = -1;

                SetDataRoot(item);

                if (!this.removedDataContextHandler)
                {
                    this.removedDataContextHandler = true;
                    global::Microsoft.UI.Xaml.Controls.Grid element79 = obj79.Target as global::Microsoft.UI.Xaml.Controls.Grid;
                    if (element79 != null)
                    {
                        element79.DataContextChanged -= this.DataContextChangedHandler;
                    }
                }
                initialized = true;
            }
            Update_(item as global::SelmeBex.ViewModels.DataTable.CostsTableCell, 1 << phase);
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
                dataRoot = newDataRoot as global::SelmeBex.ViewModels.DataTable.CostsTableCell;
                return true;
            }
            return false;
        }

            // Update methods for each path node used in binding steps.
            private void Update_(global::SelmeBex.ViewModels.DataTable.CostsTableCell obj, int phase)
            {

                // SelmeBex.ViewModels.DataTable.CostsTableCell: 
                //    property System.Double CostsTableCell.Width
                //    property SelmeBex.ViewModels.UnitCostProductRow CostsTableCell.Product
                bindingsTracking.UpdateChildListeners_(obj);
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_Width(obj.Width, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_Product(obj.Product, phase);
                    }
                }
            }
            private void Update_Width(global::System.Double obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    if(obj79.Target as global::Microsoft.UI.Xaml.Controls.Grid != null)
                    {
                        CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width((global::Microsoft.UI.Xaml.Controls.Grid) obj79.Target as global::Microsoft.UI.Xaml.Controls.Grid, obj);
                    }
                }
            }
            private void Update_Product(global::SelmeBex.ViewModels.UnitCostProductRow obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_Product(obj);
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_Product_FulfillmentPlaceholder(obj.FulfillmentPlaceholder, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_Product_FulfillmentTooltip(obj.FulfillmentTooltip, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_Product_DisplayFulfillmentCost(obj.DisplayFulfillmentCost, phase);
                    }
                }
            }
            private void Update_Product_FulfillmentPlaceholder(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_NumberBox_PlaceholderText(obj80, obj, null);
                }
            }
            private void Update_Product_FulfillmentTooltip(global::System.String obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(obj80, obj, null);
                }
            }
            private void Update_Product_DisplayFulfillmentCost(global::System.Double obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    CostsEditorView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_NumberBox_Value(obj80, obj);
                }
            }

            // Update methods for Updating TwoWay and OneTime bindings.
            private void UpdateTwoWay_80_Value()
            {
                if (!initialized)
                    return;

                if (dataRoot != null)
                {
                    if (dataRoot.Product != null)
                    {
                        dataRoot.Product.DisplayFulfillmentCost = this.obj80.Value;
                    }
                }
            }

            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCode]
            private class CostsEditorView_obj79_BindingsTracking
            {

                private global::System.WeakReference<CostsEditorView_obj79_Bindings> weakRefToBindingObj; 

                public CostsEditorView_obj79_BindingsTracking(CostsEditorView_obj79_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<CostsEditorView_obj79_Bindings>(obj);
                }

                public CostsEditorView_obj79_Bindings TryGetBindingObject()
                {
                    CostsEditorView_obj79_Bindings bindingObj = null;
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
                    CostsEditorView_obj79_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        global::SelmeBex.ViewModels.DataTable.CostsTableCell dataSource = sender as global::SelmeBex.ViewModels.DataTable.CostsTableCell;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (dataSource != null)
                            {
                                bindings.Update_Width(dataSource.Width, DATA_CHANGED);
                                bindings.Update_Product(dataSource.Product, DATA_CHANGED);
                            }
                        }
                        else if (propName == "Width")
                        {
                            if (dataSource != null)
                            {
                                bindings.Update_Width(dataSource.Width, DATA_CHANGED);
                            }
                        }
                        else if (propName == "Product")
                        {
                            if (dataSource != null)
                            {
                                bindings.Update_Product(dataSource.Product, DATA_CHANGED);
                            }
                        }
                    }
                }

                public void UpdateChildListeners_(global::SelmeBex.ViewModels.DataTable.CostsTableCell obj)
                {
                    CostsEditorView_obj79_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        if (bindings.dataRoot != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged) bindings.dataRoot).PropertyChanged -= this.PropertyChanged_;
                        }
                        if (obj != null)
                        {
                            bindings.dataRoot = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += this.PropertyChanged_;
                        }
                    }

                }

                private global::SelmeBex.ViewModels.UnitCostProductRow cache_Product = null;
                public void PropertyChanged_Product(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    CostsEditorView_obj79_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        global::SelmeBex.ViewModels.UnitCostProductRow dataSource = sender as global::SelmeBex.ViewModels.UnitCostProductRow;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (dataSource != null)
                            {
                                bindings.Update_Product_FulfillmentPlaceholder(dataSource.FulfillmentPlaceholder, DATA_CHANGED);
                                bindings.Update_Product_FulfillmentTooltip(dataSource.FulfillmentTooltip, DATA_CHANGED);
                                bindings.Update_Product_DisplayFulfillmentCost(dataSource.DisplayFulfillmentCost, DATA_CHANGED);
                            }
                        }
                        else if (propName == "FulfillmentPlaceholder")
                        {
                            if (dataSource != null)
                            {
                                bindings.Update_Product_FulfillmentPlaceholder(dataSource.FulfillmentPlaceholder, DATA_CHANGED);
                            }
                        }
                        else if (propName == "FulfillmentTooltip")
                        {
                            if (dataSource != null)
                            {
                                bindings.Update_Product_FulfillmentTooltip(dataSource.FulfillmentTooltip, DATA_CHANGED);
                            }
                        }
                        else if (propName == "DisplayFulfillmentCost")
                        {
                            if (dataSource != null)
                            {
                                bindings.Update_Product_DisplayFulfillmentCost(dataSource.DisplayFulfillmentCost, DATA_CHANGED);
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
                public void RegisterTwoWayListener_80(global::Microsoft.UI.Xaml.Controls.NumberBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.NumberBox.ValueProperty, (sender, prop) =>
                    {
                        CostsEditorView_obj79_Bindings bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_80_Value();
                        }

                    });

                }
            }
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        private partial class CostsEditorView_obj82_Bindings :
            global::Microsoft.UI.Xaml.IDataTemplateExtension,
            global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent,
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            ICostsEditorView_Bindings
        {
            private global::SelmeBex.ViewModels.DataTable.CostsTableCell dataRoot = null;

            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            private bool removedDataContextHandler = false;
            private global::System.WeakReference obj82;
            private global::Microsoft.UI.Xaml.Controls.NumberBox obj83;

        private CostsEditorView_obj82_BindingsTracking bindingsTracking;

        public CostsEditorView_obj82_Bindings()
        {
            bindingsTracking = new CostsEditorView_obj82_BindingsTracking(this);
        }

        public void Connect(int connectionId, object target)
        {
            switch(connectionId)
            {
                case 82:
                {
                    this.obj82 = new global::System.WeakReference((global::System.Object)(target as global::Microsoft.UI.Xaml.Controls.Grid));
                }
                break;
                case 83:
                {
                    this.obj83 = (global::Microsoft.UI.Xaml.Controls.NumberBox)(target);
                    bindingsTracking.RegisterTwoWayListener_83(this.obj83);

                }
                break;
                default:
                    break;
            }

        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCode]

        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {

            return null;
        }
        }
    }
}

#pragma warning restore 1591

namespace SelmeBex.Pages
{
    public sealed partial class CostsEditorView
    {
        private global::Microsoft.UI.Xaml.Controls.TextBlock StoreExpenseSectionLabel;
        private global::Microsoft.UI.Xaml.Controls.TextBlock ArticleSectionLabel;
        private global::Microsoft.UI.Xaml.Controls.TextBox ExpenseArticleSearchBox;
        private global::Microsoft.UI.Xaml.Controls.RadioButton ProductCostsTab;
        private global::Microsoft.UI.Xaml.Controls.RadioButton SupplyCostsTab;
        private global::Microsoft.UI.Xaml.Controls.RadioButton ExternalExpensesTab;
        private global::Microsoft.UI.Xaml.Controls.ComboBox MarketplaceFilter;
        private global::Microsoft.UI.Xaml.Controls.ComboBox StoreFilter;
        private global::SelmeBex.Pages.CostsSupplyHint SupplyHint;
        private global::SelmeBex.Controls.DataTable.DataTableView CostsTable;
        private global::Microsoft.UI.Xaml.Controls.ContentDialog ImportCostsDialog;
        private global::Microsoft.UI.Xaml.Controls.TextBlock ImportFileNameText;
        private global::Microsoft.UI.Xaml.Controls.Button ImportPickFileButton;
        private global::Microsoft.UI.Xaml.Controls.TextBlock ImportDialogStatusText;
        private global::Microsoft.UI.Xaml.Controls.ComboBox ImportMarketplaceFilter;
        private global::Microsoft.UI.Xaml.Controls.ComboBox ImportStoreFilter;
        private global::Microsoft.UI.Xaml.Controls.ComboBox ImportModeCombo;
        private global::Microsoft.UI.Xaml.Controls.TextBox ImportTextBox;
        private global::Microsoft.UI.Xaml.Controls.TextBlock ImportTemplateHintText;
        private global::Microsoft.UI.Xaml.Controls.Button ImportTemplateCopyButton;
        private global::Microsoft.UI.Xaml.Controls.Button ExportXlsxButton;
        private global::Microsoft.UI.Xaml.Controls.Button RefreshSupplyButton;
        private global::Microsoft.UI.Xaml.Controls.Button ImportButton;
        private global::Microsoft.UI.Xaml.Controls.Button AddExpenseButton;
        private global::Microsoft.UI.Xaml.Controls.TextBlock Status;
        private global::Microsoft.UI.Xaml.Controls.Border SaveToast;
        private global::Microsoft.UI.Xaml.Controls.TextBlock SaveToastText;
        private global::Microsoft.UI.Xaml.Controls.ContentDialog ImportWarningDialog;
        private global::Microsoft.UI.Xaml.Controls.TextBlock ImportWarningText;
        private global::Microsoft.UI.Xaml.Controls.ContentDialog ExpenseArticlesDialog;
        private global::Microsoft.UI.Xaml.Controls.TextBox ExpenseArticlesSearchBox;
        private global::Microsoft.UI.Xaml.Controls.ListView ExpenseArticlesList;
        private global::Microsoft.UI.Xaml.Controls.ContentDialog ExpenseStoresDialog;
        private global::Microsoft.UI.Xaml.Controls.ListView ExpenseStoresList;
        private global::Microsoft.UI.Xaml.Controls.ContentDialog RemoveExpenseDialog;
        private global::Microsoft.UI.Xaml.Controls.TextBlock RemoveExpenseText;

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
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///Pages/CostsEditorView.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
        }

        private global::SelmeBex.Controls.ComponentBindings Bindings => XBind;
    }
}
