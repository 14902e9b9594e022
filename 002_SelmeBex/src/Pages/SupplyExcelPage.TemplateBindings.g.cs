#pragma warning disable 1591

namespace SelmeBex.Pages
{
    /// <summary>
    /// SupplyExcelPage.
    /// </summary>
    public sealed partial class SupplyExcelPage : global::Microsoft.UI.Xaml.Controls.Page, global::System.IDisposable, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        /// <summary>
        /// SupplyExcelPage_obj76_Bindings
        /// </summary>
        private partial class SupplyExcelPage_obj76_Bindings: global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::SelmeBex.Pages.SupplyExcelPage.ISupplyExcelPage_Bindings
        {
            /// <summary>
            /// Update_Group_PhotoUrl()
            /// </summary>
            private void Update_Group_PhotoUrl(string obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED )) != 0)
                {
                    global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Image_Source(this.obj82, (global::Microsoft.UI.Xaml.Media.ImageSource)(this.LookupConverter("ProductPhotoImageSourceConverter").Convert(obj,typeof(global::Microsoft.UI.Xaml.Media.ImageSource),"preview",null)), null);
                }
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED )) != 0)
                {
                    global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Image_Source(this.obj83, (global::Microsoft.UI.Xaml.Media.ImageSource)(this.LookupConverter("ProductPhotoImageSourceConverter").Convert(obj,typeof(global::Microsoft.UI.Xaml.Media.ImageSource),null,null)), null);
                }
            }

            /// <summary>
            /// SupplyExcelPage_obj76_BindingsTracking
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private class SupplyExcelPage_obj76_BindingsTracking
            {
                global::System.WeakReference<global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj76_Bindings> weakRefToBindingObj;

                public SupplyExcelPage_obj76_BindingsTracking(global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj76_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj76_Bindings>(obj);
                }

                public global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj76_Bindings TryGetBindingObject()
                {
                    global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj76_Bindings bindings = null;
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
                    UpdateChildListeners_(null);
                    UpdateChildListeners_Group(null);
                }

                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj76_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        global::SelmeBex.ViewModels.DataTable.SupplyTableCell cell = sender as global::SelmeBex.ViewModels.DataTable.SupplyTableCell;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (cell != null)
                            {
                                bindings.Update_Width(cell.Width, DATA_CHANGED);
                                bindings.Update_Group(cell.Group, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch(propName)
                            {
                                case "Width":
                                {
                                    if (cell != null)
                                    {
                                        bindings.Update_Width(cell.Width, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "Group":
                                {
                                    if (cell != null)
                                    {
                                        bindings.Update_Group(cell.Group, DATA_CHANGED);
                                    }
                                    break;
                                }
                                default:
                                {
                                    break;
                                }
                            }
                        }
                    }
                }

                public void UpdateChildListeners_(global::SelmeBex.ViewModels.DataTable.SupplyTableCell obj)
                {
                    global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj76_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        if (bindings.dataRoot != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)bindings.dataRoot).PropertyChanged -= PropertyChanged_;
                        }
                        if (obj != null)
                        {
                            bindings.dataRoot = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += PropertyChanged_;
                        }
                    }
                }

                public void PropertyChanged_Group(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj76_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        global::SelmeBex.ViewModels.SupplyProductTableGroup group = sender as global::SelmeBex.ViewModels.SupplyProductTableGroup;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (group != null)
                            {
                                bindings.Update_Group_SizesGlyph(group.SizesGlyph, DATA_CHANGED);
                                bindings.Update_Group_PhotoUrl(group.PhotoUrl, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch(propName)
                            {
                                case "SizesGlyph":
                                {
                                    if (group != null)
                                    {
                                        bindings.Update_Group_SizesGlyph(group.SizesGlyph, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "PhotoUrl":
                                {
                                    if (group != null)
                                    {
                                        bindings.Update_Group_PhotoUrl(group.PhotoUrl, DATA_CHANGED);
                                    }
                                    break;
                                }
                                default:
                                {
                                    break;
                                }
                            }
                        }
                    }
                }

                private SelmeBex.ViewModels.SupplyProductTableGroup cache_Group;

                public void UpdateChildListeners_Group(global::SelmeBex.ViewModels.SupplyProductTableGroup obj)
                {
                    if (obj != cache_Group)
                    {
                        if (cache_Group != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_Group).PropertyChanged -= PropertyChanged_Group;
                            cache_Group = null;
                        }
                        if (obj != null)
                        {
                            cache_Group = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += PropertyChanged_Group;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// SupplyExcelPage_obj85_Bindings
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        private partial class SupplyExcelPage_obj85_Bindings: global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::SelmeBex.Pages.SupplyExcelPage.ISupplyExcelPage_Bindings
        {
            public SupplyExcelPage_obj85_Bindings()
            {
                bindingsTracking = new SupplyExcelPage_obj85_BindingsTracking(this);
            }

            /// <summary>
            /// Connect()
            /// </summary>
            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                    case 85:
                        this.obj85 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target));
                        break;
                    case 86:
                        this.obj86 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);

                        this.bindingsTracking.RegisterTwoWayListener_86(this.obj86);
                        break;
                    default:
                        break;
                }
            }

            /// <summary>
            /// GetBindingConnector(int connectionId, object target)
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                return null;
            }

            private SelmeBex.ViewModels.DataTable.SupplyTableCell dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            private bool removedDataContextHandler = false;
            // Field for weak reference to the target Grid.
            private global::System.WeakReference obj85;
            private global::Microsoft.UI.Xaml.Controls.CheckBox obj86;
            private SupplyExcelPage_obj85_BindingsTracking bindingsTracking;

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }

            /// <summary>
            /// ProcessBinding()
            /// </summary>
            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotImplementedException();
            }

            /// <summary>
            /// ProcessBindings()
            /// </summary>
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int) args.Phase, out nextPhase);
                return nextPhase;
            }

            /// <summary>
            /// ResetTemplate()
            /// </summary>
            public void ResetTemplate()
            {
                Recycle();
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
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
                        // Unregister the DataContextChanged handler, if it exists, because the new
                        // DataContext will be pushed down via {x:Bind}
                        global::Microsoft.UI.Xaml.Controls.Grid element85 = (obj85.Target as global::Microsoft.UI.Xaml.Controls.Grid);
                        if (element85 != null)
                        {
                            element85.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                Update_(global::WinRT.CastExtensions.As<global::SelmeBex.ViewModels.DataTable.SupplyTableCell>(item), 1 << phase);
            }

            /// <summary>
            /// Recycle()
            /// </summary>
            public void Recycle()
            {
                bindingsTracking.ReleaseAllListeners();
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }
            
            /// <summary>
            /// Update()
            /// </summary>
            public void Update()
            {
                Update_(dataRoot, NOT_PHASED);
                initialized = true;
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public void StopTracking()
            {
                bindingsTracking.ReleaseAllListeners();
                initialized = false;
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            /// <summary>
            /// SetDataRoot()
            /// </summary>
            public bool SetDataRoot(object newDataRoot)
            {
                bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    dataRoot = (global::SelmeBex.ViewModels.DataTable.SupplyTableCell) newDataRoot;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Update_()
            /// </summary>
            private void Update_(global::SelmeBex.ViewModels.DataTable.SupplyTableCell obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_(obj);
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_Width(obj.Width, phase);
                        Update_Group(obj.Group, phase);
                    }
                }
            }

            /// <summary>
            /// Update_Width()
            /// </summary>
            private void Update_Width(double obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    if (obj85.Target is global::Microsoft.UI.Xaml.Controls.Grid element85)
                    {
                        // Width
                        global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(element85, obj);
                    }
                }
            }

            /// <summary>
            /// Update_Group()
            /// </summary>
            private void Update_Group(global::SelmeBex.ViewModels.SupplyProductTableGroup obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_Group(obj);
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_Group_IsSelected(obj.IsSelected, phase);
                    }
                }
            }

            /// <summary>
            /// Update_Group_IsSelected()
            /// </summary>
            private void Update_Group_IsSelected(global::System.Nullable<bool> obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    // Group.IsSelected
                    global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ToggleButton_IsChecked(this.obj86, obj, null);
                }
            }

            /// <summary>
            /// UpdateTwoWay_86_IsChecked()
            /// </summary>
            private void UpdateTwoWay_86_IsChecked()
            {
                if (initialized && dataRoot != null)
                {
                    if (dataRoot.Group != null)
                    {
                        dataRoot.Group.IsSelected = this.obj86.IsChecked;
                    }
                }
            }
            /// <summary>
            /// SupplyExcelPage_obj85_BindingsTracking
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private class SupplyExcelPage_obj85_BindingsTracking
            {
                global::System.WeakReference<global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj85_Bindings> weakRefToBindingObj;

                public SupplyExcelPage_obj85_BindingsTracking(global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj85_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj85_Bindings>(obj);
                }

                public global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj85_Bindings TryGetBindingObject()
                {
                    global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj85_Bindings bindings = null;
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
                    UpdateChildListeners_(null);
                    UpdateChildListeners_Group(null);
                }

                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj85_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        global::SelmeBex.ViewModels.DataTable.SupplyTableCell sender_as_SelmeBex_ViewModels_DataTable_SupplyTableCell = sender as global::SelmeBex.ViewModels.DataTable.SupplyTableCell;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (sender_as_SelmeBex_ViewModels_DataTable_SupplyTableCell != null)
                            {
                                bindings.Update_Width(sender_as_SelmeBex_ViewModels_DataTable_SupplyTableCell.Width, DATA_CHANGED);
                                bindings.Update_Group(sender_as_SelmeBex_ViewModels_DataTable_SupplyTableCell.Group, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch(propName)
                            {
                                case "Width":
                                {
                                    if (sender_as_SelmeBex_ViewModels_DataTable_SupplyTableCell != null)
                                    {
                                        bindings.Update_Width(sender_as_SelmeBex_ViewModels_DataTable_SupplyTableCell.Width, DATA_CHANGED);
                                    }
                                    break;
                                }
                                case "Group":
                                {
                                    if (sender_as_SelmeBex_ViewModels_DataTable_SupplyTableCell != null)
                                    {
                                        bindings.Update_Group(sender_as_SelmeBex_ViewModels_DataTable_SupplyTableCell.Group, DATA_CHANGED);
                                    }
                                    break;
                                }
                                default:
                                {
                                    break;
                                }
                            }
                        }
                    }
                }

                public void UpdateChildListeners_(global::SelmeBex.ViewModels.DataTable.SupplyTableCell obj)
                {
                    global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj85_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        if (bindings.dataRoot != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)bindings.dataRoot).PropertyChanged -= PropertyChanged_;
                        }
                        if (obj != null)
                        {
                            // DataRoot
                            bindings.dataRoot = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += PropertyChanged_;
                        }
                    }
                }
                public void PropertyChanged_Group(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj85_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        global::SelmeBex.ViewModels.SupplyProductTableGroup sender_as_SelmeBex_ViewModels_SupplyProductTableGroup = sender as global::SelmeBex.ViewModels.SupplyProductTableGroup;
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (sender_as_SelmeBex_ViewModels_SupplyProductTableGroup != null)
                            {
                                bindings.Update_Group_IsSelected(sender_as_SelmeBex_ViewModels_SupplyProductTableGroup.IsSelected, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch(propName)
                            {
                                case "IsSelected":
                                {
                                    if (sender_as_SelmeBex_ViewModels_SupplyProductTableGroup != null)
                                    {
                                        bindings.Update_Group_IsSelected(sender_as_SelmeBex_ViewModels_SupplyProductTableGroup.IsSelected, DATA_CHANGED);
                                    }
                                    break;
                                }
                                default:
                                {
                                    break;
                                }
                            }
                        }
                    }
                }

                private SelmeBex.ViewModels.SupplyProductTableGroup cache_Group;

                public void UpdateChildListeners_Group(global::SelmeBex.ViewModels.SupplyProductTableGroup obj)
                {
                    if (obj != cache_Group)
                    {
                        if (cache_Group != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_Group).PropertyChanged -= PropertyChanged_Group;
                            cache_Group = null;
                        }
                        if (obj != null)
                        {
                            cache_Group = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged) obj).PropertyChanged += PropertyChanged_Group;
                        }
                    }
                }

                public void RegisterTwoWayListener_86(global::Microsoft.UI.Xaml.Controls.CheckBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton.IsCheckedProperty,
                        (sender, prop) =>
                        {
                            if (TryGetBindingObject() is global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj85_Bindings bindings)
                            {
                                bindings.UpdateTwoWay_86_IsChecked();
                            }
                        });
                }
            }
        }

        /// <summary>
        /// SupplyExcelPage_obj116_Bindings
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        private partial class SupplyExcelPage_obj116_Bindings: global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::SelmeBex.Pages.SupplyExcelPage.ISupplyExcelPage_Bindings
        {
            /// <summary>
            /// Connect()
            /// </summary>
            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                    case 116:
                        this.obj116 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target));
                        break;
                    case 117:
                        this.obj117 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                        break;
                    case 118:
                        this.obj118 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    case 119:
                        this.obj119 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                        break;
                    default:
                        break;
                }
            }

            /// <summary>
            /// GetBindingConnector(int connectionId, object target)
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                return null;
            }

            private SelmeBex.ViewModels.SupplyStoreOption dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            private bool removedDataContextHandler = false;
            // Field for weak reference to the target StackPanel.
            private global::System.WeakReference obj116;
            private global::Microsoft.UI.Xaml.Controls.Border obj117;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj118;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj119;

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }

            /// <summary>
            /// ProcessBinding()
            /// </summary>
            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotImplementedException();
            }

            /// <summary>
            /// ProcessBindings()
            /// </summary>
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int) args.Phase, out nextPhase);
                return nextPhase;
            }

            /// <summary>
            /// ResetTemplate()
            /// </summary>
            public void ResetTemplate()
            {
                Recycle();
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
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
                        // Unregister the DataContextChanged handler, if it exists, because the new
                        // DataContext will be pushed down via {x:Bind}
                        global::Microsoft.UI.Xaml.Controls.StackPanel element116 = (obj116.Target as global::Microsoft.UI.Xaml.Controls.StackPanel);
                        if (element116 != null)
                        {
                            element116.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                Update_(global::WinRT.CastExtensions.As<global::SelmeBex.ViewModels.SupplyStoreOption>(item), 1 << phase);
            }

            /// <summary>
            /// Recycle()
            /// </summary>
            public void Recycle()
            {
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }
            
            /// <summary>
            /// Update()
            /// </summary>
            public void Update()
            {
                Update_(dataRoot, NOT_PHASED);
                initialized = true;
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public void StopTracking()
            {
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            /// <summary>
            /// SetDataRoot()
            /// </summary>
            public bool SetDataRoot(object newDataRoot)
            {
                if (newDataRoot != null)
                {
                    dataRoot = (global::SelmeBex.ViewModels.SupplyStoreOption) newDataRoot;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Update_()
            /// </summary>
            private void Update_(global::SelmeBex.ViewModels.SupplyStoreOption obj, int phase)
            {
                if (obj != default)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_MarketplaceBrush(obj.MarketplaceBrush, phase);
                        Update_DisplayName(obj.DisplayName, phase);
                        Update_MarketplaceBadge(obj.MarketplaceBadge, phase);
                    }
                }
            }

            /// <summary>
            /// Update_MarketplaceBrush()
            /// </summary>
            private void Update_MarketplaceBrush(global::Microsoft.UI.Xaml.Media.Brush obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // MarketplaceBrush
                    global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Border_Background(this.obj117, obj, null);
                }
            }

            /// <summary>
            /// Update_DisplayName()
            /// </summary>
            private void Update_DisplayName(string obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // DisplayName
                    global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj118, obj, null);
                }
            }

            /// <summary>
            /// Update_MarketplaceBadge()
            /// </summary>
            private void Update_MarketplaceBadge(string obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    // MarketplaceBadge
                    global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj119, obj, null);
                }
            }
        }

        /// <summary>
        /// SupplyExcelPage_obj136_Bindings
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        private partial class SupplyExcelPage_obj136_Bindings: global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::SelmeBex.Pages.SupplyExcelPage.ISupplyExcelPage_Bindings
        {
            public SupplyExcelPage_obj136_Bindings()
            {
                bindingsTracking = new SupplyExcelPage_obj136_BindingsTracking(this);
            }

            /// <summary>
            /// Connect()
            /// </summary>
            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                    case 136:
                        this.obj136 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target));
                        this.bindingsTracking.RegisterTwoWayListener_136((this.obj136.Target as global::Microsoft.UI.Xaml.Controls.CheckBox));
                        break;
                    default:
                        break;
                }
            }

            /// <summary>
            /// GetBindingConnector(int connectionId, object target)
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                return null;
            }

            private SelmeBex.ViewModels.SupplySheetOption dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            private bool removedDataContextHandler = false;
            // Field for weak reference to the target CheckBox.
            private global::System.WeakReference obj136;
            private SupplyExcelPage_obj136_BindingsTracking bindingsTracking;

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }

            /// <summary>
            /// ProcessBinding()
            /// </summary>
            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotImplementedException();
            }

            /// <summary>
            /// ProcessBindings()
            /// </summary>
            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int) args.Phase, out nextPhase);
                return nextPhase;
            }

            /// <summary>
            /// ResetTemplate()
            /// </summary>
            public void ResetTemplate()
            {
                Recycle();
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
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
                        // Unregister the DataContextChanged handler, if it exists, because the new
                        // DataContext will be pushed down via {x:Bind}
                        global::Microsoft.UI.Xaml.Controls.CheckBox element136 = (obj136.Target as global::Microsoft.UI.Xaml.Controls.CheckBox);
                        if (element136 != null)
                        {
                            element136.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }
                Update_(global::WinRT.CastExtensions.As<global::SelmeBex.ViewModels.SupplySheetOption>(item), 1 << phase);
            }

            /// <summary>
            /// Recycle()
            /// </summary>
            public void Recycle()
            {
                bindingsTracking.ReleaseAllListeners();
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }
            
            /// <summary>
            /// Update()
            /// </summary>
            public void Update()
            {
                Update_(dataRoot, NOT_PHASED);
                initialized = true;
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public void StopTracking()
            {
                bindingsTracking.ReleaseAllListeners();
                initialized = false;
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            /// <summary>
            /// SetDataRoot()
            /// </summary>
            public bool SetDataRoot(object newDataRoot)
            {
                bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    dataRoot = (global::SelmeBex.ViewModels.SupplySheetOption) newDataRoot;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Update_()
            /// </summary>
            private void Update_(global::SelmeBex.ViewModels.SupplySheetOption obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_(obj);
                if (obj != null)
                {
                    if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                    {
                        Update_Title(obj.Title, phase);
                    }
                    if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                    {
                        Update_IsSelected(obj.IsSelected, phase);
                    }
                }
            }

            /// <summary>
            /// Update_Title()
            /// </summary>
            private void Update_Title(string obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED)) != 0)
                {
                    if (obj136.Target is global::Microsoft.UI.Xaml.Controls.CheckBox element136)
                    {
                        // Content
                        global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(element136, obj, null);
                    }
                }
            }

            /// <summary>
            /// Update_IsSelected()
            /// </summary>
            private void Update_IsSelected(bool obj, int phase)
            {
                if ((phase & ((1 << 0) | NOT_PHASED | DATA_CHANGED)) != 0)
                {
                    if (obj136.Target is global::Microsoft.UI.Xaml.Controls.CheckBox element136)
                    {
                        // IsChecked
                        global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ToggleButton_IsChecked(element136, obj, null);
                    }
                }
            }

            /// <summary>
            /// UpdateTwoWay_136_IsChecked()
            /// </summary>
            private void UpdateTwoWay_136_IsChecked()
            {
                if (initialized && dataRoot != null)
                {
                    dataRoot.IsSelected = (this.obj136.Target as global::Microsoft.UI.Xaml.Controls.CheckBox).IsChecked.Value;
                }
            }
            /// <summary>
            /// SupplyExcelPage_obj136_BindingsTracking
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private partial class SupplyExcelPage_obj136_BindingsTracking
            {
                global::System.WeakReference<global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj136_Bindings> weakRefToBindingObj;

                public SupplyExcelPage_obj136_BindingsTracking(global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj136_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj136_Bindings>(obj);
                }
            }
        }
    }
}

