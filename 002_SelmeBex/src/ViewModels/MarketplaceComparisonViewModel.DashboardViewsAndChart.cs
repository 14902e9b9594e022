/*
 * Handles the dashboard side of the marketplace comparison view model: saved dashboard views,
 * user-defined formula metrics and the comparison bar chart. Applying a view copies its stored
 * settings into the view model's fields, raises change notifications, then refilters and saves.
 * Custom metrics are evaluated against a variable dictionary built from the current and previous
 * period totals to produce KPI cards. The chart groups the filtered current and previous product
 * rows by the chosen dimension, computes one metric per group and scales bar widths against the
 * largest absolute value.
 */
using System.ComponentModel;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Insights;
using SelmeBex.Services;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.ViewModels;

public sealed partial class MarketplaceComparisonViewModel : IDataTableColumnPresetHost, IDataTableHost, IDataTableRowPinHost
{
    /// <summary>
    /// Removes a custom metric everywhere it can appear. It is dropped from the insights and saved
    /// first, so the rebuilt option list no longer contains it. Its key is then removed from the
    /// selected keys and from every view's metric list, the views are normalized and saved, and the
    /// views and KPI cards are rebuilt. The layout event is raised last, once all state is
    /// consistent.
    /// </summary>
    public async Task DeleteCustomDashboardMetricAsync(Guid metricId)
    {
        var key = CustomMetricKey(metricId);
        _dashboardInsights = _dashboardInsights with
        {
            Metrics = _dashboardInsights.Metrics.Where(metric => metric.Id != metricId).ToArray(),
            DashboardMetricIds = _dashboardInsights.DashboardMetricIds.Where(id => id != metricId).ToArray()
        };
        await PersistDashboardInsightsAsync();
        RebuildAvailableDashboardMetrics();
        _selectedMetricKeys.Remove(key);
        _dashboardCustomization = DashboardCustomizationManager.Normalize(_dashboardCustomization with
        {
            Views = _dashboardCustomization.Views
                .Select(view => view with { Metrics = view.Metrics.Where(metric => metric.Key != key).ToArray() })
                .ToArray()
        });
        await PersistDashboardCustomizationAsync();
        RebuildDashboardViews(_dashboardCustomization.ActiveViewId);
        RebuildKpiCards(_lastDashboardReport);
        DashboardLayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Falls back to a visible, wide section when the active view has no entry for the key, so
    /// unknown sections still show.
    /// </summary>
    public DashboardSectionLayout SectionLayout(string key)
    {
        return ActiveDashboardView().Sections.FirstOrDefault(section => section.Key == key)
            ?? new DashboardSectionLayout { Key = key, IsVisible = true, Size = DashboardWidgetSize.Wide };
    }

    /// <summary>
    /// An unknown id falls back to the first view; First throws if the customization holds no
    /// views.
    /// </summary>
    private void ApplyDashboardView(Guid viewId)
    {
        var view = _dashboardCustomization.Views.FirstOrDefault(item => item.Id == viewId)
            ?? _dashboardCustomization.Views.First();
        // The flag stays true while the view's settings are copied in, and the finally block
        // clears it even if a step throws.
        _isApplyingDashboardView = true;
        try
        {
            _dashboardCustomization = _dashboardCustomization with { ActiveViewId = view.Id };
            _selectedDashboardView = DashboardViews.FirstOrDefault(option => option.Id == view.Id);
            OnPropertyChanged(nameof(SelectedDashboardView));
            // Most settings are written straight to backing fields with manual notifications,
            // while DateTo and DateFrom go through their property setters.
            _marketplaceFilterIndex = view.MarketplaceFilterIndex;
            OnPropertyChanged(nameof(MarketplaceFilterIndex));
            _productSearchText = view.ProductSearch;
            OnPropertyChanged(nameof(ProductSearchText));
            DateTo = DateTimeOffset.Now.Date;
            // The range is inclusive of today, e.g. PeriodDays 7 gives DateFrom six days before
            // DateTo.
            DateFrom = DateTimeOffset.Now.Date.AddDays(-(view.PeriodDays - 1));
            // Stored chart keys are turned back into list indices via ChoiceIndex against each key
            // list.
            _chartMetricIndex = ChoiceIndex(ChartMetricKeys, view.ChartMetricKey);
            _chartDimensionIndex = ChoiceIndex(ChartDimensionKeys, view.ChartDimensionKey);
            _chartAggregationIndex = ChoiceIndex(ChartAggregationKeys, view.ChartAggregationKey);
            _chartTypeIndex = ChoiceIndex(ChartTypeKeys, view.ChartTypeKey);
            _comparePreviousPeriod = view.ComparePreviousPeriod;
            _summaryGroupingIndex = view.SummaryGroupingIndex;
            OnPropertyChanged(nameof(ChartMetricIndex));
            OnPropertyChanged(nameof(ChartDimensionIndex));
            OnPropertyChanged(nameof(ChartAggregationIndex));
            OnPropertyChanged(nameof(ChartTypeIndex));
            OnPropertyChanged(nameof(ComparePreviousPeriod));
            OnPropertyChanged(nameof(SummaryGroupingIndex));
            // Only metrics marked visible in the view become selected; comparison is ordinal, so
            // key case matters.
            _selectedMetricKeys = view.Metrics.Where(metric => metric.IsVisible).Select(metric => metric.Key).ToHashSet(StringComparer.Ordinal);
            InitializeDashboardFilters(StoreCatalogService.GetStores());
            // If the view's store is not among the current filters, the first filter option is
            // used instead, or null when there are none.
            _selectedStoreFilter = StoreFilters.FirstOrDefault(option => option.StoreId == view.StoreId)
                ?? StoreFilters.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedStoreFilter));
            UpdateChartText();
        }
        finally
        {
            _isApplyingDashboardView = false;
        }
        // Filtering and the layout event run only after the flag is cleared.
        ApplyDashboardFilters();
        DashboardLayoutChanged?.Invoke(this, EventArgs.Empty);
        // Saving is started without awaiting, so this method stays synchronous.
        _ = PersistDashboardCustomizationAsync();
    }

    private void RebuildDashboardViews(Guid? selectedId = null)
    {
        // Target falls back from the argument to the active view id, then to the first view's id.
        var target = selectedId ?? _dashboardCustomization.ActiveViewId ?? _dashboardCustomization.Views.First().Id;
        DashboardViews.Clear();
        // Default views are listed first, then the rest by name, ignoring case under the current
        // culture.
        foreach (var view in _dashboardCustomization.Views.OrderByDescending(item => item.IsDefault).ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
            DashboardViews.Add(new DashboardViewOption(view.Id, view.Name, view.IsDefault));
        // If the target id is no longer listed, the first option is selected, or null when the
        // list is empty.
        _selectedDashboardView = DashboardViews.FirstOrDefault(option => option.Id == target) ?? DashboardViews.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedDashboardView));
    }

    /// <summary>
    /// Built-in options come first, then one option per custom metric, keyed with CustomMetricKey
    /// and flagged as custom.
    /// </summary>
    private void RebuildAvailableDashboardMetrics()
    {
        DashboardMetricOptionsView.Clear();
        foreach (var option in DashboardMetricOptions)
            DashboardMetricOptionsView.Add(option);
        foreach (var metric in _dashboardInsights.Metrics)
            DashboardMetricOptionsView.Add(new DashboardMetricOption(
                CustomMetricKey(metric.Id), metric.Name, metric.Formula, metric.Unit, metric.GrowthDirection, true, metric.Id));
    }

    /// <summary>
    /// Each custom formula is evaluated twice, once over current and once over previous period
    /// variables, so the card can compare the two.
    /// </summary>
    private IEnumerable<MarketplaceKpiCard> BuildCustomKpiCards(MarketplaceDashboardReport report)
    {
        var cards = new List<MarketplaceKpiCard>();
        var current = DashboardVariables(report.Current);
        var previous = DashboardVariables(report.Previous);
        foreach (var metric in _dashboardInsights.Metrics)
        {
            var key = CustomMetricKey(metric.Id);
            try
            {
                // Any failure while evaluating, building or explaining a metric skips only that
                // card; the rest are still returned.
                var value = _dashboardMetricEvaluator.Evaluate(metric.Formula, current);
                var previousValue = _dashboardMetricEvaluator.Evaluate(metric.Formula, previous);
                var card = Card(key, metric.Name, FormatCustomMetric(value, metric.Unit), value, previousValue,
                    false, metric.Unit == MetricUnit.Percent, metric.GrowthDirection, false, false);
                card.CalculationExplanation = MarketplaceKpiCalculationExplanations.ForCustom(metric.Formula);
                cards.Add(card);
            }
            catch
            {
                // An invalid custom metric should not make the whole dashboard fail.
            }
        }
        return cards;
    }

    /// <summary>
    /// Maps period totals to the variable names custom formulas may reference. Several names carry
    /// the same value, e.g. sales and buyouts both hold SalesUnits, and revenue, totalSales and
    /// buyout_sum all hold EffectiveSalesAmount.
    /// </summary>
    private static Dictionary<string, decimal> DashboardVariables(MarketplaceDashboardMetrics metrics)
    {
        // Starts from MetricVariableCatalog.Empty(0); the assignments below overwrite or add
        // entries by name.
        var variables = MetricVariableCatalog.Empty(0);
        // Total expense sums marketplace expenses, cost of goods, own expenses and tax.
        var expense = metrics.MarketplaceExpenses + metrics.CostOfGoods + metrics.OwnExpenses + metrics.Tax;
        variables["averagePriceAfterSPP"] = metrics.AverageCheck;
        variables["averagePriceBeforeSPP"] = metrics.AveragePriceBeforeDiscount;
        variables["realisation"] = metrics.EffectiveRealization;
        variables["sales"] = metrics.SalesUnits;
        variables["toTransfer"] = metrics.Payout;
        variables["returns"] = metrics.Returns;
        variables["costOfSales"] = metrics.CostOfGoods;
        variables["fines"] = metrics.Penalties;
        variables["averageLogisticsCost"] = metrics.AverageLogisticsPerUnit;
        variables["logistics"] = metrics.Logistics;
        variables["storage"] = metrics.Storage;
        // Rejections combine returns with cancellations, e.g. 4 returns and 2 cancellations give
        // 6.
        variables["rejectionsAndReturns"] = metrics.Returns + metrics.Cancellations;
        variables["totalSales"] = metrics.EffectiveSalesAmount;
        variables["averageRedemption"] = metrics.BuyoutRate;
        variables["averageProfitPerPiece"] = metrics.AverageProfitPerUnit;
        variables["tax"] = metrics.Tax;
        variables["profit"] = metrics.Profit;
        variables["profitWithoutExpense"] = metrics.ProfitWithoutOperatingExpenses;
        variables["roi"] = metrics.Roi;
        variables["marginality"] = metrics.Margin;
        variables["advertisingExpense"] = metrics.Advertising;
        variables["advertisingExpenseSum"] = metrics.Advertising;
        variables["drr"] = metrics.Drr;
        // drrSum reuses the value just stored under drr.
        variables["drrSum"] = variables["drr"];
        variables["drrz"] = metrics.DrrByOrders;
        variables["acceptanceSum"] = metrics.Acceptance;
        variables["otherDeduction"] = metrics.Deductions;
        variables["expense"] = expense;
        variables["orders"] = metrics.EffectiveOrderAmount;
        variables["ordersCount"] = metrics.Orders;
        variables["commission"] = metrics.Commission;
        variables["compensation"] = metrics.CompensationWithPoints + metrics.CompensationWithoutPoints;
        variables["totalPaid"] = metrics.Payout;
        variables["commissionAcquiring"] = metrics.Acquiring;
        variables["mpDiscount"] = metrics.MarketplaceDiscount;
        variables["nominalCommission"] = metrics.NominalCommission;
        variables["refunds"] = metrics.ReturnAmount;
        variables["stockBalance"] = metrics.MarketplaceStockUnits;
        variables["stockBalanceInWh"] = metrics.MarketplaceStockUnits;
        variables["capitalizationByPrice"] = metrics.RetailCapitalization;
        variables["capitalizationByCost"] = metrics.MarketplaceCapitalization;
        variables["daysCount"] = metrics.PeriodDays;
        variables["order_sum"] = metrics.EffectiveOrderAmount;
        variables["buyouts"] = metrics.SalesUnits;
        variables["buyout_sum"] = metrics.EffectiveSalesAmount;
        variables["buyout_rate"] = metrics.BuyoutRate;
        variables["revenue"] = metrics.EffectiveSalesAmount;
        variables["cost"] = metrics.CostOfGoods;
        variables["margin"] = metrics.Margin;
        return variables;
    }
    /// <summary>
    /// Builds chart rows by pairing each current group with the previous group of the same key.
    /// </summary>
    private void RebuildDashboardChart(IReadOnlyCollection<MarketplaceProductMetric> current, IReadOnlyCollection<MarketplaceProductMetric> previous)
    {
        var groups = GroupChartRows(current);
        // Previous groups are looked up by key ignoring case under the current culture.
        var previousGroups = GroupChartRows(previous).ToDictionary(group => group.Key, StringComparer.CurrentCultureIgnoreCase);
        var rows = groups
            .Select(group =>
            {
                previousGroups.TryGetValue(group.Key, out var previousGroup);
                var currentMetrics = MarketplaceDashboardCalculator.Calculate(group.Products).Current;
                // A group with no previous-period match is compared against a default metrics
                // object.
                var previousMetrics = previousGroup is null
                    ? new MarketplaceDashboardMetrics()
                    : MarketplaceDashboardCalculator.Calculate(previousGroup.Products).Current;
                return new DashboardChartRow
                {
                    Label = group.Label,
                    CurrentValue = ChartMetricValue(currentMetrics),
                    PreviousValue = ChartMetricValue(previousMetrics),
                    Unit = ChartMetricUnit(),
                    ShowPrevious = ComparePreviousPeriod
                };
            })
            .OrderByDescending(row => Math.Abs(row.CurrentValue))
            .Take(ChartDimensionIndex == 2 ? 10 : 20)
            .ToArray();
        // The scale uses the largest absolute current or previous value; with no rows it is 0.
        var maximum = rows.SelectMany(row => new[] { Math.Abs(row.CurrentValue), Math.Abs(row.PreviousValue) })
            .DefaultIfEmpty(0).Max();
        foreach (var row in rows)
        {
            row.CurrentBarWidth = ChartBarWidth(row.CurrentValue, maximum);
            // Previous bars get zero width when comparison is off.
            row.PreviousBarWidth = ComparePreviousPeriod ? ChartBarWidth(row.PreviousValue, maximum) : 0;
            // Chart type 1 gives thin bars of 3, type 2 thick bars of 14, anything else 8.
            row.BarHeight = ChartTypeIndex switch { 1 => 3, 2 => 14, _ => 8 };
        }
        Replace(ChartRows, rows);
        UpdateChartText();
    }

    /// <summary>
    /// Dimension 1 groups by store, 2 by store and product id joined with a colon and compared
    /// ignoring case, and any other index by marketplace. The label comes from the first product in
    /// each group.
    /// </summary>
    private IReadOnlyList<DashboardChartGroup> GroupChartRows(IReadOnlyCollection<MarketplaceProductMetric> products)
        => ChartDimensionIndex switch
        {
            1 => products.GroupBy(product => product.StoreId)
                .Select(group => new DashboardChartGroup(group.Key, group.First().StoreName, group.ToArray())).ToArray(),
            2 => products.GroupBy(product => product.StoreId + ":" + product.ProductId, StringComparer.OrdinalIgnoreCase)
                .Select(group => new DashboardChartGroup(group.Key, group.First().DisplayName, group.ToArray())).ToArray(),
            _ => products.GroupBy(product => product.Marketplace)
                .Select(group => new DashboardChartGroup(group.Key.ToString(), group.First().MarketplaceText, group.ToArray())).ToArray()
        };

    /// <summary>
    /// Index 1 is profit, 2 orders, 3 advertising, 4 ROI; any other index, including 0, gives
    /// revenue.
    /// </summary>
    private decimal ChartMetricValue(MarketplaceDashboardMetrics metrics)
        => ChartMetricIndex switch
        {
            1 => metrics.Profit,
            2 => metrics.Orders,
            3 => metrics.Advertising,
            4 => metrics.Roi,
            _ => metrics.Revenue
        };

    /// <summary>
    /// Must match ChartMetricValue: orders are pieces, ROI is a percent, and the remaining metrics
    /// are rubles.
    /// </summary>
    private MetricUnit ChartMetricUnit()
        => ChartMetricIndex switch
        {
            2 => MetricUnit.Pieces,
            4 => MetricUnit.Percent,
            _ => MetricUnit.Rubles
        };

    /// <summary>
    /// Builds the Russian title from the metric and dimension words chosen by the same indices as
    /// the chart, and the caption from whether the previous period is compared.
    /// </summary>
    private void UpdateChartText()
    {
        var metric = ChartMetricIndex switch { 1 => "прибыли", 2 => "заказам", 3 => "рекламе", 4 => "ROI", _ => "выручке" };
        var dimension = ChartDimensionIndex switch { 1 => "магазинам", 2 => "товарам", _ => "площадкам" };
        ChartTitle = "Сравнение по " + metric + " и " + dimension;
        ChartCaption = ComparePreviousPeriod ? "Текущий и такой же предыдущий период" : "Только текущий период";
    }

    private IReadOnlyList<MarketplaceProductMetric> FilteredCurrentProducts()
    {
        return FilterProducts(_allProducts);
    }

    private IReadOnlyList<MarketplaceProductMetric> FilteredPreviousProducts()
    {
        return FilterProducts(_previousProducts);
    }

    /// <summary>
    /// Applies all three filters with AND logic. No selected marketplace or an empty store id means
    /// no filter on that field, and the search text is trimmed before MatchesProduct checks it.
    /// </summary>
    private IReadOnlyList<MarketplaceProductMetric> FilterProducts(IReadOnlyList<MarketplaceProductMetric> source)
    {
        var marketplace = SelectedMarketplace();
        var storeId = SelectedStoreFilter?.StoreId ?? "";
        var search = ProductSearchText.Trim();
        return source
            .Where(product => !marketplace.HasValue || product.Marketplace == marketplace)
            .Where(product => storeId.Length == 0 || product.StoreId == storeId)
            .Where(product => MatchesProduct(product, search))
            .ToArray();
    }

    /// <summary>
    /// Falls back to the first view when the active id is null or missing; First throws if there
    /// are no views.
    /// </summary>
    private DashboardViewDefinition ActiveDashboardView()
        => _dashboardCustomization.Views.FirstOrDefault(view => view.Id == _dashboardCustomization.ActiveViewId)
           ?? _dashboardCustomization.Views.First();
}
