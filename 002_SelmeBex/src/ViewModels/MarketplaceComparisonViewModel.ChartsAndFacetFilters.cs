/*
 * Rebuilds the dashboard's chart and table collections and manages the brand, category and article
 * facet filters that narrow them. Product metrics are filtered by marketplace, store, search text
 * and facets, aggregated with MarketplaceDashboardCalculator, and the results are passed to
 * Replace to refill each bound collection. Trend state is shared across calls: the selected metric
 * keys fix the series order, and _trendGroupingIndex with _trendGroupingChosen decides between a
 * user-picked grouping and a period-derived one. Inventory positions are matched to facets through
 * _dashboardFacetIndex, which is built lazily from _allProducts on first use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using SelmeBex.Domain.Insights;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.ProfitAndLoss;
using SelmeBex.Services;
using SelmeBex.Services.Analytics;

namespace SelmeBex.ViewModels;

public sealed partial class MarketplaceComparisonViewModel
{
    /// <summary>
    /// Builds five profit-structure rows from a P&amp;L statement derived from the metrics alone,
    /// with every other input passed as null or zero. Each bar is scaled so the largest absolute
    /// amount is 250 wide; for amounts 1000 and -500 the second bar is 125.
    /// </summary>
    private void RebuildProfitStructure(MarketplaceDashboardMetrics metrics)
    {
        // Clears the chart rather than drawing rows when profit is unavailable for these metrics.
        if (MarketplaceDashboardValueAvailability.IsMissing(metrics, "profit"))
        {
            ProfitStructureItems.Clear();
            return;
        }

        var statement = ProfitAndLossCalculator.Calculate(metrics, null, 0m, 0m, 0m, 0m, 0m, 0m);
        (string Name, decimal Amount)[] rows =
        [
            ("Себестоимость", statement[ProfitAndLossMetric.CostOfGoods].Current),
            ("Удержания маркетплейсов", statement[ProfitAndLossMetric.MarketplaceDeductions].Current),
            ("Налоги", statement[ProfitAndLossMetric.Tax].Current),
            ("Внешние расходы", statement[ProfitAndLossMetric.OperatingExpenses].Current),
            ("Прибыль", statement[ProfitAndLossMetric.NetProfit].Current)
        ];
        // Bars are sized by magnitude, so a loss still draws a positive width; when all amounts
        // are zero every width is 0, which avoids dividing by zero.
        var maximum = rows.Select(row => Math.Abs(row.Amount)).DefaultIfEmpty(0m).Max();
        Replace(ProfitStructureItems, rows.Select(row => new MarketplaceBreakdownRow
        {
            Name = row.Name,
            Amount = row.Amount,
            Revenue = metrics.Revenue,
            BarWidth = maximum == 0m ? 0d : Convert.ToDouble(Math.Abs(row.Amount) / maximum * 250m)
        }));
    }

    private void RebuildSalesProfitTrend()
    {
        // Series are rebuilt before the date check so the legend follows the selected keys even
        // when the point list ends up empty.
        RebuildTrendSeries();
        if (DateFrom is not { } from || DateTo is not { } to)
        {
            SalesProfitTrend.Clear();
            return;
        }

        // Counts days inclusively: 1 to 31 March gives 31. A range whose end precedes its start is
        // clamped to 1.
        var periodDays = Math.Max(1, (to.Date - from.Date).Days + 1);
        var requested = RequestedTrendGrouping(periodDays);
        // The policy may override the requested grouping for this period length; both values go to
        // the subtitle so it can explain the difference.
        var grouping = DashboardTrendGroupingPolicy.Resolve(requested, periodDays);
        var data = grouping switch
        {
            MarketplaceSummaryGrouping.Month => _monthlySummaryData,
            MarketplaceSummaryGrouping.Day => _dailySummaryData,
            _ => _weeklySummaryData
        };
        SalesProfitTrendSubtitle = TrendSubtitle(grouping, requested, periodDays);

        // Only Wildberries and Ozon stores are kept, then narrowed to the selected marketplace and
        // store when either filter is set.
        var stores = StoreCatalogService.GetStores()
            .Where(store => store.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon)
            .Where(store => SelectedMarketplace() is not { } marketplace || store.Marketplace == marketplace)
            .Where(store => string.IsNullOrWhiteSpace(SelectedStoreFilter?.StoreId) || store.Id == SelectedStoreFilter.StoreId)
            .ToArray();
        var storeIds = stores.Select(store => store.Id).ToHashSet(StringComparer.Ordinal);
        var search = ProductSearchText.Trim();
        var keys = _selectedTrendMetricKeys;

        // Points are ordered by period start so the chart reads left to right in time.
        Replace(SalesProfitTrend, data.Periods
            .OrderBy(period => period.Period.From)
            .Select(period =>
            {
                var products = period.Products
                    .Where(product => storeIds.Contains(product.StoreId))
                    .Where(product => MatchesProduct(product, search))
                    .Where(MatchesDashboardFacets)
                    .ToArray();
                // Each period is aggregated over its own inclusive length in days, e.g. DayNumber
                // 100 to 106 gives 7.
                var metrics = MarketplaceDashboardCalculator.Calculate(
                    products,
                    Array.Empty<MarketplaceProductMetric>(),
                    Array.Empty<MarketplaceInventoryPosition>(),
                    period.Period.To.DayNumber - period.Period.From.DayNumber + 1).Current;
                // A period with no products counts as real data only when no store is still
                // pending or has failed; otherwise every value becomes null so the chart shows a
                // gap instead of a false zero.
                var hasSnapshot = period.Products.Count > 0 || (period.PendingStoreCount == 0 && period.FailedStoreCount == 0);
                return new DashboardTrendPoint
                {
                    Label = TrendLabel(period.Period, grouping),
                    Values = keys.Select(key =>
                    {
                        // Values are null when the period has no snapshot, the metric is missing,
                        // or orders_amount is requested without order data.
                        if (!hasSnapshot
                            || MarketplaceDashboardValueAvailability.IsMissing(metrics, key)
                            || (key == "orders_amount" && !metrics.HasOrderData))
                        {
                            return (decimal?)null;
                        }

                        return DashboardTrendMetricCatalog.Value(metrics, key);
                    }).ToArray()
                };
            }));
    }

    private void RebuildTrendSeries()
    {
        // Colours come from the series position, not the key, so the first selected metric always
        // gets the first palette colour.
        Replace(SalesProfitTrendSeries, _selectedTrendMetricKeys.Select((key, index) => new DashboardTrendSeries
        {
            Key = key,
            Name = DashboardTrendMetricCatalog.Name(key),
            Stroke = new SolidColorBrush(ParseSeriesColor(DashboardTrendMetricCatalog.ColorHex(index)))
        }));
    }

    /// <summary>
    /// Expects a "#RRGGBB" string: the three hex pairs start at offsets 1, 3 and 5, and alpha is
    /// always 255.
    /// </summary>
    private static Windows.UI.Color ParseSeriesColor(string hex)
        => ColorHelper.FromArgb(
            255,
            Convert.ToByte(hex.Substring(1, 2), 16),
            Convert.ToByte(hex.Substring(3, 2), 16),
            Convert.ToByte(hex.Substring(5, 2), 16));

    /// <summary>
    /// A grouping the user chose explicitly wins. Otherwise the policy picks one from the period
    /// length, and the stored index is updated with a change notification only when it differs.
    /// </summary>
    private MarketplaceSummaryGrouping RequestedTrendGrouping(int periodDays)
    {
        if (_trendGroupingChosen)
        {
            return TrendGrouping(_trendGroupingIndex);
        }

        var grouping = DashboardTrendGroupingPolicy.Select(periodDays);
        var index = GroupingIndex(grouping);
        if (_trendGroupingIndex != index)
        {
            _trendGroupingIndex = index;
            OnPropertyChanged(nameof(TrendGroupingIndex));
        }

        return grouping;
    }

    /// <summary>
    /// Index mapping used by the grouping selector: 0 is Day, 1 is Week, 2 is Month. Any other
    /// value maps back to Week.
    /// </summary>
    private static int GroupingIndex(MarketplaceSummaryGrouping grouping) => grouping switch
    {
        MarketplaceSummaryGrouping.Month => 2,
        MarketplaceSummaryGrouping.Day => 0,
        _ => 1
    };

    private static MarketplaceSummaryGrouping TrendGrouping(int index) => index switch
    {
        0 => MarketplaceSummaryGrouping.Day,
        2 => MarketplaceSummaryGrouping.Month,
        _ => MarketplaceSummaryGrouping.Week
    };

    /// <summary>
    /// Describes what each chart point represents and, when the policy replaced the requested
    /// grouping, appends why, including the selected period length in days.
    /// </summary>
    private static string TrendSubtitle(MarketplaceSummaryGrouping grouping, MarketplaceSummaryGrouping requested, int periodDays)
    {
        var subtitle = grouping switch
        {
            MarketplaceSummaryGrouping.Month => "По месяцам · каждая точка — отдельный месяц",
            MarketplaceSummaryGrouping.Day => "По дням · каждая точка — отдельный день",
            _ => "По неделям · каждая точка — отдельная неделя"
        };

        if (grouping == requested)
        {
            return subtitle;
        }

        if (requested == MarketplaceSummaryGrouping.Day)
        {
            return $"{subtitle} · дни доступны для периода до 92 дней, " + $"а выбрано {periodDays:N0}";
        }

        return $"{subtitle} · выбранная группировка недоступна для периода " + $"в {periodDays:N0} дней";
    }

    /// <summary>
    /// Month labels use Russian abbreviated month names with a two-digit year. Week labels drop the
    /// start month when both ends fall in one month, e.g. "03–09.05" versus "28.04–04.05".
    /// </summary>
    private static string TrendLabel(MarketplaceSummaryPeriod period, MarketplaceSummaryGrouping grouping) => grouping switch
    {
        MarketplaceSummaryGrouping.Month => period.From.ToString("MMM yy", CultureInfo.GetCultureInfo("ru-RU")),
        MarketplaceSummaryGrouping.Day => $"{period.From:dd.MM}",
        _ => period.From.Month == period.To.Month
            ? $"{period.From:dd}–{period.To:dd.MM}"
            : $"{period.From:dd.MM}–{period.To:dd.MM}"
    };

    /// <summary>
    /// Rows are ordered by marketplace and then by store name, ignoring case. Any store not on
    /// Wildberries is given the Ozon initial and colour. Margin shows "—" when the workbook cost
    /// has an error, financial data is absent, or revenue is zero.
    /// </summary>
    private void RebuildStoreRows(IReadOnlyCollection<MarketplaceStoreSummary> stores)
    {
        Replace(StoreRows, stores
            .OrderBy(store => store.Store.Marketplace)
            .ThenBy(store => store.StoreName, StringComparer.CurrentCultureIgnoreCase)
            .Select(store => new DashboardStoreRow
            {
                StoreName = store.StoreName,
                MarketplaceText = store.MarketplaceText,
                MarketplaceInitial = store.Store.Marketplace == MarketplaceKind.Wildberries ? "W" : "O",
                MarketplaceBrush = new SolidColorBrush(store.Store.Marketplace == MarketplaceKind.Wildberries
                    ? ColorHelper.FromArgb(255, 203, 17, 171)
                    : ColorHelper.FromArgb(255, 0, 91, 255)),
                RevenueText = store.RevenueText,
                ProfitText = store.ProfitText,
                MarginText = store.HasWorkbookCostError || !store.HasFinancialData || store.Revenue == 0m
                    ? "—"
                    : (store.Profit / store.Revenue).ToString("P1", CultureInfo.CurrentCulture),
                UpdatedText = DashboardStoreUpdatedText(store.Store.Id)
            }));
    }

    /// <summary>
    /// Aggregates products into one row per marketplace, with only Wildberries and Ozon included,
    /// and orders the rows by marketplace.
    /// </summary>
    private void RebuildMarketplaceRows(IReadOnlyCollection<MarketplaceProductMetric> products)
    {
        var rows = products
            .Where(product => product.Marketplace is MarketplaceKind.Wildberries or MarketplaceKind.Ozon)
            .GroupBy(product => product.Marketplace)
            .Select(group => new MarketplacePlatformRow
            {
                Marketplace = group.Key,
                Metrics = MarketplaceDashboardCalculator.Calculate(group.ToArray(), null, null, 1).Current
            })
            .OrderBy(row => row.Marketplace)
            .ToArray();
        // Revenue and profit bars are scaled independently, each against its own largest absolute
        // value.
        var maxRevenue = rows.Select(row => Math.Abs(row.Metrics.Revenue)).DefaultIfEmpty(0m).Max();
        var maxProfit = rows.Select(row => Math.Abs(row.Metrics.Profit)).DefaultIfEmpty(0m).Max();
        foreach (var row in rows)
        {
            row.RevenueBarWidth = maxRevenue == 0m
                ? 0d
                : Convert.ToDouble(Math.Abs(row.Metrics.Revenue) / maxRevenue * 250m);
            // A row with missing profit gets an empty profit bar even when other rows have profit
            // data.
            row.ProfitBarWidth = maxProfit == 0m || MarketplaceDashboardValueAvailability.IsMissing(row.Metrics, "profit")
                ? 0d
                : Convert.ToDouble(Math.Abs(row.Metrics.Profit) / maxProfit * 250m);
        }

        Replace(MarketplaceRows, rows);
    }

    /// <summary>
    /// Display formatters, all using the current culture; for example Days(3.25m) yields "3.3 дн."
    /// in a culture with a dot decimal separator.
    /// </summary>
    private static string Integer(decimal value) => value.ToString("N0", CultureInfo.CurrentCulture);

    private static string Percent(decimal value) => value.ToString("P1", CultureInfo.CurrentCulture);

    private static string KpiMoney(decimal value) => value.ToString("N0", CultureInfo.CurrentCulture) + " ₽";

    private static string Pieces(decimal value) => Integer(value) + " шт";

    private static string Days(decimal value) => value.ToString("N1", CultureInfo.CurrentCulture) + " дн.";

    private static string MoneyPieces(decimal amount, decimal pieces) => KpiMoney(amount) + " / " + Pieces(pieces);

    private static string MoneyPercent(decimal amount, decimal rate) => KpiMoney(amount) + " / " + Percent(rate);

    /// <summary>
    /// Marketplace index 0 and an empty or whitespace store id both mean no filter.
    /// </summary>
    public bool HasActiveDashboardFilters
        => BrandFilter.IsActive
            || CategoryFilter.IsActive
            || ArticleFilter.IsActive
            || MarketplaceFilterIndex != 0
            || !string.IsNullOrWhiteSpace(SelectedStoreFilter?.StoreId);

    public Visibility ResetDashboardFiltersVisibility
        => HasActiveDashboardFilters ? Visibility.Visible : Visibility.Collapsed;

    public void ResetDashboardFilters()
    {
        // The non-short-circuit | makes all three facets clear, even when an earlier one reports a
        // change.
        var facetsCleared = BrandFilter.Clear() | CategoryFilter.Clear() | ArticleFilter.Clear();
        var storeSelected = !string.IsNullOrWhiteSpace(SelectedStoreFilter?.StoreId);
        var marketplaceSelected = MarketplaceFilterIndex != 0;
        // Nothing is reapplied when no filter was active.
        if (!facetsCleared && !storeSelected && !marketplaceSelected)
        {
            return;
        }

        // The flag stays set while marketplace and store are reset and is cleared in finally, even
        // if a setter throws.
        _isApplyingDashboardView = true;
        try
        {
            if (marketplaceSelected)
            {
                MarketplaceFilterIndex = 0;
            }

            if (storeSelected)
            {
                // Prefers the option with an empty store id; if there is none, the first option is
                // used.
                SelectedStoreFilter = StoreFilters.FirstOrDefault(option => option.StoreId.Length == 0)
                    ?? StoreFilters.FirstOrDefault();
            }
        }
        finally
        {
            _isApplyingDashboardView = false;
        }

        // After the reset, filter options are reinitialized from the store catalog and the filters
        // are applied once.
        InitializeDashboardFilters(StoreCatalogService.GetStores());
        ApplyDashboardFilters();
    }

    public void ApplyDashboardFacetFilters()
    {
        RaiseDashboardFilterStateChanged();
        ApplyDashboardFilters();
    }

    private void RebuildDashboardFacetOptions(IReadOnlyCollection<MarketplaceProductMetric> products)
    {
        // Brand and category sources carry only the value and marketplace, while article sources
        // also carry the photo, product name and store label for display.
        BrandFilter.SetAvailableValues(products.Select(product =>
            new DashboardFacetSource(product.Brand, product.Marketplace, "", "", "")));
        CategoryFilter.SetAvailableValues(products.Select(product =>
            new DashboardFacetSource(product.Category, product.Marketplace, "", "", "")));
        ArticleFilter.SetAvailableValues(products.Select(product =>
            new DashboardFacetSource(product.Article, product.Marketplace, product.PhotoUrl, product.ProductName, DashboardStoreLabel(product))));
        RaiseDashboardFilterStateChanged();
    }

    private static string DashboardStoreLabel(MarketplaceProductMetric product)
    {
        // Blank store names fall back to a placeholder, and any non-Ozon product is labelled WB.
        var name = string.IsNullOrWhiteSpace(product.StoreName) ? "Без магазина" : product.StoreName.Trim();
        return product.Marketplace == MarketplaceKind.Ozon ? name + " · Ozon" : name + " · WB";
    }

    private void RaiseDashboardFilterStateChanged()
    {
        OnPropertyChanged(nameof(HasActiveDashboardFilters));
        OnPropertyChanged(nameof(ResetDashboardFiltersVisibility));
    }

    private bool MatchesDashboardFacets(MarketplaceProductMetric product)
        => BrandFilter.Matches(product.Brand)
            && CategoryFilter.Matches(product.Category)
            && ArticleFilter.Matches(product.Article);

    private bool MatchesDashboardFacets(MarketplaceInventoryPosition position)
    {
        // Returns early when no facet is active, so the facet index is never built in that case.
        if (!BrandFilter.IsActive && !CategoryFilter.IsActive && !ArticleFilter.IsActive)
        {
            return true;
        }

        var facets = FindDashboardFacets(position);
        return BrandFilter.Matches(facets.Brand)
            && CategoryFilter.Matches(facets.Category)
            && ArticleFilter.Matches(facets.Article.Length == 0 ? position.VendorCode : facets.Article);
    }

    private DashboardProductFacets FindDashboardFacets(MarketplaceInventoryPosition position)
    {
        // Built on first use and reused afterwards; it reflects _allProducts as they were at the
        // time of building.
        _dashboardFacetIndex ??= BuildDashboardFacetIndex();
        if (_dashboardFacetIndex.TryGetValue(DashboardFacetKey(position.StoreId, position.ProductId), out var byProduct))
        {
            return byProduct;
        }

        // Looks up by product id first, then by vendor code. Without a match, brand and category
        // are empty and the vendor code serves as the article.
        return _dashboardFacetIndex.TryGetValue(DashboardFacetKey(position.StoreId, position.VendorCode), out var byVendorCode)
            ? byVendorCode
            : new DashboardProductFacets("", "", position.VendorCode);
    }

    private Dictionary<string, DashboardProductFacets> BuildDashboardFacetIndex()
    {
        // Keys ignore case, and TryAdd keeps the first product for a duplicate key. Each product
        // is indexed under both its product id and its article.
        var index = new Dictionary<string, DashboardProductFacets>(StringComparer.OrdinalIgnoreCase);
        foreach (var product in _allProducts)
        {
            var facets = new DashboardProductFacets(product.Brand, product.Category, product.Article);
            index.TryAdd(DashboardFacetKey(product.StoreId, product.ProductId), facets);
            index.TryAdd(DashboardFacetKey(product.StoreId, product.Article), facets);
        }

        return index;
    }

    /// <summary>
    /// Joins store and product key with "|", e.g. "s1" and "A-10" give "s1|A-10".
    /// </summary>
    private static string DashboardFacetKey(string storeId, string productKey) => storeId + "|" + productKey;
}
