/*
 * Keeps promotion automation settings in a bounded, consistent form and decides when an automated
 * cluster check is due. PromotionAutomationEditor turns a setting into editable double and text
 * fields after Normalize. ApplyTo writes those fields back onto a source setting and normalizes
 * again, so both directions pass through the same bounds. Normalize also resets several fields on
 * every call and trims and deduplicates the lists. IsDue reads the two enable flags and the last
 * check time.
 */
using SelmeBex.Domain.Promotion;

namespace SelmeBex;

public sealed class PromotionAutomationEditor
{
    public bool AutoClusterManagementEnabled { get; set; }
    public bool AutoMinusNewClusters { get; set; }
    /// <summary>
    /// A new editor starts at 100, but From overwrites this with the normalized setting's value.
    /// </summary>
    public double MinimumClusterImpressions { get; set; } = 100;
    public double MinimumClusterCtrPercent { get; set; }
    public double MaximumClusterCpcRubles { get; set; }
    /// <summary>
    /// Patterns are edited as text; FormatPatterns turns a list into this text and ParsePatterns
    /// turns it back into a list.
    /// </summary>
    public string PlusPhrasePatternsText { get; set; } = "";
    public string MinusPhrasePatternsText { get; set; } = "";

    public static PromotionAutomationEditor From(PromotionAutomationSetting setting)
    {
        var normalized = PromotionAutomationEngine.Normalize(setting);
        return new PromotionAutomationEditor
        {
            AutoClusterManagementEnabled = normalized.AutoClusterManagementEnabled,
            AutoMinusNewClusters = normalized.AutoMinusNewClusters,
            MinimumClusterImpressions = normalized.MinimumClusterImpressions,
            MinimumClusterCtrPercent = Convert.ToDouble(normalized.MinimumClusterCtrPercent),
            MaximumClusterCpcRubles = Convert.ToDouble(normalized.MaximumClusterCpcRubles),
            PlusPhrasePatternsText = PromotionClusterAutomationPolicy.FormatPatterns(normalized.PlusPhrasePatterns),
            MinusPhrasePatternsText = PromotionClusterAutomationPolicy.FormatPatterns(normalized.MinusPhrasePatterns)
        };
    }

    public PromotionAutomationSetting ApplyTo(PromotionAutomationSetting source)
    {
        return PromotionAutomationEngine.Normalize(source with
        {
            AutoClusterManagementEnabled = AutoClusterManagementEnabled,
            AutoMinusNewClusters = AutoMinusNewClusters,
            MinimumClusterImpressions = Whole(MinimumClusterImpressions, 1, 1_000_000),
            MinimumClusterCtrPercent = ToDecimal(MinimumClusterCtrPercent),
            MaximumClusterCpcRubles = ToDecimal(MaximumClusterCpcRubles),
            PlusPhrasePatterns = PromotionClusterAutomationPolicy.ParsePatterns(PlusPhrasePatternsText),
            MinusPhrasePatterns = PromotionClusterAutomationPolicy.ParsePatterns(MinusPhrasePatternsText)
        });
    }

    /// <summary>
    /// Non-finite, zero or negative inputs become zero; Normalize then caps the CTR at 100.
    /// </summary>
    private static decimal ToDecimal(double value)
        => double.IsFinite(value) && value > 0 ? Convert.ToDecimal(value) : decimal.Zero;

    private static int Whole(double value, int minimum, int maximum)
        => Math.Clamp(double.IsFinite(value) ? (int)Math.Round(value, MidpointRounding.AwayFromZero) : minimum, minimum, maximum);
}

public sealed class PromotionAutomationEngine
{
    /// <summary>
    /// This is the default interval for the two-argument IsDue.
    /// </summary>
    public const int CheckIntervalMinutes = 30;

    public static PromotionAutomationSetting Normalize(
        PromotionAutomationSetting source,
        string? storeId = null,
        long? campaignId = null)
    {
        // A null source is replaced by a default-constructed setting.
        source ??= new();
        return source with
        {
            StoreId = string.IsNullOrWhiteSpace(storeId) ? (source.StoreId ?? "").Trim() : storeId.Trim(),
            CampaignId = campaignId is > 0 ? campaignId.Value : Math.Max(0, source.CampaignId),
            MinimumStock = 0,
            ControlledSizes = Array.Empty<string>(),
            PausedByRule = false,
            PauseRuleCode = "",
            MinimumClusterImpressions = Math.Clamp(source.MinimumClusterImpressions, 1, 1_000_000),
            MinimumClusterCtrPercent = Math.Clamp(source.MinimumClusterCtrPercent, decimal.Zero, 100m),
            MaximumClusterCpcRubles = Math.Max(decimal.Zero, source.MaximumClusterCpcRubles),
            PlusPhrasePatterns = NormalizePatterns(source.PlusPhrasePatterns),
            MinusPhrasePatterns = NormalizePatterns(source.MinusPhrasePatterns),
            KnownClusterKeys = [.. (source.KnownClusterKeys ?? Array.Empty<string>())
                .Select(value => value.Trim()).Where(value => value.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(50_000)],
            LastAction = (source.LastAction ?? "").Trim(),
            LastError = (source.LastError ?? "").Trim()
        };
    }

    public static bool IsDue(PromotionAutomationSetting setting, DateTimeOffset now)
        => IsDue(setting, now, CheckIntervalMinutes);

    public static bool IsDue(
        PromotionAutomationSetting setting,
        DateTimeOffset now,
        int checkIntervalMinutes)
    {
        // A check is due only when both flags are on and either no check has run yet or the
        // normalized interval has elapsed. With the 30-minute default, a check at 10:00 makes
        // 10:30 due but not 10:29.
        return setting.Enabled &&
               setting.AutoClusterManagementEnabled &&
               (setting.LastCheckedAt is null ||
                now - setting.LastCheckedAt >= TimeSpan.FromMinutes(
                    PromotionAutomationPolicy.NormalizeCheckIntervalMinutes(checkIntervalMinutes)));
    }

    private static IReadOnlyCollection<string> NormalizePatterns(IReadOnlyCollection<string>? source)
    {
        // Patterns are deduplicated case-insensitively using the current culture, keeping the
        // first 100 distinct entries.
        return [.. (source ?? Array.Empty<string>()).Select(pattern => pattern.Trim())
            .Where(pattern => pattern.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase).Take(100)];
    }
}
