/*
 * Immutable record of one currency's ruble rate on a given date.
 */
namespace SelmeBex.Domain.Marketplaces;

public sealed record MarketplaceCurrencyRateSnapshot
{
    public string CurrencyCode { get; init; } = "RUB";

    public DateOnly Date { get; init; }

    /// <summary>
    /// Defaults to 1 with code RUB, so an unset snapshot leaves ruble amounts unchanged.
    /// </summary>
    public decimal RublesPerUnit { get; init; } = 1m;
}
