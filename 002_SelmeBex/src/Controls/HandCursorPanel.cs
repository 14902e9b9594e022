/*
 * Grid that shows a hand cursor over its whole area and can swap its Background to HoverBackground
 * while the pointer is over it. Pointer entered, exited, canceled and capture-lost events drive
 * _hovered through SetHovered. SetHovered switches between HoverBackground and the rest brush
 * captured on Loaded. Subclasses can turn the cursor off through UseHandCursor.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SelmeBex.Controls;

public class HandCursorPanel : Grid
{
    /// <summary>
    /// Static, so every panel shares one cursor object. It is created on first use and not disposed
    /// in this class.
    /// </summary>
    private static InputCursor? _handCursor;
    private Brush? _restBackground;
    private bool _hovered;

    public static readonly DependencyProperty HoverBackgroundProperty =
        DependencyProperty.Register(nameof(HoverBackground), typeof(Brush), typeof(HandCursorPanel),
            new PropertyMetadata(null, OnHoverBackgroundChanged));

    /// <summary>Фон, показываемый пока курсор над панелью.</summary>
    public Brush HoverBackground
    {
        get => (Brush)GetValue(HoverBackgroundProperty);
        set => SetValue(HoverBackgroundProperty, value);
    }

    private static void OnHoverBackgroundChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var panel = (HandCursorPanel)sender;
        if (panel._hovered)
        {
            // A brush change while hovered takes effect at once; clearing it to null restores the
            // rest background.
            panel.Background = args.NewValue as Brush ?? panel._restBackground;
        }
    }

    protected static InputCursor HandCursor => _handCursor ??= InputSystemCursor.Create(InputSystemCursorShape.Hand);

    private bool _useHandCursor = true;

    /// <summary>Рука поверх всей панели.</summary>
    protected bool UseHandCursor
    {
        get => _useHandCursor;
        set
        {
            _useHandCursor = value;
            ApplyCursor();
        }
    }

    public HandCursorPanel()
    {
        Loaded += HandCursorPanel_Loaded;
        Unloaded += HandCursorPanel_Unloaded;
        PointerEntered += (_, _) => SetHovered(true);
        PointerExited += (_, _) => SetHovered(false);
        PointerCanceled += (_, _) => SetHovered(false);
        PointerCaptureLost += (_, _) => SetHovered(false);
    }

    private void HandCursorPanel_Loaded(object sender, RoutedEventArgs e)
    {
        // The background is captured only while not hovered, so a hover brush is never saved as
        // the rest brush.
        if (!_hovered)
        {
            _restBackground = Background;
        }

        ApplyCursor();
    }

    private void ApplyCursor() => ProtectedCursor = _useHandCursor ? HandCursor : null;

    private void SetHovered(bool hovered)
    {
        if (_hovered == hovered)
        {
            return;
        }

        _hovered = hovered;
        // Without a hover brush the flag is still updated, but Background is left alone.
        if (HoverBackground is null)
        {
            return;
        }

        Background = hovered ? HoverBackground : _restBackground;
    }

    private void HandCursorPanel_Unloaded(object sender, RoutedEventArgs e)
    {
        ProtectedCursor = null;
        // Clears the hover state so a panel unloaded under the pointer gets its rest background
        // back.
        SetHovered(false);
    }
}
