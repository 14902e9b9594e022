/*
 * Holds the dashboard's filter, metric and trend state for the marketplace comparison view model,
 * and turns it into a saved view definition. Filter setters re-run filtering or queue a debounced
 * search when their value changes. They skip that work while _isApplyingDashboardView is set, so
 * applying a saved view does not re-trigger them. CaptureDashboardView snapshots the live state
 * into a DashboardViewDefinition, which is upserted into _dashboardCustomization and persisted.
 * Metric and trend selections are read once from _dashboardCustomizationService as comma-separated
 * strings, checked against known keys, and written back with storage exceptions swallowed.
 */
namespace SelmeBex.ViewModels;

public sealed partial class MarketplaceComparisonViewModel : SelmeBex.ViewModels.DataTable.IDataTableColumnPresetHost, SelmeBex.ViewModels.DataTable.IDataTableHost, SelmeBex.ViewModels.DataTable.IDataTableRowPinHost, System.ComponentModel.INotifyPropertyChanged, System.IDisposable
{
    /// <summary>
    /// Returns a copy of source with the live filter, chart and metric state written over it;
    /// record members not set here are kept from source.
    /// </summary>
    private SelmeBex.Domain.Insights.DashboardViewDefinition CaptureDashboardView(
        SelmeBex.Domain.Insights.DashboardViewDefinition source)
    {
        // The period is an inclusive day count: day 1 to day 7 gives 6 + 1 = 7. If DateTo is two
        // days before DateFrom, -2 + 1 = -1 is raised to 1. If either date is missing,
        // source.PeriodDays is kept.
        var selectedPeriodDays = this.DateFrom is not null && this.DateTo is not null
            ? System.Math.Max(1, (this.DateTo.Value.Date - this.DateFrom.Value.Date).Days + 1)
            : source.PeriodDays;
        // An empty StoreId matches the all-stores entry built in InitializeDashboardFilters. Each
        // chart index must lie within its key array, or the array lookup throws.
        return source with
        {
            MarketplaceFilterIndex = this.MarketplaceFilterIndex,
            StoreId = this.SelectedStoreFilter?.StoreId ?? string.Empty,
            ProductSearch = this.ProductSearchText,
            PeriodDays = selectedPeriodDays,
            Metrics = this.CaptureMetricLayout(source.Metrics),
            ChartMetricKey = MarketplaceComparisonViewModel.ChartMetricKeys[this.ChartMetricIndex],
            ChartDimensionKey = MarketplaceComparisonViewModel.ChartDimensionKeys[this.ChartDimensionIndex],
            ChartAggregationKey = MarketplaceComparisonViewModel.ChartAggregationKeys[this.ChartAggregationIndex],
            ChartTypeKey = MarketplaceComparisonViewModel.ChartTypeKeys[this.ChartTypeIndex],
            ComparePreviousPeriod = this.ComparePreviousPeriod,
            SummaryGroupingIndex = this.SummaryGroupingIndex
        };
    }

