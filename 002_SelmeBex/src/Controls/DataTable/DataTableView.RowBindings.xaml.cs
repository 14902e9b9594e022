/*
 * Keeps the elements of one data table row template in step with a DataTableRow view model through
 * two nested binder classes that share one set of entry points: Connect records each element as
 * the template creates it, Update pushes every bound value at once, and ProcessBindings pushes
 * only the group whose bit matches the requested phase. In the first binder, the tracking helper
 * subscribes to the row's PropertyChanged event and re-pushes just the changed property under the
 * DATA_CHANGED flag. Two elements per binder can be realized or unloaded at run time, and while
 * one is absent its bound values wait in the matching DeferredValue fields until Connect copies
 * them in. A queue of such element ids is drained at the end of each update pass in the first
 * binder, so each element's load state follows the row's flags. The tracking helper holds its
 * binder only weakly, and it unsubscribes the previous row before it subscribes a new one.
 */
#pragma warning disable IDE0055 // Disable "Fix formatting" for generated code

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using SelmeBex.ViewModels.DataTable;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.System;


namespace SelmeBex.Controls.DataTable
{
    public sealed partial class DataTableView : global::Microsoft.UI.Xaml.Controls.UserControl, global::System.ComponentModel.INotifyPropertyChanged, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        private partial class DataTableView_obj61_Bindings: global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, DataTableView.IDataTableView_Bindings
        {
            /// <summary>
            /// The row currently bound. SetDataRoot assigns it, and UpdateChildListeners_ assigns
            /// it whenever a non-null row gets subscribed. A null root passed to SetDataRoot leaves
            /// the previous row here.
            /// </summary>
            private global::SelmeBex.ViewModels.DataTable.DataTableRow dataRoot;
            /// <summary>
            /// Becomes true after phase-0 processing or after Update. StopTracking clears it, so a
            /// later Initialize runs a full Update again.
            /// </summary>
            private bool initialized = false;
            /// <summary>
            /// The sign bit, which cannot collide with the phase bits 1&lt;&lt;0 through
            /// 1&lt;&lt;5. Update passes it so that every group's mask test in Update_ succeeds.
            /// </summary>
            private const int NOT_PHASED = (1 << 31);
            /// <summary>
            /// Passed by PropertyChanged_. Only the groups whose masks include this bit react to
            /// change notifications; the groups masked by (1&lt;&lt;31) plus a phase bit ignore it.
            /// </summary>
            private const int DATA_CHANGED = (1 << 30);
            /// <summary>
            /// Holds connection ids, 64 and 65, whose realized or unloaded state still has to be
            /// matched to the stored load flags. Connect(63) fills it and CompleteUpdate empties
            /// it.
            /// </summary>
            private Queue<int> UnloadedElementsToUpdate = new Queue<int>();
            /// <summary>
            /// Makes sure the DataContextChanged handler is detached only on the first phase-0
            /// call.
            /// </summary>
            private bool removedDataContextHandler = false;

            // Values for (Nullable<SelmeBex.Controls.DataTable.DataTableRowHost>) (target as DataTableRowHost)
            private global::System.WeakReference obj61;

            // Values for (Nullable<Microsoft.UI.Xaml.Controls.StackPanel>) (target as StackPanel)
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj62;

            // Values for (Nullable<Microsoft.UI.Xaml.Controls.Grid>) (target as Grid)
            private global::Microsoft.UI.Xaml.Controls.Grid obj63;

            // Values for (Nullable<SelmeBex.Controls.DataTable.DataTableCellsCanvas>) (target as DataTableCellsCanvas)
            private global::SelmeBex.Controls.DataTable.DataTableCellsCanvas obj64;
            /// <summary>
            /// Holds the last DrawsScrollingCells value. UpdateUnloadedElement reads it to decide
            /// whether to realize or unload the canvas.
            /// </summary>
            private bool obj64LoadDeferredValue;
            /// <summary>
            /// Holds the cells to show while the canvas is not realized; Connect(64) copies them
            /// onto the canvas once it exists.
            /// </summary>
            private object obj64CellsDeferredValue;
            /// <summary>
            /// Holds the scroll offset received while the canvas is absent, applied in Connect(64).
            /// </summary>
            private double obj64HorizontalOffsetDeferredValue;

