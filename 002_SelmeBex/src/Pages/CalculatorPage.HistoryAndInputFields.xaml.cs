/*
 * Connects the page's Ozon, Wb and History view models to the user interface. The save handlers
 * capture both calculators' last calculated state into one snapshot and store it as a history
 * entry. Opening an entry restores both states and recalculates, and deleting one removes it by
 * id. The input panels are built in code, with each control bound to a path on the page itself, so
 * "Ozon.X" and "Wb.X" resolve through the page's own properties.
 */
using SelmeBex.Controls;
using SelmeBex.Domain.Help;
using SelmeBex.Services;
using SelmeBex.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using System;
using System.Threading.Tasks;
using Windows.UI.Core;
using Windows.ApplicationModel.DataTransfer;
using SelmeBex.Domain.UnitEconomics;

namespace SelmeBex.Pages;

public sealed partial class CalculatorPage : Page, IDisposable
{
    public CalculatorPage(CalculatorViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        // These are set before InitializeComponent, so anything the markup reads from them during
        // initialization finds them already populated.
        Ozon = viewModel.Ozon;
        Wb = viewModel.Wb;
        History = viewModel.History;
        InitializeComponent();
    }

    private async void OnSaveOzonCalculationClick(object sender, RoutedEventArgs e)
    {
        // Both calculators are captured even though only the Ozon result is saved here, so
        // reopening the entry restores the whole page; only the Ozon summary goes with it.
        LocalJsonStore.CalculatorSnapshot snapshot = new(
            Ozon.CaptureLastCalculatedState(),
            Wb.CaptureLastCalculatedState());
        CalculatorSavedCalculation? saved = await History
            .SaveOzonCalculationAsync(snapshot, Ozon.Summary)
            .ConfigureAwait(true);
        // A null result means nothing was stored, so the history pane opens only when a new entry
        // exists to show.
        if (saved is not null)
        {
            RootSplitView.IsPaneOpen = true;
        }
    }

    private async void OnSaveWbCalculationClick(object sender, RoutedEventArgs e)
    {
        LocalJsonStore.CalculatorSnapshot snapshot = new(
            Ozon.CaptureLastCalculatedState(),
            Wb.CaptureLastCalculatedState());
        CalculatorSavedCalculation? saved = await History
            .SaveWbCalculationAsync(snapshot, Wb.Summary)
            .ConfigureAwait(true);
        if (saved is not null)
        {
            RootSplitView.IsPaneOpen = true;
        }
    }

    private async void OnOpenHistoryCalculationClick(object sender, RoutedEventArgs e)
    {
        // The entry id travels in the button's Tag, and a sender without a string Tag is ignored.
        if (sender is not Button { Tag: string id })
        {
            return;
        }

        LocalJsonStore.CalculatorSnapshot? snapshot = History.GetSnapshot(id);
        // Both halves are required, so a snapshot missing either one is skipped rather than
        // leaving one calculator restored and the other stale.
        if (snapshot?.Ozon is null || snapshot.Wb is null)
        {
            return;
        }

        Ozon.ApplyHistoryState(snapshot.Ozon);
        Wb.ApplyHistoryState(snapshot.Wb);
        // The pane closes before recalculation, so the restored results become visible while the
        // calculations run.
        RootSplitView.IsPaneOpen = false;

        try
        {
            // The two calculations run one after the other, Ozon first. If the Ozon calculation
            // throws, Wb is not recalculated. Cancellation is dropped silently, and any other
            // failure's message is shown through History.SavedStatus.
            await Ozon.CalculateAsync().ConfigureAwait(true);
            await Wb.CalculateAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            History.SavedStatus = exception.Message;
        }
    }

    private void OnDeleteHistoryCalculationClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string id })
        {
            History.Delete(id);
        }
    }

    private StackPanel CreateOzonInputFields()
    {
        StackPanel panel = new();
        // The order of these calls sets the top-to-bottom order of the fields on screen.
        AddComboBox(panel, "Ozon.TaxSystemIndex");
        AddNumberBox(panel, "Ozon.TaxRatePercent");
        AddNumberBox(panel, "Ozon.VatPercent");
        AddNumberBox(panel, "Ozon.ListPrice");
        AddNumberBox(panel, "Ozon.CommissionPercent");
        AddNumberBox(panel, "Ozon.BuyoutPercent");
        AddNumberBox(panel, "Ozon.IssueFee");
        AddNumberBox(panel, "Ozon.OwnDeliveryCost");
        AddNumberBox(panel, "Ozon.AcquiringPercent");
        AddNumberBox(panel, "Ozon.OtherServicesPercent");
        AddNumberBox(panel, "Ozon.AdvertisingPercent");
        AddNumberBox(panel, "Ozon.FbsProcessingFee");
        AddNumberBox(panel, "Ozon.OwnReturnCost");
        AddNumberBox(panel, "Ozon.PurchasePrice");
        AddNumberBox(panel, "Ozon.BatchQuantity");
        AddNumberBox(panel, "Ozon.PurchaseCommissionPercent");
        AddNumberBox(panel, "Ozon.ExtraCostPerUnit");
        AddNumberBox(panel, "Ozon.ExtraCostPerBatch");
        AddNumberBox(panel, "Ozon.LengthCm");
        AddNumberBox(panel, "Ozon.WidthCm");
        AddNumberBox(panel, "Ozon.HeightCm");
        AddComboBox(panel, "Ozon.SchemeIndex");
        return panel;
    }

    private StackPanel CreateWbInputFields()
    {
        StackPanel panel = new();
        AddComboBox(panel, "Wb.TaxSystemIndex");
        AddNumberBox(panel, "Wb.TaxRatePercent");
        AddNumberBox(panel, "Wb.VatPercent");
        AddNumberBox(panel, "Wb.ListPrice");
        AddNumberBox(panel, "Wb.CommissionPercent");
        AddNumberBox(panel, "Wb.SppPercent");
        AddNumberBox(panel, "Wb.BuyoutPercent");
        AddComboBox(panel, "Wb.DeliveryTypeIndex");
        AddNumberBox(panel, "Wb.OwnDeliveryCost");

        ComboBox storageWarehouse = new();
        // Unlike the other combo boxes, this one binds the selected item object instead of an
        // index.
        SetPageBinding(storageWarehouse, ComboBox.SelectedItemProperty, "Wb.SelectedStorageWarehouse", BindingMode.TwoWay);
        panel.Children.Add(storageWarehouse);

        AddNumberBox(panel, "Wb.OwnReturnCost");
        AddNumberBox(panel, "Wb.StorageDays");
        AddNumberBox(panel, "Wb.ShipmentHours");
        AddNumberBox(panel, "Wb.StoragePerUnit");
        AddNumberBox(panel, "Wb.PickupProcessingFee");
        AddNumberBox(panel, "Wb.AcquiringPercent");
        AddNumberBox(panel, "Wb.AdvertisingPercent");
        AddNumberBox(panel, "Wb.AcceptancePerUnit");
        AddNumberBox(panel, "Wb.PurchasePrice");
        AddNumberBox(panel, "Wb.BatchQuantity");
        AddNumberBox(panel, "Wb.PurchaseCommissionPercent");
        AddNumberBox(panel, "Wb.ExtraCostPerUnit");
        AddNumberBox(panel, "Wb.ExtraCostPerBatch");

        // The dimensions hint is a standalone child above the length, width and height boxes,
        // while weight and scheme carry their hints in their own Header.
        panel.Children.Add(new FieldHintHeader { Hint = CalculatorHints.WbDimensions });
        AddNumberBox(panel, "Wb.LengthCm");
        AddNumberBox(panel, "Wb.WidthCm");
        AddNumberBox(panel, "Wb.HeightCm");
        NumberBox weight = AddNumberBox(panel, "Wb.WeightKg");
        weight.Header = new FieldHintHeader { Hint = CalculatorHints.WbWeight };
        AddTextBlock(panel, "Wb.SizeSummary");

        AddTextBlock(panel, "Wb.CategoryStatus");
        AddTextBlock(panel, "Wb.CommissionSource");
        AutoSuggestBox category = new();
        // Suggestions flow one way, from Wb.CategorySuggestions into the box.
        SetPageBinding(category, AutoSuggestBox.ItemsSourceProperty, "Wb.CategorySuggestions", BindingMode.OneWay);
        panel.Children.Add(category);

        ComboBox scheme = AddComboBox(panel, "Wb.SchemeIndex");
        scheme.Header = new FieldHintHeader { Hint = CalculatorHints.WbScheme };

        ProgressRing busy = new();
        // The ring spins while Wb.IsBusy is true and stops when it turns false.
        SetPageBinding(busy, ProgressRing.IsActiveProperty, "Wb.IsBusy", BindingMode.OneWay);
        panel.Children.Add(busy);
        return panel;
    }

    /// <summary>
    /// The box is returned so a caller can adjust it after adding, as the weight field does with
    /// its Header.
    /// </summary>
    private NumberBox AddNumberBox(Panel panel, string path)
    {
        NumberBox box = new();
        SetPageBinding(box, NumberBox.ValueProperty, path, BindingMode.TwoWay);
        panel.Children.Add(box);
        return box;
    }

    private ComboBox AddComboBox(Panel panel, string path)
    {
        ComboBox box = new();
        // Binding SelectedIndex means the bound paths, such as the TaxSystemIndex and SchemeIndex
        // paths, hold integer positions in the list, not the chosen items.
        SetPageBinding(box, ComboBox.SelectedIndexProperty, path, BindingMode.TwoWay);
        panel.Children.Add(box);
        return box;
    }

    private TextBlock AddTextBlock(Panel panel, string path)
    {
        TextBlock text = new();
        SetPageBinding(text, TextBlock.TextProperty, path, BindingMode.OneWay);
        panel.Children.Add(text);
        return text;
    }

    private void SetPageBinding(FrameworkElement target, DependencyProperty property, string path, BindingMode mode)
    {
        // Source is the page, so "Wb.ListPrice" reads the page's Wb property and then its
        // ListPrice. TwoWay bindings write edits back along the same path.
        target.SetBinding(property, new Binding
        {
            Source = this,
            Path = new PropertyPath(path),
            Mode = mode,
        });
    }
}
