using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Services.Profitability;

/// <summary>Profitability inputs which belong to the SQLite boundary: current control tables plus analytics.db.</summary>
public sealed record ProfitabilityDatabaseRequest
{
    public required StoreProfile Store { get; init; }
    public required DateOnly From { get; init; }
    public required DateOnly To { get; init; }
    /// <summary>
    /// Omitted cost and expense lists default to empty rather than null.
    /// </summary>
    public IReadOnlyCollection<UnitCostEntry> UnitCosts { get; init; } = [];
    public IReadOnlyCollection<ExternalExpenseEntry> ExternalExpenses { get; init; } = [];
    public required ProfitabilitySettings Settings { get; init; }
    /// <summary>
    /// Paid storage is left out unless requested.
    /// </summary>
    public bool IncludePaidStorage { get; init; }
}

/// <summary>Prepared profitability data plus the Finance load state it had when SQLite preparation finished.</summary>
public sealed record ProfitabilityDatabaseResult
{
    public required ProfitabilityReport Report { get; init; }
    /// <summary>
    /// Holds the Finance load state as of when SQLite preparation finished.
    /// </summary>
    public bool HasFinanceData { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }
    public string Message { get; init; } = "";
}
