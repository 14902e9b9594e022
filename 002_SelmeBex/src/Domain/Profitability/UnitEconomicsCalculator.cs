/*
 * Holds the output of a unit-economics calculation: per-order money figures, margin and ROI,
 * list-price targets, party figures, and a list of price-change scenarios. Each scenario keeps raw
 * decimals and exposes text properties that are formatted with the current culture every time they
 * are read.
 */
namespace SelmeBex.Domain.Profitability;

using System;
using System.Collections.Generic;
using System.Globalization;

public record UnitEconomicsResult
{
    public decimal SellerPrice            { get; init; }
    public decimal BuyerPrice             { get; init; }
    public decimal ExpectedRevenuePerOrder{ get; init; }
    public decimal MarketplaceDeductionsPerOrder { get; init; }
    public decimal CostOfGoodsPerOrder    { get; init; }
    public decimal DefectCostPerOrder     { get; init; }
    public decimal LogisticsPerOrder      { get; init; }
    public decimal VatPerOrder            { get; init; }
    public decimal UsnPerOrder            { get; init; }
    public decimal TaxPerOrder            { get; init; }
    public decimal ProfitPerOrder         { get; init; }
    public decimal ProfitPerSale          { get; init; }
    public decimal Margin                 { get; init; }
    public decimal Roi                    { get; init; }
    public decimal BreakEvenListPrice     { get; init; }
    public decimal TargetMarginListPrice  { get; init; }
    public decimal MaximumAdvertisingPerOrder { get; init; }
    public decimal PartyBudget            { get; init; }
    public decimal PartyReserve           { get; init; }
    public decimal PartyExpectedRevenue   { get; init; }
    public decimal PartyExpectedProfit    { get; init; }
    public decimal OrdersNeededForParty   { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a result built without scenarios enumerates as empty instead
    /// of holding null.
    /// </summary>
    public IReadOnlyList<UnitEconomicsScenario> Scenarios { get; init; } = Array.Empty<UnitEconomicsScenario>();
}

public sealed record UnitEconomicsScenario
{
    public decimal PriceChangeRate      { get; init; }
    public decimal ListPrice            { get; init; }
    public decimal BuyerPrice           { get; init; }
    public decimal ProfitPerOrder       { get; init; }
    public decimal ProfitPerSale        { get; init; }
    public decimal Margin               { get; init; }
    public decimal Roi                  { get; init; }
    /// <summary>
    /// An exactly zero rate shows a fixed label. Otherwise the custom "%" specifier multiplies by
    /// 100 and the sign section is picked by value, so 0.1 gives "+10 %" and -0.05 gives "-5 %". A
    /// tiny non-zero rate such as 0.004 still rounds to "+0 %".
    /// </summary>
    public string ChangeText            => PriceChangeRate == 0 ? "Текущая" : PriceChangeRate.ToString("+0 %;-0 %", CultureInfo.CurrentCulture);
    public string ListPriceText         => Money(ListPrice);
    public string BuyerPriceText        => Money(BuyerPrice);
    public string ProfitPerOrderText    => Money(ProfitPerOrder);
    public string ProfitPerSaleText     => Money(ProfitPerSale);
    public string MarginText            => Percent(Margin);
    public string RoiText               => Percent(Roi);

    /// <summary>
    /// N2 adds group separators and two decimals, then the ruble sign is appended: 1234.5 becomes
    /// "1,234.50 ₽" under an English culture.
    /// </summary>
    private static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";
    /// <summary>
    /// P1 multiplies by 100 and keeps one decimal, so Margin and Roi are stored as fractions:
    /// 0.2345 shows as about 23.5 %.
    /// </summary>
    private static string Percent(decimal value) => value.ToString("P1", CultureInfo.CurrentCulture);
}
