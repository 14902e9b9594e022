/*
 * A grid row that tints its background while the pointer is over it or focus is inside it, with
 * focus winning over hover. Pointer and focus events set two flags, and each flag change, load or
 * theme switch resolves the brush again and also paints a named frozen panel.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace SelmeBex.Controls.DataTable;

public sealed class DataTableRowHost : Grid
{
    private bool _isHovered;
    private bool _isRowFocused;

    public string FrozenPaneName { get; set; } = "";

    public DataTableRowHost()
    {
        PointerEntered += (_, _) => SetHovered(true);
        PointerExited += (_, _) => SetHovered(false);
        PointerCanceled += (_, _) => SetHovered(false);
        PointerCaptureLost += (_, _) => SetHovered(false);
        GotFocus += (_, _) => SetRowFocused(true);
        LostFocus += (_, _) => SetRowFocused(false);
        Loaded += (_, _) => ApplyRowBackground();
        ActualThemeChanged += (_, _) => ApplyRowBackground();
    }

    private void SetHovered(bool isHovered)
    {
        // Returns early when the state is unchanged, so PointerExited followed by
        // PointerCaptureLost repaints only once.
        if (_isHovered == isHovered) { return; }
        _isHovered = isHovered;
        ApplyRowBackground();
    }

    private void SetRowFocused(bool isRowFocused)
    {
        if (_isRowFocused == isRowFocused) { return; }
        _isRowFocused = isRowFocused;
        ApplyRowBackground();
    }

    private void ApplyRowBackground()
    {
        var active = _isHovered || _isRowFocused;
        var background = ThemePalette.Resolve(this,
            _isRowFocused ? "SubtlePressedBrush"
            : _isHovered ? "SubtleHoverBrush"
            : "SurfaceBrush");
        // When idle, the row background is cleared, but the frozen pane below still gets the
        // surface brush.
        Background = active ? background : null;
        // The frozen pane is looked up by name on every repaint and is skipped if no Panel
        // matches.
        if (FindName(FrozenPaneName) is Panel frozenPane)
        {
            frozenPane.Background = background;
        }
    }
}
