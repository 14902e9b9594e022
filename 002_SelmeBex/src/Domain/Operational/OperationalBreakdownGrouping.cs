/*
 * Time buckets for an operational breakdown: day, week or month.
 */
namespace SelmeBex.Domain.Operational;

public enum OperationalBreakdownGrouping
{
    Day,
    Week,
    Month
}
