/*
 * Time buckets for a marketplace summary: day, week or month.
 */
namespace SelmeBex.Domain.Marketplaces;

public enum MarketplaceSummaryGrouping
{
    Day,
    Week,
    Month
}
