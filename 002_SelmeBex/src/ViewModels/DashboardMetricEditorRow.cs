using System.ComponentModel;

namespace SelmeBex.ViewModels;

/// <summary>
/// One metric or column in a dashboard layout editor; the editor binds and writes these fields.
/// </summary>
public sealed class DashboardMetricEditorRow : INotifyPropertyChanged
{
    private bool _isVisible;

    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsCustom { get; set; }
    public int Order { get; set; }
    public int SizeIndex { get; set; }
    public decimal? AlertBelow { get; set; }
    public decimal? AlertAbove { get; set; }

    /// <summary>
    /// Notifies, because "select all" switches rows on from code.
    /// </summary>
    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (_isVisible == value) return;
            _isVisible = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
        }
    }

    /// <summary>
    /// A detached copy, so edits to it leave the original row as it was.
    /// </summary>
    public DashboardMetricEditorRow Copy()
    {
        var copy = (DashboardMetricEditorRow)MemberwiseClone();
        copy.PropertyChanged = null;
        return copy;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
