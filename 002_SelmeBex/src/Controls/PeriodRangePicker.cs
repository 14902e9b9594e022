/*
 * A period picker built entirely in code. Its dependency properties are the single source of
 * truth. A change to any of them runs SyncControls through the Register callback, which copies
 * every value into the inner presets box, the four calendar pickers and the comparison box. User
 * edits travel back through UserChanged, ApplyPreset or the comparison handler. Each of these sets
 * a property and then raises DateChanged. While SyncControls writes into the inner controls,
 * _syncing is true, so the change events those writes trigger return early instead of echoing
 * back.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelmeBex.Domain.Insights;

namespace SelmeBex.Controls;

/// <summary>
/// Picks the preset list in Presets(): Standard offers 7, 14 and 30 days, and Last90Days offers 7,
/// 30 and 90.
/// </summary>
public enum PeriodRangePresetKind
{
    Standard,
    Last90Days,
}

/// <summary>
/// Period selector: a preset list, «from» and «to» calendar pickers and, when
/// <see cref="ShowComparisonToggle"/> is on, the comparison mode with its own dates for a custom
/// comparison period. <see cref="DateChanged"/> fires after the user changes any of them.
/// </summary>
public sealed class PeriodRangePicker : UserControl
{
    /// <summary>
    /// Every property goes through Register, so a change to any of them, even to a label or a
    /// width, resyncs the whole control.
    /// </summary>
    public static readonly DependencyProperty DateFromProperty = Register(nameof(DateFrom), typeof(DateTimeOffset?), null);
    public static readonly DependencyProperty DateToProperty = Register(nameof(DateTo), typeof(DateTimeOffset?), null);
    public static readonly DependencyProperty ComparisonModeProperty = Register(nameof(ComparisonMode), typeof(PeriodComparisonMode), PeriodComparisonMode.None);
    public static readonly DependencyProperty ComparisonDateFromProperty = Register(nameof(ComparisonDateFrom), typeof(DateTimeOffset?), null);
    public static readonly DependencyProperty ComparisonDateToProperty = Register(nameof(ComparisonDateTo), typeof(DateTimeOffset?), null);
    public static readonly DependencyProperty ShowComparisonToggleProperty = Register(nameof(ShowComparisonToggle), typeof(bool), false);
    /// <summary>
    /// These defaults bound all four calendar pickers. SyncControls applies them, together with any
    /// later change.
    /// </summary>
    public static readonly DependencyProperty MinDateProperty = Register(nameof(MinDate), typeof(DateTimeOffset), new DateTimeOffset(2019, 1, 1, 0, 0, 0, TimeSpan.Zero));
    public static readonly DependencyProperty MaxDateProperty = Register(nameof(MaxDate), typeof(DateTimeOffset), new DateTimeOffset(2100, 12, 31, 0, 0, 0, TimeSpan.Zero));
    public static readonly DependencyProperty LabelTextProperty = Register(nameof(LabelText), typeof(string), "Период");
    public static readonly DependencyProperty PresetKindProperty = Register(nameof(PresetKind), typeof(PeriodRangePresetKind), PeriodRangePresetKind.Standard);
    public static readonly DependencyProperty UseInclusiveEndDateProperty = Register(nameof(UseInclusiveEndDate), typeof(bool), false);
    public static readonly DependencyProperty CalendarPickerMinWidthProperty = Register(nameof(CalendarPickerMinWidth), typeof(double), 120d);

    /// <summary>
    /// The order must match PeriodComparisonMode (None, PreviousPeriod, CustomPeriod), because
    /// SelectedIndex is cast straight to the enum and back.
    /// </summary>
    private static readonly string[] ComparisonCaptions = ["Без сравнения", "С предыдущим периодом", "С выбранным периодом"];
    private readonly TextBlock _label = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly ComboBox _presets = new() { PlaceholderText = "Быстрый выбор", MinWidth = 150 };
    private readonly CalendarDatePicker _from = new() { PlaceholderText = "с" };
    private readonly CalendarDatePicker _to = new() { PlaceholderText = "по" };
    private readonly ComboBox _comparison = new() { ItemsSource = ComparisonCaptions, MinWidth = 190 };
    private readonly CalendarDatePicker _comparisonFrom = new() { PlaceholderText = "с" };
    private readonly CalendarDatePicker _comparisonTo = new() { PlaceholderText = "по" };
    /// <summary>
    /// True only inside SyncControls. It tells the inner event handlers that the change came from
    /// code.
    /// </summary>
    private bool _syncing;

    public PeriodRangePicker()
    {
        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { _label, _presets, _from, _to, _comparison, _comparisonFrom, _comparisonTo },
        };
        _presets.SelectionChanged += (_, _) => ApplyPreset();
        _from.DateChanged += (_, args) => UserChanged(DateFromProperty, args.NewDate);
        _to.DateChanged += (_, args) => UserChanged(DateToProperty, args.NewDate);
        _comparisonFrom.DateChanged += (_, args) => UserChanged(ComparisonDateFromProperty, args.NewDate);
        _comparisonTo.DateChanged += (_, args) => UserChanged(ComparisonDateToProperty, args.NewDate);
        // Setting ComparisonMode fires the property callback, which resyncs and so shows or hides
        // the custom comparison dates before DateChanged is raised.
        _comparison.SelectionChanged += (_, _) =>
        {
            if (_syncing || _comparison.SelectedIndex < 0) return;
            ComparisonMode = (PeriodComparisonMode)_comparison.SelectedIndex;
            DateChanged?.Invoke(this, EventArgs.Empty);
        };
        // The first sync makes the inner controls show the defaults before any property is set.
        SyncControls();
    }

    public event EventHandler? DateChanged;

    public DateTimeOffset? DateFrom { get => (DateTimeOffset?)GetValue(DateFromProperty); set => SetValue(DateFromProperty, value); }
    public DateTimeOffset? DateTo { get => (DateTimeOffset?)GetValue(DateToProperty); set => SetValue(DateToProperty, value); }
    public PeriodComparisonMode ComparisonMode { get => (PeriodComparisonMode)GetValue(ComparisonModeProperty); set => SetValue(ComparisonModeProperty, value); }
    public DateTimeOffset? ComparisonDateFrom { get => (DateTimeOffset?)GetValue(ComparisonDateFromProperty); set => SetValue(ComparisonDateFromProperty, value); }
    public DateTimeOffset? ComparisonDateTo { get => (DateTimeOffset?)GetValue(ComparisonDateToProperty); set => SetValue(ComparisonDateToProperty, value); }
    public bool ShowComparisonToggle { get => (bool)GetValue(ShowComparisonToggleProperty); set => SetValue(ShowComparisonToggleProperty, value); }
    public DateTimeOffset MinDate { get => (DateTimeOffset)GetValue(MinDateProperty); set => SetValue(MinDateProperty, value); }
    public DateTimeOffset MaxDate { get => (DateTimeOffset)GetValue(MaxDateProperty); set => SetValue(MaxDateProperty, value); }
    public string LabelText { get => (string)GetValue(LabelTextProperty); set => SetValue(LabelTextProperty, value); }
    public PeriodRangePresetKind PresetKind { get => (PeriodRangePresetKind)GetValue(PresetKindProperty); set => SetValue(PresetKindProperty, value); }

    /// <summary>When on, the quick presets end today; otherwise they end yesterday, the last full day.</summary>
    public bool UseInclusiveEndDate { get => (bool)GetValue(UseInclusiveEndDateProperty); set => SetValue(UseInclusiveEndDateProperty, value); }
    public double CalendarPickerMinWidth { get => (double)GetValue(CalendarPickerMinWidthProperty); set => SetValue(CalendarPickerMinWidthProperty, value); }

    private static DependencyProperty Register(string name, Type type, object? defaultValue) =>
        DependencyProperty.Register(name, type, typeof(PeriodRangePicker),
            new PropertyMetadata(defaultValue, (d, _) => ((PeriodRangePicker)d).SyncControls()));

    /// <summary>
    /// The combo box index points into this array, so the captions placed in ItemsSource and the
    /// Days that ApplyPreset reads stay aligned.
    /// </summary>
    private (string Caption, int Days)[] Presets() => PresetKind == PeriodRangePresetKind.Last90Days
        ? [("7 дней", 7), ("30 дней", 30), ("90 дней", 90)]
        : [("7 дней", 7), ("14 дней", 14), ("30 дней", 30)];

    private void SyncControls()
    {
        _syncing = true;
        try
        {
            _label.Text = LabelText;
            // A new ItemsSource on each sync also clears the preset box's selection.
            _presets.ItemsSource = Presets().Select(preset => preset.Caption).ToArray();
            foreach (var picker in new[] { _from, _to, _comparisonFrom, _comparisonTo })
            {
                picker.MinDate = MinDate;
                picker.MaxDate = MaxDate;
                picker.MinWidth = CalendarPickerMinWidth;
            }
            // Setting Date raises the pickers' DateChanged, but UserChanged returns at once
            // because _syncing is still true.
            _from.Date = DateFrom;
            _to.Date = DateTo;
            _comparisonFrom.Date = ComparisonDateFrom;
            _comparisonTo.Date = ComparisonDateTo;
            _comparison.SelectedIndex = (int)ComparisonMode;
            _comparison.Visibility = ShowComparisonToggle ? Visibility.Visible : Visibility.Collapsed;
            // The custom comparison dates show only when the toggle is visible and the mode is
            // CustomPeriod. When hidden, their property values are kept.
            var custom = ShowComparisonToggle && ComparisonMode == PeriodComparisonMode.CustomPeriod
                ? Visibility.Visible : Visibility.Collapsed;
            _comparisonFrom.Visibility = custom;
            _comparisonTo.Visibility = custom;
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>
    /// The equality check drops events whose date already matches the property. SetValue resyncs
    /// the control, which writes the same date back into the picker. DateChanged is raised once per
    /// real edit.
    /// </summary>
    private void UserChanged(DependencyProperty property, DateTimeOffset? value)
    {
        if (_syncing || Equals(GetValue(property), value)) return;
        SetValue(property, value);
        DateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyPreset()
    {
        // Resetting the selection to -1 below raises SelectionChanged again, and this guard stops
        // that re-entry.
        if (_syncing || _presets.SelectedIndex < 0) return;
        var days = Presets()[_presets.SelectedIndex].Days;
        // DateTime.Today is local midnight, so the offset is the machine's local offset.
        var today = new DateTimeOffset(DateTime.Today);
        var end = UseInclusiveEndDate ? today : today.AddDays(-1);
        // Example: a 7-day preset on day 10 with UseInclusiveEndDate off gives end = day 9 and
        // DateFrom = day 9 + (1 − 7) = day 3, which is seven days counting both ends. Each
        // property set resyncs the pickers, but only one DateChanged is raised, after both are
        // set.
        DateFrom = end.AddDays(1 - days);
        DateTo = end;
        // Clearing the selection lets the same preset be picked again, since choosing the already
        // selected item raises no SelectionChanged.
        _presets.SelectedIndex = -1;
        DateChanged?.Invoke(this, EventArgs.Empty);
    }
}
