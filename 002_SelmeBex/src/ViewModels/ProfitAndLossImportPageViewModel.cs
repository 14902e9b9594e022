/*
 * Immutable display records for a profit-and-loss import page: a store choice, titled sections,
 * and rows carrying amounts, missing flags, formatted texts and title styling. Strings default to
 * empty and Rows to an empty list.
 */
using Microsoft.UI.Xaml;
using SelmeBex.Domain.Tables;
using SelmeBex.Services;
using Windows.Storage.Pickers;

namespace SelmeBex.ViewModels;

public sealed record ProfitAndLossStoreOption(string StoreId, string DisplayName);

public sealed record ProfitAndLossSectionView
{
    public string Title { get; init; } = "";

    public IReadOnlyList<ProfitAndLossRowView> Rows { get; init; } = [];
}

/// <summary>
/// Nothing here derives the texts from the values, so whoever builds a row must set each pair
/// consistently.
/// </summary>
public sealed record ProfitAndLossRowView
{
    public string Title { get; init; } = "";

    public int IndentLevel { get; init; }

    /// <summary>
    /// Set on its own and not computed from IndentLevel.
    /// </summary>
    public Thickness TitleMargin { get; init; }

    public Windows.UI.Text.FontWeight TitleFontWeight { get; init; } = Microsoft.UI.Text.FontWeights.Normal;

    public Windows.UI.Text.FontStyle TitleFontStyle { get; init; }

    public string UnitText { get; init; } = "";

    public decimal CurrentValue { get; init; }

    public decimal PreviousValue { get; init; }

    public bool CurrentMissing { get; init; }

    public bool PreviousMissing { get; init; }

    public string CurrentText { get; init; } = "";

    public string PreviousText { get; init; } = "";

    public string ChangeText { get; init; } = "";

    public TableValueSignal ChangeSignal { get; init; }

    public string ShareText { get; init; } = "";
}
