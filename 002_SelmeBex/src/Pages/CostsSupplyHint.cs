using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SelmeBex.Pages;

/// <summary>
/// The note above the supplies table: which marketplaces' supplies are loaded and how.
/// </summary>
public sealed class CostsSupplyHint : UserControl
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(CostsSupplyHint),
            new PropertyMetadata(string.Empty, (d, e) => ((CostsSupplyHint)d)._text.Text = (string)e.NewValue ?? string.Empty));

    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap };

    public CostsSupplyHint()
    {
        // The bar cannot be closed, so the note stays visible as long as the control is shown.
        Content = new InfoBar { IsOpen = true, IsClosable = false, Severity = InfoBarSeverity.Informational, Content = _text };
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }
}
