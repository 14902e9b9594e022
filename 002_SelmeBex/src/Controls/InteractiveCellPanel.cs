/*
 * HandCursorPanel whose hand cursor is off by default and follows the IsInteractive property.
 */
using Microsoft.UI.Xaml;

namespace SelmeBex.Controls;

public sealed class InteractiveCellPanel : HandCursorPanel
{
    public static readonly DependencyProperty IsInteractiveProperty =
        DependencyProperty.Register(nameof(IsInteractive), typeof(bool), typeof(InteractiveCellPanel),
            new PropertyMetadata(false, OnIsInteractiveChanged));

    public bool IsInteractive
    {
        get => (bool)GetValue(IsInteractiveProperty);
        set => SetValue(IsInteractiveProperty, value);
    }

    /// <summary>
    /// The base class defaults to the hand cursor, and a false IsInteractive default never fires
    /// the callback, so the cursor is turned off here.
    /// </summary>
    public InteractiveCellPanel() => UseHandCursor = false;

    /// <summary>
    /// Assigning UseHandCursor reapplies ProtectedCursor at once.
    /// </summary>
    private static void OnIsInteractiveChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        => ((InteractiveCellPanel)sender).UseHandCursor = (bool)args.NewValue;
}
