using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace SelmeBex.Controls;

/// <summary>
/// The {x:Bind} expressions of a page's markup, set up by the checked-in generated part as plain
/// <see cref="Binding"/>s whose source is the page itself. <see cref="Update"/> sets them again,
/// so paths through properties assigned after InitializeComponent (a view model given later) are
/// read anew, as the compiled Bindings.Update() does.
/// </summary>
public sealed class ComponentBindings(FrameworkElement component)
{
    private static readonly IValueConverter VisibilityConverter = new BooleanOrVisibilityConverter();
    private readonly List<(DependencyObject Target, DependencyProperty Property, string Path, BindingMode Mode, string? ConverterKey, object? Parameter)> _bindings = [];

    public void Bind(
        object target,
        DependencyProperty property,
        string path,
        BindingMode mode,
        string? converterKey = null,
        object? converterParameter = null)
    {
        if (target is not DependencyObject element)
        {
            return;
        }

        _bindings.Add((element, property, path, mode, converterKey, converterParameter));
        Apply(_bindings[^1]);
    }

    public void Update()
    {
        foreach (var binding in _bindings)
        {
            Apply(binding);
        }
    }

    private void Apply((DependencyObject Target, DependencyProperty Property, string Path, BindingMode Mode, string? ConverterKey, object? Parameter) item)
    {
        var binding = new Binding
        {
            Source = component,
            Path = new PropertyPath(item.Path),
            Mode = item.Mode,
            ConverterParameter = item.Parameter,
        };
        if (item.ConverterKey is not null)
        {
            binding.Converter = FindConverter(item.ConverterKey);
        }
        else if (item.Property == UIElement.VisibilityProperty)
        {
            // {x:Bind} turns a bool into Visibility by itself; a plain Binding needs a converter.
            binding.Converter = VisibilityConverter;
        }

        BindingOperations.SetBinding(item.Target, item.Property, binding);
    }

    private IValueConverter? FindConverter(string key)
    {
        if (component.Resources.TryGetValue(key, out var local) && local is IValueConverter converter)
        {
            return converter;
        }

        return Application.Current?.Resources.TryGetValue(key, out var shared) == true
            ? shared as IValueConverter
            : null;
    }

    private sealed class BooleanOrVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
            => value is Visibility visibility ? visibility : value is true ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, string language)
            => value is Visibility visibility && visibility == Visibility.Visible;
    }
}