            // Values for (Nullable<Microsoft.UI.Xaml.Controls.ItemsControl>) (target as ItemsControl)
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj65;
            /// <summary>
            /// Holds the last UseFullScrollingCells value; it decides whether connection 65 is
            /// realized or unloaded.
            /// </summary>
            private bool obj65LoadDeferredValue;
            /// <summary>
            /// Width, margin and items source for the ItemsControl are parked in these fields while
            /// it is unloaded, then reapplied by Connect(65).
            /// </summary>
            private double obj65WidthDeferredValue;
            private global::Microsoft.UI.Xaml.Thickness obj65MarginDeferredValue;
            private object obj65ItemsSourceDeferredValue;

            // Values for (Nullable<Microsoft.UI.Xaml.Controls.Border>) (target as Border)
            private global::Microsoft.UI.Xaml.Controls.Border obj66;

            // Values for (Nullable<Microsoft.UI.Xaml.Controls.ItemsControl>) (target as ItemsControl)
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj67;

            /// <summary>
            /// Owns the PropertyChanged subscription to dataRoot and routes notifications back into
            /// this binder.
            /// </summary>
            private DataTableView_obj61_BindingsTracking bindingsTracking;

            /// <summary>
            /// The tracking helper is created here and holds only a weak reference back, so it does
            /// not keep the binder alive.
            /// </summary>
            public DataTableView_obj61_Bindings()
            {
                bindingsTracking = new DataTableView_obj61_BindingsTracking(this);
            }


            // IComponentConnector

            public void Connect(int connectionId, object target)
            {
                // Called once per connected element with its id. Ids that are not listed fall to
                // the empty default and are ignored.
                switch(connectionId)
                {
                default:
                    break;
                case 61:
                    // The row host is held weakly. Later it serves as the FindName root and as the
                    // source of DataContextChanged.
                    obj61 = new global::System.WeakReference(target as global::SelmeBex.Controls.DataTable.DataTableRowHost);
                    break;
                case 62:
                    obj62 = target as global::Microsoft.UI.Xaml.Controls.StackPanel;
                    break;
                case 63:
                    obj63 = target as global::Microsoft.UI.Xaml.Controls.Grid;
                    // Connecting the grid queues both on-demand elements, so the next
                    // CompleteUpdate realizes or unloads each one by its flag. The Contains checks
                    // stop an id from being queued twice if Connect(63) repeats before the queue
                    // is drained.
                    if (!UnloadedElementsToUpdate.Contains(64))
                    {
                        UnloadedElementsToUpdate.Enqueue(64);
                    }
                    if (!UnloadedElementsToUpdate.Contains(65))
                    {
                        UnloadedElementsToUpdate.Enqueue(65);
                    }
                    break;
                case 64:
                    // Reached when FindName realizes the canvas. Values stored while it was absent
                    // are restored here; for example, a ScrollingOffset of 120 that arrived
                    // earlier sits in obj64HorizontalOffsetDeferredValue and is set now.
                    obj64 = target as global::SelmeBex.Controls.DataTable.DataTableCellsCanvas;
                    if (obj64 != null)
                    {
                        DataTableView.XamlBindingSetters.Set_SelmeBex_Controls_DataTable_DataTableCellsCanvas_Cells(obj64, obj64CellsDeferredValue, null);
                    }
                    if (obj64 != null)
                    {
                        DataTableView.XamlBindingSetters.Set_SelmeBex_Controls_DataTable_DataTableCellsCanvas_HorizontalOffset(obj64, obj64HorizontalOffsetDeferredValue);
                    }
                    break;
                case 65:
                    // Restores the three values parked for the ItemsControl while it was unloaded.
                    obj65 = target as global::Microsoft.UI.Xaml.Controls.ItemsControl;
                    if (obj65 != null)
                    {
                        DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(obj65, obj65WidthDeferredValue);
                    }
                    if (obj65 != null)
                    {
                        DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Margin(obj65, obj65MarginDeferredValue);
                    }
                    if (obj65 != null)
                    {
                        DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj65, obj65ItemsSourceDeferredValue, null);
                    }
                    break;
                case 66:
                    obj66 = target as global::Microsoft.UI.Xaml.Controls.Border;
                    break;
                case 67:
                    obj67 = target as global::Microsoft.UI.Xaml.Controls.ItemsControl;
                    break;
                }
            }

