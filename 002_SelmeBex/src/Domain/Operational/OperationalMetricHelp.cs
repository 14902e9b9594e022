using SelmeBex.Domain.Help;

namespace SelmeBex.Domain.Operational;

/// <summary>Metric semantics are maintained in <see cref="RnpHints"/>; this adapter preserves the UI boundary.</summary>
public static class OperationalMetricHelp
{
    /// <summary>
    /// Metric help text comes from RnpHints.
    /// </summary>
    public static string For(string key) => RnpHints.For(key);
    /// <summary>
    /// Component help comes from the same source as metric help.
    /// </summary>
    public static string ForComponent(string name) => RnpHints.ForComponent(name);
}
