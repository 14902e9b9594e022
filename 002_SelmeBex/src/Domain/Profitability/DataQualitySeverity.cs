/*
 * Grades how serious a reported data quality problem is.
 */
namespace SelmeBex.Domain.Profitability;

public enum DataQualitySeverity
{
    Information,
    Warning,
    Error
}
