/*
 * Clamps a configured automation check interval in minutes into the allowed range.
 */
namespace SelmeBex.Domain.Promotion;

public static class PromotionAutomationPolicy
{
    public const int DefaultCheckIntervalMinutes = 30;
    public const int MinimumCheckIntervalMinutes = 1;
    public const int MaximumCheckIntervalMinutes = 24 * 60;

    /// <summary>
    /// Zero or negative input falls back to 30; 5000 is cut to 1440 (one day); 45 passes through
    /// unchanged.
    /// </summary>
    public static int NormalizeCheckIntervalMinutes(int value) =>
        value <= 0
            ? DefaultCheckIntervalMinutes
            : Math.Clamp(value, MinimumCheckIntervalMinutes, MaximumCheckIntervalMinutes);
}
