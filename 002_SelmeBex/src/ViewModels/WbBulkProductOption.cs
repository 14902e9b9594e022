/*
 * A product checkbox row for choosing items in a bulk update, identified by its NmId. Only the
 * selection flag can change.
 */
using System.ComponentModel;

namespace SelmeBex.ViewModels;

/// <summary>Mutable checkbox row used while building a bulk WB campaign update.</summary>
public sealed class WbBulkProductOption : INotifyPropertyChanged
{
    private bool _isSelected;

    public required long NmId { get; init; }

    public required string DisplayName { get; init; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Setting the same value raises no PropertyChanged.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
