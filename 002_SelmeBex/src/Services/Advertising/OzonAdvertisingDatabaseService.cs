/*
 * Stores one Ozon advertising snapshot per store in the operational snapshot store, merging each
 * new load into the one already saved. SaveAsync loads the stored snapshot and clears its product,
 * day and coverage lists when its version is below 2. It then marks all-SKU order rows as
 * unattributed when the version is below 3, and Accumulate merges it with the incoming snapshot
 * before saving. The budget, bid and catalog methods rewrite only the campaign list. ReadAsync
 * layers history, control states, catalog and economics onto the stored snapshot and clips it to
 * the requested window, and each optional dependency's step is skipped when that dependency is
 * null.
 */
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Analytics;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.Advertising;

public sealed class OzonAdvertisingDatabaseService
{
    private readonly OperationalSnapshotService _operationalStore;
    /// <summary>
    /// Every dependency except the operational store may be null, and each null one turns off its
    /// matching step in SaveAsync, SaveCatalogAsync or ReadAsync.
    /// </summary>
    private readonly AdvertisingHistoryStore? _history;
    private readonly OzonAdvertisingControlStore? _control;
    private readonly SelmeBex.Services.Analytics.MarketplaceAnalyticsStore? _analytics;
    private readonly UserPreferencesService? _preferences;
    private readonly SelmeBex.Services.Analytics.OzonSupplyCostContextService? _ozonSupplyCosts;
    public OzonAdvertisingDatabaseService(
        OperationalSnapshotService operationalStore,
        AdvertisingHistoryStore? history = null,
        OzonAdvertisingControlStore? control = null,
        SelmeBex.Services.Analytics.MarketplaceAnalyticsStore? analytics = null,
        UserPreferencesService? preferences = null,
        SelmeBex.Services.Analytics.OzonSupplyCostContextService? ozonSupplyCosts = null)
    {
        _operationalStore = operationalStore;
        _history = history;
        _control = control;
        _analytics = analytics;
        _preferences = preferences;
        _ozonSupplyCosts = ozonSupplyCosts;
    }

