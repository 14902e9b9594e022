/*
 * A selectable option with a fixed key and title; it raises a change event for IsSelected only
 * when the value actually changes.
 */
using System.ComponentModel;

namespace SelmeBex.ViewModels;

public sealed class SupplySheetOption : INotifyPropertyChanged
{
    private bool _isSelected;

    public SupplySheetOption(string key, string title, bool isSelected)
    {
        Key = key;
        Title = title;
        _isSelected = isSelected;
    }

    public string Key { get; }
    public string Title { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            PropertyChanged?.Invoke(this, new(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
