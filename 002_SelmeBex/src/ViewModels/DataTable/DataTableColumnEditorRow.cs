/*
 * Row in a column-settings list: key, name, description, image and filter key are fixed, while
 * visibility, frozen state and width can be adjusted. IsFrozen also notifies both pin visibilities
 * and the pin tooltip, because all three read the same field. ToEdit packs the current choices
 * into a TableColumnEdit. Copy builds a new row with the same settings and no subscribers.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using SelmeBex.Domain.Tables;

namespace SelmeBex.ViewModels.DataTable;

public sealed class DataTableColumnEditorRow : INotifyPropertyChanged
{
    private bool _isVisible;
    private bool _isFrozen;

    public required string Key { get; init; }

    public required string Name { get; init; }

    public string Description { get; init; } = "";

    /// <summary>
    /// An empty Description collapses the description line, and an empty ImageUrl likewise hides
    /// the photo.
    /// </summary>
    public Visibility DescriptionVisibility =>
        Description.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

    public string ImageUrl { get; init; } = "";

    public Visibility PhotoVisibility =>
        ImageUrl.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

    public string FilterKey { get; init; } = "";

    /// <summary>
    /// A plain auto-property: changing it raises no notification, so bound views do not refresh
    /// from it.
    /// </summary>
    public double Width { get; set; }

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (_isVisible == value)
                return;

            _isVisible = value;
            // Only IsVisible is notified, since no other member here derives from _isVisible.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
        }
    }

    public bool IsFrozen
    {
        get => _isFrozen;
        set
        {
            if (_isFrozen == value)
                return;

            _isFrozen = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFrozen)));
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(nameof(FrozenPinVisibility)));
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(nameof(UnfrozenPinVisibility)));
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(nameof(PinToolTip)));
        }
    }

    /// <summary>
    /// FrozenPinVisibility and UnfrozenPinVisibility are always opposite, so exactly one pin icon
    /// shows.
    /// </summary>
    public Visibility FrozenPinVisibility => _isFrozen
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility UnfrozenPinVisibility => _isFrozen
        ? Visibility.Collapsed
        : Visibility.Visible;

    public string PinToolTip => _isFrozen
        ? "Открепить столбец"
        : "Закрепить столбец слева";

    /// <summary>
    /// Set without notification. Copy does not carry it over, so a copied row starts with the
    /// default value.
    /// </summary>
    public Visibility PinVisibility { get; set; }

    public TableColumnEdit ToEdit() => new(Key, IsVisible, IsFrozen, Width);

    /// <summary>
    /// The initializer runs the IsVisible and IsFrozen setters, but the new row has no subscribers
    /// yet, so no events reach anyone.
    /// </summary>
    public DataTableColumnEditorRow Copy() => new()
    {
        Key = Key,
        Name = Name,
        Description = Description,
        ImageUrl = ImageUrl,
        FilterKey = FilterKey,
        Width = Width,
        IsVisible = IsVisible,
        IsFrozen = IsFrozen
    };

    public event PropertyChangedEventHandler? PropertyChanged;
}