    /// <summary>
    /// Builds the metric order from the current KPI cards first, then appends saved keys not shown
    /// as cards, in their saved Order. Positions are then renumbered from 0. Example: cards [A, B]
    /// and saved [C@0, A@1] concatenate to A, B, C, A. Deduplication leaves A, B, C with orders 0,
    /// 1, 2. A and C keep their saved settings, and B is new.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<SelmeBex.Domain.Insights.DashboardMetricLayout> CaptureMetricLayout(
        System.Collections.Generic.IReadOnlyList<SelmeBex.Domain.Insights.DashboardMetricLayout> existing)
    {
        // ToDictionary throws if existing holds the same key twice, so saved layouts must have
        // unique keys.
        var byKey = System.Linq.Enumerable.ToDictionary(existing, (SelmeBex.Domain.Insights.DashboardMetricLayout metric) => metric.Key, System.StringComparer.Ordinal);
        // Distinct is ordinal and keeps the first occurrence, so a card's position wins over its
        // saved Order. The index passed to the delegate is the key's position in the deduplicated
        // list.
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Concat(System.Linq.Enumerable.Select((System.Collections.Generic.IEnumerable<MarketplaceKpiCard>)this.KpiCards, (MarketplaceKpiCard card) => card.Key), System.Linq.Enumerable.Select(System.Linq.Enumerable.OrderBy((System.Collections.Generic.IEnumerable<SelmeBex.Domain.Insights.DashboardMetricLayout>)existing, (SelmeBex.Domain.Insights.DashboardMetricLayout metric) => metric.Order), (SelmeBex.Domain.Insights.DashboardMetricLayout metric) => metric.Key)), System.StringComparer.Ordinal)), delegate(string key, int index)
        {
            // A known key keeps its visibility, size and alert bounds. A key with no saved layout
            // is added as visible with the record's defaults.
            return byKey.TryGetValue(key, out SelmeBex.Domain.Insights.DashboardMetricLayout? value) ? value with { Order = index } : new SelmeBex.Domain.Insights.DashboardMetricLayout { Key = key, Order = index, IsVisible = true };
        }));
    }

    /// <summary>
    /// Merges the live state onto updated, stores it, and awaits persistence before rebuilding the
    /// view list and raising DashboardLayoutChanged. Views are rebuilt around updated.Id, so
    /// listeners see the saved layout. The continuation resumes on the captured context, so the
    /// rebuild and the event run on the caller's context.
    /// </summary>
    private async System.Threading.Tasks.Task ReplaceActiveViewAsync(SelmeBex.Domain.Insights.DashboardViewDefinition updated)
    {
        this._dashboardCustomization = SelmeBex.Domain.Insights.DashboardCustomizationManager.Upsert(this._dashboardCustomization, this.CaptureDashboardView(updated));
        await this.PersistDashboardCustomizationAsync().ConfigureAwait(continueOnCapturedContext: true);
        this.RebuildDashboardViews(updated.Id);
        this.DashboardLayoutChanged?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// Same merge and upsert as ReplaceActiveViewAsync, but the persistence task is started and not
    /// awaited. The method returns before saving completes and neither rebuilds views nor raises
    /// DashboardLayoutChanged.
    /// </summary>
    private void UpsertActiveView(SelmeBex.Domain.Insights.DashboardViewDefinition updated)
    {
        this._dashboardCustomization = SelmeBex.Domain.Insights.DashboardCustomizationManager.Upsert(this._dashboardCustomization, this.CaptureDashboardView(updated));
        this.PersistDashboardCustomizationAsync();
    }

    /// <summary>
    /// Skipped while a view is being applied, so the state being loaded is not written straight
    /// back into the view it came from.
    /// </summary>
    private void QueueActiveViewSave()
    {
        if (!this._isApplyingDashboardView)
        {
            this.UpsertActiveView(this.ActiveDashboardView());
        }
    }

    /// <summary>
    /// Returns the position of the first exact, ordinal match, or 0 when there is none. An unknown
    /// or null value therefore selects the first choice: ["a","b"] with "c" gives 0.
    /// </summary>
    private static int ChoiceIndex(System.Collections.Generic.IReadOnlyList<string> values, string value)
    {
        for (int i = 0; i < values.Count; i++)
        {
            if (values[i] == value)
            {
                return i;
            }
        }
        return 0;
    }

    /// <summary>
    /// The N format writes the Guid as 32 hex digits without hyphens, after the "custom:" prefix.
    /// </summary>
    private static string CustomMetricKey(System.Guid id)
    {
        return $"custom:{id:N}";
    }

    /// <summary>
    /// Formats with the current culture. P1 multiplies by 100 and keeps one decimal, so 0.125 shows
    /// as 12.5 with the culture's percent sign. Pieces round to whole numbers and Rubles keep two
    /// decimals, each with a unit suffix. Other units get two decimals and no suffix.
    /// </summary>
    private static string FormatCustomMetric(decimal value, SelmeBex.Domain.Insights.MetricUnit unit)
    {
        return unit switch
        {
            SelmeBex.Domain.Insights.MetricUnit.Percent => value.ToString("P1", (System.IFormatProvider)System.Globalization.CultureInfo.CurrentCulture),
            SelmeBex.Domain.Insights.MetricUnit.Pieces => value.ToString("N0", (System.IFormatProvider)System.Globalization.CultureInfo.CurrentCulture) + " шт.",
            SelmeBex.Domain.Insights.MetricUnit.Rubles => value.ToString("N2", (System.IFormatProvider)System.Globalization.CultureInfo.CurrentCulture) + " ₽",
            _ => value.ToString("N2", (System.IFormatProvider)System.Globalization.CultureInfo.CurrentCulture),
        };
    }

    /// <summary>
    /// Scales the absolute value to a bar length, with maximum mapping to 330. Value -50 against
    /// maximum 200 gives 50 / 200 * 330 = 82.5. A zero maximum yields 0 rather than dividing by
    /// zero, and a value larger than maximum gives more than 330.
    /// </summary>
    private static double ChartBarWidth(decimal value, decimal maximum)
    {
        return maximum == 0m ? 0.0 : System.Convert.ToDouble(System.Math.Abs(value) / maximum * 330m);
    }

    public System.Collections.Generic.IReadOnlyList<DashboardMetricOption> AvailableDashboardMetrics
    {
        get
        {
            System.Collections.Generic.IReadOnlyList<DashboardMetricOption> result;
            // Falls back to the static DashboardMetricOptions catalog while the
            // DashboardMetricOptionsView list is empty.
            if (DashboardMetricOptionsView.Count <= 0)
            {
                result = MarketplaceComparisonViewModel.DashboardMetricOptions;
            }
            else
            {
                result = DashboardMetricOptionsView;
            }
            return result;
        }
    }

    /// <summary>
    /// Exposes the field itself. The shown code replaces _selectedMetricKeys with a new set on each
    /// change instead of editing it in place.
    /// </summary>
    public System.Collections.Generic.IReadOnlySet<string> SelectedDashboardMetricKeys => this._selectedMetricKeys;

    /// <summary>Тренд «продажи+прибыль» как настраиваемая область: набор метрик и
    /// шаг группировки запоминаются и переживают страницы/перезапуск.</summary>
    public System.Collections.Generic.IReadOnlyList<SelmeBex.Domain.Insights.DashboardTrendMetric> AvailableTrendMetrics => SelmeBex.Domain.Insights.DashboardTrendMetricCatalog.All;

    /// <summary>
    /// Holds the keys produced by DashboardTrendMetricCatalog.Normalize, or DefaultKeys after a
    /// load failure.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> SelectedTrendMetricKeys => this._selectedTrendMetricKeys;

    public int TrendGroupingIndex
    {
        get
        {
            return this._trendGroupingIndex;
        }
        set
        {
            // Values are clamped to 0..2, so 5 becomes 2 and -1 becomes 0. Only a real change made
            // outside view application marks the grouping as chosen, saves it, and starts
            // EnsureTrendDataAsync without awaiting it.
            if (this.SetField(ref this._trendGroupingIndex, System.Math.Clamp(value, 0, 2), "TrendGroupingIndex") && !this._isApplyingDashboardView)
            {
                this._trendGroupingChosen = true;
                this.SaveTrendSettings();
                this.EnsureTrendDataAsync();
            }
        }
    }

    /// <summary>
    /// Сохраняет набор выбранных метрик тренда и перестраивает тренд.
    /// </summary>
    public void ApplyTrendMetricSelection(System.Collections.Generic.IEnumerable<string> metricKeys)
    {
        // Settings are saved before the change notification and the trend rebuild, so the stored
        // selection already matches what the rebuild shows.
        this._selectedTrendMetricKeys = SelmeBex.Domain.Insights.DashboardTrendMetricCatalog.Normalize(metricKeys);
        this.SaveTrendSettings();
        this.OnPropertyChanged("SelectedTrendMetricKeys");
        this.RebuildSalesProfitTrend();
    }

    private void LoadTrendSettings()
    {
        // Runs once per instance. The flag is set before the try, so a failed load is not retried.
        if (this._trendSettingsLoaded)
        {
            return;
        }
        this._trendSettingsLoaded = true;
        try
        {
            string savedMetrics = this._dashboardCustomizationService.LoadTrendMetricSelection();
            if (!string.IsNullOrWhiteSpace(savedMetrics))
            {
                // Entries are trimmed and blanks dropped before Normalize, so "a, ,b" reaches it
                // as ["a","b"].
                this._selectedTrendMetricKeys = SelmeBex.Domain.Insights.DashboardTrendMetricCatalog.Normalize(savedMetrics.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries));
            }
            string savedGrouping = this._dashboardCustomizationService.LoadTrendGrouping();
            // A grouping that does not parse leaves the current index and its chosen flag
            // unchanged. A parsed value is clamped like the TrendGroupingIndex setter, but written
            // to the field directly, which avoids that setter's save-and-reload.
            if (int.TryParse(savedGrouping, out var grouping))
            {
                this._trendGroupingIndex = System.Math.Clamp(grouping, 0, 2);
                this._trendGroupingChosen = true;
                this.OnPropertyChanged("TrendGroupingIndex");
            }
        }
        catch
        {
            // Any failure resets only the metric keys to defaults. A grouping index already read
            // before the failure is kept.
            this._selectedTrendMetricKeys = SelmeBex.Domain.Insights.DashboardTrendMetricCatalog.DefaultKeys;
        }
    }

    private void SaveTrendSettings()
    {
        try
        {
            this._dashboardCustomizationService.SaveTrendMetricSelection(string.Join(",", this._selectedTrendMetricKeys));
            // The grouping is written in invariant culture as a plain integer, which
            // LoadTrendSettings reads back with int.TryParse. Storage errors are ignored, and the
            // in-memory settings stay as set.
            this._dashboardCustomizationService.SaveTrendGrouping(this._trendGroupingIndex.ToString((System.IFormatProvider)System.Globalization.CultureInfo.InvariantCulture));
        }
        catch
        {
        }
    }

    public int MarketplaceFilterIndex
    {
        get
        {
            return this._marketplaceFilterIndex;
        }
        set
        {
            // Indices are clamped to 0..2. SelectedMarketplace maps 1 to Wildberries, 2 to Ozon
            // and 0 to all marketplaces.
            int index = System.Math.Clamp(value, 0, 2);
            if (this.SetField(ref this._marketplaceFilterIndex, index, "MarketplaceFilterIndex"))
            {
                if (!this._isApplyingDashboardView)
                {
                    // The store list is rebuilt before filtering, because a store from the other
                    // marketplace drops out. The selection then falls back to the all-stores entry
                    // that ApplyDashboardFilters will see.
                    this.InitializeDashboardFilters(SelmeBex.Services.StoreCatalogService.GetStores());
                    this.ApplyDashboardFilters();
                }
            }
        }
    }

    public MarketplaceStoreFilterOption SelectedStoreFilter
    {
        get
        {
            return this._selectedStoreFilter;
        }
        set
        {
            if (this.SetField(ref this._selectedStoreFilter, value, "SelectedStoreFilter"))
            {
                if (!this._isApplyingDashboardView)
                {
                    this.ApplyDashboardFilters();
                }
            }
        }
    }

    public string ProductSearchText
    {
        get
        {
            return this._productSearchText;
        }
        set
        {
            // Null is stored as an empty string. A changed value goes through
            // _productSearchDebounce instead of filtering on every keystroke.
            if (this.SetField(ref this._productSearchText, value ?? string.Empty, "ProductSearchText"))
            {
                if (!this._isApplyingDashboardView)
                {
                    this._productSearchDebounce.Queue();
                }
            }
        }
    }

    /// <summary>
    /// The summary texts below have private setters and raise a change notification only when
    /// SetField reports the value changed.
    /// </summary>
    public string ProfitSummary
    {
        get
        {
            return this._profitSummary;
        }
        private set
        {
            this.SetField(ref this._profitSummary, value, "ProfitSummary");
        }
    }

    public string MarginSummary
    {
        get
        {
            return this._marginSummary;
        }
        private set
        {
            this.SetField(ref this._marginSummary, value, "MarginSummary");
        }
    }

    public string RoiSummary
    {
        get
        {
            return this._roiSummary;
        }
        private set
        {
            this.SetField(ref this._roiSummary, value, "RoiSummary");
        }
    }

    public string PayoutSummary
    {
        get
        {
            return this._payoutSummary;
        }
        private set
        {
            this.SetField(ref this._payoutSummary, value, "PayoutSummary");
        }
    }

    public string MarketplaceExpensesSummary
    {
        get
        {
            return this._marketplaceExpensesSummary;
        }
        private set
        {
            this.SetField(ref this._marketplaceExpensesSummary, value, "MarketplaceExpensesSummary");
        }
    }

    public string AdvertisingSummary
    {
        get
        {
            return this._advertisingSummary;
        }
        private set
        {
            this.SetField(ref this._advertisingSummary, value, "AdvertisingSummary");
        }
    }

    public string CostSummary
    {
        get
        {
            return this._costSummary;
        }
        private set
        {
            this.SetField(ref this._costSummary, value, "CostSummary");
        }
    }

    public string AverageCheckSummary
    {
        get
        {
            return this._averageCheckSummary;
        }
        private set
        {
            this.SetField(ref this._averageCheckSummary, value, "AverageCheckSummary");
        }
    }

    public string BuyoutRateSummary
    {
        get
        {
            return this._buyoutRateSummary;
        }
        private set
        {
            this.SetField(ref this._buyoutRateSummary, value, "BuyoutRateSummary");
        }
    }

    public string ReturnsSummary
    {
        get
        {
            return this._returnsSummary;
        }
        private set
        {
            this.SetField(ref this._returnsSummary, value, "ReturnsSummary");
        }
    }

    public string QualitySummary
    {
        get
        {
            return this._qualitySummary;
        }
        private set
        {
            this.SetField(ref this._qualitySummary, value, "QualitySummary");
        }
    }

    public string LastUpdatedText
    {
        get
        {
            return this._lastUpdatedText;
        }
        private set
        {
            this.SetField(ref this._lastUpdatedText, value, "LastUpdatedText");
        }
    }

    public string SalesProfitTrendSubtitle
    {
        get
        {
            return this._salesProfitTrendSubtitle;
        }
        private set
        {
            this.SetField(ref this._salesProfitTrendSubtitle, value, "SalesProfitTrendSubtitle");
        }
    }

    public void SaveDashboardMetricSelection(System.Collections.Generic.IEnumerable<string> metricKeys)
    {
        // Only keys offered by AvailableDashboardMetrics are kept, so hidden or unknown keys are
        // dropped.
        System.Collections.Generic.HashSet<string> availableKeys = System.Linq.Enumerable.ToHashSet(System.Linq.Enumerable.Select(this.AvailableDashboardMetrics, (SelmeBex.ViewModels.DashboardMetricOption option) => option.Key), System.StringComparer.Ordinal);
        System.Collections.Generic.HashSet<string> selected = System.Linq.Enumerable.ToHashSet(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(metricKeys, (System.Func<string, bool>)availableKeys.Contains), System.StringComparer.Ordinal), System.StringComparer.Ordinal);
        // If nothing valid remains, for example for ["unknown"], the selection falls back to
        // DefaultMetricKeys rather than showing no cards.
        this._selectedMetricKeys = ((selected.Count > 0) ? selected : System.Linq.Enumerable.ToHashSet(MarketplaceComparisonViewModel.DefaultMetricKeys, System.StringComparer.Ordinal));
        try
        {
            // The stored order follows the HashSet's enumeration, not the order of metricKeys. A
            // storage failure is ignored, and the in-memory selection still applies.
            this._dashboardCustomizationService.SaveMetricSelection(string.Join(",", this._selectedMetricKeys));
        }
        catch
        {
        }
        // Cards are rebuilt from the last loaded report without fetching new data. The layout save
        // is then started without being awaited.
        this.RebuildKpiCards(this._lastDashboardReport);
        this.OnPropertyChanged("SelectedDashboardMetricKeys");
        this.SaveMetricLayoutAsync(this.GetMetricEditorRows());
    }

    private void InitializeDashboardFilters(System.Collections.Generic.IReadOnlyCollection<SelmeBex.Domain.Marketplaces.StoreProfile> stores)
    {
        // Both loads run only once per instance, so later calls from the marketplace filter reuse
        // the in-memory selections.
        this.LoadMetricSelection();
        this.LoadTrendSettings();
        string selectedId = this._selectedStoreFilter?.StoreId ?? string.Empty;
        System.Nullable<SelmeBex.Domain.Marketplaces.MarketplaceKind> marketplace = this.SelectedMarketplace();
        // The list always starts with the "Все магазины" entry, whose StoreId is empty. It is
        // followed by Wildberries and Ozon stores for the chosen marketplace, ordered by
        // marketplace and then by name, ignoring case.
        System.Collections.Generic.List<MarketplaceStoreFilterOption> items = new System.Collections.Generic.List<MarketplaceStoreFilterOption> { new MarketplaceStoreFilterOption(string.Empty, "Все магазины") };
        SelmeBex.Domain.Marketplaces.StoreProfile[] visibleStores = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(System.Linq.Enumerable.Where(stores, (SelmeBex.Domain.Marketplaces.StoreProfile store) => store.Marketplace is SelmeBex.Domain.Marketplaces.MarketplaceKind.Wildberries or SelmeBex.Domain.Marketplaces.MarketplaceKind.Ozon), (SelmeBex.Domain.Marketplaces.StoreProfile store) => !marketplace.HasValue || store.Marketplace == marketplace.GetValueOrDefault()), (SelmeBex.Domain.Marketplaces.StoreProfile store) => store.Marketplace), (SelmeBex.Domain.Marketplaces.StoreProfile store) => store.Name, System.StringComparer.CurrentCultureIgnoreCase));
        foreach (SelmeBex.Domain.Marketplaces.StoreProfile store in visibleStores)
        {
            items.Add(new MarketplaceStoreFilterOption(store.Id, store.DisplayName));
        }
        // StoreFilters is left untouched when the new list compares equal to it, and is otherwise
        // cleared and refilled.
        if (!System.Linq.Enumerable.SequenceEqual(this.StoreFilters, (System.Collections.Generic.IEnumerable<MarketplaceStoreFilterOption>)items))
        {
            this.StoreFilters.Clear();
            foreach (MarketplaceStoreFilterOption option in items)
            {
                this.StoreFilters.Add(option);
            }
        }
        // Keeps the previous store when it is still listed, otherwise picks the first entry. The
        // field is set directly rather than through the setter, so ApplyDashboardFilters is not
        // triggered, and the notification is raised by hand.
        this._selectedStoreFilter = (System.Linq.Enumerable.FirstOrDefault(this.StoreFilters, (MarketplaceStoreFilterOption option) => option.StoreId == selectedId) ?? System.Linq.Enumerable.FirstOrDefault<MarketplaceStoreFilterOption>((System.Collections.Generic.IEnumerable<MarketplaceStoreFilterOption>)this.StoreFilters));
        this.OnPropertyChanged("SelectedStoreFilter");
    }

    private void LoadMetricSelection()
    {
        if (this._metricSelectionLoaded)
        {
            return;
        }
        // Set before loading, so this runs once even if the load fails.
        this._metricSelectionLoaded = true;
        try
        {
            string keys = this._dashboardCustomizationService.LoadMetricSelection();
            if (string.IsNullOrWhiteSpace(keys))
            {
                // A blank saved value keeps the current selection.
                return;
            }
            System.Collections.Generic.HashSet<string> availableKeys = System.Linq.Enumerable.ToHashSet(System.Linq.Enumerable.Select(MarketplaceComparisonViewModel.DashboardMetricOptions, (SelmeBex.ViewModels.DashboardMetricOption option) => option.Key), System.StringComparer.Ordinal);
            // Saved keys are checked against the static catalog, not DashboardMetricOptionsView.
            // If none survive, the current selection is kept.
            System.Collections.Generic.HashSet<string> savedKeys = System.Linq.Enumerable.ToHashSet(System.Linq.Enumerable.Where(keys.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries), (System.Func<string, bool>)availableKeys.Contains), System.StringComparer.Ordinal);
            if (savedKeys.Count > 0)
            {
                this._selectedMetricKeys = savedKeys;
            }
        }
        catch (System.Exception)
        {
            // Any read or parse failure resets the selection to DefaultMetricKeys.
            this._selectedMetricKeys = System.Linq.Enumerable.ToHashSet(MarketplaceComparisonViewModel.DefaultMetricKeys, System.StringComparer.Ordinal);
        }
    }

    private System.Nullable<SelmeBex.Domain.Marketplaces.MarketplaceKind> SelectedMarketplace()
    {
        // Any index other than 1 or 2 returns null, which InitializeDashboardFilters treats as no
        // marketplace restriction.
        return this.MarketplaceFilterIndex switch
        {
            1 => SelmeBex.Domain.Marketplaces.MarketplaceKind.Wildberries,
            2 => SelmeBex.Domain.Marketplaces.MarketplaceKind.Ozon,
            _ => default(System.Nullable<SelmeBex.Domain.Marketplaces.MarketplaceKind>),
        };
    }
}
