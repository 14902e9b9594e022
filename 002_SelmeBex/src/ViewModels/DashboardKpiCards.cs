/*
 * Holds display data for dashboard KPI cards. Each card carries preformatted texts, brush resource
 * keys for its colors, the raw current and previous values, and an optional list of breakdown
 * rows. The breakdown properties are computed from BreakdownRows on every read, so assigning a new
 * list changes what they report.
 */
using Microsoft.UI.Xaml;
using SelmeBex.Domain.Marketplaces;
using System.Globalization;

namespace SelmeBex.ViewModels;

public sealed class MarketplaceKpiCard
{
    public required string Key { get; init; }

    public required string Name { get; init; }

    public required string ValueText { get; init; }

    public required string ValueHint { get; init; }

    /// <summary>
    /// Returns null instead of an empty hint, so a tooltip bound to it has no content when there is
    /// no hint.
    /// </summary>
    public string ValueHintTooltip => ValueHint.Length is 0
        ? null
        : ValueHint;

    public required string CalculationExplanation { get; set; }

    public required string ChangeText { get; init; }

    public required string ChangeTextBrushKey { get; init; }

    public required string CardBackgroundBrushKey { get; init; }

    public required string ChangeBackgroundBrushKey { get; init; }

    public decimal CurrentValue { get; init; }

    public decimal PreviousValue { get; init; }

    public IReadOnlyList<MarketplaceKpiBreakdownRow> BreakdownRows { get; set; } = [];

    public bool HasBreakdown => BreakdownRows.Count > 0;

    public string BreakdownCountText => BreakdownRows.Count.ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// For example, a card named Returns with 3 rows gives the title "Returns: 3".
    /// </summary>
    public string BreakdownTitle => $"{Name}: {BreakdownRows.Count}";

    public Visibility BreakdownVisibility => HasBreakdown
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility ExplanationVisibility => Visibility.Visible;

    public double CardWidth { get; set; } = 276;
}

public sealed class MarketplaceKpiBreakdownRow
{
    public required string Name { get; init; }

    public decimal Amount { get; init; }

    public decimal Share { get; init; }

    public int Operations { get; init; }

    /// <summary>
    /// The ruble sign is appended whatever the culture: 1234.5 renders as 1,234.50 ₽ under an
    /// English culture.
    /// </summary>
    public string AmountText => Amount.ToString("N2", CultureInfo.CurrentCulture) + " ₽";

    /// <summary>
    /// P2 multiplies by 100, so Share is a fraction: 0.125 becomes "/ 12.50%" under an English
    /// culture.
    /// </summary>
    public string ShareText => "/ " + Share.ToString("P2", CultureInfo.CurrentCulture);

    public string OperationsText => Operations.ToString("N0", CultureInfo.CurrentCulture);
}
