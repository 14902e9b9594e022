using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace SelmeBex.Controls;

/// <summary>
/// A press outside the focused text box (also the one inside a number box) takes the focus away from it, so the value
/// typed there is committed to its binding.
/// </summary>
public static class OutsideClickCommit
{
    public static void Attach(Control root)
    {
        root.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, args) =>
        {
            if (root.XamlRoot is null
                || FocusManager.GetFocusedElement(root.XamlRoot) is not TextBox focused
                || IsInside(args.OriginalSource as DependencyObject, focused))
            {
                return;
            }

            root.Focus(FocusState.Programmatic);
        }), handledEventsToo: true);
    }

    private static bool IsInside(DependencyObject? element, DependencyObject container)
    {
        for (var item = element; item is not null; item = VisualTreeHelper.GetParent(item))
            if (ReferenceEquals(item, container))
                return true;
        return false;
    }
}