            // IComponentConnector2
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCode]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                // This template has no nested binding connectors.
                return null;
            }

            /// <summary>
            /// Rebinds and runs a full Update when the row host's DataContext changes to a non-null
            /// value. A null new value keeps the old row and its values.
            /// </summary>
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }

            /*
            * 
            * Warning: This method is not implemented on DataTemplate bindings, as template functions are only called during first phase.
            *
            */
            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotSupportedException();
            }

            // IDataTemplateComponent

            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                // Adapts the list container's ContainerContentChanging arguments to the overload
                // below and reports its next phase.
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)(args.Phase), out nextPhase);
                return nextPhase;
            }

            public void ResetTemplate()
            {
                // Drops the row subscription so that a recycled container stops reacting to its
                // previous row.
                Recycle();
            }

            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                // nextPhase is left at -1 on every path, so no follow-up phase is requested and
                // only the caller's phase group is applied.
                nextPhase = -1;
                // Phase 0 binds the row and detaches DataContextChanged, so from then on container
                // phases rather than DataContext changes drive the updates.
                if (phase == 0)
                {
                    nextPhase = -1;
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        var element = obj61.Target as global::SelmeBex.Controls.DataTable.DataTableRowHost;
                        if (element != null)
                        {
                            element.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }

                // The phase number becomes a single bit: phase 3 gives 8, which matches only the
                // (1<<3) mask in Update_, so just UseFullScrollingCells is applied. Update_ also
                // resubscribes the listener to this item.
                Update_(item as global::SelmeBex.ViewModels.DataTable.DataTableRow, 1 << (int)phase);
            }

            public void Recycle()
            {
                // Unsubscribes from the current row. The element references and the deferred
                // values are kept.
                bindingsTracking.ReleaseAllListeners();
            }

            // IDataTemplateComponent

            public void Initialize()
            {
                // A full update runs only if neither phase 0 nor Update has happened since
                // construction or StopTracking.
                if (!initialized)
                {
                    Update();
                }
            }

            public void Update()
            {
                // NOT_PHASED passes every group's mask, so all eleven properties are pushed and
                // the unload queue is drained.
                Update_(dataRoot, NOT_PHASED);
                initialized = true;
            }

            public void StopTracking()
            {
                // Unsubscribes and clears initialized, so Initialize will push everything again.
                bindingsTracking.ReleaseAllListeners();
                initialized = false;
            }

            /// <summary>
            /// Copies the element's current values into the deferred fields before dropping the
            /// reference, so a later Connect restores exactly what was shown. If the element is
            /// already null the values are left untouched. Ids other than 64 and 65 throw.
            /// </summary>
            public void DisconnectUnloadedObject(int connectionId)
            {
                switch (connectionId)
                {
                case 64:
                    if(obj64 != null)
                    {
                        obj64CellsDeferredValue = obj64.Cells;
                        obj64HorizontalOffsetDeferredValue = obj64.HorizontalOffset;
                        obj64 = null;
                    }
                    break;
                case 65:
                    if(obj65 != null)
                    {
                        obj65WidthDeferredValue = obj65.Width;
                        obj65MarginDeferredValue = obj65.Margin;
                        obj65ItemsSourceDeferredValue = obj65.ItemsSource;
                        obj65 = null;
                    }
                    break;
                default:
                    throw new global::System.ArgumentException("Invalid connectionId.");
                }
            }

            /// <summary>
            /// Applies a stored load flag. When the flag is true, FindName realizes the named
            /// element under the row host, which leads to Connect(64 or 65). When it is false, the
            /// element is unloaded if present and its values are saved.
            /// </summary>
            private void UpdateUnloadedElement(int connectionId)
            {
                switch (connectionId)
                {
                case 64:
                    if (obj64LoadDeferredValue)
                    {
                        var element = obj61.Target as global::SelmeBex.Controls.DataTable.DataTableRowHost;
                        element.FindName("ProductSizeMetricCanvas");
                    }
                    else
                    {
                        if (obj64 != null)
                        {
                            global::Microsoft.UI.Xaml.Markup.XamlMarkupHelper.UnloadObject(obj64);
                        }
                        DisconnectUnloadedObject(64);
                    }
                    break;
                case 65:
                    if (obj65LoadDeferredValue)
                    {
                        var element = obj61.Target as global::SelmeBex.Controls.DataTable.DataTableRowHost;
                        element.FindName("FullSizeMetricCells");
                    }
                    else
                    {
                        if (obj65 != null)
                        {
                            global::Microsoft.UI.Xaml.Markup.XamlMarkupHelper.UnloadObject(obj65);
                        }
                        DisconnectUnloadedObject(65);
                    }
                    break;
                default:
                    throw new global::System.ArgumentException("Invalid connectionId.");
                }
            }

            /// <summary>
            /// Releases the listener on the old row first. A non-null object that is not a
            /// DataTableRow still returns true but leaves dataRoot null. Null returns false and
            /// keeps the previous row.
            /// </summary>
            public bool SetDataRoot(object newDataRoot)
            {
                bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    dataRoot = newDataRoot as global::SelmeBex.ViewModels.DataTable.DataTableRow;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Empties the queue completely, and each dequeued id is reconciled once per pass.
            /// </summary>
            private void CompleteUpdate(int phase)
            {
                while(UnloadedElementsToUpdate.Count > 0)
                {
                    UpdateUnloadedElement(UnloadedElementsToUpdate.Dequeue());
                }
            }

            // Update methods for each path node used in binding steps.
            private void Update_(global::SelmeBex.ViewModels.DataTable.DataTableRow obj, int phase)
            {
                // The previous row is unsubscribed and obj is subscribed before any values are
                // pushed. With a null obj this only unsubscribes.
                bindingsTracking.UpdateChildListeners_(obj);

                if (obj != null)
                {
                    // Each group runs when the phase value shares a bit with its mask. For
                    // example, phase 0 becomes 1 and runs only this group, while NOT_PHASED runs
                    // all six groups.
                    if( (phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        Update_FrozenPaneWidth(obj.FrozenPaneWidth, phase);
                        Update_ScrollingViewportWidth(obj.ScrollingViewportWidth, phase);
                        Update_ScrollingPaneMargin(obj.ScrollingPaneMargin, phase);
                    }
                    // The load flag is handled before the cells. If FindName realizes the canvas
                    // here, obj64 is non-null by the time Update_ScrollingCells runs, so the cells
                    // go straight onto it.
                    if( (phase & ((1 << 31) | (1 << 1))) != 0)
                    {
                        Update_DrawsScrollingCells(obj.DrawsScrollingCells, phase);
                        Update_ScrollingCells(obj.ScrollingCells, phase);
                    }
                    if( (phase & (NOT_PHASED | DATA_CHANGED | (1 << 2))) != 0)
                    {
                        Update_ScrollingOffset(obj.ScrollingOffset, phase);
                    }
                    if( (phase & ((1 << 31) | (1 << 3))) != 0)
                    {
                        Update_UseFullScrollingCells(obj.UseFullScrollingCells, phase);
                    }
                    if( (phase & (NOT_PHASED | DATA_CHANGED | (1 << 4))) != 0)
                    {
                        Update_ScrollingWidth(obj.ScrollingWidth, phase);
                        Update_ScrollingScrollMargin(obj.ScrollingScrollMargin, phase);
                    }
                    if( (phase & ((1 << 31) | (1 << 5))) != 0)
                    {
                        Update_ChromeWidth(obj.ChromeWidth, phase);
                        Update_FrozenCells(obj.FrozenCells, phase);
                    }
                }
                // Runs even when obj is null, so queued elements are still reconciled with the
                // last stored flags.
                CompleteUpdate(phase);
            }

            /// <summary>
            /// Sets the StackPanel width to the frozen pane width.
            /// </summary>
            private void Update_FrozenPaneWidth(global::System.Double obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(obj62, obj);
                }
            }
            /// <summary>
            /// The grid's width and margin both come from the scrolling viewport.
            /// </summary>
            private void Update_ScrollingViewportWidth(global::System.Double obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(obj63, obj);
                }
            }
            private void Update_ScrollingPaneMargin(global::Microsoft.UI.Xaml.Thickness obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Margin(obj63, obj);
                }
            }
            /// <summary>
            /// The flag is stored first so that a later queued reconciliation uses the same
            /// decision. True realizes the canvas; false unloads it and saves its values.
            /// </summary>
            private void Update_DrawsScrollingCells(global::System.Boolean obj, int phase)
            {
                if((phase & ((1 << 31) | (1 << 1))) != 0)
                {
                    obj64LoadDeferredValue = obj;
                    if(obj)
                    {
                        var element = obj61.Target as global::SelmeBex.Controls.DataTable.DataTableRowHost;
                        element.FindName("ProductSizeMetricCanvas");
                    }
                    else
                    {
                        if (obj64 != null)
                        {
                            global::Microsoft.UI.Xaml.Markup.XamlMarkupHelper.UnloadObject(obj64);
                        }
                        DisconnectUnloadedObject(64);
                    }
                }
            }
            /// <summary>
            /// The same list feeds both the canvas and the ItemsControl; whichever one is absent
            /// keeps the list in its deferred field instead.
            /// </summary>
            private void Update_ScrollingCells(global::System.Collections.Generic.IReadOnlyList<global::SelmeBex.ViewModels.DataTable.DataTableCell> obj, int phase)
            {
                if((phase & ((1 << 31) | (1 << 1))) != 0)
                {
                    if(obj64 != null)
                    {
                        DataTableView.XamlBindingSetters.Set_SelmeBex_Controls_DataTable_DataTableCellsCanvas_Cells(obj64, obj, null);
                    }
                    else
                    {
                        obj64CellsDeferredValue = obj;
                    }
                    if(obj65 != null)
                    {
                        DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj65, obj, null);
                    }
                    else
                    {
                        obj65ItemsSourceDeferredValue = obj;
                    }
                }
            }
            /// <summary>
            /// Only the canvas uses the offset; while it is unloaded the value waits in
            /// obj64HorizontalOffsetDeferredValue.
            /// </summary>
            private void Update_ScrollingOffset(global::System.Double obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 2))) != 0)
                {
                    if(obj64 != null)
                    {
                        DataTableView.XamlBindingSetters.Set_SelmeBex_Controls_DataTable_DataTableCellsCanvas_HorizontalOffset(obj64, obj);
                    }
                    else
                    {
                        obj64HorizontalOffsetDeferredValue = obj;
                    }
                }
            }
            /// <summary>
            /// Works like Update_DrawsScrollingCells, but for the ItemsControl named
            /// FullSizeMetricCells.
            /// </summary>
            private void Update_UseFullScrollingCells(global::System.Boolean obj, int phase)
            {
                if((phase & ((1 << 31) | (1 << 3))) != 0)
                {
                    obj65LoadDeferredValue = obj;
                    if(obj)
                    {
                        var element = obj61.Target as global::SelmeBex.Controls.DataTable.DataTableRowHost;
                        element.FindName("FullSizeMetricCells");
                    }
                    else
                    {
                        if (obj65 != null)
                        {
                            global::Microsoft.UI.Xaml.Markup.XamlMarkupHelper.UnloadObject(obj65);
                        }
                        DisconnectUnloadedObject(65);
                    }
                }
            }
            /// <summary>
            /// Width and margin go to the ItemsControl when it is realized and to the deferred
            /// fields otherwise.
            /// </summary>
            private void Update_ScrollingWidth(global::System.Double obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 4))) != 0)
                {
                    if(obj65 != null)
                    {
                        DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(obj65, obj);
                    }
                    else
                    {
                        obj65WidthDeferredValue = obj;
                    }
                }
            }
            private void Update_ScrollingScrollMargin(global::Microsoft.UI.Xaml.Thickness obj, int phase)
            {
                if((phase & (NOT_PHASED | DATA_CHANGED | (1 << 4))) != 0)
                {
                    if(obj65 != null)
                    {
                        DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Margin(obj65, obj);
                    }
                    else
                    {
                        obj65MarginDeferredValue = obj;
                    }
                }
            }
            /// <summary>
            /// Width, MinWidth and MaxWidth all receive the same value, which pins the border: a
            /// ChromeWidth of 32 yields 32, 32 and 32.
            /// </summary>
            private void Update_ChromeWidth(global::System.Double obj, int phase)
            {
                if((phase & ((1 << 31) | (1 << 5))) != 0)
                {
                    DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(obj66, obj);
                    DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_MinWidth(obj66, obj);
                    DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_MaxWidth(obj66, obj);
                }
            }
            /// <summary>
            /// The frozen cells go to the ItemsControl that is always connected, so no deferred
            /// copy is needed here.
            /// </summary>
            private void Update_FrozenCells(global::System.Collections.Generic.IReadOnlyList<global::SelmeBex.ViewModels.DataTable.DataTableCell> obj, int phase)
            {
                if((phase & ((1 << 31) | (1 << 5))) != 0)
                {
                    DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj67, obj, null);
                }
            }


            /// <summary>
            /// Bridges the row's PropertyChanged event to the binder without the row keeping the
            /// binder alive.
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCode]
            private class DataTableView_obj61_BindingsTracking
            {
                /// <summary>
                /// Weak, so that the row's event subscription cannot keep the binder reachable.
                /// </summary>
                global::System.WeakReference<DataTableView.DataTableView_obj61_Bindings> weakRefToBindingObj;

                public DataTableView_obj61_BindingsTracking(DataTableView_obj61_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<DataTableView.DataTableView_obj61_Bindings>(obj);
                }

                /// <summary>
                /// Returns null once the binder has been collected. In that case it nulls the
                /// reference before calling ReleaseAllListeners, so the nested TryGetBindingObject
                /// call returns null at once instead of recursing.
                /// </summary>
                public DataTableView.DataTableView_obj61_Bindings TryGetBindingObject()
                {
                    DataTableView.DataTableView_obj61_Bindings bindingObj = null;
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

                /// <summary>
                /// Passing null only unsubscribes from dataRoot; dataRoot itself is not cleared.
                /// </summary>
                public void ReleaseAllListeners()
                {
                    UpdateChildListeners_(null);
                }

                /// <summary>
                /// Re-pushes changed row properties under DATA_CHANGED. Only the six properties
                /// whose groups include that bit are handled here.
                /// </summary>
                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    DataTableView.DataTableView_obj61_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        global::SelmeBex.ViewModels.DataTable.DataTableRow obj = sender as global::SelmeBex.ViewModels.DataTable.DataTableRow;
                        // A null or empty property name means every property may have changed, so
                        // all six tracked values are refreshed.
                        if (string.IsNullOrEmpty(propName))
                        {
                            if (obj != null)
                            {
                                bindings.Update_FrozenPaneWidth(obj.FrozenPaneWidth, DATA_CHANGED);
                                bindings.Update_ScrollingViewportWidth(obj.ScrollingViewportWidth, DATA_CHANGED);
                                bindings.Update_ScrollingPaneMargin(obj.ScrollingPaneMargin, DATA_CHANGED);
                                bindings.Update_ScrollingOffset(obj.ScrollingOffset, DATA_CHANGED);
                                bindings.Update_ScrollingWidth(obj.ScrollingWidth, DATA_CHANGED);
                                bindings.Update_ScrollingScrollMargin(obj.ScrollingScrollMargin, DATA_CHANGED);
                            }

                        }
                        else
                        {
                            // Names not listed, including those of the five phase-only properties,
                            // cause no push.
                            switch (propName)
                            {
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
                            }
                        }
                        // Drains the unload queue after every notification, including ignored
                        // ones.
                        bindings.CompleteUpdate(DATA_CHANGED);
                    }
                }

                /// <summary>
                /// Moves the subscription from the current dataRoot to obj and makes obj the new
                /// root. If the binder has been collected, nothing is changed.
                /// </summary>
                public void UpdateChildListeners_(global::SelmeBex.ViewModels.DataTable.DataTableRow obj)
                {
                    DataTableView.DataTableView_obj61_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        // The old row is unsubscribed before the new one is added, so a row passed
                        // twice ends up with a single handler.
                        if (bindings.dataRoot != null)
                        {
                            bindings.dataRoot.PropertyChanged -= PropertyChanged_;
                        }
                        if (obj != null)
                        {
                            // dataRoot is only replaced by a non-null row, so ReleaseAllListeners
                            // leaves the old reference in place.
                            bindings.dataRoot = obj;
                            obj.PropertyChanged += PropertyChanged_;
                        }
                    }
                }
            }
        };

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
        [global::System.Diagnostics.DebuggerNonUserCode]
        private partial class DataTableView_obj54_Bindings: global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, DataTableView.IDataTableView_Bindings
        {
            /// <summary>
            /// The row bound to this template. Here it is read by Update and written by
            /// SetDataRoot.
            /// </summary>
            private global::SelmeBex.ViewModels.DataTable.DataTableRow dataRoot;
            /// <summary>
            /// Set by phase-0 processing and Update, cleared by StopTracking; Initialize checks it.
            /// </summary>
            private bool initialized = false;
            /// <summary>
            /// The sign bit, passed by Update so that the whole template is processed in one pass.
            /// </summary>
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);
            /// <summary>
            /// Makes the DataContextChanged unhook in ProcessBindings happen only once.
            /// </summary>
            private bool removedDataContextHandler = false;

            // Values for (Nullable<Microsoft.UI.Xaml.Controls.Grid>) (target as Grid)
            global::System.WeakReference obj54;

            // Values for (Nullable<Microsoft.UI.Xaml.Controls.ContentControl>) (target as ContentControl)
            private global::Microsoft.UI.Xaml.Controls.ContentControl obj56;

            // Values for (Nullable<Microsoft.UI.Xaml.Controls.StackPanel>) (target as StackPanel)
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj57;

            // Values for (Nullable<Microsoft.UI.Xaml.Controls.TextBlock>) (target as TextBlock)
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj58;

            // Values for (Nullable<Microsoft.UI.Xaml.Controls.ItemsControl>) (target as ItemsControl)
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj59;

            // Values for (Nullable<Microsoft.UI.Xaml.Controls.MenuFlyoutItem>) (target as MenuFlyoutItem)
            private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem obj68;

            // Values for (Nullable<Microsoft.UI.Xaml.Controls.MenuFlyoutItem>) (target as MenuFlyoutItem)
            private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem obj69;

            // Values for (Nullable<Microsoft.UI.Xaml.Controls.StackPanel>) (target as StackPanel)
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj70;

            // Values for (Nullable<Microsoft.UI.Xaml.Controls.Grid>) (target as Grid)
            private global::Microsoft.UI.Xaml.Controls.Grid obj71;

            // Values for (Nullable<SelmeBex.Controls.DataTable.DataTableCellsCanvas>) (target as DataTableCellsCanvas)
            private global::SelmeBex.Controls.DataTable.DataTableCellsCanvas obj72;
            /// <summary>
            /// Load flag and parked values for the canvas with connection id 72; Connect(72)
            /// reapplies the cells and the offset.
            /// </summary>
            private bool obj72LoadDeferredValue;
            private object obj72CellsDeferredValue;
            private double obj72HorizontalOffsetDeferredValue;

            // Values for (Nullable<Microsoft.UI.Xaml.Controls.ItemsControl>) (target as ItemsControl)
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj73;
            /// <summary>
            /// Load flag and parked width, margin and items source for the ItemsControl with id 73;
            /// Connect(73) reapplies them.
            /// </summary>
            private bool obj73LoadDeferredValue;
            private double obj73WidthDeferredValue;
            private global::Microsoft.UI.Xaml.Thickness obj73MarginDeferredValue;
            private object obj73ItemsSourceDeferredValue;

            // Values for (Nullable<Microsoft.UI.Xaml.Controls.Border>) (target as Border)
            private global::Microsoft.UI.Xaml.Controls.Border obj74;

            // Values for (Nullable<Microsoft.UI.Xaml.Controls.ItemsControl>) (target as ItemsControl)
            private global::Microsoft.UI.Xaml.Controls.ItemsControl obj75;

            // Values for (Nullable<Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>) (target as ToggleButton)
            private global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton obj76;

            // Values for (Nullable<Microsoft.UI.Xaml.Controls.FontIcon>) (target as FontIcon)
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj77;

            /// <summary>
            /// Holds ids 72 and 73 after Connect(71), with duplicates filtered out.
            /// </summary>
            private Queue<int> UnloadedElementsToUpdate = new Queue<int>();
            private DataTableView_obj54_BindingsTracking bindingsTracking;

            /// <summary>
            /// Creates the tracking helper, which receives this binder.
            /// </summary>
            public DataTableView_obj54_Bindings()
            {
                bindingsTracking = new DataTableView_obj54_BindingsTracking(this);
            }


            // IComponentConnector

            public void Connect(int connectionId, object target)
            {
                // Records each connected element by id; unknown ids are ignored.
                switch(connectionId)
                {
                default:
                    break;
                case 54:
                    // The root grid is held weakly and is used to detach DataContextChanged.
                    obj54 = new global::System.WeakReference(target as global::Microsoft.UI.Xaml.Controls.Grid);
                    break;
                case 56:
                    obj56 = target as global::Microsoft.UI.Xaml.Controls.ContentControl;
                    break;
                case 57:
                    obj57 = target as global::Microsoft.UI.Xaml.Controls.StackPanel;
                    break;
                case 58:
                    obj58 = target as global::Microsoft.UI.Xaml.Controls.TextBlock;
                    break;
                case 59:
                    obj59 = target as global::Microsoft.UI.Xaml.Controls.ItemsControl;
                    break;
                case 68:
                    obj68 = target as global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
                    break;
                case 69:
                    obj69 = target as global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
                    break;
                case 70:
                    obj70 = target as global::Microsoft.UI.Xaml.Controls.StackPanel;
                    break;
                case 71:
                    obj71 = target as global::Microsoft.UI.Xaml.Controls.Grid;
                    // Queues both on-demand elements once each, so their load state is settled
                    // after connection.
                    if (!UnloadedElementsToUpdate.Contains(72))
                    {
                        UnloadedElementsToUpdate.Enqueue(72);
                    }
                    if (!UnloadedElementsToUpdate.Contains(73))
                    {
                        UnloadedElementsToUpdate.Enqueue(73);
                    }
                    break;
                case 72:
                    // Copies the parked cells and offset onto the canvas as soon as it connects.
                    obj72 = target as global::SelmeBex.Controls.DataTable.DataTableCellsCanvas;
                    if (obj72 != null)
                    {
                        DataTableView.XamlBindingSetters.Set_SelmeBex_Controls_DataTable_DataTableCellsCanvas_Cells(obj72, obj72CellsDeferredValue, null);
                    }
                    if (obj72 != null)
                    {
                        DataTableView.XamlBindingSetters.Set_SelmeBex_Controls_DataTable_DataTableCellsCanvas_HorizontalOffset(obj72, obj72HorizontalOffsetDeferredValue);
                    }
                    break;
                case 73:
                    // Restores width, margin and items source when the ItemsControl connects.
                    obj73 = target as global::Microsoft.UI.Xaml.Controls.ItemsControl;
                    if (obj73 != null)
                    {
                        DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Width(obj73, obj73WidthDeferredValue);
                    }
                    if (obj73 != null)
                    {
                        DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Margin(obj73, obj73MarginDeferredValue);
                    }
                    if (obj73 != null)
                    {
                        DataTableView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_ItemsControl_ItemsSource(obj73, obj73ItemsSourceDeferredValue, null);
                    }
                    break;
                case 74:
                    obj74 = target as global::Microsoft.UI.Xaml.Controls.Border;
                    break;
                case 75:
                    obj75 = target as global::Microsoft.UI.Xaml.Controls.ItemsControl;
                    break;
                case 76:
                    obj76 = target as global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton;
                    // The ToggleButton is also handed to the tracking helper through
                    // RegisterTwoWayListener_76.
                    bindingsTracking.RegisterTwoWayListener_76(obj76);
                    break;
                case 77:
                    obj77 = target as global::Microsoft.UI.Xaml.Controls.FontIcon;
                    break;
                }
            }

            // IComponentConnector2
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2607")]
            [global::System.Diagnostics.DebuggerNonUserCode]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                // No nested binding connectors are returned.
                return null;
            }

            /// <summary>
            /// A non-null new DataContext triggers SetDataRoot and a full Update; a null one is
            /// ignored.
            /// </summary>
            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }

            /*
            * 
            * Warning: This method is not implemented on DataTemplate bindings, as template functions are only called during first phase.
            *
            */
            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotSupportedException();
            }

            // IDataTemplateComponent

            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                // Forwards the container's item, index and phase and returns the resulting next
                // phase.
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)(args.Phase), out nextPhase);
                return nextPhase;
            }

            /// <summary>
            /// Resetting the template releases the listeners through Recycle.
            /// </summary>
            public void ResetTemplate()
            {
                Recycle();
            }

            /// <summary>
            /// nextPhase is always -1 here. Phase 0 also sets the row and detaches
            /// DataContextChanged a single time.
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
                        // Target can be null once the grid has been collected, in which case the
                        // unhook is skipped.
                        var element = obj54.Target as global::Microsoft.UI.Xaml.Controls.Grid;
                        if (element != null)
                        {
                            element.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }

                // The phase becomes one bit, so phase 2 is passed as 4.
                Update_(item as global::SelmeBex.ViewModels.DataTable.DataTableRow, 1 << (int)phase);
            }

            /// <summary>
            /// Releases listeners so a recycled row container no longer follows its old item.
            /// </summary>
            public void Recycle()
            {
                bindingsTracking.ReleaseAllListeners();
            }

            // IDataTemplateComponent

            public void Initialize()
            {
                // Runs a full Update only when no phase-0 or Update call has happened since
                // StopTracking or construction.
                if (!initialized)
                {
                    Update();
                }
            }

            public void Update()
            {
                // Pushes everything for dataRoot, then marks the binder as initialized.
                Update_(dataRoot, NOT_PHASED);
                initialized = true;
            }

            public void StopTracking()
            {
                // Releases listeners and clears initialized, so the next Initialize refreshes
                // every binding.
                bindingsTracking.ReleaseAllListeners();
                initialized = false;
            }
        };
    };
}
