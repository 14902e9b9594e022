namespace SelmeBex.Domain.UnitEconomics;

/// <summary>
/// Комиссионная ставка Ozon, % от цены продажи, по схеме работы.
/// Таблица устроена в три ценовых уровня с границами 100 и 300 ₽.
/// </summary>
public sealed record OzonCommissionTariff
{
    /// <summary>
    /// Only scheme indices 1 and 2 pick FBS or rFBS rates. Index 0, negative or unknown indices all
    /// use these FBO rates.
    /// </summary>
    public decimal FboUnder100  { get; init; }
    public decimal FboUnder300  { get; init; }
    public decimal FboOver300   { get; init; }
    public decimal FbsUnder100  { get; init; }
    public decimal FbsUnder300  { get; init; }
    public decimal FbsOver300   { get; init; }
    public decimal RfbsOver300  { get; init; }

    /// <summary>Ставка для схемы калькулятора. Для rFBS ставки до 300 ₽ берутся из FBS.</summary>
    public decimal ForScheme(int schemeIndex, decimal price) => schemeIndex switch
    {
        1 => Tier(FbsUnder100, FbsUnder300, FbsOver300, price),
        2 => price > 300 ? RfbsOver300 : Tier(FbsUnder100, FbsUnder300, FbsOver300, price),
        _ => Tier(FboUnder100, FboUnder300, FboOver300, price),
    };

    /// <summary>
    /// Bounds are inclusive: a price of 100 gets the first rate, 100.01 to 300 gets the second, and
    /// 300.01 gets the third.
    /// </summary>
    private static decimal Tier(decimal under100, decimal under300, decimal over300, decimal price) =>
        price <= 100 ? under100 : price <= 300 ? under300 : over300;
}
