/*
 * Lets XAML name a brush resource for an element's background or foreground, and keeps that brush
 * matched to the element's actual theme. Setting either key hooks Loaded and ActualThemeChanged,
 * and each of those reapplies both keys. ThemePalette resolves a key by searching the
 * application's theme dictionaries, including merged ones, and falls back to the plain resource.
 * It caches each result per theme and key. The element's type decides which property receives the
 * brush.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SelmeBex.Controls;

/// <summary>
/// Attached properties that bind an element's background or foreground to a
/// theme-aware brush resource and refresh it when the element's theme changes.
/// </summary>
public static class ThemeBrush
{
    public static readonly DependencyProperty BackgroundKeyProperty =
        DependencyProperty.RegisterAttached("BackgroundKey", typeof(string), typeof(ThemeBrush),
            new PropertyMetadata("", OnKeyChanged));

    public static readonly DependencyProperty ForegroundKeyProperty =
        DependencyProperty.RegisterAttached("ForegroundKey", typeof(string), typeof(ThemeBrush),
            new PropertyMetadata("", OnKeyChanged));

    public static string GetBackgroundKey(DependencyObject element)
        => (string)element.GetValue(BackgroundKeyProperty);

    public static void SetBackgroundKey(DependencyObject element, string value)
        => element.SetValue(BackgroundKeyProperty, value);

    public static string GetForegroundKey(DependencyObject element)
        => (string)element.GetValue(ForegroundKeyProperty);

    public static void SetForegroundKey(DependencyObject element, string value)
        => element.SetValue(ForegroundKeyProperty, value);

    private static void OnKeyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is not FrameworkElement element)
            return;

        // Handlers are removed before being re-added so repeated key changes never attach them
        // twice, and they stay attached only while at least one key is non-empty.
        element.Loaded -= OnLoaded;
        element.ActualThemeChanged -= OnThemeChanged;
        if (GetBackgroundKey(element).Length > 0 || GetForegroundKey(element).Length > 0)
        {
            element.Loaded += OnLoaded;
            element.ActualThemeChanged += OnThemeChanged;
        }

        // Emptying a key clears the local value it set, so the element falls back to its style or
        // default, and Apply then re-sets only the key that remains.
        if (args.NewValue is string value && value.Length == 0)
            element.ClearValue(TargetProperty(element, args.Property == BackgroundKeyProperty));
        Apply(element);
    }

    private static void OnLoaded(object sender, RoutedEventArgs args) => Apply((FrameworkElement)sender);
    private static void OnThemeChanged(FrameworkElement sender, object args) => Apply(sender);

    private static void Apply(FrameworkElement element)
    {
        ApplyKey(element, GetBackgroundKey(element), background: true);
        ApplyKey(element, GetForegroundKey(element), background: false);
    }

    private static void ApplyKey(FrameworkElement element, string key, bool background)
    {
        // An empty key leaves its property untouched, so one key never overwrites a value that was
        // set by other means on the other property.
        if (key.Length == 0)
            return;
        element.SetValue(TargetProperty(element, background), ThemePalette.Resolve(element, key));
    }

    /// <summary>
    /// Arms are tried in order: Border and Panel are checked before Control for backgrounds, and
    /// any Control takes foreground. A TextBlock takes only foreground, and every other combination
    /// throws, including a TextBlock background.
    /// </summary>
    private static DependencyProperty TargetProperty(FrameworkElement element, bool background)
        => element switch
        {
            Border when background => Border.BackgroundProperty,
            Panel when background => Panel.BackgroundProperty,
            Control when background => Control.BackgroundProperty,
            Control => Control.ForegroundProperty,
            TextBlock when !background => TextBlock.ForegroundProperty,
            _ => throw new ArgumentException("The element does not support this theme brush.")
        };
}

public static class ThemePalette
{
    /// <summary>
    /// Shared by all elements and keyed by theme name plus resource key, and entries are never
    /// removed here.
    /// </summary>
    private static readonly Dictionary<string, Brush> Cache = new();

    public static Brush Resolve(FrameworkElement element, string key)
    {
        var theme = element.ActualTheme.ToString();
        // For example, a Light element asking for Accent uses the entry Light/Accent, so each
        // theme caches its own brush.
        var cacheKey = theme + '/' + key;
        if (Cache.TryGetValue(cacheKey, out var cached))
            return cached;

        // A dark element also looks in "Default", as XAML does, since the dark dictionary may stand
        // under that key. If no theme dictionary holds a Brush under the key, the plain app resource
        // with that key is used.
        var brush = TryFindThemedBrush(Application.Current.Resources, theme, key, out var found) ||
                    element.ActualTheme == ElementTheme.Dark &&
                    TryFindThemedBrush(Application.Current.Resources, "Default", key, out found)
            ? found
            : (Brush)Application.Current.Resources[key];
        Cache[cacheKey] = brush;
        return brush;
    }

    /// <summary>
    /// Checks the dictionary's own theme dictionaries first, then recurses into merged dictionaries
    /// from last to first so the last merged one is searched first. The out brush is null when
    /// nothing matches.
    /// </summary>
    private static bool TryFindThemedBrush(ResourceDictionary dictionary, string themeKey, string key,
        out Brush? brush)
    {
        if (dictionary.ThemeDictionaries.TryGetValue(themeKey, out var themed) &&
            themed is ResourceDictionary themedDictionary &&
            themedDictionary.TryGetValue(key, out var value) &&
            value is Brush found)
        {
            brush = found;
            return true;
        }

        var merged = dictionary.MergedDictionaries;
        for (var i = merged.Count - 1; i >= 0; i--)
        {
            if (TryFindThemedBrush(merged[i], themeKey, key, out brush))
                return true;
        }

        brush = null;
        return false;
    }
}