    /// <summary>
    /// Control observes the incoming campaigns before the stored snapshot is loaded, so this
    /// happens even if loading or saving later fails.
    /// </summary>
    public async Task SaveAsync(OzonAdvertisingSourceSnapshot snapshot, DateTimeOffset capturedAt, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (_control is not null)
            await _control.ObserveAsync(snapshot.StoreId, snapshot.Campaigns, capturedAt, cancellationToken);
        var current = await _operationalStore.LoadAdvertisingSourceAsync<OzonAdvertisingSourceSnapshot>(snapshot.StoreId, cancellationToken).ConfigureAwait(false);
        // Пакеты v1 содержали осиротевшую историю. Считать ее полным покрытием недопустимо.
        if (current is not null && current.DataVersion < 2)
        {
            // From and To are reset to the incoming window, so Accumulate's min/max union yields
            // only the new load's window instead of stretching to the old range whose data was
            // just discarded.
            current = current with
            {
                Products = [],
                AllSkuOrderProducts = [],
                CampaignDays = [],
                Coverage = [],
                TotalsCoverage = [],
                ProductSpendCoverage = [],
                From = snapshot.From,
                To = snapshot.To
            };
        }
        // Неподтвержденный атрибуцией пакет не подтверждает и заказы, полученные из его истории.
        current = MarkLegacyOrderAttribution(current!);
        // MarkLegacyOrderAttribution passes a null snapshot through unchanged. When nothing is
        // stored, the incoming snapshot is saved exactly as given, without version marking or
        // merging.
        var effective = current is null ? snapshot : Accumulate(current, snapshot);
        await _operationalStore.SaveAdvertisingSourceAsync(snapshot.StoreId, effective, capturedAt, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Campaign IDs match ordinally and case-sensitively. With no stored snapshot nothing is
    /// written, and an unknown ID still re-saves the snapshot unchanged, stamped with the current
    /// UTC time.
    /// </summary>
    public async Task UpdateWeeklyBudgetAsync(string storeId, string campaignId, decimal weeklyBudget, CancellationToken token)
    {
        var current = await _operationalStore.LoadAdvertisingSourceAsync<OzonAdvertisingSourceSnapshot>(storeId, token).ConfigureAwait(false);
        if (current is null)
            return;
        var campaigns = current.Campaigns.Select(campaign =>
            !string.Equals(campaign.Id, campaignId, StringComparison.Ordinal)
                ? campaign
                : campaign with { WeeklyBudget = weeklyBudget }).ToArray();
        await _operationalStore.SaveAdvertisingSourceAsync(
                storeId,
                current with { Campaigns = campaigns },
                DateTimeOffset.UtcNow,
                token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Same load, replace and save path as UpdateWeeklyBudgetAsync, but it sets BidPercent and
    /// leaves the weekly budget and other fields as stored.
    /// </summary>
    public async Task UpdateBidPercentAsync(string storeId, string campaignId, decimal bidPercent, CancellationToken token)
    {
        var current = await _operationalStore.LoadAdvertisingSourceAsync<OzonAdvertisingSourceSnapshot>(storeId, token).ConfigureAwait(false);
        if (current is null)
            return;
        var campaigns = current.Campaigns.Select(campaign =>
            !string.Equals(campaign.Id, campaignId, StringComparison.Ordinal)
                ? campaign
                : campaign with { BidPercent = bidPercent }).ToArray();
        await _operationalStore.SaveAdvertisingSourceAsync(
                storeId,
                current with { Campaigns = campaigns },
                DateTimeOffset.UtcNow,
                token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// from and to are used only to build an empty snapshot when the store has none; an existing
    /// snapshot keeps its own window.
    /// </summary>
    public async Task SaveCatalogAsync(
        string storeId,
        IReadOnlyList<OzonAdCampaign> campaigns,
        DateOnly from,
        DateOnly to,
        DateTimeOffset now,
        CancellationToken token)
    {
        if (_control is not null)
            await _control.ObserveAsync(storeId, campaigns, now, token);
        // Stored campaigns come before the new ones in the concatenation, so within each ordinal
        // ID group KeepBid takes the newest row. Campaigns missing from the new list survive
        // unchanged. Example: stored bid 12 and incoming bid 0 give the incoming row with bid 12.
        var current = await _operationalStore.LoadAdvertisingSourceAsync<OzonAdvertisingSourceSnapshot>(storeId, token)
            ?? new OzonAdvertisingSourceSnapshot { StoreId = storeId, From = from, To = to };
        // Список кампаний должен удерживать ставку, ранее подтвержденную Ozon API.
        // Иначе кэшированные страницы могут снова показать нулевую ставку и правило изменится без авторизованного действия.
        var source = current with
        {
            Campaigns = current.Campaigns.Concat(campaigns)
                .GroupBy(row => row.Id, StringComparer.Ordinal)
                .Select(group => KeepBid(group.ToArray()))
                .ToArray()
        };
        await _operationalStore.SaveAdvertisingSourceAsync(storeId, source, now, token);
    }

    /// <summary>
    /// Returns null for non-Ozon stores or when nothing is stored, and swaps a reversed range, so
    /// 10 Mar–1 Mar is read as 1 Mar–10 Mar.
    /// </summary>
    public async Task<OzonAdvertisingSourceSnapshot?> ReadAsync(
        StoreProfile store,
        DateOnly requestedFrom,
        DateOnly requestedTo,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (store.Marketplace != MarketplaceKind.Ozon)
            return null;
        if (requestedFrom > requestedTo)
            (requestedFrom, requestedTo) = (requestedTo, requestedFrom);
        var source = await _operationalStore.LoadAdvertisingSourceAsync<OzonAdvertisingSourceSnapshot>(store.Id, cancellationToken).ConfigureAwait(false);
        if (source is null)
            return null;
        // Пакеты v1 содержали осиротевшую историю и не могут считаться полным покрытием.
        if (source.DataVersion < 2)
        {
            // Unlike SaveAsync, From and To are kept here, so the clipping below still uses the
            // stored window.
            source = source with
            {
                Products = [],
                AllSkuOrderProducts = [],
                CampaignDays = [],
                Coverage = [],
                TotalsCoverage = [],
                ProductSpendCoverage = []
            };
        }
        source = MarkLegacyOrderAttribution(source);
        // История хранится кусками по ключу запроса. Без нее снимок пакета считал окно покрытым
        // даже тогда, когда в отдельных хранилищах фактических данных еще нет.
        if (_history is not null)
        {
            // Three history reads cover the same window and differ only in the two trailing flags.
            // Each result is composed over the output of the previous pass, so the passes build on
            // one another in this order.
            var merged = source;
            var histories = await _history.ReadAsync(store.Id, store.Marketplace, requestedFrom, requestedTo, cancellationToken, false, false);
            source = AdvertisingHistoryComposer.Ozon(merged, histories);
        }
        if (_history is not null)
        {
            var merged = source;
            var histories = await _history.ReadAsync(store.Id, store.Marketplace, requestedFrom, requestedTo, cancellationToken, true, false);
            source = AdvertisingHistoryComposer.Ozon(merged, histories);
        }
        if (_history is not null)
        {
            var merged = source;
            var histories = await _history.ReadAsync(store.Id, store.Marketplace, requestedFrom, requestedTo, cancellationToken, false, true);
            source = AdvertisingHistoryComposer.Ozon(merged, histories);
        }
        if (_control is not null)
        {
            // Campaign rows are replaced by whatever the control store returns for them, after the
            // history composition.
            source = source with
            {
                Campaigns = await _control.ApplyStatesAsync(store.Id, source.Campaigns, cancellationToken)
            };
        }
        if (_analytics is not null)
        {
            var catalog = await _analytics.ReadCatalogAsync(store.Id, cancellationToken);
            // A missing catalog leaves an empty product list rather than the stored one.
            source = source with { Catalog = catalog?.Products ?? [] };
        }
        if (_analytics is not null && _preferences is not null)
        {
            // Economics is recalculated only when the period report is complete and carries a raw
            // snapshot; otherwise the stored Economics value is returned untouched.
            var period = await _analytics.ReadAsync(store, requestedFrom, requestedTo, cancellationToken);
            if (MarketplaceReportCoverage.IsComplete(period) && period.RawSnapshot is not null)
            {
                var preferences = await _preferences.LoadAsync();
                // Ozon models are cleared before supply costs are applied, so the optional supply
                // cost service is the only source of Ozon model costs here.
                var costs = MarketplaceProfitabilityContextFactory.Create(preferences, [store]) with { OzonModels = [] };
                if (_ozonSupplyCosts is not null)
                    costs = await _ozonSupplyCosts.ApplyAsync(store, costs, cancellationToken).ConfigureAwait(false);
                source = source with
                {
                    Economics = MarketplaceRawAnalyticsCalculator.Calculate(period.RawSnapshot, costs, false)
                };
            }
        }
        // Отчет может расширить окно хранения, не объявляя в каждом дне покрытия то,
        // чего не существует. Сохраненные разрывы чтения остаются в пересечении.
        var resultFrom = requestedFrom < source.From ? source.From : requestedFrom;
        // The result window is the intersection of the requested and stored windows. Example:
        // requested 1–31 Mar with stored 10 Mar–5 Apr gives 10–31 Mar.
        var resultTo = requestedTo > source.To ? source.To : requestedTo;
        // Products for the report are rebuilt from both product lists and the coverage.
        // AllSkuOrderProducts itself stays in the result as loaded.
        source = source with
        {
            Products = SelmeBex.Domain.Promotion.OzonOrganizationAdvertising.ProductsForReport(
                source.Campaigns,
                source.Products.Concat(source.AllSkuOrderProducts).ToArray(),
                source.Coverage)
        };
        // An empty intersection returns the requested window with Products and CampaignDays
        // emptied, while coverage, query days and campaigns are kept. Example: requested 1–5 Mar
        // with stored 10–20 Mar gives 10 > 5.
        if (resultFrom > resultTo)
        {
            return source with
            {
                From = requestedFrom,
                To = requestedTo,
                Products = [],
                CampaignDays = []
            };
        }
        return source with { From = resultFrom, To = resultTo };
    }

    /// <summary>
    /// Raises any version below 3 to 3 and sets HasOrderAttribution to false on every all-SKU order
    /// row. A version-1 snapshot cleared above therefore also ends up at version 3.
    /// </summary>
    private static OzonAdvertisingSourceSnapshot MarkLegacyOrderAttribution(OzonAdvertisingSourceSnapshot source) =>
        source is not null && source.DataVersion < 3
            ? source with { DataVersion = 3, AllSkuOrderProducts = [.. source.AllSkuOrderProducts.Select(row => row with { HasOrderAttribution = false })] }
            : source;

    /// <summary>
    /// Both parts compare ordinally ignoring case, and the hash uses the same comparer, so keys
    /// differing only in case land in one group.
    /// </summary>
    private sealed class ProductKeyComparer : IEqualityComparer<(string CampaignId, string Sku)>
    {
        public static ProductKeyComparer Instance { get; } = new();
        public bool Equals((string CampaignId, string Sku) left, (string CampaignId, string Sku) right) =>
            string.Equals(left.CampaignId, right.CampaignId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.Sku, right.Sku, StringComparison.OrdinalIgnoreCase);
        public int GetHashCode((string CampaignId, string Sku) value) =>
            HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(value.CampaignId), StringComparer.OrdinalIgnoreCase.GetHashCode(value.Sku));
    }

    /// <summary>
    /// Dates must match exactly, and two null dates count as equal, so dateless rows group together
    /// by campaign and SKU.
    /// </summary>
    private sealed class ProductDateKeyComparer : IEqualityComparer<(DateOnly? Date, string CampaignId, string Sku)>
    {
        public static ProductDateKeyComparer Instance { get; } = new();
        public bool Equals((DateOnly? Date, string CampaignId, string Sku) left, (DateOnly? Date, string CampaignId, string Sku) right) =>
            left.Date == right.Date && ProductKeyComparer.Instance.Equals((left.CampaignId, left.Sku), (right.CampaignId, right.Sku));
        public int GetHashCode((DateOnly? Date, string CampaignId, string Sku) value) =>
            HashCode.Combine(value.Date, ProductKeyComparer.Instance.GetHashCode((value.CampaignId, value.Sku)));
    }

    /// <summary>
    /// current is the stored snapshot and source is the newer load; the result starts from source,
    /// so fields not set below, such as DataVersion, come from the new load.
    /// </summary>
    private static OzonAdvertisingSourceSnapshot Accumulate(OzonAdvertisingSourceSnapshot current, OzonAdvertisingSourceSnapshot source)
    {
        // Rows with blank IDs are dropped from both sides. Keys ignore case, so "AB" from the new
        // load replaces a stored "ab".
        var campaigns = current.Campaigns
            .Where(campaign => !string.IsNullOrWhiteSpace(campaign.Id))
            .ToDictionary(campaign => campaign.Id, StringComparer.OrdinalIgnoreCase);
        // Список кампаний может не содержать ставку для уже известной кампании,
        // поэтому фиксированная ставка сохраняется независимо от текущей загрузки.
        foreach (var campaign in source.Campaigns.Where(campaign => !string.IsNullOrWhiteSpace(campaign.Id)))
        {
            // A positive incoming bid always wins; otherwise a positive prior bid is kept.
            // Example: prior 8 with incoming 0 gives 8, and prior 0 with incoming 0 gives 0.
            campaigns[campaign.Id] = campaign.BidPercent > 0 || !campaigns.TryGetValue(campaign.Id, out var prior) || prior.BidPercent <= 0
                ? campaign
                : campaign with { BidPercent = prior.BidPercent };
        }
        // Dateless incoming product keys replace dateless stored rows with the same campaign and
        // SKU, ignoring case.
        var sourceKeysWithoutDate = source.Products.Where(product => product.Date is null)
            .Select(product => (product.CampaignId, product.Sku)).ToHashSet(ProductKeyComparer.Instance);
        // A dated stored row is dropped when the new Coverage has a range for its campaign
        // (compared case-sensitively) that contains its date. Duplicates then keep the incoming
        // row, since it is concatenated last. Dateless rows sort after all dated ones because they
        // use DateOnly.MaxValue.
        var products = current.Products
            .Where(product => product.Date is { } date
                ? !source.Coverage.Any(c => c.CampaignId == product.CampaignId && date >= c.From && date <= c.To)
                : !sourceKeysWithoutDate.Contains((product.CampaignId, product.Sku)))
            .Concat(source.Products)
            .GroupBy(product => (product.Date, product.CampaignId, product.Sku), ProductDateKeyComparer.Instance)
            .Select(group => group.Last())
            .OrderBy(product => product.Date ?? DateOnly.MaxValue)
            .ThenBy(product => product.CampaignId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(product => product.Sku, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Unlike Products, dateless stored all-SKU rows are always kept unless an incoming row has
        // the same key, and dated ones are checked against ProductSpendCoverage instead of
        // Coverage. The result is left unsorted.
        var allSkuProducts = current.AllSkuOrderProducts
            .Where(product => product.Date is not { } date
                || !source.ProductSpendCoverage.Any(c => c.CampaignId == product.CampaignId && date >= c.From && date <= c.To))
            .Concat(source.AllSkuOrderProducts)
            .GroupBy(product => (product.Date, product.CampaignId, product.Sku), ProductDateKeyComparer.Instance)
            .Select(group => group.Last())
            .ToArray();
        // The window becomes the union of both windows. QueryDays keeps stored days only outside
        // the new From–To, so every day inside that range comes solely from the new load.
        return source with
        {
            From = current.From < source.From ? current.From : source.From,
            To = current.To > source.To ? current.To : source.To,
            Campaigns = campaigns.Values.OrderBy(campaign => campaign.Id, StringComparer.OrdinalIgnoreCase).ToArray(),
            Products = products,
            AllSkuOrderProducts = allSkuProducts,
            ProductSpendCoverage = OzonAdvertisingHistory.MergeCoverage(current.ProductSpendCoverage, source.ProductSpendCoverage),
            QueryDays = current.QueryDays
                .Where(row => row.Date < source.From || row.Date > source.To)
                .Concat(source.QueryDays)
                .ToArray(),
            CampaignDays = OzonAdvertisingHistory.MergeDays(
                current.CampaignDays,
                source.CampaignDays,
                [.. source.TotalsCoverage, .. source.Coverage]),
            Coverage = OzonAdvertisingHistory.MergeCoverage(current.Coverage, source.Coverage),
            TotalsCoverage = OzonAdvertisingHistory.MergeCoverage(current.TotalsCoverage, source.TotalsCoverage)
        };
    }

    /// <summary>
    /// rows is never empty because it comes from a GroupBy group. The last row wins, but a zero or
    /// negative bid is replaced by the latest positive bid among the earlier rows, if any.
    /// </summary>
    private static OzonAdCampaign KeepBid(OzonAdCampaign[] rows)
    {
        var selected = rows[^1];
        if (selected.BidPercent > 0) return selected;
        var prior = rows.LastOrDefault(row => row.BidPercent > 0);
        return prior is null ? selected : selected with { BidPercent = prior.BidPercent };
    }
}
