/*
 * Keeps a hand cursor over the Grid only while the pointer rests on an enabled interactive control
 * inside it. A PointerMoved handler walks up from the element under the pointer to the nearest
 * recognised control and changes ProtectedCursor only when the result differs from the cached
 * _isHandCursorActive flag. The cursor object is created on Loaded and disposed on Unloaded, and
 * the flag is reset there as well.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace SelmeBex.Controls;

public sealed class HandCursorGrid : Grid
{
    private InputSystemCursor? _handCursor;
    private bool _isHandCursorActive;

    public HandCursorGrid()
    {
        Loaded += HandCursorGrid_Loaded;
        Unloaded += HandCursorGrid_Unloaded;
        // Passing true means the handler also runs for pointer moves that child controls have
        // already marked handled.
        AddHandler(PointerMovedEvent, new PointerEventHandler(HandCursorGrid_PointerMoved), true);
    }

    private void HandCursorGrid_Loaded(object sender, RoutedEventArgs e)
    {
        // Recreates the cursor after a previous Unloaded disposed it. If a pointer move set the
        // flag before Loaded, _handCursor was still null, so the cursor is applied here.
        _handCursor ??= InputSystemCursor.Create(InputSystemCursorShape.Hand);
        if (_isHandCursorActive)
        {
            ProtectedCursor = _handCursor;
        }
    }

    private void HandCursorGrid_Unloaded(object sender, RoutedEventArgs e)
    {
        // The cursor is detached before it is disposed so the element never holds a disposed
        // cursor.
        ProtectedCursor = null;
        _isHandCursorActive = false;
        _handCursor?.Dispose();
        _handCursor = null;
    }

    private void HandCursorGrid_PointerMoved(object sender, PointerRoutedEventArgs args)
    {
        // OriginalSource is the deepest element under the pointer, where the upward search starts.
        var isInteractiveCell = IsInteractiveElement((args as RoutedEventArgs)?.OriginalSource as DependencyObject);
        // PointerMoved fires constantly, so an unchanged result returns early without reassigning
        // the cursor.
        if (isInteractiveCell == _isHandCursorActive)
        {
            return;
        }

        _isHandCursorActive = isInteractiveCell;
        ProtectedCursor = isInteractiveCell ? _handCursor : null;
    }

    private bool IsInteractiveElement(DependencyObject? element)
    {
        // The nearest matching ancestor decides the result. For example, a disabled button inside
        // an enabled list item returns false, and the walk stops at this grid.
        for (var current = element; current is not null && current != this; current = VisualTreeHelper.GetParent(current))
        {
            if (current is ButtonBase button)
            {
                return button.IsEnabled;
            }

            if (current is SelectorItem item)
            {
                return item.IsEnabled && IsClickable(item);
            }

            if (current is NavigationViewItem navigationItem)
            {
                return navigationItem.IsEnabled;
            }

            if (current is TabViewItem tabItem)
            {
                return tabItem.IsEnabled;
            }

            if (current is ComboBox combo)
            {
                return combo.IsEnabled;
            }

            if (current is ToggleSwitch toggle)
            {
                return toggle.IsEnabled;
            }

            if (current is CalendarDatePicker calendar)
            {
                return calendar.IsEnabled;
            }

            if (current is DatePicker datePicker)
            {
                return datePicker.IsEnabled;
            }

            if (current is TimePicker timePicker)
            {
                return timePicker.IsEnabled;
            }
        }

        return false;
    }

    private static bool IsClickable(SelectorItem item)
    {
        var owner = ItemsControl.ItemsControlFromItemContainer(item) as ListViewBase;
        // Items outside a ListViewBase count as clickable. A ListView with IsItemClickEnabled
        // false and SelectionMode None gives false.
        return owner is null || owner.IsItemClickEnabled || owner.SelectionMode != ListViewSelectionMode.None;
    }
}