#pragma warning restore 1591

namespace SelmeBex.Pages
{
    public sealed partial class SupplyExcelPage
    {
        private partial class SupplyExcelPage_obj136_Bindings
        {
            private partial class SupplyExcelPage_obj136_BindingsTracking
            {
                public global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj136_Bindings TryGetBindingObject()
                {
                    global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj136_Bindings bindings = null;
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
                    UpdateChildListeners_(null);
                }

                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj136_Bindings bindings = TryGetBindingObject();
                    if (bindings != null && sender is global::SelmeBex.ViewModels.SupplySheetOption option
                        && (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "IsSelected"))
                    {
                        bindings.Update_IsSelected(option.IsSelected, DATA_CHANGED);
                    }
                }

                public void UpdateChildListeners_(global::SelmeBex.ViewModels.SupplySheetOption obj)
                {
                    global::SelmeBex.Pages.SupplyExcelPage.SupplyExcelPage_obj136_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        if (bindings.dataRoot != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)bindings.dataRoot).PropertyChanged -= PropertyChanged_;
                        }
                        if (obj != null)
                        {
                            bindings.dataRoot = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_;
                        }
                    }
                }

                public void RegisterTwoWayListener_136(global::Microsoft.UI.Xaml.Controls.CheckBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton.IsCheckedProperty, (sender, prop) =>
                    {
                        TryGetBindingObject()?.UpdateTwoWay_136_IsChecked();
                    });
                }
            }
        }
    }
}
