namespace SelmeBex.Domain.SupplyExcel;

/// <summary>Историческая продажа в доменной форме: из заказов периода либо из отчётов реализации</summary>
public sealed record OzonHistoricalDemand
{
    public string Sku { get; init; } = "";

    /// <summary>Заказано, шт.</summary>
    public int Orders { get; init; }

    /// <summary>Выкуплено, шт.</summary>
    public int RedeemedUnits { get; init; }
}

/// <summary>
/// Источник исторических продаж для количественной модели: заказы либо отчёты реализации.
/// </summary>
public static class OzonSupplyDemandSourcePolicy
{
    /// <summary>
    /// Период, начинающийся раньше доступных отправлений, берётся из отчёта реализации.
    /// </summary>
    public static SupplyDemandSource Resolve(
        DateOnly periodFrom,
        DateOnly periodTo,
        DateOnly? postingsFrom,
        bool hasPostings,
        bool hasFinancialCoverage = false)
    {
        // Если отчёты реализации покрывают период, остальные условия не проверяются.
        if (hasFinancialCoverage)
        {
            return SupplyDemandSource.RealizationReports;
        }
        // A reversed period is swapped before it is compared with the postings start.
        if (periodFrom > periodTo)
        {
            (periodFrom, periodTo) = (periodTo, periodFrom);
        }
        // Orders are used only when postings exist and the period starts on or after their first
        // date, or that date is unknown. Postings from 1 March and a period from 15 February fall
        // back to reports.
        return hasPostings && (postingsFrom is not { } since || periodFrom >= since)
            ? SupplyDemandSource.Orders
            : SupplyDemandSource.RealizationReports;
    }
}
