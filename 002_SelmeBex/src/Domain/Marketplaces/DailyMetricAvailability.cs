namespace SelmeBex.Domain.Marketplaces;

/// <summary>Какие дневные показатели API вернул за день; хранится в базе числом.</summary>
[Flags]
public enum DailyMetricAvailability
{
    None = 0,
    Orders = 1,
    Funnel = 2,
    Sales = 4,
    Returns = 8,
    Cancellations = 16
}
