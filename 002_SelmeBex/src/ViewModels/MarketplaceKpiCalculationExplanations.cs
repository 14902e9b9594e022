using SelmeBex.Domain.Help;

namespace SelmeBex.ViewModels;

/// <summary>
/// Пояснения к расчётам показателей дашборда.
/// </summary>
internal static class MarketplaceKpiCalculationExplanations
{
    /// <summary>
    /// Thin wrappers, so view models read the same hint texts that the domain defines.
    /// </summary>
    public static string ForBuiltIn(string key) => DashboardHints.ForBuiltIn(key);
    public static string ForCustom(string formula) => DashboardHints.ForCustom(formula);
}
