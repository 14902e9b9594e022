/*
 * PeriodRangePicker casts its comparison combo index straight to these values.
 */
namespace SelmeBex.Domain.Insights;

public enum PeriodComparisonMode
{
    None,
    PreviousPeriod,
    CustomPeriod
}
