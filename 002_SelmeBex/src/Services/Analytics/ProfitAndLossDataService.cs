namespace SelmeBex.Services.Analytics;

/// <summary>
/// Record equality compares the breakdown lists by reference, so two results holding equal
/// categories in separate lists are unequal.
/// </summary>
public sealed record ProfitAndLossDataResult
{
    public required SelmeBex.Domain.ProfitAndLoss.ProfitAndLossStatement Statement { get; init; }

    public required SelmeBex.Domain.Marketplaces.MarketplaceDashboardMetrics CurrentMetrics { get; init; }

    public required SelmeBex.Domain.Marketplaces.MarketplaceDashboardMetrics PreviousMetrics { get; init; }

    public bool IsOzonOnly { get; init; }

    public int CurrentProductCount { get; init; }

    public int ActiveSynchronizationCount { get; init; }

    public int ErrorCount { get; init; }

    public decimal CurrentUnallocatedExternalExpenses { get; init; }

    /// <summary>
    /// Both breakdowns default to an empty array, so a result built without them reads as having no
    /// categories rather than null.
    /// </summary>
    public IReadOnlyList<SelmeBex.Domain.Profitability.ExternalExpenseCategoryTotal> CurrentExternalExpenseBreakdown { get; init; } =
        Array.Empty<SelmeBex.Domain.Profitability.ExternalExpenseCategoryTotal>();

    public IReadOnlyList<SelmeBex.Domain.Profitability.ExternalExpenseCategoryTotal> PreviousExternalExpenseBreakdown { get; init; } =
        Array.Empty<SelmeBex.Domain.Profitability.ExternalExpenseCategoryTotal>();

    public DateTimeOffset? LastUpdatedAt { get; init; }
}

public sealed class ProfitAndLossDataChangedEventArgs : EventArgs
{
    public required string StoreId { get; init; }

    public required DateOnly From { get; init; }

    public required DateOnly To { get; init; }
}
