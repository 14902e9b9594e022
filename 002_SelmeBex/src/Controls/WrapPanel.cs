/*
 * Places children left to right and starts a new line when the next child would exceed the width,
 * with gaps between children and between lines and vertical alignment within each line. Measure
 * and arrange both group children into lines through BuildLines using DesiredSize, so arrange
 * relies on a prior measure. The arranged width is remembered to bound a later unbounded measure.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace SelmeBex.Controls;

/// <summary>
/// A small panel that starts a new row when the next child does not fit the
/// available width.
/// </summary>
public class WrapPanel : Panel
{
    public static readonly DependencyProperty HorizontalSpacingProperty =
        DependencyProperty.Register(nameof(HorizontalSpacing), typeof(double), typeof(WrapPanel),
            new PropertyMetadata(0d, OnSpacingChanged));

    public static readonly DependencyProperty VerticalSpacingProperty =
        DependencyProperty.Register(nameof(VerticalSpacing), typeof(double), typeof(WrapPanel),
            new PropertyMetadata(0d, OnSpacingChanged));

    public static readonly DependencyProperty LineAlignmentProperty =
        DependencyProperty.Register(nameof(LineAlignment), typeof(VerticalAlignment), typeof(WrapPanel),
            new PropertyMetadata(VerticalAlignment.Center, OnSpacingChanged));

    /// <summary>
    /// NaN until a width is recorded, and only a positive value is ever used as a measure limit.
    /// </summary>
    private double _arrangedWidth = double.NaN;

    public VerticalAlignment LineAlignment
    {
        get => (VerticalAlignment)GetValue(LineAlignmentProperty);
        set => SetValue(LineAlignmentProperty, value);
    }

    public double HorizontalSpacing
    {
        get => (double)GetValue(HorizontalSpacingProperty);
        set => SetValue(HorizontalSpacingProperty, value);
    }

    public double VerticalSpacing
    {
        get => (double)GetValue(VerticalSpacingProperty);
        set => SetValue(VerticalSpacingProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded width would put every child on one line, so a recorded arranged width
        // replaces it when available.
        var limit = availableSize.Width;
        if (double.IsInfinity(limit) && _arrangedWidth > 0) limit = _arrangedWidth;

        foreach (var child in Children)
            child.Measure(new Size(limit, double.PositiveInfinity));

        var lines = BuildLines(limit);
        var maxWidth = 0d;
        var totalHeight = 0d;
        foreach (var line in lines)
        {
            maxWidth = Math.Max(maxWidth, line.Width);
            totalHeight += (totalHeight > 0 ? VerticalSpacing : 0) + line.Height;
        }

        // With a finite limit the reported width never exceeds it, even when a single child is
        // wider.
        return new Size(double.IsInfinity(limit) ? maxWidth : Math.Min(maxWidth, limit), totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // During the first MeasureOverride, Panel.DesiredSize is zero, so XAML
        // can report only the initial default width. Keep the panel's final
        // width and ask XAML for one more layout pass when it arrives.
        if (Math.Abs(finalSize.Width - _arrangedWidth) > 0.5)
        {
            _arrangedWidth = finalSize.Width;
            InvalidateMeasure();
        }

        double y = 0;
        var childIndex = 0;
        // Lines are rebuilt for the final width, and childIndex walks Children in the same order
        // BuildLines counted them.
        foreach (var line in BuildLines(finalSize.Width))
        {
            double x = 0;
            for (var i = 0; i < line.Count; i++)
            {
                var child = Children[childIndex++];
                var size = child.DesiredSize;
                var childY = LineAlignment switch
                {
                    VerticalAlignment.Top => 0,
                    VerticalAlignment.Bottom => line.Height - size.Height,
                    _ => (line.Height - size.Height) / 2
                };
                child.Arrange(new Rect(x, y + childY, size.Width, size.Height));
                x += size.Width + HorizontalSpacing;
            }
            y += line.Height + VerticalSpacing;
        }
        return finalSize;
    }

    /// <summary>
    /// Greedy breaking: the first child of a line is always placed, even when wider than the limit.
    /// With limit 100, spacing 10 and widths 40, 40, 30, the lines are (2, 90) and (1, 30), since
    /// 90 + 10 + 30 = 130.
    /// </summary>
    private List<(int Count, double Width, double Height)> BuildLines(double limit)
    {
        var result = new List<(int Count, double Width, double Height)>();
        int count = 0;
        double width = 0, height = 0;
        foreach (var child in Children)
        {
            var size = child.DesiredSize;
            var nextWidth = count > 0 ? HorizontalSpacing + size.Width : size.Width;
            if (count > 0 && width + nextWidth > limit)
            {
                result.Add((count, width, height));
                count = 1;
                width = size.Width;
                height = size.Height;
            }
            else
            {
                count++;
                width += nextWidth;
                height = Math.Max(height, size.Height);
            }
        }
        if (count > 0) result.Add((count, width, height));
        return result;
    }

    /// <summary>
    /// Also used for LineAlignment, so a change to any of the three properties triggers a fresh
    /// layout.
    /// </summary>
    private static void OnSpacingChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        => ((WrapPanel)sender).InvalidateMeasure();
}
