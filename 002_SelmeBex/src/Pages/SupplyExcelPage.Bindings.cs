/*
 * Keeps three list-item templates on the supply page in step with their SupplyTableCell view
 * models. Each bindings class gets its UI elements through Connect. It takes a cell either from a
 * list container through ProcessBindings or from a DataContext change, and writes the cell's Width
 * and values from its Group onto those elements through the page's XamlBindingSetters. Nested
 * tracker objects hold the PropertyChanged subscriptions on the cell and its group, and in the
 * first two templates they route each notification back into the same update methods, flagged with
 * DATA_CHANGED. The phase argument is a bit mask, and each write runs only when its mask matches.
 * The third template resolves BooleanVisibilityConverter through LookupConverter, which needs
 * SetConverterLookupRoot to have been called first.
 */
namespace SelmeBex.Pages;
partial class SupplyExcelPage
{
    private partial class SupplyExcelPage_obj70_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, ISupplyExcelPage_Bindings
    {
        // Update methods for each path node used in binding steps.
        private void Update_(global::SelmeBex.ViewModels.DataTable.SupplyTableCell obj, int phase)
        {
            // This runs before the null check, so a null cell still unhooks the previous cell's
            // PropertyChanged handler. For a non-null cell the tracker also makes it the new
            // dataRoot and subscribes to it before any value is read, so changes made after this
            // point reach PropertyChanged_.
            this.bindingsTracking.UpdateChildListeners_(obj);

            if (obj != null)
            {
                // The mask accepts a full update (NOT_PHASED, bit 31), a change notification
                // (DATA_CHANGED, bit 30) or list phase 0 (bit 0). ProcessBindings passes 1 <<
                // phase. Phase 0 gives 1 and passes, while phase 1 gives 2 and phase 2 gives 4,
                // and both skip every write here.
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    Update_Width(obj.Width, phase);
                    // Update_Group is called even when Group is null, so the tracker can drop its
                    // subscription to the group the cell had before.
                    Update_Group(obj.Group, phase);
                }
            }
        }
        /// <summary>
        /// Width goes onto the root Grid, which is held only through a WeakReference. Once the Grid
        /// has been collected, Target is null and the write is skipped without error.
        /// </summary>
        private void Update_Width(double obj, int phase)
        {

            if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            if( ( (global::Microsoft.UI.Xaml.Controls.Grid)(obj70.Target as global::Microsoft.UI.Xaml.Controls.Grid) != (global::Microsoft.UI.Xaml.Controls.Grid)null))
            {
                global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width((obj70.Target as global::Microsoft.UI.Xaml.Controls.Grid), obj);
            }
        }
        /// <summary>
        /// The group listener is moved before the null check. The tracker compares by reference
        /// with cache_Group, so passing the same group again keeps its one subscription, and
        /// passing null only drops the old one; the TextBlock then keeps its last text.
        /// </summary>
        private void Update_Group(global::SelmeBex.ViewModels.SupplyProductTableGroup obj, int phase)
        {
            this.bindingsTracking.UpdateChildListeners_Group(obj);

            if (obj != null)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    Update_Group_SalesCountText(obj.SalesCountText, phase);
                }
            }
        }
        private void Update_Group_SalesCountText(string obj, int phase)
        {

            if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                // Writes SalesCountText into TextBlock 71. Because the mask includes DATA_CHANGED,
                // this write serves both the first fill and later change notifications.
                global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj71, obj, null);
            }
        }

        /// <summary>
        /// Entry point used by list containers. Only phase 0 stores the item as data root and marks
        /// the instance initialized, but every phase falls through to Update_. nextPhase is left at
        /// -1 on every path.
        /// </summary>
        public void ProcessBindings(object item, int itemIndex, int phase, out int nextPhase)
        {
            nextPhase = -1;
            if (phase == 0)
            {
                nextPhase = -1;
                // SetDataRoot drops all listeners before storing the item, and Update_ below
                // subscribes again. A null item leaves the previous dataRoot stored, because
                // SetDataRoot assigns only non-null values.
                SetDataRoot(item);

                // DataContextChangedHandler is removed from the root Grid at most once per
                // instance. After that, only the item passed here moves the data root, and a later
                // DataContext change on the Grid no longer calls Update. If the Grid was already
                // collected, the flag is still set and nothing is removed.
                if(!removedDataContextHandler)
                {
                    removedDataContextHandler = true;
                global::Microsoft.UI.Xaml.Controls.Grid element70 = obj70.Target as global::Microsoft.UI.Xaml.Controls.Grid;
                if (element70 != (global::Microsoft.UI.Xaml.Controls.Grid)null)
                {
                    element70.DataContextChanged -= DataContextChangedHandler;
                }
                }

                // Set initialized only in the first phase (phase 0) without altering it in subsequent phases.
                initialized = true;
            }

            // This runs for every phase, so the cell subscription is refreshed each time. Values
            // are written, and the group listener moved, only when the mask in Update_ passes; for
            // a list call that means phase 0.
            Update_(global::WinRT.CastExtensions.As<global::SelmeBex.ViewModels.DataTable.SupplyTableCell>(item), 1 << phase);

        }

        /// <summary>
        /// Unsubscribes from the cell and its group but keeps dataRoot and initialized, so a
        /// following Initialize does nothing. The next ProcessBindings or Update attaches the
        /// listeners again.
        /// </summary>
        public void Recycle()
        {
            bindingsTracking.ReleaseAllListeners();
        }

        /// <summary>
        /// Runs a full update only if nothing has run yet. A phase-0 ProcessBindings or an earlier
        /// Update turns this into a no-op until StopTracking clears the flag.
        /// </summary>
        public void Initialize()
        {
            if (!initialized)
            {
                Update();
            }
        }

        /// <summary>
        /// Pushes every value from the stored dataRoot with NOT_PHASED, which passes every mask.
        /// With a null dataRoot it writes nothing and only removes the cell listener.
        /// </summary>
        public void Update()
        {
            Update_(this.dataRoot, NOT_PHASED);

            // Update is idempotent and dataRoot is not changed, still marking as initialized for consistency and
            // to avoid double update in ensureInitialized phase.
            initialized = true;
        }

        /// <summary>
        /// Besides dropping the listeners, this clears initialized, so the next Initialize runs a
        /// full update again.
        /// </summary>
        public void StopTracking()
        {
            this.bindingsTracking.ReleaseAllListeners();
            initialized = false;
        }

        /// <summary>
        /// Throws ArgumentException for every connectionId, whatever its value.
        /// </summary>
        public void DisconnectUnloadedObject(int connectionId)
        {
            throw new global::System.ArgumentException("No unloadable elements to disconnect.");
        }

        /// <summary>
        /// Returns true only for a non-null root. DataContextChangedHandler runs Update only in
        /// that case, so a null DataContext leaves the last values on screen with no listeners
        /// attached.
        /// </summary>
        public bool SetDataRoot(object newDataRoot)
        {
            this.bindingsTracking.ReleaseAllListeners();
            if (newDataRoot != null)
            {
                this.dataRoot = global::WinRT.CastExtensions.As<global::SelmeBex.ViewModels.DataTable.SupplyTableCell>(newDataRoot);

                return true;
            }

            return false;
        }

        // DataTemplate bindings tracking class.
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        private class SupplyExcelPage_obj70_BindingsTracking
        {
            /// <summary>
            /// Weak, so a view model that reaches this tracker through its PropertyChanged event
            /// does not also keep the bindings object and its elements alive.
            /// </summary>
            global::System.WeakReference<SupplyExcelPage_obj70_Bindings> weakRefToBindingObj;
            /// <summary>
            /// The group that currently has PropertyChanged_Group attached. It is compared by
            /// reference, so the same group is never subscribed twice.
            /// </summary>
            private SelmeBex.ViewModels.SupplyProductTableGroup cache_Group;

            public SupplyExcelPage_obj70_BindingsTracking(SupplyExcelPage_obj70_Bindings obj)
            {
                weakRefToBindingObj = new global::System.WeakReference<SupplyExcelPage_obj70_Bindings>(obj);
            }

            /// <summary>
            /// Returns null once the bindings object has been collected. At that moment it clears
            /// the weak reference and calls ReleaseAllListeners, which ends the group subscription
            /// held in cache_Group.
            /// </summary>
            public SupplyExcelPage_obj70_Bindings TryGetBindingObject()
            {
                SupplyExcelPage_obj70_Bindings bindingObj = null;
                if (weakRefToBindingObj != null)
                {
                    weakRefToBindingObj.TryGetTarget(out bindingObj);
                    if (bindingObj == null)
                    {
                        weakRefToBindingObj = null;
                        // The reference is cleared first, so when UpdateChildListeners_ calls back
                        // into TryGetBindingObject it gets null and returns at once instead of
                        // recursing.
                        ReleaseAllListeners();
                    }
                }
                return bindingObj;
            }

            /// <summary>
            /// Unsubscribes from the cell while leaving dataRoot stored, then unsubscribes from the
            /// group and clears cache_Group.
            /// </summary>
            public void ReleaseAllListeners()
            {
                UpdateChildListeners_(null);
                this.UpdateChildListeners_Group(null);
            }
            /// <summary>
            /// Routes a change on the cell to the matching update, flagged DATA_CHANGED. A null or
            /// empty property name counts as everything changed and refreshes both Width and Group.
            /// Any other name, or a sender that is not a SupplyTableCell, is ignored.
            /// </summary>
            public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                SupplyExcelPage_obj70_Bindings bindingObj = TryGetBindingObject();
                if (bindingObj != null)
                {
                    string propName = e.PropertyName;
                    var senderAsSource = sender as global::SelmeBex.ViewModels.DataTable.SupplyTableCell;
                    if (string.IsNullOrEmpty(propName))
                    {
                        if(senderAsSource != null)
                        {
                            bindingObj.Update_Width(senderAsSource.Width, DATA_CHANGED);
                            bindingObj.Update_Group(senderAsSource.Group, DATA_CHANGED);
                        }
                        return;
                    }

                    switch(propName)
                    {
                    case "Width":
                        if(senderAsSource != null) bindingObj.Update_Width(senderAsSource.Width, DATA_CHANGED);
                        break;
                    case "Group":
                        if(senderAsSource != null) bindingObj.Update_Group(senderAsSource.Group, DATA_CHANGED);
                        break;
                    }
                }
            }
            /// <summary>
            /// Always removes the handler from the current dataRoot before adding it to obj, so
            /// repeated calls with the same cell end with one handler from this tracker. This is
            /// also where dataRoot is replaced. With null, the old root stays stored but
            /// unsubscribed; with no live bindings object, nothing happens.
            /// </summary>
            public void UpdateChildListeners_(global::SelmeBex.ViewModels.DataTable.SupplyTableCell obj)
            {
                SupplyExcelPage_obj70_Bindings bindingObj = this.TryGetBindingObject();
                if (bindingObj != null)
                {
                    if(bindingObj.dataRoot != null)
                    {
                        ((global::System.ComponentModel.INotifyPropertyChanged)bindingObj.dataRoot).PropertyChanged -= this.PropertyChanged_;
                    }

                    if (obj != null)
                    {
                        bindingObj.dataRoot = obj;
                        ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += this.PropertyChanged_;
                    }
                }
            }
            /// <summary>
            /// The same routing for the group. Only SalesCountText, or a null or empty name,
            /// updates TextBlock 71; other group properties are ignored.
            /// </summary>
            public void PropertyChanged_Group(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                SupplyExcelPage_obj70_Bindings bindingObj = TryGetBindingObject();
                if (bindingObj != null)
                {
                    string propName = e.PropertyName;
                    var senderAsSource = sender as global::SelmeBex.ViewModels.SupplyProductTableGroup;
                    if (string.IsNullOrEmpty(propName))
                    {
                        if(senderAsSource != null)
                        {
                            bindingObj.Update_Group_SalesCountText(senderAsSource.SalesCountText, DATA_CHANGED);
                        }
                        return;
                    }

                    switch(propName)
                    {
                    case "SalesCountText":
                        if(senderAsSource != null) bindingObj.Update_Group_SalesCountText(senderAsSource.SalesCountText, DATA_CHANGED);
                        break;
                    }
                }
            }
            public void UpdateChildListeners_Group(global::SelmeBex.ViewModels.SupplyProductTableGroup obj)
            {
                // Same reference as before: nothing to do. This keeps repeated updates from
                // stacking handlers on one group.
                if(obj != cache_Group)
                {
                    if(cache_Group != null)
                    {
                        ((global::System.ComponentModel.INotifyPropertyChanged)cache_Group).PropertyChanged -= this.PropertyChanged_Group;
                        cache_Group = null;
                    }
                    if(obj != null)
                    {
                        cache_Group = obj;
                        ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += this.PropertyChanged_Group;
                    }
                }
            }
        };
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IDataTemplateExtension")]
    private partial class SupplyExcelPage_obj73_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, ISupplyExcelPage_Bindings
    {
        /// <summary>
        /// The cell last given to SetDataRoot or to the tracker. Update reads from it, and the
        /// tracker keeps its PropertyChanged subscription on it.
        /// </summary>
        private global::SelmeBex.ViewModels.DataTable.SupplyTableCell dataRoot;
        private bool initialized = false;
        /// <summary>
        /// 1 &lt;&lt; 31 sets the sign bit, so the value is int.MinValue. It is only ever tested
        /// with bitwise AND, never compared by size.
        /// </summary>
        private const int NOT_PHASED = (1 << 31);
        /// <summary>
        /// Bit 30, passed by the tracker when a PropertyChanged notification triggers the update
        /// instead of a load or list phase.
        /// </summary>
        private const int DATA_CHANGED = (int)(1 << 30);

        // Update methods for each path node used in binding steps.
        private void Update_(global::SelmeBex.ViewModels.DataTable.SupplyTableCell obj, int phase)
        {
            this.bindingsTracking.UpdateChildListeners_(obj);

            if (obj != null)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    Update_Width(obj.Width, phase);
                    Update_Group(obj.Group, phase);
                }
            }
        }
        private void Update_Width(double obj, int phase)
        {

            // The width goes onto the Grid of this template. The same weak-reference check skips
            // the write once the Grid is gone.
            if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            if( ( (global::Microsoft.UI.Xaml.Controls.Grid)(obj73.Target as global::Microsoft.UI.Xaml.Controls.Grid) != (global::Microsoft.UI.Xaml.Controls.Grid)null))
            {
                global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width((obj73.Target as global::Microsoft.UI.Xaml.Controls.Grid), obj);
            }
        }
        private void Update_Group(global::SelmeBex.ViewModels.SupplyProductTableGroup obj, int phase)
        {
            this.bindingsTracking.UpdateChildListeners_Group(obj);

            if (obj != null)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    // The second template shows RecommendationTotalText from the group where the
                    // first showed SalesCountText. Otherwise the update path is the same.
                    Update_Group_RecommendationTotalText(obj.RecommendationTotalText, phase);
                }
            }
        }
        private void Update_Group_RecommendationTotalText(string obj, int phase)
        {

            if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                // Writes into TextBlock 74. The mask includes DATA_CHANGED, so notifications from
                // the group refresh it.
                global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj74, obj, null);
            }
        }
        /// <summary>
        /// The root Grid is held weakly and the TextBlock strongly. Code that uses the root must
        /// check Target for null, as Update_Width does.
        /// </summary>
        private global::System.WeakReference obj73;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj74;
        private SupplyExcelPage_obj73_BindingsTracking bindingsTracking;
        private bool removedDataContextHandler;

        public SupplyExcelPage_obj73_Bindings()
        {
            this.bindingsTracking = new SupplyExcelPage_obj73_BindingsTracking(this);
        }

        /// <summary>
        /// Must run before any update, since the update methods write straight to obj74. Id 73 is
        /// the root Grid and 74 the TextBlock; any other id is ignored.
        /// </summary>
        public void Connect(int connectionId, object target)
        {
            switch(connectionId)
            {
                case 73:
                    this.obj73 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target));
                    break;
                case 74:
                    this.obj74 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                default:
                    break;
            }
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            // Returns null for every id, so no element in this template gets its own connector.
            return null;
        }
        public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
        {
            // Only a non-null new DataContext triggers a full update. A null one just drops the
            // listeners.
            if(SetDataRoot(args.NewValue))
            {
                Update();
            }
        }

        /// <summary>
        /// Returns false for any phase. Phased work goes through ProcessBindings instead.
        /// </summary>
        public bool ProcessBinding(uint phase)
        {
            return false;
        }

        /// <summary>
        /// Adapts a container-content-changing event to the item, index and phase overload, casting
        /// Phase from uint to int. It returns that overload's nextPhase, which is -1.
        /// </summary>
        public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
        {
            int nextPhase = -1;
            ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out nextPhase);
            return nextPhase;
        }

        /// <summary>
        /// Same as Recycle: listeners are dropped, while the stored cell and the initialized flag
        /// are kept.
        /// </summary>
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

                if(!removedDataContextHandler)
                {
                    removedDataContextHandler = true;
                // The root element is read through the weak reference. If it was collected, the
                // handler removal is skipped but the flag stays set.
                global::Microsoft.UI.Xaml.Controls.Grid element73 = obj73.Target as global::Microsoft.UI.Xaml.Controls.Grid;
                if (element73 != (global::Microsoft.UI.Xaml.Controls.Grid)null)
                {
                    element73.DataContextChanged -= DataContextChangedHandler;
                }
                }

                // Set initialized only in the first phase (phase 0) without altering it in subsequent phases.
                initialized = true;
            }

            Update_(global::WinRT.CastExtensions.As<global::SelmeBex.ViewModels.DataTable.SupplyTableCell>(item), 1 << phase);

        }

        /// <summary>
        /// Recycling leaves the last written text and width on the elements. Only the subscriptions
        /// end.
        /// </summary>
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
            Update_(this.dataRoot, NOT_PHASED);

            // Update is idempotent and dataRoot is not changed, still marking as initialized for consistency and
            // to avoid double update in ensureInitialized phase.
            initialized = true;
        }

        public void StopTracking()
        {
            this.bindingsTracking.ReleaseAllListeners();
            initialized = false;
        }

        public void DisconnectUnloadedObject(int connectionId)
        {
            throw new global::System.ArgumentException("No unloadable elements to disconnect.");
        }

        /// <summary>
        /// Note that ReleaseAllListeners runs even when newDataRoot is null, so a null value
        /// detaches the old cell without replacing it.
        /// </summary>
        public bool SetDataRoot(object newDataRoot)
        {
            this.bindingsTracking.ReleaseAllListeners();
            if (newDataRoot != null)
            {
                this.dataRoot = global::WinRT.CastExtensions.As<global::SelmeBex.ViewModels.DataTable.SupplyTableCell>(newDataRoot);

                return true;
            }

            return false;
        }

        // DataTemplate bindings tracking class.
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        private class SupplyExcelPage_obj73_BindingsTracking
        {
            global::System.WeakReference<SupplyExcelPage_obj73_Bindings> weakRefToBindingObj;
            private SelmeBex.ViewModels.SupplyProductTableGroup cache_Group;

            /// <summary>
            /// The tracker is created by the bindings constructor and holds its owner only weakly.
            /// The strong link runs from the bindings object to the tracker, not back.
            /// </summary>
            public SupplyExcelPage_obj73_BindingsTracking(SupplyExcelPage_obj73_Bindings obj)
            {
                weakRefToBindingObj = new global::System.WeakReference<SupplyExcelPage_obj73_Bindings>(obj);
            }

            public SupplyExcelPage_obj73_Bindings TryGetBindingObject()
            {
                SupplyExcelPage_obj73_Bindings bindingObj = null;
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
                this.UpdateChildListeners_Group(null);
            }
            /// <summary>
            /// Handles cell notifications for the second template. Width and Group are the only
            /// names acted on, and a null or empty name refreshes both.
            /// </summary>
            public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                SupplyExcelPage_obj73_Bindings bindingObj = TryGetBindingObject();
                if (bindingObj != null)
                {
                    string propName = e.PropertyName;
                    var senderAsSource = sender as global::SelmeBex.ViewModels.DataTable.SupplyTableCell;
                    if (string.IsNullOrEmpty(propName))
                    {
                        if(senderAsSource != null)
                        {
                            bindingObj.Update_Width(senderAsSource.Width, DATA_CHANGED);
                            bindingObj.Update_Group(senderAsSource.Group, DATA_CHANGED);
                        }
                        return;
                    }

                    switch(propName)
                    {
                    case "Width":
                        if(senderAsSource != null) bindingObj.Update_Width(senderAsSource.Width, DATA_CHANGED);
                        break;
                    case "Group":
                        if(senderAsSource != null) bindingObj.Update_Group(senderAsSource.Group, DATA_CHANGED);
                        break;
                    }
                }
            }
            /// <summary>
            /// The same rule as in the first template: dataRoot changes only for a non-null obj and
            /// only while the bindings object is alive.
            /// </summary>
            public void UpdateChildListeners_(global::SelmeBex.ViewModels.DataTable.SupplyTableCell obj)
            {
                SupplyExcelPage_obj73_Bindings bindingObj = this.TryGetBindingObject();
                if (bindingObj != null)
                {
                    if(bindingObj.dataRoot != null)
                    {
                        ((global::System.ComponentModel.INotifyPropertyChanged)bindingObj.dataRoot).PropertyChanged -= this.PropertyChanged_;
                    }

                    if (obj != null)
                    {
                        bindingObj.dataRoot = obj;
                        ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += this.PropertyChanged_;
                    }
                }
            }
            /// <summary>
            /// Only RecommendationTotalText, or a null or empty name, causes a write. Other group
            /// properties are ignored.
            /// </summary>
            public void PropertyChanged_Group(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                SupplyExcelPage_obj73_Bindings bindingObj = TryGetBindingObject();
                if (bindingObj != null)
                {
                    string propName = e.PropertyName;
                    var senderAsSource = sender as global::SelmeBex.ViewModels.SupplyProductTableGroup;
                    if (string.IsNullOrEmpty(propName))
                    {
                        if(senderAsSource != null)
                        {
                            bindingObj.Update_Group_RecommendationTotalText(senderAsSource.RecommendationTotalText, DATA_CHANGED);
                        }
                        return;
                    }

                    switch(propName)
                    {
                    case "RecommendationTotalText":
                        if(senderAsSource != null) bindingObj.Update_Group_RecommendationTotalText(senderAsSource.RecommendationTotalText, DATA_CHANGED);
                        break;
                    }
                }
            }
            /// <summary>
            /// Unsubscribing happens before the new group is stored, so a handler is never left on
            /// a group that cache_Group no longer names.
            /// </summary>
            public void UpdateChildListeners_Group(global::SelmeBex.ViewModels.SupplyProductTableGroup obj)
            {
                if(obj != cache_Group)
                {
                    if(cache_Group != null)
                    {
                        ((global::System.ComponentModel.INotifyPropertyChanged)cache_Group).PropertyChanged -= this.PropertyChanged_Group;
                        cache_Group = null;
                    }
                    if(obj != null)
                    {
                        cache_Group = obj;
                        ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += this.PropertyChanged_Group;
                    }
                }
            }
        };
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IDataTemplateExtension")]
    private partial class SupplyExcelPage_obj76_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, ISupplyExcelPage_Bindings
    {
        private global::SelmeBex.ViewModels.DataTable.SupplyTableCell dataRoot;
        private bool initialized = false;
        /// <summary>
        /// Same bit as in the other templates: NOT_PHASED, bit 31, marks a full update that passes
        /// every mask.
        /// </summary>
        private const int NOT_PHASED = (1 << 31);
        private const int DATA_CHANGED = (int)(1 << 30);

        // Update methods for each path node used in binding steps.
        private void Update_(global::SelmeBex.ViewModels.DataTable.SupplyTableCell obj, int phase)
        {
            this.bindingsTracking.UpdateChildListeners_(obj);

            if (obj != null)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    Update_Width(obj.Width, phase);
                    Update_Group(obj.Group, phase);
                }
            }
        }
        private void Update_Width(double obj, int phase)
        {

            if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            if( ( (global::Microsoft.UI.Xaml.Controls.Grid)(obj76.Target as global::SelmeBex.Controls.InteractiveCellPanel) != (global::Microsoft.UI.Xaml.Controls.Grid)null))
            {
                global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width((obj76.Target as global::SelmeBex.Controls.InteractiveCellPanel), obj);
            }
        }
        private void Update_Group(global::SelmeBex.ViewModels.SupplyProductTableGroup obj, int phase)
        {
            this.bindingsTracking.UpdateChildListeners_Group(obj);

            if (obj != null)
            {
                // This mask leaves out DATA_CHANGED. HasSizes, DisplayName, ArticleText and
                // ShowsArticle are written only on the first fill or a full update, not when a
                // change notification passes DATA_CHANGED, even if that notification replaces the
                // cell's Group.
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    Update_Group_HasSizes(obj.HasSizes, phase);
                    Update_Group_DisplayName(obj.DisplayName, phase);
                    Update_Group_ArticleText(obj.ArticleText, phase);
                    Update_Group_ShowsArticle(obj.ShowsArticle, phase);
                }
                // SizesGlyph keeps DATA_CHANGED in its mask, so it follows change notifications,
                // unlike the one-time values above.
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    Update_Group_SizesGlyph(obj.SizesGlyph, phase);
                }
                // SizesText is again a one-time value: written on phase 0 or NOT_PHASED only.
                if((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    Update_Group_SizesText(obj.SizesText, phase);
                }
                // PhotoUrl, like SizesGlyph, is refreshed on DATA_CHANGED as well.
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    Update_Group_PhotoUrl(obj.PhotoUrl, phase);
                }
            }
        }
        /// <summary>
        /// One bool drives two targets: the panel's IsInteractive is set directly, and Button 79's
        /// Visibility is set through BooleanVisibilityConverter.
        /// </summary>
        private void Update_Group_HasSizes(bool obj, int phase)
        {

            if((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                if( ( (global::Microsoft.UI.Xaml.Controls.Grid)(obj76.Target as global::SelmeBex.Controls.InteractiveCellPanel) != (global::Microsoft.UI.Xaml.Controls.Grid)null))
                {
                    global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_SelmeBex_Controls_InteractiveCellPanel_IsInteractive((obj76.Target as global::SelmeBex.Controls.InteractiveCellPanel), obj);
                }
                // The converter is looked up by key on every call and gets only the value and the
                // target type; parameter and language are passed as null.
                global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj79, (global::Microsoft.UI.Xaml.Visibility)(object)LookupConverter("BooleanVisibilityConverter")?.Convert(obj, typeof(global::Microsoft.UI.Xaml.Visibility), null, null));
            }
        }
        /// <summary>
        /// The same string fills both the Text and the tooltip of TextBlock 77.
        /// </summary>
        private void Update_Group_DisplayName(string obj, int phase)
        {

            if((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj77, obj, null);
                global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj77, obj, null);
            }
        }
        /// <summary>
        /// ArticleText fills Text and the tooltip of TextBlock 78. ShowsArticle below controls
        /// whether that same element is visible.
        /// </summary>
        private void Update_Group_ArticleText(string obj, int phase)
        {

            if((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj78, obj, null);
                global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ToolTipService_ToolTip(this.obj78, obj, null);
            }
        }
        private void Update_Group_ShowsArticle(bool obj, int phase)
        {

            if((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                // ShowsArticle becomes Visibility through the same converter key as HasSizes, so
                // both follow that converter's mapping of true and false.
                global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj78, (global::Microsoft.UI.Xaml.Visibility)(object)LookupConverter("BooleanVisibilityConverter")?.Convert(obj, typeof(global::Microsoft.UI.Xaml.Visibility), null, null));
            }
        }
        private void Update_Group_SizesGlyph(string obj, int phase)
        {

            if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                // SizesGlyph sets the Glyph of FontIcon 80. It is one of the values in this
                // template refreshed on change notifications.
                global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(this.obj80, obj, null);
            }
        }
        private void Update_Group_SizesText(string obj, int phase)
        {

            if((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                // SizesText goes into TextBlock 81 and is set only on phase 0 or a full update.
                global::SelmeBex.Pages.SupplyExcelPage.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj81, obj, null);
            }
        }
        /// <summary>
        /// The root panel is weak, like the roots of the other templates. The child elements are
        /// held strongly once Connect has stored them.
        /// </summary>
        private global::System.WeakReference obj76;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj77;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj78;
        private global::Microsoft.UI.Xaml.Controls.Button obj79;
        private global::Microsoft.UI.Xaml.Controls.FontIcon obj80;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj81;
        private global::Microsoft.UI.Xaml.Controls.Image obj82;
        private global::Microsoft.UI.Xaml.Controls.Image obj83;
        private SupplyExcelPage_obj76_BindingsTracking bindingsTracking;
        /// <summary>
        /// Cache of the lookup root's Resources. It is filled by the first LookupConverter call and
        /// never reset afterwards.
        /// </summary>
        private global::Microsoft.UI.Xaml.ResourceDictionary localResources;
        /// <summary>
        /// Set by SetConverterLookupRoot and set back to null by the first LookupConverter call
        /// once the Resources are cached.
        /// </summary>
        private global::System.WeakReference<global::Microsoft.UI.Xaml.FrameworkElement> converterLookupRoot;
        private bool removedDataContextHandler;

        public SupplyExcelPage_obj76_Bindings()
        {
            this.bindingsTracking = new SupplyExcelPage_obj76_BindingsTracking(this);
        }

        /// <summary>
        /// Ids 76 to 83 map to the panel, three TextBlocks, the Button, the FontIcon and two
        /// Images. Unknown ids are ignored.
        /// </summary>
        public void Connect(int connectionId, object target)
        {
            switch(connectionId)
            {
                case 76:
                    this.obj76 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::SelmeBex.Controls.InteractiveCellPanel>(target));
                    break;
                case 77:
                    this.obj77 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 78:
                    this.obj78 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 79:
                    this.obj79 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    break;
                case 80:
                    this.obj80 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                    break;
                case 81:
                    this.obj81 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                case 82:
                    this.obj82 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                    break;
                case 83:
                    this.obj83 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                    break;
                default:
                    break;
            }
        }

        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            return null;
        }
        public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
        {
            // As in the other templates, only a non-null DataContext causes an Update; a null one
            // only detaches listeners.
            if(SetDataRoot(args.NewValue))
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

        /// <summary>
        /// The same phase handling as the other templates: phase 0 stores the item and detaches the
        /// DataContext handler, and nextPhase stays -1.
        /// </summary>
        public void ProcessBindings(object item, int itemIndex, int phase, out int nextPhase)
        {
            nextPhase = -1;
            if (phase == 0)
            {
                nextPhase = -1;
                SetDataRoot(item);

                if(!removedDataContextHandler)
                {
                    removedDataContextHandler = true;
                global::SelmeBex.Controls.InteractiveCellPanel element76 = obj76.Target as global::SelmeBex.Controls.InteractiveCellPanel;
                // The panel is compared against a Grid-typed null. The handler is removed only
                // while the panel is still alive.
                if (element76 != (global::Microsoft.UI.Xaml.Controls.Grid)null)
                {
                    element76.DataContextChanged -= DataContextChangedHandler;
                }
                }

                // Set initialized only in the first phase (phase 0) without altering it in subsequent phases.
                initialized = true;
            }

            // Each list phase reaches Update_, but with 1 << phase only phase 0 matches the masks
            // that write values.
            Update_(global::WinRT.CastExtensions.As<global::SelmeBex.ViewModels.DataTable.SupplyTableCell>(item), 1 << phase);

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

        /// <summary>
        /// NOT_PHASED passes the one-time masks too, so Update is the path that refreshes
        /// DisplayName and the other values left out of change notifications.
        /// </summary>
        public void Update()
        {
            Update_(this.dataRoot, NOT_PHASED);

            // Update is idempotent and dataRoot is not changed, still marking as initialized for consistency and
            // to avoid double update in ensureInitialized phase.
            initialized = true;
        }

        public void StopTracking()
        {
            this.bindingsTracking.ReleaseAllListeners();
            initialized = false;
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
                this.dataRoot = global::WinRT.CastExtensions.As<global::SelmeBex.ViewModels.DataTable.SupplyTableCell>(newDataRoot);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Must be called before the first LookupConverter, which reads the root through this
        /// reference. Calls made after that first lookup have no effect, because the cached
        /// Resources are kept.
        /// </summary>
        public void SetConverterLookupRoot(global::Microsoft.UI.Xaml.FrameworkElement rootElement)
        {
            this.converterLookupRoot = new global::System.WeakReference<global::Microsoft.UI.Xaml.FrameworkElement>(rootElement);
        }

        /// <summary>
        /// On the first call, copies the root's Resources into localResources and drops the weak
        /// reference. Each call then checks that dictionary for the key and falls back to
        /// Application.Current.Resources. For example, "BooleanVisibilityConverter" comes from the
        /// root's dictionary if it holds that key, otherwise from the application's.
        /// </summary>
        public global::Microsoft.UI.Xaml.Data.IValueConverter LookupConverter(string key)
        {
            if (this.localResources == null)
            {
                global::Microsoft.UI.Xaml.FrameworkElement lookupRoot;
                this.converterLookupRoot.TryGetTarget(out lookupRoot);
                this.localResources = lookupRoot.Resources;
                this.converterLookupRoot = null;
            }
            // The found resource is cast to IValueConverter. A resource under this key that is not
            // a converter makes the cast throw.
            return (global::Microsoft.UI.Xaml.Data.IValueConverter) (this.localResources.ContainsKey(key) ? this.localResources[key] : global::Microsoft.UI.Xaml.Application.Current.Resources[key]);
        }
    }
}

partial class SupplyExcelPage
{
    private partial class SupplyExcelPage_obj70_Bindings
    {
        /// <summary>
        /// Shared by both declarations of this class: Update reads it, and the tracker replaces it
        /// and subscribes to it.
        /// </summary>
        private global::SelmeBex.ViewModels.DataTable.SupplyTableCell dataRoot;
        private bool initialized = false;
        private const int NOT_PHASED = (1 << 31);
        /// <summary>
        /// Bit 30, the flag the tracker passes for PropertyChanged-driven updates. The masks in
        /// Update_ and its helpers test it.
        /// </summary>
        private const int DATA_CHANGED = (1 << 30);
        /// <summary>
        /// Set by the first phase-0 ProcessBindings once the DataContextChanged handler has been
        /// removed, so removal is tried only once.
        /// </summary>
        private bool removedDataContextHandler = false;
        /// <summary>
        /// The root Grid, held weakly. Update_Width and ProcessBindings check Target before using
        /// it.
        /// </summary>
        private global::System.WeakReference obj70;
        /// <summary>
        /// The TextBlock that receives SalesCountText. It stays null until Connect receives id 71.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj71;
        private SupplyExcelPage_obj70_BindingsTracking bindingsTracking;

        public SupplyExcelPage_obj70_Bindings()
        {
            bindingsTracking = new SupplyExcelPage_obj70_BindingsTracking(this);
        }

        /// <summary>
        /// Id 70 is the root Grid and 71 the TextBlock; other ids are ignored. It must run before
        /// updates, since Update_Group_SalesCountText writes to obj71.
        /// </summary>
        public void Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 70:
                    this.obj70 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target));
                    break;
                case 71:
                    this.obj71 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    break;
                default:
                    break;
            }
        }

        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            // Returns null for every id: no element in this template has its own connector.
            return null;
        }

        public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
        {
            // A non-null DataContext becomes the new data root and gets a full update. A null one
            // only drops the listeners.
            if (SetDataRoot(args.NewValue))
            {
                Update();
            }
        }

        public bool ProcessBinding(uint phase)
        {
            // Throws NotImplementedException whenever called. This template's phased work goes
            // through ProcessBindings.
            throw new global::System.NotImplementedException();
        }

        public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
        {
            int nextPhase = -1;
            // The event's uint Phase is cast to int before the phase bit is built, so phase 0 maps
            // to mask 1.
            ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out nextPhase);
            return nextPhase;
        }

        public void ResetTemplate()
        {
            // Releases the cell and group subscriptions and leaves dataRoot and initialized as
            // they were.
            Recycle();
        }
    }
}
