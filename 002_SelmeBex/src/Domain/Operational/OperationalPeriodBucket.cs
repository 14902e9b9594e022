/*
 * Describes a captioned date period from From to To, flagging summary rows and single Saturday or
 * Sunday days as weekends.
 */
namespace SelmeBex.Domain.Operational
{
    public sealed record OperationalPeriodBucket
    {
        public required DateOnly From { get; init; }
        public required DateOnly To { get; init; }
        public required string Caption { get; init; }
        public bool IsSummary { get; init; }
        public bool IsWeekend => From == To && !IsSummary && (From.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday);
        /// <summary>
        /// A period counts as incomplete while its end is today or later, so To equal to today is
        /// incomplete.
        /// </summary>
        public bool IsIncomplete(DateOnly today) => To >= today;
    }
}
