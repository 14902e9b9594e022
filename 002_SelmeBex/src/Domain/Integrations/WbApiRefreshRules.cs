namespace SelmeBex.Domain.Integrations;

/// <summary>
/// One saved refresh interval, in minutes, for one data source.
/// </summary>
public sealed record WbApiRefreshRule
{
    public WbApiDataSource DataSource { get; init; }
    public int IntervalMinutes { get; init; }
}

/// <summary>
/// Описание периодичности обновления данных метода API Wildberries.
/// </summary>
public sealed record WbApiRefreshDefinition
{
    public required WbApiDataSource DataSource { get; init; }
    public required string DisplayName { get; init; }
    public required string Description { get; init; }
    public required string RateLimitText { get; init; }
    /// <summary>
    /// Defaults to one minute when not set; DefaultMinutes defaults to zero.
    /// </summary>
    public int MinimumMinutes { get; init; } = 1;
    public int DefaultMinutes { get; init; }
}

/// <summary>Источник данных API Wildberries со своей периодичностью обновления.</summary>
public enum WbApiDataSource
{
    Products,
    Prices,
    Stocks,
    Sales,
    SalesAnalytics,
    Finance,
    PaidStorage,
    Advertising,
    Supplies,
    StockHistory
}
