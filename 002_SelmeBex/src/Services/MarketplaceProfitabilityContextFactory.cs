/*
 * Builds the inputs for profitability calculations from user preferences: unit costs and external
 * expenses parsed from preference text, a preference-level fallback tax setting, and per-store tax
 * settings. The overloads without a store list read stores from StoreCatalogService, and the async
 * variants only wrap the synchronous result in a completed task. Per-store entries and
 * CreateSettings take a store's tax system and rates through the same normalize-then-ToSettings
 * steps. A store without taxation falls back to the preference settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;

namespace SelmeBex.Services;

public static class MarketplaceProfitabilityContextFactory
{
    public static MarketplaceProfitabilityContext Create(UserPreferences preferences)
    {
        return Create(preferences, StoreCatalogService.GetStores());
    }

    public static MarketplaceProfitabilityContext Create(
        UserPreferences preferences,
        IReadOnlyCollection<StoreProfile> stores)
    {
        return new MarketplaceProfitabilityContext
        {
            UnitCosts = CsvDataParser.ParseUnitCosts(preferences.UnitCostsText),
            ExternalExpenses = CsvDataParser.ParseExternalExpenses(preferences.ExternalExpensesText),
            Settings = ResolveFallbackSettings(preferences),
            StoreSettings = stores
                .Where(store => store.HasTaxation)
                .GroupBy(store => store.Id, StringComparer.Ordinal)
                .ToDictionary(
                    group => group.Key,
                    group =>
                    {
                        // Ids are grouped ordinally (case-sensitive), so duplicates collapse to
                        // one entry built from the last store in the collection; two stores with
                        // id "A" keep only the second one's tax values.
                        var store = group.Last();
                        // UsnIncome is passed to Normalize as the fallback tax system.
                        var taxSystem = StoreTaxationPolicy.Normalize(store.TaxSystem, TaxSystemOption.UsnIncome);
                        var taxRate = StoreTaxationPolicy.NormalizeRatePercent(store.TaxRatePercent);
                        var vatRate = StoreTaxationPolicy.NormalizeVatRatePercent(store.VatRatePercent);
                        return StoreTaxationPolicy.ToSettings(taxSystem, taxRate, vatRate);
                    },
                    StringComparer.Ordinal)
        };
    }

    public static Task<MarketplaceProfitabilityContext> CreateAsync(UserPreferences preferences)
    {
        return Task.FromResult(Create(preferences));
    }

    public static Task<MarketplaceProfitabilityContext> CreateAsync(
        UserPreferences preferences,
        IReadOnlyCollection<StoreProfile> stores)
    {
        return Task.FromResult(Create(preferences, stores));
    }

    public static ProfitabilitySettings CreateSettings(UserPreferences preferences, StoreProfile? store)
    {
        // A null or untaxed store gets the same preference-based settings the context stores in
        // Settings.
        if (store is null || !store.HasTaxation)
        {
            return ResolveFallbackSettings(preferences);
        }

        var taxSystem = StoreTaxationPolicy.Normalize(store.TaxSystem, TaxSystemOption.UsnIncome);
        var taxRate = StoreTaxationPolicy.NormalizeRatePercent(store.TaxRatePercent);
        var vatRate = StoreTaxationPolicy.NormalizeVatRatePercent(store.VatRatePercent);
        return StoreTaxationPolicy.ToSettings(taxSystem, taxRate, vatRate);
    }

    private static ProfitabilitySettings ResolveFallbackSettings(UserPreferences preferences)
    {
        // Unlike the store path, the preference rates reach ToSettings without the
        // NormalizeRatePercent or NormalizeVatRatePercent calls.
        var taxSystem = StoreTaxationPolicy.FromIndex(preferences.ResolveTaxSystemIndex());
        return StoreTaxationPolicy.ToSettings(taxSystem, preferences.TaxRatePercent, preferences.VatRatePercent);
    }
}
