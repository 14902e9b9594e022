/*
 * Holds one data quality finding, with its severity, category, texts, affected row count and
 * amount, and derives Russian display strings from them.
 */
using System.Globalization;

namespace SelmeBex.Domain.Profitability;

public sealed record DataQualityIssue
{
    public DataQualitySeverity Severity { get; init; }

    public string Category { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public string Details { get; init; } = string.Empty;

    public int AffectedRows { get; init; }

    public decimal Amount { get; init; }

    /// <summary>
    /// Any severity other than Error or Warning, including undeclared enum values, shows the
    /// informational label.
    /// </summary>
    public string SeverityText => Severity switch
    {
        DataQualitySeverity.Error => "Ошибка",
        DataQualitySeverity.Warning => "Внимание",
        _ => "Информация"
    };

    /// <summary>
    /// A zero row count and a zero amount both show a dash instead of 0.
    /// </summary>
    public string AffectedRowsText =>
        AffectedRows == 0 ? "—" : AffectedRows.ToString("N0");

    public string AmountText =>
        Amount == 0m ? "—" : Amount.ToString("N2", CultureInfo.CurrentCulture) + " ₽";
}
