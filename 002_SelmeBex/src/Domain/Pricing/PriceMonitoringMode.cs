/*
 * Chooses whether price monitoring follows search keywords or competitor products.
 */
namespace SelmeBex.Domain.Pricing;

public enum PriceMonitoringMode
{
    Keyword,
    Competitor
}
