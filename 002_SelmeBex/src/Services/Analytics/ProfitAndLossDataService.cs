/*
 * Builds profit-and-loss figures for the selected stores over a chosen period and the equal-length
 * period just before it. LoadAsync moves the work to the thread pool, where LoadCoreAsync requests
 * and reads analytics snapshots per store, turns them into product metrics and expense allocation
 * bases, spreads outside expenses per store, and packs everything with sync status counters into a
 * ProfitAndLossDataResult. Change notifications from the analytics store are relayed through the
 * Changed event until Dispose unsubscribes.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.ProfitAndLoss;

namespace SelmeBex.Services.Analytics;

/// <summary>
/// Holds the statement together with the raw metrics of both periods, so callers can show totals
/// and compare periods without recalculating.
/// </summary>
public sealed record ProfitAndLossDataResult
{
    public required SelmeBex.Domain.ProfitAndLoss.ProfitAndLossStatement Statement { get; init; }

    public required SelmeBex.Domain.Marketplaces.MarketplaceDashboardMetrics CurrentMetrics { get; init; }

    public required SelmeBex.Domain.Marketplaces.MarketplaceDashboardMetrics PreviousMetrics { get; init; }

    /// <summary>
    /// True only when at least one store is selected and every selected store is Ozon; an empty
    /// selection gives false.
    /// </summary>
    public bool IsOzonOnly { get; init; }

    /// <summary>
    /// Counts the metric rows gathered for the current period, summed over all selected stores.
    /// </summary>
    public int CurrentProductCount { get; init; }

    /// <summary>
    /// Counts period reads, two per selected store, whose state was Pending or Running, so one
    /// store can add up to two.
    /// </summary>
    public int ActiveSynchronizationCount { get; init; }

    public int ErrorCount { get; init; }

    public decimal CurrentUnallocatedExternalExpenses { get; init; }

    public IReadOnlyList<SelmeBex.Domain.Profitability.ExternalExpenseCategoryTotal> CurrentExternalExpenseBreakdown { get; init; } =
        Array.Empty<SelmeBex.Domain.Profitability.ExternalExpenseCategoryTotal>();

    public IReadOnlyList<SelmeBex.Domain.Profitability.ExternalExpenseCategoryTotal> PreviousExternalExpenseBreakdown { get; init; } =
        Array.Empty<SelmeBex.Domain.Profitability.ExternalExpenseCategoryTotal>();

    /// <summary>
    /// Latest CompletedAt among all period reads of the selected stores; stays null when none has
    /// completed.
    /// </summary>
    public DateTimeOffset? LastUpdatedAt { get; init; }
}

/// <summary>
/// Copies the store id and date range from the analytics store's change notification.
/// </summary>
public sealed class ProfitAndLossDataChangedEventArgs : EventArgs
{
    public required string StoreId { get; init; }

    public required DateOnly From { get; init; }

    public required DateOnly To { get; init; }
}

/// <summary>
/// Builds the P&L of the chosen stores from the SQLite analytics snapshots: the period, the equal
/// period before it, and the outside expenses spread over the whole months around both.
/// </summary>
public sealed class ProfitAndLossDataService : IDisposable
{
    private readonly MarketplaceAnalyticsStore _analyticsStore;
    private readonly UserPreferencesService _preferencesService;
    private readonly ProfitAndLossCostContextService _costContext;

    public ProfitAndLossDataService(
        MarketplaceAnalyticsStore analyticsStore,
        UserPreferencesService preferencesService,
        ProfitAndLossCostContextService costContext)
    {
        _analyticsStore = analyticsStore;
        _preferencesService = preferencesService;
        _costContext = costContext;
        // The store keeps a reference to this service through this handler until Dispose removes
        // it.
        _analyticsStore.Changed += AnalyticsStore_Changed;
    }

    /// <summary>Raised, possibly off the UI thread, when synchronization changed a store's data.</summary>
    public event EventHandler<ProfitAndLossDataChangedEventArgs>? Changed;

    /// <summary>
    /// The token is also passed to Task.Run, so a token cancelled before the work starts yields a
    /// cancelled task without running LoadCoreAsync.
    /// </summary>
    public Task<ProfitAndLossDataResult> LoadAsync(
        IReadOnlyCollection<StoreProfile> stores,
        IReadOnlyCollection<StoreProfile> allStores,
        DateOnly from,
        DateOnly to,
        bool forceRefresh,
        CancellationToken cancellationToken = default)
        => Task.Run(() => LoadCoreAsync(stores, allStores, from, to, forceRefresh, cancellationToken), cancellationToken);

    private async Task<ProfitAndLossDataResult> LoadCoreAsync(
        IReadOnlyCollection<StoreProfile> stores,
        IReadOnlyCollection<StoreProfile> allStores,
        DateOnly from,
        DateOnly to,
        bool forceRefresh,
        CancellationToken cancellationToken)
    {
        // The range is inclusive. For example, with from = 1 March and to = 10 March in a non-leap
        // year, days = 10, previousTo = 28 February and previousFrom = 19 February. The month
        // window then runs from 1 February to 31 March.
        var days = to.DayNumber - from.DayNumber + 1;
        var previousTo = from.AddDays(-1);
        var previousFrom = previousTo.AddDays(-(days - 1));
        var monthFrom = new DateOnly(previousFrom.Year, previousFrom.Month, 1);
        // Taking the first of to's month, adding a month and stepping back a day gives that
        // month's last day, whatever its length.
        var monthTo = new DateOnly(to.Year, to.Month, 1).AddMonths(1).AddDays(-1);
        // DistinctBy keeps the first entry for each id, ignoring case. A selected store missing
        // from allStores is still included, so its costs and month basis are loaded.
        var knownStores = allStores.Concat(stores).DistinctBy(store => store.Id, StringComparer.OrdinalIgnoreCase).ToArray();
        var preferences = await _preferencesService.LoadAsync().ConfigureAwait(false);
        var context = MarketplaceProfitabilityContextFactory.Create(preferences, knownStores);
        // Products carry only self-buyouts; the other outside expenses are spread per store below.
        var productContext = context with
        {
            ExternalExpenses = context.ExternalExpenses.Where(expense => expense.IsWbSelfBuyout || expense.IsConfiguredSelfBuyout).ToArray()
        };
        // The result is keyed by store id. Stores without an entry fall back to productContext in
        // the loop.
        var contexts = await _costContext.LoadAsync(knownStores, productContext, cancellationToken).ConfigureAwait(false);
        // Uses the same case-insensitive comparison as the DistinctBy above, so ids that differ
        // only in case still match.
        var selected = stores.Select(store => store.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var current = new List<MarketplaceProductMetric>();
        var previous = new List<MarketplaceProductMetric>();
        var currentBasis = new List<ExternalExpenseAllocationBasisRow>();
        var previousBasis = new List<ExternalExpenseAllocationBasisRow>();
        var monthBasis = new List<ExternalExpenseAllocationBasisRow>();
        int active = 0, errors = 0;
        DateTimeOffset? updatedAt = null;
        foreach (var store in knownStores)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var storeContext = contexts.TryGetValue(store.Id, out var value) ? value : productContext;
            if (selected.Contains(store.Id))
            {
                // Pairs each period with its own output lists, so one loop body fills current and
                // previous data separately.
                foreach (var (periodFrom, periodTo, products, basis) in new[]
                         {
                             (from, to, current, currentBasis),
                             (previousFrom, previousTo, previous, previousBasis)
                         })
                {
                    // The request is made before the read, but the read returns whatever state is
                    // stored at that moment. A running sync therefore shows up in the counters
                    // rather than in the figures.
                    await _analyticsStore.RequestAsync(store, periodFrom, periodTo, DateTimeOffset.UtcNow, forceRefresh,
                        cancellationToken: cancellationToken).ConfigureAwait(false);
                    var period = await _analyticsStore.ReadAsync(store, periodFrom, periodTo, cancellationToken).ConfigureAwait(false);
                    if (period.State is MarketplaceAnalyticsSyncState.Pending or MarketplaceAnalyticsSyncState.Running)
                        active++;
                    else if (period.State == MarketplaceAnalyticsSyncState.Failed)
                        errors++;
                    // A lifted comparison with a null side is false, so the null check is what
                    // lets the first read set the value.
                    if (period.CompletedAt > updatedAt || updatedAt is null)
                        updatedAt = period.CompletedAt;
                    // Without a snapshot the period still counts toward the status counters but
                    // adds no products or basis rows.
                    if (period.RawSnapshot is not { } raw)
                        continue;
                    products.AddRange(ProfitAndLossSnapshotCalculator.Calculate(raw, storeContext));
                    basis.AddRange(ProfitAndLossSnapshotCalculator.BuildAllocationBasis(raw, storeContext));
                }
            }
            // Month revenue of every store weighs the split of expenses shared between stores.
            var months = await _analyticsStore.ReadAsync(store, monthFrom, monthTo, cancellationToken).ConfigureAwait(false);
            // No request is made for the month window, so only month data already stored
            // contributes to the basis.
            if (months.RawSnapshot is { } monthSnapshot)
                monthBasis.AddRange(ProfitAndLossSnapshotCalculator.BuildAllocationBasis(monthSnapshot, storeContext));
        }

        // Expenses are spread over all known stores and only then narrowed to the selected ones,
        // so shared expenses keep their split by the revenue of every store.
        var currentExpenses = StoreExpenses(context, monthBasis, knownStores, from, to, currentBasis, selected);
        var previousExpenses = StoreExpenses(context, monthBasis, knownStores, previousFrom, previousTo, previousBasis, selected);
        // Both periods get the same day count because the previous period was built to match the
        // current one in length.
        var currentPeriod = ProfitAndLossPeriodCalculator.Calculate(current, currentExpenses, context.SettingsFor, days);
        var previousPeriod = ProfitAndLossPeriodCalculator.Calculate(previous, previousExpenses, context.SettingsFor, days);
        return new ProfitAndLossDataResult
        {
            Statement = ProfitAndLossPeriodCalculator.Statement(currentPeriod, previousPeriod),
            CurrentMetrics = currentPeriod.Metrics,
            PreviousMetrics = previousPeriod.Metrics,
            IsOzonOnly = stores.Count > 0 && stores.All(store => store.Marketplace == MarketplaceKind.Ozon),
            CurrentProductCount = current.Count,
            ActiveSynchronizationCount = active,
            ErrorCount = errors,
            CurrentExternalExpenseBreakdown = ProfitAndLossExpenseCalculator.Breakdown(currentExpenses, current),
            PreviousExternalExpenseBreakdown = ProfitAndLossExpenseCalculator.Breakdown(previousExpenses, previous),
            LastUpdatedAt = updatedAt
        };
    }

    /// <summary>
    /// Calculate receives every outside expense, the month basis of all stores and the basis of
    /// this period. The filter then drops the shares of unselected stores instead of moving them
    /// onto the selected ones.
    /// </summary>
    private static IReadOnlyList<ProfitAndLossStoreExpense> StoreExpenses(
        MarketplaceProfitabilityContext context,
        IReadOnlyCollection<ExternalExpenseAllocationBasisRow> monthBasis,
        IReadOnlyCollection<StoreProfile> stores,
        DateOnly from,
        DateOnly to,
        IReadOnlyCollection<ExternalExpenseAllocationBasisRow> periodBasis,
        HashSet<string> selected)
        => ProfitAndLossExpenseCalculator
            .Calculate(context.ExternalExpenses, monthBasis, stores, from, to, periodBasis)
            .Where(expense => selected.Contains(expense.StoreId))
            .ToArray();

    /// <summary>
    /// Runs on whichever thread the analytics store raises its event on, which is why Changed may
    /// fire off the UI thread.
    /// </summary>
    private void AnalyticsStore_Changed(object? sender, MarketplaceAnalyticsChangedEventArgs args)
        => Changed?.Invoke(this, new ProfitAndLossDataChangedEventArgs { StoreId = args.StoreId, From = args.From, To = args.To });

    /// <summary>
    /// After this call, analytics changes no longer raise Changed.
    /// </summary>
    public void Dispose() => _analyticsStore.Changed -= AnalyticsStore_Changed;
}
