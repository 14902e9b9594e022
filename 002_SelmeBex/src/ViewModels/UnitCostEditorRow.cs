/*
 * An editable row of unit and fulfillment costs for one product. Costs are rounded to whole units
 * on set. Changes go through SetField, which raises PropertyChanged and, once edit tracking is
 * enabled, flags the row for saving. Values set before EnableEditTracking, such as initial
 * loading, do not mark the row unless MarkPersisted is called. The record struct below carries a
 * product's id, title, vendor code and photo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace SelmeBex.ViewModels;

public sealed class UnitCostEditorRow : INotifyPropertyChanged
{
    /// <summary>
    /// Both ids start as NaN, so an unset id gives an empty NmIdText instead of "0".
    /// </summary>
    private double _supplyId = double.NaN;
    private double _nmId = double.NaN;
    private double _unitCost;
    private double _fulfillmentCost;
    private string _barcode = "";
    private bool _trackEdits;

    public string Title { get; init; } = "";
    public string VendorCode { get; init; } = "";
    public string PhotoUrl { get; init; } = "";
    /// <summary>
    /// Falls back from title to vendor code to the id text, skipping blank values.
    /// </summary>
    public string DisplayName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Title))
            {
                return Title;
            }

            return string.IsNullOrWhiteSpace(VendorCode)
                ? NmIdText
                : VendorCode;
        }
    }
    /// <summary>
    /// Only a finite, positive whole number is printed; anything else yields an empty string.
    /// </summary>
    public string NmIdText =>
        double.IsFinite(NmId) && NmId > 0 && NmId == Math.Truncate(NmId)
            ? NmId.ToString("0", CultureInfo.InvariantCulture)
            : "";
    public bool ShouldPersist { get; private set; }
    public double SupplyId
    {
        get => _supplyId;
        set => SetField(ref _supplyId, value);
    }
    public double NmId
    {
        get => _nmId;
        set => SetField(ref _nmId, value);
    }
    public double UnitCost
    {
        get => _unitCost;
        set => SetField(ref _unitCost, WholeRubles(value));
    }
    public double FulfillmentCost
    {
        get => _fulfillmentCost;
        set => SetField(ref _fulfillmentCost, WholeRubles(value));
    }

    /// <summary>
    /// Rounds halves away from zero, so 12.5 becomes 13 and -12.5 becomes -13. NaN and infinities
    /// pass through unchanged.
    /// </summary>
    private static double WholeRubles(double value)
    {
        return double.IsFinite(value)
            ? Math.Round(value, MidpointRounding.AwayFromZero)
            : value;
    }
    public string Barcode
    {
        get => _barcode;
        set => SetField(ref _barcode, value);
    }

    internal void MarkPersisted()
    {
        ShouldPersist = true;
    }

    internal void EnableEditTracking()
    {
        _trackEdits = true;
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Setting the same value neither marks the row nor raises an event.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        if (_trackEdits)
        {
            ShouldPersist = true;
        }
        PropertyChanged?.Invoke(this, new(propertyName));
        return true;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

internal readonly record struct AverageUnitCostProductHint(
    long NmId,
    string Title,
    string VendorCode,
    string PhotoUrl);
