/*
 * Binds a WinUI DataTableView's XAML elements to view-model data: one nested class pushes
 * DataTableRow properties into the elements of a row template, and another connects the control's
 * own named elements and uses the control itself as its data root. For a row, Update_ reads every
 * row property and hands each value to an Update_X method, which writes it to its target element
 * only when the phase bitmask matches. OneTime properties react only to NOT_PHASED or phase 1,
 * while OneWay and TwoWay properties also react to DATA_CHANGED. A tracking helper reaches the
 * bindings object through a weak reference, subscribes to the bound row's PropertyChanged,
 * re-pushes only the property that changed, and then calls CompleteUpdate. Two template elements
 * are realized only on demand, so values meant for them are parked in deferred fields, and queued
 * connection ids are resolved by loading or unloading those elements; the expander toggle's
 * IsChecked also flows back into the row's IsExpanded.
 */
using WinRT;

namespace SelmeBex.Controls.DataTable;
public sealed partial class DataTableView : global::Microsoft.UI.Xaml.Controls.UserControl, global::System.ComponentModel.INotifyPropertyChanged, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    /// <summary>
    /// Implementation of IDataTemplateExtension, IDataTemplateComponent and IComponentConnector
    /// for the x:DataType="vm:DataTableRow" template markup.
    /// </summary>
    private partial class DataTableView_obj54_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, DataTableView.IDataTableView_Bindings
    {
        /// <summary>
        /// Class containing functions to track the listeners associated with
        /// the x:Bind root object implementing INotifyPropertyChanged.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        private class DataTableView_obj54_BindingsTracking
        {
            /// <summary>
            /// Held weakly so that the event subscription and property callbacks this tracker
            /// registers do not keep the bindings object alive; the field is set to null once the
            /// target is found collected.
            /// </summary>
            private global::System.WeakReference<DataTableView.DataTableView_obj54_Bindings> weakRefToBindingObj;

            /// <summary>
            /// Every later callback reaches the bindings object only through the weak reference
            /// created here, never through a strong field.
            /// </summary>
            public DataTableView_obj54_BindingsTracking(DataTableView.DataTableView_obj54_Bindings obj)
            {
                weakRefToBindingObj = new global::System.WeakReference<DataTableView.DataTableView_obj54_Bindings>(obj);
            }

            /// <summary>
            /// Returns the live bindings object, or null. The first time the target is found
            /// collected, this also clears the reference and releases the row subscription, so
            /// later callers get null at once.
            /// </summary>
            public DataTableView.DataTableView_obj54_Bindings TryGetBindingObject()
            {
                DataTableView.DataTableView_obj54_Bindings bindingObj = null;
                if (weakRefToBindingObj != null)
                {
                    weakRefToBindingObj.TryGetTarget(out bindingObj);
                    if (bindingObj == null)
                    {
                        // Cleared before ReleaseAllListeners runs. That call reaches
                        // UpdateChildListeners_(null), which calls this method again; the
                        // reference is now null, so the nested call returns null immediately
                        // instead of recursing.
                        weakRefToBindingObj = null;
                        ReleaseAllListeners();
                    }
                }
                return bindingObj;
            }

            /// <summary>
            /// Passing null detaches the handler from the current bindings.dataRoot and attaches
            /// nothing. The dataRoot field itself keeps its old value.
            /// </summary>
            public void ReleaseAllListeners()
            {
                UpdateChildListeners_(null);
            }

            /// <summary>
            /// Runs whenever the subscribed row raises PropertyChanged. It does nothing if the
            /// bindings object has been collected; otherwise it refreshes the affected bindings and
            /// finishes with CompleteUpdate.
            /// </summary>
            public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
            {
                DataTableView.DataTableView_obj54_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    string propName = e.PropertyName;
                    // If the sender is not a DataTableRow, obj stays null and no setter runs, but
                    // CompleteUpdate below still processes the unloaded-element queue.
                    global::SelmeBex.ViewModels.DataTable.DataTableRow obj = sender as global::SelmeBex.ViewModels.DataTable.DataTableRow;
                    // An empty or null name is the INotifyPropertyChanged signal that any property
                    // may have changed.
                    if ((string.IsNullOrEmpty(propName)))
                    {
                        // If the property name is null or empty, any / all properties may have changed,
                        // so update all the x:Bind bindings.
                        if (obj != null)
                        {
                            // Only the ten OneWay and TwoWay properties are refreshed here;
                            // OneTime ones such as Model, ChildHeader, Children and ScrollingCells
                            // are not. DATA_CHANGED is 0x40000000, and each of these setters tests
                            // a mask that contains that bit, so the AND is non-zero and the value
                            // is written.
                            bindings.Update_ChildRowsVisibility(obj.ChildRowsVisibility, DATA_CHANGED);
                            bindings.Update_ChildHeaderVisibility(obj.ChildHeaderVisibility, DATA_CHANGED);
                            bindings.Update_FrozenPaneWidth(obj.FrozenPaneWidth, DATA_CHANGED);
                            bindings.Update_ScrollingViewportWidth(obj.ScrollingViewportWidth, DATA_CHANGED);
                            bindings.Update_ScrollingPaneMargin(obj.ScrollingPaneMargin, DATA_CHANGED);
                            bindings.Update_ScrollingOffset(obj.ScrollingOffset, DATA_CHANGED);
                            bindings.Update_ScrollingWidth(obj.ScrollingWidth, DATA_CHANGED);
                            bindings.Update_ScrollingScrollMargin(obj.ScrollingScrollMargin, DATA_CHANGED);
                            bindings.Update_IsExpanded(obj.IsExpanded, DATA_CHANGED);
                            bindings.Update_ExpansionGlyph(obj.ExpansionGlyph, DATA_CHANGED);
                        }
                    }
                    else
                    {
                        // Property names not listed below match no case, so nothing is refreshed
                        // for them, yet CompleteUpdate still runs.
                        switch (propName)
                        {
                            case "ChildRowsVisibility":
                                if (obj != null)
                                {
                                    bindings.Update_ChildRowsVisibility(obj.ChildRowsVisibility, DATA_CHANGED);
                                }
                                break;
                            case "ChildHeaderVisibility":
                                if (obj != null)
                                {
                                    bindings.Update_ChildHeaderVisibility(obj.ChildHeaderVisibility, DATA_CHANGED);
                                }
                                break;
                            case "FrozenPaneWidth":
                                if (obj != null)
                                {
                                    bindings.Update_FrozenPaneWidth(obj.FrozenPaneWidth, DATA_CHANGED);
                                }
                                break;
                            case "ScrollingViewportWidth":
                                if (obj != null)
                                {
                                    bindings.Update_ScrollingViewportWidth(obj.ScrollingViewportWidth, DATA_CHANGED);
                                }
                                break;
                            case "ScrollingPaneMargin":
                                if (obj != null)
                                {
                                    bindings.Update_ScrollingPaneMargin(obj.ScrollingPaneMargin, DATA_CHANGED);
                                }
                                break;
                            case "ScrollingOffset":
                                if (obj != null)
                                {
                                    bindings.Update_ScrollingOffset(obj.ScrollingOffset, DATA_CHANGED);
                                }
                                break;
                            case "ScrollingWidth":
                                if (obj != null)
                                {
                                    bindings.Update_ScrollingWidth(obj.ScrollingWidth, DATA_CHANGED);
                                }
                                break;
                            case "ScrollingScrollMargin":
                                if (obj != null)
                                {
                                    bindings.Update_ScrollingScrollMargin(obj.ScrollingScrollMargin, DATA_CHANGED);
                                }
                                break;
                            case "IsExpanded":
                                if (obj != null)
                                {
                                    bindings.Update_IsExpanded(obj.IsExpanded, DATA_CHANGED);
                                }
                                break;
                            case "ExpansionGlyph":
                                if (obj != null)
                                {
                                    bindings.Update_ExpansionGlyph(obj.ExpansionGlyph, DATA_CHANGED);
                                }
                                break;
                        }
                    }

                    // Runs after every handled event while the bindings object is alive, whether
                    // or not any case matched, so a queued load or unload is applied with the same
                    // event.
                    bindings.CompleteUpdate(DATA_CHANGED);
                }
            }


            // Update the current INotifyPropertyChanged listeners based on the latest _dataRoot value.
            public void UpdateChildListeners_(global::SelmeBex.ViewModels.DataTable.DataTableRow obj)
            {
                // Keeps the subscription in step with the row being bound. It does nothing once
                // the bindings object is gone.
                DataTableView.DataTableView_obj54_Bindings bindings = TryGetBindingObject();
                if (bindings != null)
                {
                    // Unsubscribing first means that rebinding the same row leaves exactly one
                    // handler. For example, Update_ called twice with row R runs -= then += each
                    // time, so R holds a single subscription.
                    if (bindings.dataRoot != null)
                    {
                        ((global::System.ComponentModel.INotifyPropertyChanged)bindings.dataRoot).PropertyChanged -= this.PropertyChanged_;
                    }
                    if (obj != null)
                    {
                        // dataRoot is assigned together with the subscription, so the row that
                        // PropertyChanged_ listens to and the row UpdateTwoWay_76_IsChecked writes
                        // to are the same object.
                        bindings.dataRoot = obj;
                        ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += this.PropertyChanged_;
                    }
                }
            }
            /// <summary>
            /// Watches IsChecked on the expander toggle and forwards each change to
            /// UpdateTwoWay_76_IsChecked. Because the bindings object is looked up through the weak
            /// reference, the callback does nothing once that object has been collected.
            /// </summary>
            public void RegisterTwoWayListener_76(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton sourceObject)
            {
                sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton.IsCheckedProperty, (sender, prop) =>
                {
                    DataTableView.DataTableView_obj54_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        bindings.UpdateTwoWay_76_IsChecked();
                    }
                });
            }
        }

        /// <summary>
        /// DisconnectUnloadedObject(int connectionId)
        /// </summary>
        public void DisconnectUnloadedObject(int connectionId)
        {
            // Before dropping the reference to an element, this copies the element's current bound
            // values into the matching deferred fields. The values then survive while the field is
            // null, and the Update_ setters keep writing into those same fields until the element
            // is connected again.
            switch(connectionId)
            {
                case 72:
                // A null field means the element is already disconnected, so the call changes
                // nothing.
                if (obj72 != null)
                {
                    this.obj72CellsDeferredValue = obj72.Cells;
                    this.obj72HorizontalOffsetDeferredValue = obj72.HorizontalOffset;
                    this.obj72 = null;
                }
                break;
                case 73:
                if (obj73 != null)
                {
                    this.obj73WidthDeferredValue = obj73.Width;
                    this.obj73MarginDeferredValue = obj73.Margin;
                    this.obj73ItemsSourceDeferredValue = obj73.ItemsSource;
                    this.obj73 = null;
                }
                break;
                default: 
                // Only ids 72 and 73 belong to elements that can be unloaded; any other id is
                // rejected.
                throw new global::System.ArgumentException("Invalid connectionId.");
            }
        }

        /// <summary>
        /// UpdateUnloadedElement(int connectionId)
        /// </summary>
        private void UpdateUnloadedElement(int connectionId)
        {
            // Resolves a queued id using the load flag last stored by Update_DrawsScrollingCells
            // or Update_UseFullScrollingCells. A true flag realizes the element; a false flag
            // unloads and disconnects it.
            switch(connectionId)
            {
                case 72:
                {
                    if(obj72LoadDeferredValue)
                    {
                        // FindName on the template's root Grid realizes the named x:Load element.
                        // The break that follows leaves the switch, so a loading element is not
                        // disconnected.
                        global::Microsoft.UI.Xaml.FrameworkElement element = this.obj54.Target as global::Microsoft.UI.Xaml.Controls.Grid;
                        element.FindName("ProductMetricCanvas");
                        // DataTableView.Controls.DataTable/DataTableView => global::SelmeBex.Controls.DataTable.DataTableCellsCanvas
                        break;
                    }
                    else if (obj72 != null)
                    {
                        // An element that is present is removed from the tree first. The
                        // disconnect below then saves its values and clears the field, and it is
                        // harmless when obj72 is already null.
                        global::Microsoft.UI.Xaml.Markup.XamlMarkupHelper.UnloadObject(obj72);
                    }
                    DisconnectUnloadedObject(72);
                }
                break;
                case 73:
                {
                    if(obj73LoadDeferredValue)
                    {
                        // Same as the 72 case, but for the ItemsControl named FullMetricCells,
                        // driven by obj73LoadDeferredValue.
                        global::Microsoft.UI.Xaml.FrameworkElement element = this.obj54.Target as global::Microsoft.UI.Xaml.Controls.Grid;
                        element.FindName("FullMetricCells");
                        // DataTableView.Controls.DataTable/DataTableView => global::Microsoft.UI.Xaml.Controls.ItemsControl
                        break;
                    }
                    else if (obj73 != null)
                    {
                        global::Microsoft.UI.Xaml.Markup.XamlMarkupHelper.UnloadObject(obj73);
                    }
                    // Saves obj73's Width, Margin and ItemsSource into deferred fields before
                    // clearing the reference.
                    DisconnectUnloadedObject(73);
                }
                break;
                default: 
                // CompleteUpdate passes every dequeued id to this method, so an id other than 72
                // or 73 in the queue ends in this exception.
                throw new global::System.ArgumentException("Invalid connectionId.");
            }
        }

        /// <summary>
        /// SetDataRoot(object)
        /// </summary>
        public bool SetDataRoot(object newDataRoot)
        {
            // Listeners on the previous row are released first. The new row is not subscribed
            // here; that happens later, when Update_ calls UpdateChildListeners_ with it. A null
            // argument returns false and leaves dataRoot unchanged.
            bindingsTracking.ReleaseAllListeners();
            if(newDataRoot != null)
            {
                // As<T> is the C#/WinRT cast, used because the data object may arrive as a
                // projected runtime object rather than a plain managed instance.
                this.dataRoot = newDataRoot.As<global::SelmeBex.ViewModels.DataTable.DataTableRow>();
                return true;
            }
            return false;
        }

        /// <summary>
        /// CompleteUpdate(int)
        /// </summary>
        private void CompleteUpdate(int phase)
        {
            // Ignores phase and empties the whole queue, handling ids in the order they were
            // queued.
            while (this.UnloadedElementsToUpdate.Count > 0)
            {
                this.UpdateUnloadedElement(this.UnloadedElementsToUpdate.Dequeue());
            }
        }

        /// <summary>
        /// Update_(global::SelmeBex.ViewModels.DataTable.DataTableRow, int phase)
        /// </summary>
        private void Update_(global::SelmeBex.ViewModels.DataTable.DataTableRow obj, int phase)
        {
            // The subscription is moved to obj before any value is pushed, so changes raised from
            // now on reach PropertyChanged_. A null obj still detaches the old handler, skips
            // every setter, and reaches CompleteUpdate.
            bindingsTracking.UpdateChildListeners_(obj);
            if (obj != null)
            {
                // Each block tests phase against a bit mask. With phase NOT_PHASED (0x80000000),
                // every block runs. With DATA_CHANGED (0x40000000), the OneTime mask 0x80000001
                // gives 0, so only the blocks whose mask includes DATA_CHANGED run. With phase 1,
                // every block runs.
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    this.Update_Model((obj.Model), phase);
                }
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    this.Update_ChildRowsVisibility((obj.ChildRowsVisibility), phase);
                    this.Update_ChildHeaderVisibility((obj.ChildHeaderVisibility), phase);
                }
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    this.Update_ChildHeader((obj.ChildHeader), phase);
                    this.Update_Children((obj.Children), phase);
                    this.Update_PinCaption((obj.PinCaption), phase);
                    this.Update_PinVisibility((obj.PinVisibility), phase);
                    this.Update_HideVisibility((obj.HideVisibility), phase);
                }
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    this.Update_FrozenPaneWidth((obj.FrozenPaneWidth), phase);
                    this.Update_ScrollingViewportWidth((obj.ScrollingViewportWidth), phase);
                    this.Update_ScrollingPaneMargin((obj.ScrollingPaneMargin), phase);
                }
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // The load flag for obj72 is handled before ScrollingCells and ScrollingOffset
                    // are pushed. Those setters then write to obj72 if it is connected, or into
                    // its deferred fields if it is not.
                    this.Update_DrawsScrollingCells((obj.DrawsScrollingCells), phase);
                    // ScrollingCells is pushed before UseFullScrollingCells, so at this point
                    // obj73 may still be null and receive its ItemsSource through the deferred
                    // field.
                    this.Update_ScrollingCells((obj.ScrollingCells), phase);
                }
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    this.Update_ScrollingOffset((obj.ScrollingOffset), phase);
                }
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    // Handled before ScrollingWidth and ScrollingScrollMargin, which target the
                    // same obj73 element.
                    this.Update_UseFullScrollingCells((obj.UseFullScrollingCells), phase);
                }
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    this.Update_ScrollingWidth((obj.ScrollingWidth), phase);
                    this.Update_ScrollingScrollMargin((obj.ScrollingScrollMargin), phase);
                }
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    this.Update_ChromeWidth((obj.ChromeWidth), phase);
                    this.Update_FrozenCells((obj.FrozenCells), phase);
                }
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    this.Update_IsExpanded((obj.IsExpanded), phase);
                }
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    this.Update_ExpanderVisibility((obj.ExpanderVisibility), phase);
                }
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    this.Update_ExpansionGlyph((obj.ExpansionGlyph), phase);
                }
            }
            // Runs even when obj is null, so queued unloaded-element work is never left pending
            // after an update.
            CompleteUpdate(phase);
        }
        /// <summary>
        /// Update_Model
        /// </summary>
        private void Update_Model(object obj, int phase)
        {
            // OneTime: written only on NOT_PHASED or phase 1, so replacing Model on the row later
            // does not change obj56's content.
            if((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                // DataTableView.Controls.DataTable/DataTableView: Content = Model Mode=OneTime
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ContentControl_Content(this.obj56, obj, null);
            }
        }
        /// <summary>
        /// Update_ChildRowsVisibility
        /// </summary>
        private void Update_ChildRowsVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            // OneWay: the mask includes DATA_CHANGED, so both full updates and PropertyChanged_
            // refresh obj57's visibility.
            if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                // DataTableView.Controls.DataTable/DataTableView: Visibility = ChildRowsVisibility Mode=OneWay
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj57, obj);
            }
        }
        /// <summary>
        /// Update_ChildHeaderVisibility
        /// </summary>
        private void Update_ChildHeaderVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            // obj58 receives both this OneWay visibility and the OneTime ChildHeader text below.
            if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                // DataTableView.Controls.DataTable/DataTableView: Visibility = ChildHeaderVisibility Mode=OneWay
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj58, obj);
            }
        }
        /// <summary>
        /// Update_ChildHeader
        /// </summary>
        private void Update_ChildHeader(string obj, int phase)
        {
            // OneTime: after the first pass, a change to ChildHeader shows only on another full
            // update, even though the visibility of the same obj58 follows every change.
            if((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                // DataTableView.Controls.DataTable/DataTableView: Text = ChildHeader Mode=OneTime
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(this.obj58, obj, null);
            }
        }
        /// <summary>
        /// Update_Children
        /// </summary>
        private void Update_Children(global::System.Collections.ObjectModel.ObservableCollection<global::SelmeBex.ViewModels.DataTable.DataTableRow> obj, int phase)
        {
            // The collection instance is assigned once. Additions and removals inside the
            // ObservableCollection still reach the ItemsControl through its collection-change
            // events, but assigning a new Children collection on the row is not picked up.
            if((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                // DataTableView.Controls.DataTable/DataTableView: ItemsSource = Children Mode=OneTime
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj59, obj, null);
            }
        }
        /// <summary>
        /// Update_PinCaption
        /// </summary>
        private void Update_PinCaption(string obj, int phase)
        {
            // obj68 gets both its text here and its visibility from PinVisibility, each assigned
            // only once.
            if((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                // DataTableView.Controls.DataTable/DataTableView: Text = PinCaption Mode=OneTime
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_MenuFlyoutItem_Text(this.obj68, obj, null);
            }
        }
        /// <summary>
        /// Update_PinVisibility
        /// </summary>
        private void Update_PinVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            // OneTime, so changing PinVisibility on the row later leaves obj68 as it was.
            if((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                // DataTableView.Controls.DataTable/DataTableView: Visibility = PinVisibility Mode=OneTime
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj68, obj);
            }
        }
        /// <summary>
        /// Update_HideVisibility
        /// </summary>
        private void Update_HideVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            // OneTime visibility for obj69, refreshed only by a full update.
            if((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                // DataTableView.Controls.DataTable/DataTableView: Visibility = HideVisibility Mode=OneTime
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj69, obj);
            }
        }
        /// <summary>
        /// Update_FrozenPaneWidth
        /// </summary>
        private void Update_FrozenPaneWidth(double obj, int phase)
        {
            // OneWay: refreshed on DATA_CHANGED, including by the FrozenPaneWidth case in
            // PropertyChanged_.
            if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                // DataTableView.Controls.DataTable/DataTableView: Width = FrozenPaneWidth Mode=OneWay
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj70, obj);
            }
        }
        /// <summary>
        /// Update_ScrollingViewportWidth
        /// </summary>
        private void Update_ScrollingViewportWidth(double obj, int phase)
        {
            // obj71 takes its width from this property and its margin from ScrollingPaneMargin;
            // both follow PropertyChanged_.
            if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                // DataTableView.Controls.DataTable/DataTableView: Width = ScrollingViewportWidth Mode=OneWay
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj71, obj);
            }
        }
        /// <summary>
        /// Update_ScrollingPaneMargin
        /// </summary>
        private void Update_ScrollingPaneMargin(global::Microsoft.UI.Xaml.Thickness obj, int phase)
        {
            // OneWay margin for obj71, refreshed together with ScrollingViewportWidth during full
            // updates.
            if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                // DataTableView.Controls.DataTable/DataTableView: Margin = ScrollingPaneMargin Mode=OneWay
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Margin(this.obj71, obj);
            }
        }
        /// <summary>
        /// Update_DrawsScrollingCells
        /// </summary>
        private void Update_DrawsScrollingCells(bool obj, int phase)
        {
            // Stores the flag in obj72LoadDeferredValue so that a later UpdateUnloadedElement(72)
            // makes the same load-or-unload choice. True realizes ProductMetricCanvas through
            // FindName; false unloads any present instance and saves its values through
            // DisconnectUnloadedObject.
            if((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                this.obj72LoadDeferredValue = obj;
                if(obj)
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element = obj54.Target as global::Microsoft.UI.Xaml.Controls.Grid;
                    element.FindName("ProductMetricCanvas");
                    // DataTableView.Controls.DataTable/DataTableView => global::SelmeBex.Controls.DataTable.DataTableCellsCanvas
                }
                else
                {
                    if (obj72 != null)
                    {
                        global::Microsoft.UI.Xaml.Markup.XamlMarkupHelper.UnloadObject(obj72);
                    }
                    // DataTableView.Controls.DataTable/DataTableView
                    this.DisconnectUnloadedObject(72);
                }
            }
        }
        /// <summary>
        /// Update_ScrollingCells
        /// </summary>
        private void Update_ScrollingCells(global::System.Collections.Generic.IReadOnlyList<global::SelmeBex.ViewModels.DataTable.DataTableCell> obj, int phase)
        {
            // The same cell list feeds two elements: obj72's Cells and obj73's ItemsSource. Each
            // element that is not connected gets the list through its deferred field instead.
            if((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                // DataTableView.Controls.DataTable/DataTableView: Cells = ScrollingCells Mode=OneTime
                if (this.obj72 != null)
                {
                    DataTableView.XamlBindingSetters.Set_SelmeBex_Controls_DataTable_DataTableCellsCanvas_Cells(this.obj72, obj, null);
                }
                else
                {
                    this.obj72CellsDeferredValue = obj;
                }
                // DataTableView.Controls.DataTable/DataTableView: ItemsSource = ScrollingCells Mode=OneTime
                if (this.obj73 != null)
                {
                    DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj73, obj, null);
                }
                else
                {
                    this.obj73ItemsSourceDeferredValue = obj;
                }
            }
        }
        /// <summary>
        /// Update_ScrollingOffset
        /// </summary>
        private void Update_ScrollingOffset(double obj, int phase)
        {
            // Only obj72 has a HorizontalOffset binding. While obj72 is disconnected, the latest
            // offset accumulates in obj72HorizontalOffsetDeferredValue.
            if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                // DataTableView.Controls.DataTable/DataTableView: HorizontalOffset = ScrollingOffset Mode=OneWay
                if (this.obj72 != null)
                {
                    DataTableView.XamlBindingSetters.Set_SelmeBex_Controls_DataTable_DataTableCellsCanvas_HorizontalOffset(this.obj72, obj);
                }
                else
                {
                    this.obj72HorizontalOffsetDeferredValue = obj;
                }
            }
        }
        /// <summary>
        /// Update_UseFullScrollingCells
        /// </summary>
        private void Update_UseFullScrollingCells(bool obj, int phase)
        {
            // Mirrors Update_DrawsScrollingCells for obj73: it records obj73LoadDeferredValue,
            // then either realizes FullMetricCells or unloads and disconnects it.
            if((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                this.obj73LoadDeferredValue = obj;
                if(obj)
                {
                    global::Microsoft.UI.Xaml.Controls.Grid element = obj54.Target as global::Microsoft.UI.Xaml.Controls.Grid;
                    element.FindName("FullMetricCells");
                    // DataTableView.Controls.DataTable/DataTableView => global::Microsoft.UI.Xaml.Controls.ItemsControl
                }
                else
                {
                    if (obj73 != null)
                    {
                        global::Microsoft.UI.Xaml.Markup.XamlMarkupHelper.UnloadObject(obj73);
                    }
                    // DataTableView.Controls.DataTable/DataTableView
                    this.DisconnectUnloadedObject(73);
                }
            }
        }
        /// <summary>
        /// Update_ScrollingWidth
        /// </summary>
        private void Update_ScrollingWidth(double obj, int phase)
        {
            // When obj73 is absent, the width goes into obj73WidthDeferredValue, the same field
            // DisconnectUnloadedObject fills.
            if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                // DataTableView.Controls.DataTable/DataTableView: Width = ScrollingWidth Mode=OneWay
                if (this.obj73 != null)
                {
                    DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj73, obj);
                }
                else
                {
                    this.obj73WidthDeferredValue = obj;
                }
            }
        }
        /// <summary>
        /// Update_ScrollingScrollMargin
        /// </summary>
        private void Update_ScrollingScrollMargin(global::Microsoft.UI.Xaml.Thickness obj, int phase)
        {
            // Falls back to obj73MarginDeferredValue when obj73 is absent.
            if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                // DataTableView.Controls.DataTable/DataTableView: Margin = ScrollingScrollMargin Mode=OneWay
                if (this.obj73 != null)
                {
                    DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Margin(this.obj73, obj);
                }
                else
                {
                    this.obj73MarginDeferredValue = obj;
                }
            }
        }
        /// <summary>
        /// Update_ChromeWidth
        /// </summary>
        private void Update_ChromeWidth(double obj, int phase)
        {
            // Setting Width, MinWidth and MaxWidth on obj74 to the same value fixes its size. For
            // example, a ChromeWidth of 32 makes obj74 exactly 32 wide. obj76 receives only Width
            // and MaxWidth, so its MinWidth keeps whatever the markup gave it.
            if((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                // DataTableView.Controls.DataTable/DataTableView: Width = ChromeWidth Mode=OneTime
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj74, obj);
                // DataTableView.Controls.DataTable/DataTableView: MinWidth = ChromeWidth Mode=OneTime
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_MinWidth(this.obj74, obj);
                // DataTableView.Controls.DataTable/DataTableView: MaxWidth = ChromeWidth Mode=OneTime
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_MaxWidth(this.obj74, obj);
                // DataTableView.Controls.DataTable/DataTableView: Width = ChromeWidth Mode=OneTime
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(this.obj76, obj);
                // DataTableView.Controls.DataTable/DataTableView: MaxWidth = ChromeWidth Mode=OneTime
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_MaxWidth(this.obj76, obj);
            }
        }
        /// <summary>
        /// Update_FrozenCells
        /// </summary>
        private void Update_FrozenCells(global::System.Collections.Generic.IReadOnlyList<global::SelmeBex.ViewModels.DataTable.DataTableCell> obj, int phase)
        {
            // OneTime ItemsSource for obj75. Only the frozen cell list present at the first full
            // update is used.
            if((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                // DataTableView.Controls.DataTable/DataTableView: ItemsSource = FrozenCells Mode=OneTime
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(this.obj75, obj, null);
            }
        }
        /// <summary>
        /// Update_IsExpanded
        /// </summary>
        private void Update_IsExpanded(bool obj, int phase)
        {
            // IsChecked is a nullable bool, so the value is wrapped. This setter also runs on
            // DATA_CHANGED, so row-side changes to IsExpanded reach the toggle.
            if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                // DataTableView.Controls.DataTable/DataTableView: IsChecked = IsExpanded Mode=TwoWay
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ToggleButton_IsChecked(this.obj76, new global::System.Nullable<bool>(obj), null);
            }
        }
        /// <summary>
        /// The reverse direction of the IsExpanded binding, invoked from the IsChecked callback
        /// registered in RegisterTwoWayListener_76. It writes back only when initialized is true
        /// and a row is bound.
        /// </summary>
        private void UpdateTwoWay_76_IsChecked()
        {
            // DataTableView.Controls.DataTable/DataTableView: IsChecked = IsExpanded Mode=TwoWay
            if (initialized && this.dataRoot != null)
            {
                // If the row raises PropertyChanged for IsExpanded after this assignment,
                // PropertyChanged_ routes the value back to Update_IsExpanded on the same obj76
                // toggle.
                this.dataRoot.IsExpanded = this.obj76.IsChecked.Value;
            }
        }
        /// <summary>
        /// Update_ExpanderVisibility
        /// </summary>
        private void Update_ExpanderVisibility(global::Microsoft.UI.Xaml.Visibility obj, int phase)
        {
            // obj76 also receives IsChecked and the ChromeWidth sizes. This visibility is OneTime,
            // so later changes to ExpanderVisibility are ignored until a full update.
            if((phase & (NOT_PHASED | (1 << 0))) != 0)
            {
                // DataTableView.Controls.DataTable/DataTableView: Visibility = ExpanderVisibility Mode=OneTime
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(this.obj76, obj);
            }
        }
        /// <summary>
        /// Update_ExpansionGlyph
        /// </summary>
        private void Update_ExpansionGlyph(string obj, int phase)
        {
            // OneWay glyph for obj77, so the icon follows ExpansionGlyph whenever PropertyChanged_
            // reports it.
            if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
            {
                // DataTableView.Controls.DataTable/DataTableView: Glyph = ExpansionGlyph Mode=OneWay
                DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(this.obj77, obj, null);
            }
        }
    }

    /// <summary>
    /// Implementation of IComponentConnector for DataTableView.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2607")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.Markup.IComponentConnector")]
    private partial class DataTableView_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, DataTableView.IDataTableView_Bindings
    {
        /// <summary>
        /// The data root here is the DataTableView control itself, assigned through SetDataRoot.
        /// </summary>
        private DataTableView dataRoot;
        /// <summary>
        /// False until Update completes, and reset by StopTracking. Initialize uses it to avoid
        /// running the full update twice.
        /// </summary>
        private bool initialized = false;
        /// <summary>
        /// The top bit, 0x80000000, exceeds int.MaxValue, so unchecked reinterprets it as
        /// int.MinValue. DATA_CHANGED takes the next bit, leaving the low bits free for phase
        /// numbers such as 1 &lt;&lt; 0, so masks can be combined with OR.
        /// </summary>
        private const int NOT_PHASED = unchecked((int)0x80000000);
        private const int DATA_CHANGED = 0x40000000;
        /// <summary>
        /// One field per connected element, each filled by Connect for its connection id.
        /// </summary>
        private global::Microsoft.UI.Xaml.Controls.Border obj36;
        private global::Microsoft.UI.Xaml.Controls.Border obj38;
        private global::Microsoft.UI.Xaml.Controls.ListView obj44;
        private global::Microsoft.UI.Xaml.Controls.StackPanel obj45;
        private global::Microsoft.UI.Xaml.Controls.Grid obj46;
        private global::Microsoft.UI.Xaml.Controls.ProgressRing obj47;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj48;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj49;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj50;
        private global::Microsoft.UI.Xaml.Controls.Button obj51;
        private global::Microsoft.UI.Xaml.Controls.Button obj52;
        private global::Microsoft.UI.Xaml.Controls.Grid obj83;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl obj85;
        private global::Microsoft.UI.Xaml.Controls.ColumnDefinition obj87;
        private global::Microsoft.UI.Xaml.Controls.Button obj88;
        private global::Microsoft.UI.Xaml.Controls.ItemsControl obj89;
        private global::Microsoft.UI.Xaml.Controls.ContentPresenter obj90;
        private global::Microsoft.UI.Xaml.Controls.ContentControl obj91;
        private global::Microsoft.UI.Xaml.Controls.FontIcon obj92;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj93;
        private global::Microsoft.UI.Xaml.Controls.ContentPresenter obj97;
        private global::Microsoft.UI.Xaml.Controls.Button obj98;
        private global::Microsoft.UI.Xaml.Controls.Button obj99;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj101;
        private global::Microsoft.UI.Xaml.Controls.AutoSuggestBox obj102;
        private global::Microsoft.UI.Xaml.Controls.ComboBox obj103;
        private global::Microsoft.UI.Xaml.Controls.ContentPresenter obj104;
        private global::Microsoft.UI.Xaml.Controls.Button obj105;
        private global::SelmeBex.Controls.PeriodRangePicker obj111;
        private global::Microsoft.UI.Xaml.Controls.ContentPresenter obj112;
        private global::Microsoft.UI.Xaml.Controls.Button obj113;
        private global::Microsoft.UI.Xaml.Controls.TextBlock obj114;
        /// <summary>
        /// Created in the constructor before Connect runs, because Connect uses it for ids 102 and
        /// 103.
        /// </summary>
        private DataTableView_obj1_BindingsTracking bindingsTracking;

        /// <summary>
        /// The tracker receives this instance at construction, so it exists before any element is
        /// connected.
        /// </summary>
        public DataTableView_obj1_Bindings()
        {
            this.bindingsTracking = new DataTableView_obj1_BindingsTracking(this);
        }

        /// <summary>
        /// Connect(int connectionId, object target)
        /// </summary>
        public void Connect(int connectionId, object target)
        {
            // Ids not listed fall to the default branch and are ignored rather than rejected.
            switch(connectionId)
            {
                case 36:
                // As<T> performs the C#/WinRT cast from the object supplied by the XAML runtime.
                this.obj36 = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                break;
                case 38:
                this.obj38 = target.As<global::Microsoft.UI.Xaml.Controls.Border>();
                break;
                case 44:
                this.obj44 = target.As<global::Microsoft.UI.Xaml.Controls.ListView>();
                break;
                case 45:
                this.obj45 = target.As<global::Microsoft.UI.Xaml.Controls.StackPanel>();
                break;
                case 46:
                this.obj46 = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                break;
                case 47:
                this.obj47 = target.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>();
                break;
                case 48:
                this.obj48 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
                case 49:
                this.obj49 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
                case 50:
                this.obj50 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
                case 51:
                this.obj51 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                break;
                case 52:
                this.obj52 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                break;
                case 83:
                this.obj83 = target.As<global::Microsoft.UI.Xaml.Controls.Grid>();
                break;
                case 85:
                this.obj85 = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>();
                break;
                case 87:
                this.obj87 = target.As<global::Microsoft.UI.Xaml.Controls.ColumnDefinition>();
                break;
                case 88:
                this.obj88 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                break;
                case 89:
                this.obj89 = target.As<global::Microsoft.UI.Xaml.Controls.ItemsControl>();
                break;
                case 90:
                this.obj90 = target.As<global::Microsoft.UI.Xaml.Controls.ContentPresenter>();
                break;
                case 91:
                this.obj91 = target.As<global::Microsoft.UI.Xaml.Controls.ContentControl>();
                break;
                case 92:
                this.obj92 = target.As<global::Microsoft.UI.Xaml.Controls.FontIcon>();
                break;
                case 93:
                this.obj93 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
                case 97:
                this.obj97 = target.As<global::Microsoft.UI.Xaml.Controls.ContentPresenter>();
                break;
                case 98:
                this.obj98 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                break;
                case 99:
                this.obj99 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                break;
                case 101:
                this.obj101 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
                case 102:
                this.obj102 = target.As<global::Microsoft.UI.Xaml.Controls.AutoSuggestBox>();
                // The two-way listener is attached only after the field is assigned, so it is
                // registered on the AutoSuggestBox instance that was just connected.
                bindingsTracking.RegisterTwoWayListener_102(obj102);
                break;
                case 103:
                this.obj103 = target.As<global::Microsoft.UI.Xaml.Controls.ComboBox>();
                // Same pattern for the ComboBox: field assignment first, then the two-way
                // listener.
                bindingsTracking.RegisterTwoWayListener_103(obj103);
                break;
                case 104:
                this.obj104 = target.As<global::Microsoft.UI.Xaml.Controls.ContentPresenter>();
                break;
                case 105:
                this.obj105 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                break;
                case 111:
                this.obj111 = target.As<global::SelmeBex.Controls.PeriodRangePicker>();
                break;
                case 112:
                this.obj112 = target.As<global::Microsoft.UI.Xaml.Controls.ContentPresenter>();
                break;
                case 113:
                this.obj113 = target.As<global::Microsoft.UI.Xaml.Controls.Button>();
                break;
                case 114:
                this.obj114 = target.As<global::Microsoft.UI.Xaml.Controls.TextBlock>();
                break;
                default:
                break;
            }
            return;
        }
        /// <summary>
        /// Activated(object, global::Microsoft.UI.Xaml.WindowActivatedEventArgs)
        /// </summary>
        public void Activated(object obj, global::Microsoft.UI.Xaml.WindowActivatedEventArgs data)
        {
            // Window activation only calls Initialize. The first activation triggers a full
            // update; later ones do nothing until StopTracking clears initialized.
            this.Initialize();
        }
        /// <summary>
        /// GetBindingConnector(int connectionId, object target)
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", "3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            // Returns null for every id, so no nested binding connector is supplied for any
            // element.
            return null;
        }
        /// <summary>
        /// Initialize()
        /// </summary>
        public void Initialize()
        {
            // Guards against repeated full updates. StopTracking is the only shown way to make
            // this run Update again.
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
            // NOT_PHASED makes every setter mask match. initialized becomes true only after the
            // pass finishes, so it reads false throughout that pass.
            this.Update_(dataRoot, NOT_PHASED);
            initialized = true;
        }

        /// <summary>
        /// StopTracking()
        /// </summary>
        public void StopTracking()
        {
            // Detaches listeners and clears initialized, so the next Initialize or Activated call
            // runs a complete Update again.
            bindingsTracking.ReleaseAllListeners();
            initialized = false;
        }

        /// <summary>
        /// DisconnectUnloadedObject(int connectionId)
        /// </summary>
        public void DisconnectUnloadedObject(int connectionId)
        {
            // This connector has no elements that can be unloaded, so every call throws, whatever
            // the id.
            throw new global::System.ArgumentException("No unloadable elements to disconnect.");
        }

        /// <summary>
        /// SetDataRoot(object)
        /// </summary>
        public bool SetDataRoot(object newDataRoot)
        {
            // As in the row bindings, listeners are released before the new root is stored. A null
            // root returns false and keeps the previous DataTableView as dataRoot.
            bindingsTracking.ReleaseAllListeners();
            if(newDataRoot != null)
            {
                dataRoot = newDataRoot.As<global::SelmeBex.Controls.DataTable.DataTableView>();
                return true;
            }
            return false;
        }
    }
}
