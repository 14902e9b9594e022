/*
 * Draws a money trend line chart on a canvas: horizontal grid lines with compact value labels, one
 * polyline per series, point markers, thinned category labels and transparent hover bands with
 * tooltips. Configure supplies the point and series collections and subscribes to their changes.
 * Loading, theme changes, canvas resizes and collection changes all call Render, which clears the
 * canvas and rebuilds the chart. Render gets rounded axis bounds from AxisBounds and NiceStep,
 * then maps values to pixels with ToY and PointX. Dispose detaches the collection handlers.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using SelmeBex.ViewModels;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using Windows.Foundation;
using Windows.UI;

namespace SelmeBex.Controls;

public sealed partial class DashboardMetricTrendChartControl : IDisposable
{
    /// <summary>
    /// Plot margins in pixels; the left one leaves room for the 56-wide value labels placed at x 0,
    /// and the bottom one leaves room for the category labels.
    /// </summary>
    private const double LeftInset = 64;
    private const double RightInset = 18;
    private const double TopInset = 14;
    private const double BottomInset = 34;
    private ObservableCollection<DashboardTrendPoint>? _items;
    private ObservableCollection<DashboardTrendSeries>? _series;

    public DashboardMetricTrendChartControl()
    {
        InitializeComponent();
        Loaded += (_, _) => Render();
        ActualThemeChanged += (_, _) => Render();
    }

    public void Configure(ObservableCollection<DashboardTrendPoint> items, ObservableCollection<DashboardTrendSeries> series)
    {
        // Unsubscribing from the previous collections first means old collections stop triggering
        // renders, and passing the same collections again leaves a single handler.
        if (_items is not null)
        {
            _items.CollectionChanged -= Items_CollectionChanged;
        }

        if (_series is not null)
        {
            _series.CollectionChanged -= Items_CollectionChanged;
        }

        _items = items;
        _series = series;
        _items.CollectionChanged += Items_CollectionChanged;
        _series.CollectionChanged += Items_CollectionChanged;
        LegendRepeater.ItemsSource = series;
        Render();
    }

    /// <summary>
    /// The render is queued on the control's dispatcher rather than run inside the change
    /// notification.
    /// </summary>
    private void Items_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => DispatcherQueue.TryEnqueue(Render);

    private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => Render();

    private void Render()
    {
        if (ChartCanvas is null)
        {
            return;
        }

        ChartCanvas.Children.Clear();
        // Snapshots both collections so the drawing loops below work on fixed arrays.
        var items = _items?.ToArray() ?? [];
        var series = _series?.ToArray() ?? [];
        var width = ChartCanvas.ActualWidth;
        var height = ChartCanvas.ActualHeight;
        // OfType drops null values, so points that have only missing values count as no data.
        var values = items.SelectMany(item => item.Values).OfType<decimal>().ToArray();
        EmptyStateText.Visibility = values.Length == 0 || series.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // A canvas smaller than 220 by 150 draws nothing, but the empty-state text stays hidden
        // when data exists.
        if (values.Length == 0 || series.Length == 0 || width < 220 || height < 150)
        {
            return;
        }

        var plotWidth = Math.Max(1, width - LeftInset - RightInset);
        var plotHeight = Math.Max(1, height - TopInset - BottomInset);
        var (minimum, maximum, step) = AxisBounds(values);
        var grid = Brush("DividerBrush");
        var secondaryText = Brush("SecondaryTextBrush");
        // Number of grid intervals, for example bounds 0 to 1000 with step 500 give 2 intervals
        // and 3 lines.
        var gridLineCount = Math.Max(1, Convert.ToInt32(decimal.Round((maximum - minimum) / step, 0, MidpointRounding.AwayFromZero)));
        for (var line = 0; line <= gridLineCount; line++)
        {
            var y = TopInset + (plotHeight * line / gridLineCount);
            ChartCanvas.Children.Add(new Line { X1 = LeftInset, X2 = LeftInset + plotWidth, Y1 = y, Y2 = y, Stroke = grid, StrokeThickness = 1 });
            var value = maximum - (step * line);
            var label = new TextBlock
            {
                Width = 56,
                FontSize = 10,
                Foreground = secondaryText,
                Text = CompactMoney(value),
                TextAlignment = TextAlignment.Right
            };
            Canvas.SetLeft(label, 0);
            Canvas.SetTop(label, y - 8);
            ChartCanvas.Children.Add(label);
        }

        // Each item gets an equal horizontal slot; items cannot be empty here because values would
        // then be empty.
        var groupWidth = plotWidth / items.Length;
        // A thicker zero baseline is needed only when the axis goes below zero, because otherwise
        // the bottom grid line already marks zero.
        if (minimum < 0)
        {
            var zeroY = ToY(0, minimum, maximum, plotHeight);
            ChartCanvas.Children.Add(new Line { X1 = LeftInset, X2 = LeftInset + plotWidth, Y1 = zeroY, Y2 = zeroY, Stroke = secondaryText, StrokeThickness = 1.5 });
        }

        for (var seriesIndex = 0; seriesIndex < series.Length; seriesIndex++)
        {
            AddSeries(series[seriesIndex], seriesIndex, items, minimum, maximum, plotHeight, groupWidth);
        }

        // Hover bands are added after the lines so they lie on top and receive the pointer for
        // their tooltips.
        for (var index = 0; index < items.Length; index++)
        {
            AddHoverBand(items[index], series, index, plotHeight, groupWidth);
        }

        // Allows one label per 66 pixels, with at least 2. For example, a 400-pixel plot allows 6
        // labels, and 20 items give a stride of 4, which labels indices 0, 4, 8, 12, 16 and the
        // last index, 19.
        var maximumLabels = Math.Max(2, (int)Math.Floor(plotWidth / 66));
        var labelStride = Math.Max(1, (int)Math.Ceiling(items.Length / (double)maximumLabels));
        for (var index = 0; index < items.Length; index++)
        {
            if (index % labelStride != 0 && index != items.Length - 1)
            {
                continue;
            }

            var label = new TextBlock
            {
                Width = Math.Min(86, Math.Max(40, groupWidth * labelStride)),
                FontSize = 10,
                Foreground = secondaryText,
                Text = items[index].Label,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Canvas.SetLeft(label, PointX(index, groupWidth) - label.Width / 2);
            Canvas.SetTop(label, TopInset + plotHeight + 9);
            ChartCanvas.Children.Add(label);
        }
    }

    /// <summary>
    /// Centres the point in its slot, so index 2 with a group width of 50 gives 64 + 125 = 189.
    /// </summary>
    private static double PointX(int index, double groupWidth) => LeftInset + (groupWidth * (index + 0.5));

    /// <summary>
    /// The series index selects the value column in each point. A missing or null value ends the
    /// current line segment, while markers are still drawn for every present value, so an isolated
    /// value shows only as a dot.
    /// </summary>
    private void AddSeries(DashboardTrendSeries series, int seriesIndex, IReadOnlyList<DashboardTrendPoint> items, decimal minimum, decimal maximum, double plotHeight, double groupWidth)
    {
        var segment = new List<Point>();
        for (var index = 0; index < items.Count; index++)
        {
            var value = seriesIndex < items[index].Values.Count ? items[index].Values[seriesIndex] : null;
            if (!value.HasValue)
            {
                FlushSegment(segment, series.Stroke);
                continue;
            }

            var point = new Point(PointX(index, groupWidth), ToY(value.Value, minimum, maximum, plotHeight));
            segment.Add(point);
            AddMarker(point, series.Stroke);
        }

        FlushSegment(segment, series.Stroke);
    }

    private void FlushSegment(List<Point> segment, Brush stroke)
    {
        // A one-point segment draws no line. The list is cleared in every case so the next segment
        // starts empty.
        if (segment.Count > 1)
        {
            var polyline = new Polyline { Stroke = stroke, StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round };
            foreach (var point in segment)
            {
                polyline.Points.Add(point);
            }

            ChartCanvas.Children.Add(polyline);
        }

        segment.Clear();
    }

    private void AddMarker(Point point, Brush fill)
    {
        var marker = new Ellipse { Width = 6, Height = 6, Fill = fill };
        Canvas.SetLeft(marker, point.X - 3);
        Canvas.SetTop(marker, point.Y - 3);
        ChartCanvas.Children.Add(marker);
    }

    private void AddHoverBand(DashboardTrendPoint item, IReadOnlyList<DashboardTrendSeries> series, int index, double plotHeight, double groupWidth)
    {
        // The tooltip shows the item label, then one line per series with the value rounded to
        // whole rubles, or a placeholder when the value is missing.
        List<string> lines = new() { item.Label };
        for (var seriesIndex = 0; seriesIndex < series.Count; seriesIndex++)
        {
            var value = seriesIndex < item.Values.Count ? item.Values[seriesIndex] : null;
            lines.Add(value.HasValue ? $"{series[seriesIndex].Name}: {value.Value:N0} ₽" : $"{series[seriesIndex].Name}: нет данных");
        }

        var hover = new Rectangle
        {
            Width = Math.Max(1, groupWidth),
            Height = plotHeight,
            Fill = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0))
        };
        ToolTipService.SetToolTip(hover, string.Join(Environment.NewLine, lines));
        Canvas.SetLeft(hover, PointX(index, groupWidth) - (groupWidth / 2));
        Canvas.SetTop(hover, TopInset);
        ChartCanvas.Children.Add(hover);
    }

    /// <summary>
    /// Maps maximum to TopInset and minimum to the bottom of the plot. For example, with bounds 0
    /// to 1000 and a plot height of 200, the value 250 gives 14 + 0.75 × 200 = 164. AxisBounds
    /// keeps maximum above minimum, so the divisor is never zero.
    /// </summary>
    private static double ToY(decimal value, decimal minimum, decimal maximum, double plotHeight) => TopInset + Convert.ToDouble((maximum - value) / (maximum - minimum)) * plotHeight;

    /// <summary>
    /// For example, 2 500 000 gives "2.5 млн" and 45 300 gives "45 тыс", with separators set by the
    /// current culture. Negative values use the same thresholds through the absolute value.
    /// </summary>
    private static string CompactMoney(decimal value)
    {
        var absolute = Math.Abs(value);
        return absolute >= 1_000_000 ? (value / 1_000_000).ToString("N1", CultureInfo.CurrentCulture) + " млн"
            : absolute >= 1_000 ? (value / 1_000).ToString("N0", CultureInfo.CurrentCulture) + " тыс"
            : value.ToString("N0", CultureInfo.CurrentCulture);
    }

    private static (decimal Minimum, decimal Maximum, decimal Step) AxisBounds(IReadOnlyCollection<decimal> values)
    {
        // The axis always includes zero, and only an all-zero input gets the fallback range of 0
        // to 1.
        var minimum = Math.Min(0, values.Min());
        var maximum = Math.Max(0, values.Max());
        if (minimum == maximum)
        {
            maximum = minimum + 1;
        }

        // Aims at about four intervals. For values up to 930, NiceStep(232.5) returns 500, which
        // gives bounds 0 to 1000.
        var step = NiceStep((maximum - minimum) / 4);
        var lower = Math.Floor(minimum / step) * step;
        var upper = Math.Ceiling(maximum / step) * step;
        if (lower == upper)
        {
            upper += step;
        }

        return (lower, upper, step);
    }

    private static decimal NiceStep(decimal value)
    {
        // The clamp keeps the argument to Log10 positive even when the span is zero or negative.
        var dValue = Math.Max(Convert.ToDouble(value), double.Epsilon);
        var exponent = Math.Floor(Math.Log10(dValue));
        var fraction = dValue / Math.Pow(10, exponent);
        // Rounds the mantissa up to 1, 2, 5 or 10. For example, 2.325 becomes 5.
        var nice = fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10;
        return Convert.ToDecimal(nice * Math.Pow(10, exponent));
    }

    private Brush Brush(string key) => ThemePalette.Resolve(this, key);

    /// <summary>
    /// Removes the collection handlers so later changes to the collections no longer queue renders
    /// on this control.
    /// </summary>
    public void Dispose()
    {
        if (_items is not null)
        {
            _items.CollectionChanged -= Items_CollectionChanged;
        }

        if (_series is not null)
        {
            _series.CollectionChanged -= Items_CollectionChanged;
        }
    }
}
