/*
 * Serves unit-economics data from local snapshot stores. Reference lookups go straight to the
 * reference store. LoadProductsAsync first requests the period from the analytics store, then
 * reads the period metrics and the product catalog concurrently. It combines them with a status
 * message built from the row counts and the sync state.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.MarketplaceReferences;

namespace SelmeBex.Services.UnitEconomics;

/// <summary>
/// Читает каталог единой экономики исключительно из локальных SQLite-снимков и асинхронно запускает сеть.
/// </summary>
public sealed class UnitEconomicsDatabaseService
{
    private readonly MarketplaceAnalyticsStore _analyticsStore;
    private readonly MarketplaceReferenceDataStore _referenceStore;

    /// <summary>
    /// Neither store is checked for null here.
    /// </summary>
    public UnitEconomicsDatabaseService(MarketplaceAnalyticsStore analyticsStore, MarketplaceReferenceDataStore referenceStore)
    {
        _analyticsStore = analyticsStore;
        _referenceStore = referenceStore;
    }

    /// <summary>
    /// The three reference loaders await the reference store and return its snapshot unchanged.
    /// </summary>
    public async Task<MarketplaceReferenceSnapshot<IReadOnlyList<Domain.Profitability.OzonCategoryCommission>>> LoadOzonCategoriesAsync(
        string storeId,
        CancellationToken cancellationToken = default)
        => await _referenceStore.LoadOzonCategoriesAsync(storeId, cancellationToken).ConfigureAwait(false);

    public async Task<MarketplaceReferenceSnapshot<IReadOnlyList<Domain.Profitability.WbCategoryCommission>>> LoadWbCategoriesAsync(
        string storeId,
        CancellationToken cancellationToken = default)
        => await _referenceStore.LoadWbCategoriesAsync(storeId, cancellationToken).ConfigureAwait(false);

    public async Task<MarketplaceReferenceSnapshot<IReadOnlyList<Domain.UnitEconomics.WbBoxTariff>>> LoadWbBoxTariffsAsync(
        string storeId,
        CancellationToken cancellationToken = default)
        => await _referenceStore.LoadWbBoxTariffsAsync(storeId, cancellationToken).ConfigureAwait(false);

    public async Task<UnitEconomicsDatabaseProducts> LoadProductsAsync(
        StoreProfile store,
        DateOnly from,
        DateOnly to,
        MarketplaceProfitabilityContext profitability,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(profitability);
        // A reversed range is swapped, so from 10 March to 1 March becomes 1 March to 10 March and
        // callers need not order the dates.
        if (from > to) (from, to) = (to, from);

        // Синхронная постановка регистрирует обязательную задачу раньше асинхронного SQLite-чтения снимка.
        await _analyticsStore.RequestAsync(store, from, to, DateTimeOffset.UtcNow,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // Both reads start before either is awaited, so they run concurrently. WhenAll waits for
        // both, and the awaits that follow only unwrap results that are already complete.
        var metricsTask = _analyticsStore.ReadAsync(store, from, to, cancellationToken);
        var catalogTask = _referenceStore.LoadCatalogAsync(store.Id, cancellationToken);
        await Task.WhenAll(metricsTask, catalogTask).ConfigureAwait(false);
        var period = await metricsTask.ConfigureAwait(false);
        var catalog = await catalogTask.ConfigureAwait(false);
        // Without a raw snapshot the metrics are an empty list. Otherwise WB advertising expenses
        // are cleared in a copy of the snapshot before calculation, so they are left out of these
        // metrics.
        var metrics = period.RawSnapshot is null
            ? []
            : MarketplaceRawAnalyticsCalculator.Calculate(period.RawSnapshot with { WbAdvertisingExpenses = [] }, profitability);
        return new UnitEconomicsDatabaseProducts
        {
            Metrics = metrics,
            Catalog = catalog?.Data ?? [],
            UpdatedAt = period.CompletedAt ?? catalog?.UpdatedAt,
            Message = BuildMessage(period, metrics.Count, catalog?.Data.Count ?? 0)
        };
    }

    /// <summary>
    /// Any metric or catalog row yields the read message, with the completion time shown in local
    /// time when known. Only when both counts are zero does the period state pick the text, and
    /// Failed appends the stored error.
    /// </summary>
    private static string BuildMessage(MarketplaceAnalyticsPeriod period, int metricCount, int catalogCount)
    {
        if (metricCount > 0 || catalogCount > 0)
        {
            return "Данные товаров прочитаны из SQLite" +
                (period.CompletedAt is { } updated ? $" · обновлено {updated.ToLocalTime():dd.MM.yyyy HH:mm}." : ".");
        }

        return period.State switch
        {
            MarketplaceAnalyticsSyncState.Pending or MarketplaceAnalyticsSyncState.Running
                => "В SQLite пока нет товаров за период; фоновая синхронизация выполняется.",
            MarketplaceAnalyticsSyncState.Failed
                => "В SQLite пока нет товаров. Ошибка фоновой синхронизации: " + period.Error,
            _ => "В SQLite пока нет товаров. Дождитесь фоновой синхронизации."
        };
    }
}
