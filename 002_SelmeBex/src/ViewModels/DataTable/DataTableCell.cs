/*
 * Base view model for one table cell. Most display data is init-only, while selection and width
 * can change after creation and notify bindings. IsSelected also notifies SelectionVisibility
 * because both read the same field. Width is set once through init and afterwards only through
 * Resize.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using SelmeBex.Domain.Tables;

namespace SelmeBex.ViewModels.DataTable;

public class DataTableCell : INotifyPropertyChanged
{
    private double _width;
    private bool _isSelected;

    public required string Text { get; init; }

    public decimal? NumericValue { get; init; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
                return;

            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
            // Without this second notification, bindings to SelectionVisibility would keep showing
            // the old state.
            OnPropertyChanged(nameof(SelectionVisibility));
        }
    }

    public Visibility SelectionVisibility =>
        _isSelected ? Visibility.Visible : Visibility.Collapsed;

    public double Width
    {
        get => _width;
        init => _width = value;
    }

    public bool IsEmphasized { get; init; }

    public bool IsFrozen { get; init; }

    public int NavigationColumnIndex { get; init; }

    public string NavigationRowKey { get; init; } = "";

    public TableValueSignal Signal { get; init; }

    public TableValueSignal ChangeSignal { get; init; }

    public string ChangeText { get; init; } = "";

    /// <summary>
    /// An empty ChangeText collapses the change display and makes HasChange false; any non-empty
    /// text shows it.
    /// </summary>
    public Visibility ChangeVisibility =>
        ChangeText.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

    public bool HasChange => ChangeText.Length > 0;

    public object? Model { get; init; }

    public Brush? Background { get; init; }

    public string TemplateKey { get; init; } = "";

    public string ToolTip { get; init; } = "";

    /// <summary>
    /// Virtual so derived cells can override; the base cell is always drawn and bold.
    /// </summary>
    public virtual bool IsDrawn => true;

    public virtual bool IsTextBold => true;

    public void Resize(double width)
    {
        // Changes smaller than 0.01 are ignored, so repeated resizes to nearly the same width
        // raise no notification.
        if (Math.Abs(_width - width) < 0.01)
            return;

        _width = width;
        OnPropertyChanged(nameof(Width));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Callers here pass nameof explicitly; the caller-name default applies only when the argument
    /// is left out.
    /// </summary>
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
