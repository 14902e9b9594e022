/*
 * Describes how much click evidence backs an advertising figure, using a Grade assigned elsewhere.
 * The record turns that grade into Russian labels, hints and a summary, and reports how many
 * clicks are still missing.
 */
namespace SelmeBex.Domain.Promotion;

public sealed record AdvertisingSampleReliability
{
    public AdvertisingSampleGrade Grade { get; init; }

    public int Clicks { get; init; }

    public int Orders { get; init; }

    public int RequiredClicks { get; init; }

    /// <summary>
    /// Floored at zero: with RequiredClicks 500 and Clicks 320 the shortfall is 180, and once
    /// clicks exceed the requirement it stays 0.
    /// </summary>
    public int ShortfallClicks => Math.Max(0, RequiredClicks - Clicks);

    /// <summary>True only when the cohort/window has enough clicks for commercial decisions.</summary>
    public bool IsDecisionReady => Grade == AdvertisingSampleGrade.Reliable;

    /// <summary>
    /// Empty and any unlisted grade both fall through to the dash.
    /// </summary>
    public string GradeText => Grade switch
    {
        AdvertisingSampleGrade.Reliable => "Надёжно",
        AdvertisingSampleGrade.Indicative => "Ориентировочно",
        AdvertisingSampleGrade.Insufficient => "Мало данных",
        _ => "—",
    };

    /// <summary>
    /// Insufficient and any other unlisted grade share the default branch, which warns against
    /// acting yet and states the remaining shortfall.
    /// </summary>
    public string HintText => Grade switch
    {
        AdvertisingSampleGrade.Empty => "Показов и кликов ещё нет.",
        AdvertisingSampleGrade.Reliable =>
            $"{Clicks:N0} кликов и {Orders:N0} заказов — решение можно принимать.",
        AdvertisingSampleGrade.Indicative =>
            $"{Clicks:N0} кликов и {Orders:N0} заказов. " +
            $"Для устойчивой оценки нужно ещё {ShortfallClicks:N0} кликов.",
        _ =>
            $"{Clicks:N0} кликов и {Orders:N0} заказов. " +
            $"Выключать или разгонять рано: нужно ещё {ShortfallClicks:N0} кликов.",
    };

    /// <summary>
    /// Only Empty is reduced to a dash; every other grade shows its label followed by the click
    /// count.
    /// </summary>
    public string SummaryText => Grade == AdvertisingSampleGrade.Empty
        ? "—"
        : $"{GradeText} · {Clicks:N0} кл.";
}
