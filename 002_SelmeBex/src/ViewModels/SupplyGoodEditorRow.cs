using System.ComponentModel;
using System.Globalization;
using SelmeBex.Domain.Supplies;

namespace SelmeBex.ViewModels;

/// <summary>
/// One good of an opened supply. Its prices live in a supply cost row that the owner creates on the
/// first positive price and removes once both prices are cleared.
/// </summary>
public sealed class SupplyGoodEditorRow : INotifyPropertyChanged
{
    private readonly Func<SupplyGoodEditorRow, double, UnitCostEditorRow?> _writeCost;
    private UnitCostEditorRow? _cost;

    public SupplyGoodEditorRow(
        AcceptedSupplyGood good,
        string title,
        UnitCostEditorRow? cost,
        Func<SupplyGoodEditorRow, double, UnitCostEditorRow?> writeCost,
        string photoUrl)
    {
        Good = good;
        Title = title ?? "";
        _cost = cost;
        _writeCost = writeCost;
        PhotoUrl = photoUrl ?? "";
    }

    public AcceptedSupplyGood Good { get; }
    public string Title { get; }
    public string PhotoUrl { get; }
    public string DisplayName => string.IsNullOrWhiteSpace(Title) ? Good.VendorCode : Title;
    public string VendorCodeText => Good.VendorCode;
    public string SizeText => Good.SizeText;
    public string Barcode => Good.Barcode;
    public string QuantityText => Good.AcceptedQuantity.ToString("N0", CultureInfo.CurrentCulture);

    public double UnitCost
    {
        get => _cost?.UnitCost ?? 0;
        set => SetCost(value, fulfillment: false);
    }

    public double FulfillmentCost
    {
        get => _cost?.FulfillmentCost ?? 0;
        set => SetCost(value, fulfillment: true);
    }

    /// <summary>
    /// Priced means a positive unit cost, the same rule as the supply list's priced count.
    /// </summary>
    public bool HasCost => UnitCost > 0;

    public event EventHandler? CostChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// An empty, zero or negative price clears the field; a row left without prices is removed.
    /// </summary>
    private void SetCost(double value, bool fulfillment)
    {
        var normalized = double.IsFinite(value) && value > 0 ? value : 0;
        if (normalized == (fulfillment ? FulfillmentCost : UnitCost)) return;
        var other = fulfillment ? UnitCost : FulfillmentCost;
        if (normalized == 0 && other <= 0)
        {
            _cost = _writeCost(this, -1);
        }
        else
        {
            _cost ??= _writeCost(this, normalized);
            if (_cost is null) return;
            if (fulfillment) _cost.FulfillmentCost = normalized;
            else _cost.UnitCost = normalized;
        }
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(fulfillment ? nameof(FulfillmentCost) : nameof(UnitCost)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasCost)));
        CostChanged?.Invoke(this, EventArgs.Empty);
    }
}
