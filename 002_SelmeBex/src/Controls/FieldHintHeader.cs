/*
 * Builds a field header as one wrapping TextBlock whose inlines are, in order, the label run, a
 * hyperlink holding an icon run, and a run for the "авто" marker. The four dependency properties
 * push their values into those inlines through change callbacks. Hint also decides whether the
 * icon glyph is shown and, through the shared _hasHint flag, whether clicking the link opens the
 * flyout attached to the text block.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace SelmeBex.Controls;

/// <summary>Заголовок поля: текст поля + кликабельная иконка (Flyout) с пояснением
/// + необязательная метка «авто».</summary>
public sealed class FieldHintHeader : StackPanel
{
    /// <summary>
    /// The callback fires only on a change, so with the empty default the link keeps the plain
    /// accessible name set in the constructor until Label is first assigned.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(FieldHintHeader),
            new PropertyMetadata(string.Empty, (s, e) => ((FieldHintHeader)s).ApplyLabel((string)e.NewValue)));

    /// <summary>
    /// As with Label, the empty default does not run ApplyHint, so _hasHint stays false until a
    /// hint is assigned.
    /// </summary>
    public static readonly DependencyProperty HintProperty =
        DependencyProperty.Register(nameof(Hint), typeof(string), typeof(FieldHintHeader),
            new PropertyMetadata(string.Empty, (s, e) => ((FieldHintHeader)s).ApplyHint((string)e.NewValue)));

    /// <summary>
    /// True writes two leading spaces plus the marker so it sits apart from the icon. False empties
    /// the run, so nothing extra takes up space.
    /// </summary>
    public static readonly DependencyProperty IsAutoProperty =
        DependencyProperty.Register(nameof(IsAuto), typeof(bool), typeof(FieldHintHeader),
            new PropertyMetadata(false, (s, e) => ((FieldHintHeader)s)._autoRun.Text = (bool)e.NewValue ? "  авто" : ""));

    public static readonly DependencyProperty AutoBrushProperty =
        DependencyProperty.Register(nameof(AutoBrush), typeof(Brush), typeof(FieldHintHeader),
            new PropertyMetadata(null, (s, e) => ((FieldHintHeader)s)._autoRun.Foreground = e.NewValue as Brush));

    private readonly Run _labelRun;
    private readonly TextBlock _text;
    private readonly Hyperlink _infoLink;
    private readonly Run _iconRun;
    private readonly TextBlock _hintText;
    private readonly Run _autoRun;
    /// <summary>
    /// Written by ApplyHint and read by InfoLink_Click, so a click opens the flyout only when the
    /// current hint has visible text.
    /// </summary>
    private bool _hasHint;

    public FieldHintHeader()
    {
        _labelRun = new Run();
        _iconRun = new Run
        {
            Text = "\u00A0\uE946",
            FontFamily = new FontFamily("Segoe Fluent Icons"),
            FontSize = 11
        };
        // Caps the flyout text at 320 pixels wide so long hints wrap instead of stretching the
        // flyout.
        _hintText = new TextBlock { MaxWidth = 320, TextWrapping = TextWrapping.Wrap };
        _autoRun = new Run { FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };

        // No underline, so the link looks like a bare icon inside the label.
        _infoLink = new Hyperlink { UnderlineStyle = UnderlineStyle.None };
        _infoLink.Inlines.Add(_iconRun);
        _infoLink.Click += InfoLink_Click;
        // Fallback accessible name; ApplyLabel replaces it with one that includes the field label.
        AutomationProperties.SetName(_infoLink, "Показать пояснение");

        _text = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
        _text.Inlines.Add(_labelRun);
        _text.Inlines.Add(_infoLink);
        _text.Inlines.Add(_autoRun);
        // The flyout is attached to the text block because a Hyperlink is a text element and
        // cannot own an attached flyout. It therefore opens anchored to the whole header line.
        FlyoutBase.SetAttachedFlyout(_text, new Flyout { Content = _hintText });
        Children.Add(_text);
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Hint
    {
        get => (string)GetValue(HintProperty);
        set => SetValue(HintProperty, value);
    }

    public bool IsAuto
    {
        get => (bool)GetValue(IsAutoProperty);
        set => SetValue(IsAutoProperty, value);
    }

    public Brush? AutoBrush
    {
        get => (Brush?)GetValue(AutoBrushProperty);
        set => SetValue(AutoBrushProperty, value);
    }

    private void ApplyLabel(string? label)
    {
        _labelRun.Text = label;
        // Putting the label into the name lets a screen reader tell apart the hint links of
        // different fields.
        AutomationProperties.SetName(_infoLink, $"Показать пояснение: {label}");
    }

    private void ApplyHint(string? hint)
    {
        _hintText.Text = hint;
        // Null, empty and whitespace-only hints all count as no hint. Example: " " gives _hasHint
        // false and an empty icon run.
        _hasHint = !string.IsNullOrWhiteSpace(hint);
        // Без пояснения — не «живая» иконка: меткой остаётся просто текст поля.
        _iconRun.Text = _hasHint ? "\u00A0\uE946" : "";
    }

    private void InfoLink_Click(Hyperlink sender, HyperlinkClickEventArgs args)
    {
        // Guards against a click on a link whose icon run is empty.
        if (_hasHint)
        {
            FlyoutBase.ShowAttachedFlyout(_text);
        }
    }
}
