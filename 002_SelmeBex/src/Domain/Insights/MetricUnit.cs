namespace SelmeBex.Domain.Insights;

/// <summary>Единица показателя; порядок совпадает с индексом в редакторе показателя.</summary>
public enum MetricUnit
{
    Number,
    Rubles,
    Pieces,
    Percent
}

/// <summary>Какое изменение показателя считается улучшением.</summary>
public enum MetricGrowthDirection
{
    HigherIsBetter,
    LowerIsBetter,
    Neutral
}
