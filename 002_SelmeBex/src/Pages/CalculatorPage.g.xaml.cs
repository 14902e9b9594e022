/*
 * Keeps the calculator page's bindings in step with its unit calculator view model and the two
 * collections that view model exposes. UpdateChildListeners_Ozon attaches PropertyChanged_Ozon to
 * the view model's PropertyChanged event. Each notification is then routed by property name to one
 * Update_Ozon_* call on the bindings object, or to all forty of them when the name is null or
 * empty. The breakdown and category suggestion collections are tracked the same way, each through
 * its own UpdateChildListeners method. The only state kept between calls is the three cache
 * fields, which record the instance currently subscribed so that passing the same object again
 * never adds a second handler.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Animation;
using SelmeBex.Pages;
using SelmeBex.ViewModels;
using System.ComponentModel;



namespace SelmeBex.Pages
{
    public sealed partial class CalculatorPage : global::Microsoft.UI.Xaml.Controls.Page, global::System.IDisposable, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private partial class CalculatorPage_obj1_Bindings :
            global::Microsoft.UI.Xaml.Markup.IComponentConnector,
            ICalculatorPage_Bindings
        {
            private partial class CalculatorPage_obj1_BindingsTracking
            {
                /// <summary>
                /// The view model whose PropertyChanged event currently has PropertyChanged_Ozon
                /// attached, or null when nothing is subscribed. UpdateChildListeners_Ozon is the
                /// only code shown that writes it. It compares against this reference so that a
                /// repeated call with the same object does nothing.
                /// </summary>
                global::SelmeBex.ViewModels.OzonUnitCalculatorViewModel cache_Ozon = null;
                /// <summary>
                /// The breakdown collection that currently holds both the PropertyChanged and the
                /// CollectionChanged handler. It is kept so the exact same instance can be
                /// unsubscribed later; removing the handlers from any other collection would leave
                /// the old ones attached.
                /// </summary>
                global::System.Collections.ObjectModel.ObservableCollection<global::SelmeBex.ViewModels.CalculatorBreakdownLine> cache_Ozon_Breakdown = null;
                /// <summary>
                /// Plays the same role as the breakdown cache, for the category suggestion
                /// collection, and is kept entirely separate from it.
                /// </summary>
                global::System.Collections.ObjectModel.ObservableCollection<global::SelmeBex.Domain.Profitability.OzonCategoryCommission> cache_Ozon_CategorySuggestions = null;

                /// <summary>
                /// Handles the view model's PropertyChanged event by reading the named property
                /// again and passing its current value to the bindings object. It does not compare
                /// old and new values, so a notification for a property whose value has not changed
                /// still produces an update call.
                /// </summary>
                public void PropertyChanged_Ozon(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    // When no bindings object is returned, the notification is dropped and nothing
                    // else in this method runs, including the read of the sender's properties.
                    global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings bindings = TryGetBindingObject();

                    if (bindings != null)
                    {
                        string propName = e.PropertyName;
                        // The sender is cast with 'as', so an event raised by any other type
                        // leaves obj null. Both the blanket branch and every switch case then skip
                        // their update, even though a bindings object exists.
                        global::SelmeBex.ViewModels.OzonUnitCalculatorViewModel obj = sender as global::SelmeBex.ViewModels.OzonUnitCalculatorViewModel;
                        // A null or empty PropertyName is the INotifyPropertyChanged convention
                        // for "every property may have changed", so this branch reads each bound
                        // property instead of just one. For example, raising PropertyChanged with
                        // string.Empty produces forty Update_Ozon_* calls, in the order listed
                        // below.
                        if (string.IsNullOrEmpty(propName))
                        {
                            // Initial binding, all properties.
                            if (obj != null)
                            {
                                // The calls run one after another and each reads its property at
                                // that moment. If a property getter throws, the calls after it in
                                // this list are not made for that notification.
                                bindings.Update_Ozon_Breakdown((global::System.Collections.ObjectModel.ObservableCollection<global::SelmeBex.ViewModels.CalculatorBreakdownLine>)obj.Breakdown, DATA_CHANGED);
                                bindings.Update_Ozon_TotalTaxes((string)obj.TotalTaxes, DATA_CHANGED);
                                bindings.Update_Ozon_TotalWithholdings((string)obj.TotalWithholdings, DATA_CHANGED);
                                bindings.Update_Ozon_Roi((string)obj.Roi, DATA_CHANGED);
                                bindings.Update_Ozon_ProfitPerBatch((string)obj.ProfitPerBatch, DATA_CHANGED);
                                bindings.Update_Ozon_Margin((string)obj.Margin, DATA_CHANGED);
                                bindings.Update_Ozon_ProfitPerUnit((string)obj.ProfitPerUnit, DATA_CHANGED);
                                // Of the forty properties, three are read as int (TaxSystemIndex,
                                // BatchQuantity, SchemeIndex), seven as bool, nine as string,
                                // nineteen as double, and two as collections. Each read is cast to
                                // one of these types before it is passed on.
                                bindings.Update_Ozon_TaxSystemIndex((int)obj.TaxSystemIndex, DATA_CHANGED);
                                bindings.Update_Ozon_TaxRatePercent((double)obj.TaxRatePercent, DATA_CHANGED);
                                bindings.Update_Ozon_VatPercent((double)obj.VatPercent, DATA_CHANGED);
                                bindings.Update_Ozon_ListPrice((double)obj.ListPrice, DATA_CHANGED);
                                bindings.Update_Ozon_CommissionPercent((double)obj.CommissionPercent, DATA_CHANGED);
                                bindings.Update_Ozon_BuyoutPercent((double)obj.BuyoutPercent, DATA_CHANGED);
                                bindings.Update_Ozon_IssueFee((double)obj.IssueFee, DATA_CHANGED);
                                bindings.Update_Ozon_ShowsIssueFee((bool)obj.ShowsIssueFee, DATA_CHANGED);
                                bindings.Update_Ozon_OwnDeliveryCost((double)obj.OwnDeliveryCost, DATA_CHANGED);
                                bindings.Update_Ozon_IsRfbs((bool)obj.IsRfbs, DATA_CHANGED);
                                bindings.Update_Ozon_AcquiringPercent((double)obj.AcquiringPercent, DATA_CHANGED);
                                bindings.Update_Ozon_OtherServicesPercent((double)obj.OtherServicesPercent, DATA_CHANGED);
                                bindings.Update_Ozon_AdvertisingPercent((double)obj.AdvertisingPercent, DATA_CHANGED);
                                bindings.Update_Ozon_FbsProcessingFee((double)obj.FbsProcessingFee, DATA_CHANGED);
                                bindings.Update_Ozon_IsFbs((bool)obj.IsFbs, DATA_CHANGED);
                                bindings.Update_Ozon_OwnReturnCost((double)obj.OwnReturnCost, DATA_CHANGED);
                                bindings.Update_Ozon_IsAcquiringAuto((bool)obj.IsAcquiringAuto, DATA_CHANGED);
                                bindings.Update_Ozon_IsIssueFeeAuto((bool)obj.IsIssueFeeAuto, DATA_CHANGED);
                                bindings.Update_Ozon_IsCommissionAuto((bool)obj.IsCommissionAuto, DATA_CHANGED);
                                bindings.Update_Ozon_PurchasePrice((double)obj.PurchasePrice, DATA_CHANGED);
                                bindings.Update_Ozon_BatchQuantity((int)obj.BatchQuantity, DATA_CHANGED);
                                bindings.Update_Ozon_PurchaseCommissionPercent((double)obj.PurchaseCommissionPercent, DATA_CHANGED);
                                bindings.Update_Ozon_ExtraCostPerUnit((double)obj.ExtraCostPerUnit, DATA_CHANGED);
                                bindings.Update_Ozon_ExtraCostPerBatch((double)obj.ExtraCostPerBatch, DATA_CHANGED);
                                bindings.Update_Ozon_LengthCm((double)obj.LengthCm, DATA_CHANGED);
                                bindings.Update_Ozon_WidthCm((double)obj.WidthCm, DATA_CHANGED);
                                bindings.Update_Ozon_HeightCm((double)obj.HeightCm, DATA_CHANGED);
                                bindings.Update_Ozon_VolumeSummary((string)obj.VolumeSummary, DATA_CHANGED);
                                bindings.Update_Ozon_CategoryStatus((string)obj.CategoryStatus, DATA_CHANGED);
                                bindings.Update_Ozon_CommissionSource((string)obj.CommissionSource, DATA_CHANGED);
                                // The suggestion list is passed on as a collection object. This
                                // handler reacts only to the view model's own PropertyChanged
                                // event. Items added to or removed from the list reach this point
                                // only if the view model also raises this property's name or a
                                // blanket notification.
                                bindings.Update_Ozon_CategorySuggestions((global::System.Collections.ObjectModel.ObservableCollection<global::SelmeBex.Domain.Profitability.OzonCategoryCommission>)obj.CategorySuggestions, DATA_CHANGED);
                                bindings.Update_Ozon_SchemeIndex((int)obj.SchemeIndex, DATA_CHANGED);
                                bindings.Update_Ozon_IsBusy((bool)obj.IsBusy, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            // A specific name selects exactly one update call. String matching in
                            // a switch is ordinal and case-sensitive, so "margin" instead of
                            // "Margin" falls through to default and the margin binding keeps its
                            // old value. The labels are literal strings, so renaming a view model
                            // property without changing its label here stops that property from
                            // updating.
                            switch(propName)
                            {
                                // Example: the view model assigns a new breakdown collection and
                                // raises PropertyChanged("Breakdown"). This case reads
                                // obj.Breakdown and passes the new instance on; the old collection
                                // is not touched here.
                                case "Breakdown":
                                {
                                    // With no braces, the if governs only the update call that
                                    // follows it. The closing brace after that call ends the case
                                    // block, and break comes after it. A null obj therefore skips
                                    // the update and goes straight to break.
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_Breakdown((global::System.Collections.ObjectModel.ObservableCollection<global::SelmeBex.ViewModels.CalculatorBreakdownLine>)obj.Breakdown, DATA_CHANGED);
                                    }
                                    break;
                                case "TotalTaxes":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_TotalTaxes((string)obj.TotalTaxes, DATA_CHANGED);
                                    }
                                    break;
                                case "TotalWithholdings":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_TotalWithholdings((string)obj.TotalWithholdings, DATA_CHANGED);
                                    }
                                    break;
                                // Roi and the profit and margin figures that follow are read as
                                // strings. The bindings receive text rather than numbers, so any
                                // number formatting happens before this point.
                                case "Roi":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_Roi((string)obj.Roi, DATA_CHANGED);
                                    }
                                    break;
                                case "ProfitPerBatch":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_ProfitPerBatch((string)obj.ProfitPerBatch, DATA_CHANGED);
                                    }
                                    break;
                                case "Margin":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_Margin((string)obj.Margin, DATA_CHANGED);
                                    }
                                    break;
                                case "ProfitPerUnit":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_ProfitPerUnit((string)obj.ProfitPerUnit, DATA_CHANGED);
                                    }
                                    break;
                                // TaxSystemIndex is one of only three int-valued cases;
                                // SchemeIndex and BatchQuantity are the others. The rest of the
                                // numeric inputs pass through as double.
                                case "TaxSystemIndex":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_TaxSystemIndex((int)obj.TaxSystemIndex, DATA_CHANGED);
                                    }
                                    break;
                                case "TaxRatePercent":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_TaxRatePercent((double)obj.TaxRatePercent, DATA_CHANGED);
                                    }
                                    break;
                                case "VatPercent":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_VatPercent((double)obj.VatPercent, DATA_CHANGED);
                                    }
                                    break;
                                case "ListPrice":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_ListPrice((double)obj.ListPrice, DATA_CHANGED);
                                    }
                                    break;
                                case "CommissionPercent":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_CommissionPercent((double)obj.CommissionPercent, DATA_CHANGED);
                                    }
                                    break;
                                case "BuyoutPercent":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_BuyoutPercent((double)obj.BuyoutPercent, DATA_CHANGED);
                                    }
                                    break;
                                // IssueFee and ShowsIssueFee are separate notifications. If a view
                                // model change affects both, both names, or a blanket
                                // notification, must be raised for both bindings to refresh.
                                case "IssueFee":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_IssueFee((double)obj.IssueFee, DATA_CHANGED);
                                    }
                                    break;
                                case "ShowsIssueFee":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_ShowsIssueFee((bool)obj.ShowsIssueFee, DATA_CHANGED);
                                    }
                                    break;
                                case "OwnDeliveryCost":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_OwnDeliveryCost((double)obj.OwnDeliveryCost, DATA_CHANGED);
                                    }
                                    break;
                                // The three flags IsRfbs, IsFbs and IsBusy each have their own
                                // case. Raising one does not refresh the others or any value shown
                                // next to them.
                                case "IsRfbs":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_IsRfbs((bool)obj.IsRfbs, DATA_CHANGED);
                                    }
                                    break;
                                case "AcquiringPercent":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_AcquiringPercent((double)obj.AcquiringPercent, DATA_CHANGED);
                                    }
                                    break;
                                case "OtherServicesPercent":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_OtherServicesPercent((double)obj.OtherServicesPercent, DATA_CHANGED);
                                    }
                                    break;
                                case "AdvertisingPercent":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_AdvertisingPercent((double)obj.AdvertisingPercent, DATA_CHANGED);
                                    }
                                    break;
                                case "FbsProcessingFee":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_FbsProcessingFee((double)obj.FbsProcessingFee, DATA_CHANGED);
                                    }
                                    break;
                                case "IsFbs":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_IsFbs((bool)obj.IsFbs, DATA_CHANGED);
                                    }
                                    break;
                                case "OwnReturnCost":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_OwnReturnCost((double)obj.OwnReturnCost, DATA_CHANGED);
                                    }
                                    break;
                                // The Is*Auto flags are delivered independently of the percentages
                                // and fees beside them. Raising only AcquiringPercent, for
                                // example, leaves the IsAcquiringAuto binding unchanged.
                                case "IsAcquiringAuto":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_IsAcquiringAuto((bool)obj.IsAcquiringAuto, DATA_CHANGED);
                                    }
                                    break;
                                case "IsIssueFeeAuto":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_IsIssueFeeAuto((bool)obj.IsIssueFeeAuto, DATA_CHANGED);
                                    }
                                    break;
                                case "IsCommissionAuto":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_IsCommissionAuto((bool)obj.IsCommissionAuto, DATA_CHANGED);
                                    }
                                    break;
                                case "PurchasePrice":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_PurchasePrice((double)obj.PurchasePrice, DATA_CHANGED);
                                    }
                                    break;
                                // BatchQuantity is cast to int. ProfitPerBatch is a separate
                                // string case, so a change in quantity updates the profit figure
                                // only if the view model also raises ProfitPerBatch.
                                case "BatchQuantity":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_BatchQuantity((int)obj.BatchQuantity, DATA_CHANGED);
                                    }
                                    break;
                                case "PurchaseCommissionPercent":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_PurchaseCommissionPercent((double)obj.PurchaseCommissionPercent, DATA_CHANGED);
                                    }
                                    break;
                                case "ExtraCostPerUnit":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_ExtraCostPerUnit((double)obj.ExtraCostPerUnit, DATA_CHANGED);
                                    }
                                    break;
                                case "ExtraCostPerBatch":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_ExtraCostPerBatch((double)obj.ExtraCostPerBatch, DATA_CHANGED);
                                    }
                                    break;
                                // LengthCm, WidthCm, HeightCm and VolumeSummary are four separate
                                // names. Changing LengthCm refreshes only the length binding;
                                // VolumeSummary changes on screen only when its own name is raised
                                // as well.
                                case "LengthCm":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_LengthCm((double)obj.LengthCm, DATA_CHANGED);
                                    }
                                    break;
                                case "WidthCm":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_WidthCm((double)obj.WidthCm, DATA_CHANGED);
                                    }
                                    break;
                                case "HeightCm":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_HeightCm((double)obj.HeightCm, DATA_CHANGED);
                                    }
                                    break;
                                case "VolumeSummary":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_VolumeSummary((string)obj.VolumeSummary, DATA_CHANGED);
                                    }
                                    break;
                                case "CategoryStatus":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_CategoryStatus((string)obj.CategoryStatus, DATA_CHANGED);
                                    }
                                    break;
                                case "CommissionSource":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_CommissionSource((string)obj.CommissionSource, DATA_CHANGED);
                                    }
                                    break;
                                // This case passes on the current suggestion collection object.
                                // Item changes inside that collection fire the collection's own
                                // events, which the tracking methods further below subscribe to
                                // separately.
                                case "CategorySuggestions":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_CategorySuggestions((global::System.Collections.ObjectModel.ObservableCollection<global::SelmeBex.Domain.Profitability.OzonCategoryCommission>)obj.CategorySuggestions, DATA_CHANGED);
                                    }
                                    break;
                                case "SchemeIndex":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_SchemeIndex((int)obj.SchemeIndex, DATA_CHANGED);
                                    }
                                    break;
                                case "IsBusy":
                                {
                                    if (obj != null)
                                    ((global::SelmeBex.Pages.CalculatorPage.CalculatorPage_obj1_Bindings)bindings).Update_Ozon_IsBusy((bool)obj.IsBusy, DATA_CHANGED);
                                    }
                                    break;
                                // Any other name, including properties the page does not bind, is
                                // ignored without an exception or an update.
                                default:
                                    break;
                            }
                        }
                    }
                }
                /// <summary>
                /// Moves the PropertyChanged subscription to the given view model. Passing the
                /// instance already cached does nothing. Passing a different one first detaches
                /// PropertyChanged_Ozon from the old instance, and passing null only detaches. None
                /// of the handlers in this class call this method themselves.
                /// </summary>
                public void UpdateChildListeners_Ozon(global::SelmeBex.ViewModels.OzonUnitCalculatorViewModel obj)
                {
                    // Attaching to the same object a second time would add a duplicate delegate,
                    // so every notification would run twice. This check prevents that.
                    if (obj != cache_Ozon)
                    {
                        // The old handler is removed before a new one is added, so at most one
                        // view model feeds this tracking object at a time.
                        if (cache_Ozon != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_Ozon).PropertyChanged -= PropertyChanged_Ozon;
                            // The cache is cleared before the null check below. A null argument
                            // therefore leaves the cache null with nothing subscribed.
                            cache_Ozon = null;
                        }
                        if (obj != null)
                        {
                            // The object is cached before subscribing, so the next call can find
                            // this exact instance and detach from it.
                            cache_Ozon = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_Ozon).PropertyChanged += PropertyChanged_Ozon;
                        }
                    }
                }
                /// <summary>
                /// Raised for property changes on the breakdown collection itself. With
                /// ObservableCollection these are the Count and indexer notifications that follow
                /// item changes. The handler's only work is the TryGetBindingObject call, whose
                /// result it does not use.
                /// </summary>
                public void PropertyChanged_Ozon_Breakdown(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    TryGetBindingObject();
                }
                /// <summary>
                /// Raised when breakdown lines are added, removed, replaced, moved or reset. Like
                /// the handler above, it calls TryGetBindingObject and makes no update call itself.
                /// </summary>
                public void CollectionChanged_Ozon_Breakdown(object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    TryGetBindingObject();
                }
                /// <summary>
                /// Follows the same swap pattern as UpdateChildListeners_Ozon. Here two events,
                /// PropertyChanged and CollectionChanged, are attached and detached as a pair. As a
                /// result the cache always names the one collection that holds both handlers.
                /// </summary>
                public void UpdateChildListeners_Ozon_Breakdown(global::System.Collections.ObjectModel.ObservableCollection<global::SelmeBex.ViewModels.CalculatorBreakdownLine> obj)
                {
                    // Only a different collection instance causes a swap. Adding or removing lines
                    // in the collection already cached leaves the subscriptions as they are.
                    if (obj != cache_Ozon_Breakdown)
                    {
                        if (cache_Ozon_Breakdown != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_Ozon_Breakdown).PropertyChanged -= PropertyChanged_Ozon_Breakdown;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)cache_Ozon_Breakdown).CollectionChanged -= CollectionChanged_Ozon_Breakdown;
                            // Both handlers are removed before the cache is cleared, because the
                            // cache is the only reference this class keeps for reaching the old
                            // collection.
                            cache_Ozon_Breakdown = null;
                        }
                        if (obj != null)
                        {
                            // The collection is subscribed through the INotifyPropertyChanged and
                            // INotifyCollectionChanged interfaces, which ObservableCollection
                            // implements. Later removal goes through the same interfaces on the
                            // cached reference, so the delegates match.
                            cache_Ozon_Breakdown = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_Ozon_Breakdown;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)obj).CollectionChanged += CollectionChanged_Ozon_Breakdown;
                        }
                    }
                }
                /// <summary>
                /// Mirrors the breakdown property handler for the suggestion list. It calls
                /// TryGetBindingObject without using the result.
                /// </summary>
                public void PropertyChanged_Ozon_CategorySuggestions(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    TryGetBindingObject();
                }
                /// <summary>
                /// Mirrors the breakdown collection handler. A change in the suggestion items leads
                /// to no update call from this class.
                /// </summary>
                public void CollectionChanged_Ozon_CategorySuggestions(object sender, global::System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
                {
                    TryGetBindingObject();
                }
                /// <summary>
                /// Tracks the suggestion list with its own cache, just as the breakdown is tracked.
                /// Swapping one collection therefore never disturbs the subscriptions on the other,
                /// even if both arrive in the same pass.
                /// </summary>
                public void UpdateChildListeners_Ozon_CategorySuggestions(global::System.Collections.ObjectModel.ObservableCollection<global::SelmeBex.Domain.Profitability.OzonCategoryCommission> obj)
                {
                    if (obj != cache_Ozon_CategorySuggestions)
                    {
                        if (cache_Ozon_CategorySuggestions != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)cache_Ozon_CategorySuggestions).PropertyChanged -= PropertyChanged_Ozon_CategorySuggestions;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)cache_Ozon_CategorySuggestions).CollectionChanged -= CollectionChanged_Ozon_CategorySuggestions;
                            // Cleared only after both handlers are removed. Passing null ends with
                            // no suggestion list subscribed.
                            cache_Ozon_CategorySuggestions = null;
                        }
                        if (obj != null)
                        {
                            // Cached first, then given both handlers, so the pair can later be
                            // removed together from this one instance.
                            cache_Ozon_CategorySuggestions = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_Ozon_CategorySuggestions;
                            ((global::System.Collections.Specialized.INotifyCollectionChanged)obj).CollectionChanged += CollectionChanged_Ozon_CategorySuggestions;
                        }
                    }
                }
            }
        }
    };
}
