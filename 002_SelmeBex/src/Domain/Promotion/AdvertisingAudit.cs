/*
 * Grades advertising sample size and whether a metric improves upward.
 */
namespace SelmeBex.Domain.Promotion;

public enum AdvertisingSampleGrade
{
    Empty,
    Insufficient,
    Indicative,
    Reliable
}

public enum AdvertisingMetricDirection
{
    HigherIsBetter,
    LowerIsBetter,
    Neutral
}
