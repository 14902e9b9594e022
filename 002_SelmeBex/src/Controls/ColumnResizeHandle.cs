/*
 * A grid that lays an invisible Thumb over a thin guide line and passes the thumb's drag delta and
 * drag completion on to its own subscribers, so a host can resize a column. The guide is shown
 * while the pointer is over the handle or a drag is in progress. Two flags track these states and
 * UpdateActiveGuide combines them. The east-west resize cursor is created on load and disposed on
 * unload, where both flags are also reset.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace SelmeBex.Controls;

public sealed class ColumnResizeHandle : Grid
{
    /// <summary>
    /// Changes go straight to the guide's Background, so a null brush leaves the guide unpainted.
    /// </summary>
    public static readonly DependencyProperty ActiveGuideBrushProperty =
        DependencyProperty.Register(
            nameof(ActiveGuideBrush),
            typeof(Brush),
            typeof(ColumnResizeHandle),
            new PropertyMetadata(null, OnActiveGuideBrushChanged));

    private readonly Thumb _thumb;
    private readonly Border _activeGuide;
    private InputSystemCursor? _resizeCursor;
    private bool _isDragging;
    private bool _isPointerOver;

    public ColumnResizeHandle()
    {
        // The guide is not hit-testable and sits below the thumb in z-order, so the thumb gets all
        // pointer input.
        _activeGuide = new Border
        {
            Width = 2,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        Canvas.SetZIndex(_activeGuide, 3);
        Children.Add(_activeGuide);

        // Opacity 0 hides the thumb while it still takes drags across the whole handle area.
        _thumb = new Thumb
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Opacity = 0
        };
        Canvas.SetZIndex(_thumb, 4);
        // The sender is replaced with this handle, so subscribers never see the inner thumb.
        _thumb.DragDelta += (_, args) => DragDelta?.Invoke(this, args);
        _thumb.DragStarted += (_, _) =>
        {
            _isDragging = true;
            UpdateActiveGuide();
        };
        // The flag is cleared before DragCompleted is raised, so the guide is already updated when
        // handlers run.
        _thumb.DragCompleted += (_, args) =>
        {
            _isDragging = false;
            UpdateActiveGuide();
            DragCompleted?.Invoke(this, args);
        };
        Children.Add(_thumb);

        Loaded += ColumnResizeHandle_Loaded;
        Unloaded += ColumnResizeHandle_Unloaded;
        PointerEntered += (_, _) =>
        {
            _isPointerOver = true;
            UpdateActiveGuide();
        };
        PointerExited += (_, _) =>
        {
            _isPointerOver = false;
            UpdateActiveGuide();
        };
    }

    public Brush? ActiveGuideBrush
    {
        get => (Brush?)GetValue(ActiveGuideBrushProperty);
        set => SetValue(ActiveGuideBrushProperty, value);
    }

    public event DragDeltaEventHandler? DragDelta;

    public event DragCompletedEventHandler? DragCompleted;

    private void ColumnResizeHandle_Loaded(object sender, RoutedEventArgs e)
    {
        // The cursor is reused across loads and is only null again after Unloaded disposes it.
        _resizeCursor ??= InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
        ProtectedCursor = _resizeCursor;
    }

    private void ColumnResizeHandle_Unloaded(object sender, RoutedEventArgs e)
    {
        ProtectedCursor = null;
        // Both flags are cleared so the guide starts hidden if the handle is loaded again.
        _isDragging = false;
        _isPointerOver = false;
        UpdateActiveGuide();
        _resizeCursor?.Dispose();
        _resizeCursor = null;
    }

    private static void OnActiveGuideBrushChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        if (dependencyObject is ColumnResizeHandle handle)
        {
            handle._activeGuide.Background = args.NewValue as Brush;
        }
    }

    /// <summary>
    /// If the pointer leaves during a drag, the guide stays visible until the drag completes.
    /// </summary>
    private void UpdateActiveGuide() => _activeGuide.Visibility = _isDragging || _isPointerOver ? Visibility.Visible : Visibility.Collapsed;
}
