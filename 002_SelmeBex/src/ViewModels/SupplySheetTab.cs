/*
 * A sheet tab with a fixed key and custom flag, a renamable title and a selection flag. Each
 * raises a change event only when its value differs.
 */
using System;
using System.ComponentModel;

namespace SelmeBex.ViewModels;

public sealed class SupplySheetTab : INotifyPropertyChanged
{
    private string _title;
    private bool _isSelected;

    public SupplySheetTab(string key, string title, bool isCustom, bool isSelected)
    {
        Key = key;
        IsCustom = isCustom;
        _title = title;
        _isSelected = isSelected;
    }

    public string Key { get; }

    public bool IsCustom { get; }

    public string Title
    {
        get => _title;
        set
        {
            // The comparison is ordinal, so a change of case alone counts as a rename and is
            // announced.
            if (string.Equals(_title, value, StringComparison.Ordinal))
            {
                return;
            }

            _title = value;
            PropertyChanged?.Invoke(this, new(nameof(Title)));
        }
    }

    /// <summary>
    /// Two known keys get their own tooltip; any other key is treated as a custom template sheet.
    /// </summary>
    public string ToolTip => Key switch
    {
        "fulfillment" => "Лист «Фулфилмент» файла поставки",
        "buyer" => "Лист «Байер / Поставщик» файла поставки",
        _ => "Свой шаблон: отдельный лист файла поставки"
    };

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
