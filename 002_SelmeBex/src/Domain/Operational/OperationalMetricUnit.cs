/*
 * Names the units an operational metric value can be expressed in.
 */
namespace SelmeBex.Domain.Operational;

public enum OperationalMetricUnit
{
    Number,
    Units,
    Money,
    Percent,
    Text
}
