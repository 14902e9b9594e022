namespace SelmeBex.Domain.Marketplaces;

/// <summary>День с отметками оперативных данных заказов и продаж.</summary>
public sealed record MarketplaceTradingCoverage(
    DateOnly Date,
    DateTimeOffset? OrdersCapturedAt,
    DateTimeOffset? SalesCapturedAt);
