/*
 * Cell types used by the supply tables. SupplyProductDataCell reads and writes one field of one
 * sheet in an editor row through Row.GetValue and Row.SetValue. It exposes that stored string
 * either as text or as a yes/no flag. The other two cell types only carry their group or row.
 */
using System.Runtime.CompilerServices;
using SelmeBex.Domain.SupplyExcel;

namespace SelmeBex.ViewModels.DataTable;

public sealed class SupplyTableCell : DataTableCell
{
    public required SupplyProductTableGroup Group { get; init; }
}

public sealed class SupplyProductDataCell : DataTableCell
{
    public required SupplyProductDataEditorRow Row { get; init; }
    public required string Sheet { get; init; }
    public required string Field { get; init; }
    public string Title { get; init; } = "";
    public string Placeholder { get; init; } = "";

    public string Value
    {
        get => Row.GetValue(Sheet, Field);
        set
        {
            // An ordinal no-change check skips the write and the PropertyChanged event when the
            // value is identical.
            if (string.Equals(Row.GetValue(Sheet, Field), value, StringComparison.Ordinal)) return;
            Row.SetValue(Sheet, Field, value);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// This is based on Text rather than Value, and it falls back to "из расчёта" when Text is
    /// empty.
    /// </summary>
    public string DisplayText => Text.Length > 0 ? Text : "из расчёта";

    public bool IsChecked
    {
        get => SupplyTemplateFields.IsYes(Row.GetValue(Sheet, Field));
        set
        {
            if (IsChecked == value) return;
            // A checked flag is stored as "1" and an unchecked flag as an empty string. FlagText
            // reads the same stored value, so it is notified as well.
            Row.SetValue(Sheet, Field, value ? "1" : "");
            OnPropertyChanged();
            OnPropertyChanged(nameof(FlagText));
        }
    }

    public string FlagText => SupplyTemplateFields.YesNoText(Row.GetValue(Sheet, Field));

    /// <summary>
    /// Only the "marking" field can be locked, and it is locked once the row's CardNeedsMarking has
    /// a value. Every other field stays editable.
    /// </summary>
    public bool IsFlagEditable => Field != "marking" || !Row.CardNeedsMarking.HasValue;

    public string? FlagToolTip => IsFlagEditable ? null : "Из карточки маркетплейса";
}

public sealed class SupplySizeTableCell : DataTableCell
{
    public required SupplyProductRow Row { get; init; }
}
