using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace SelmeBex.Controls.Operational;

/// <summary>
/// A compact, keyboard-focusable '?' button that shows a metric's title and
/// explanation in a tooltip and a flyout.
/// </summary>
public sealed partial class OperationalMetricHelpButton : UserControl
{
    /// <summary>
    /// The default "" never runs this callback, so the button has no automation name until Title is
    /// set.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(OperationalMetricHelpButton),
            new PropertyMetadata("", static (sender, args) =>
            {
                // Keep a short name for assistive tech.
                AutomationProperties.SetName(
                    ((OperationalMetricHelpButton)sender).HelpButton,
                    $"Пояснение: {args.NewValue}");
            }));

    /// <summary>
    /// No callback needed. The XAML binds this OneWay into both the tooltip and the flyout.
    /// </summary>
    public static readonly DependencyProperty ExplanationProperty =
        DependencyProperty.Register(nameof(Explanation), typeof(string), typeof(OperationalMetricHelpButton),
            new PropertyMetadata(""));

    public OperationalMetricHelpButton()
    {
        InitializeComponent();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Explanation
    {
        get => (string)GetValue(ExplanationProperty);
        set => SetValue(ExplanationProperty, value);
    }

    // Keep taps on the help button from reaching the parent.
    private void HelpButton_Tapped(object sender, TappedRoutedEventArgs e) => e.Handled = true;
    /// <summary>
    /// Double taps are also marked handled so the parent gets no double-tap.
    /// </summary>
    private void HelpButton_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e) => e.Handled = true;
}
