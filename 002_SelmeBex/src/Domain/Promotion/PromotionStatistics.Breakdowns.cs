/*
 * Immutable records that hold a promotion's counts and money totals broken down by day, product,
 * platform and position. They carry data only and contain no logic, and the daily, product and
 * platform shapes share the same six metric fields.
 */
using System;

namespace SelmeBex.Domain.Promotion;

/// <summary>
/// Records compare by value, so two rows with the same date and figures are equal.
/// </summary>
public sealed record PromotionDailyStatistics
{
    public DateOnly Date { get; init; }
    public int Views { get; init; }
    public int Clicks { get; init; }
    public int Baskets { get; init; }
    public int Orders { get; init; }
    public decimal Revenue { get; init; }
    public decimal Spend { get; init; }
}

public sealed record PromotionDailyProductStatistics
{
    public DateOnly Date { get; init; }
    public long NmId { get; init; }
    /// <summary>
    /// Defaults to an empty string, so a name that is never set reads as empty rather than null.
    /// </summary>
    public string Name { get; init; } = "";
    public int Views { get; init; }
    public int Clicks { get; init; }
    public int Baskets { get; init; }
    public int Orders { get; init; }
    public decimal Revenue { get; init; }
    public decimal Spend { get; init; }
}

/// <summary>
/// Positional record that pairs a date with one platform's figures instead of repeating the metric
/// fields.
/// </summary>
public sealed record PromotionDailyPlatformStatistics(
    DateOnly Date,
    PromotionPlatformStatistics Statistics
);

public sealed record PromotionPlatformStatistics
{
    public int PlatformType { get; init; }
    public int Views { get; init; }
    public int Clicks { get; init; }
    public int Baskets { get; init; }
    public int Orders { get; init; }
    public decimal Revenue { get; init; }
    public decimal Spend { get; init; }
}

public sealed record PromotionProductStatistics
{
    public long NmId { get; init; }
    public string Name { get; init; } = "";
    public int Views { get; init; }
    public int Clicks { get; init; }
    public int Baskets { get; init; }
    public int Orders { get; init; }
    public decimal Revenue { get; init; }
    public decimal Spend { get; init; }
}

/// <summary>
/// Carries only a date, an NmId and an average position, with no counts or money.
/// </summary>
public sealed record PromotionPositionStatistics
{
    public DateOnly Date { get; init; }
    public long NmId { get; init; }
    public decimal AveragePosition { get; init; }
}
