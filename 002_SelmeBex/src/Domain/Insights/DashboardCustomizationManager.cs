/*
 * Keeps saved dashboard customization consistent: a set of named views, one default view and an
 * active view, each with section, metric, filter and column layouts. Normalize is the entry point,
 * and Upsert, Delete and SetDefault each normalize their input before changing it, so callers
 * always get back a state with deduplicated views and exactly one default. NormalizeView rebuilds
 * every per-view list against the static key arrays. It drops unknown entries, fills in missing
 * ones with defaults and renumbers Order from zero. It also detects several stored legacy layouts
 * and switches them to the current default visibility.
 */
namespace SelmeBex.Domain.Insights;

public static class DashboardCustomizationManager
{
    /// <summary>
    /// Array order is the default section order; a section missing from a saved view gets its index
    /// here as its Order.
    /// </summary>
    public static readonly string[] SectionKeys = ["kpis", "chart", "structure", "stores"];
    /// <summary>
    /// Order matters: IsLegacyFullMetricLayout compares a view's metric keys to this exact
    /// sequence, and missing metrics are appended in this order.
    /// </summary>
    public static readonly string[] BuiltInMetricKeys =
    [
        "profit", "profit_without_operating", "margin", "revenue", "orders", "realization", "buyouts", "returns",
        "average_sale_price", "price_before_spp", "marketplace_discount", "buyout_rate", "cost", "operating_expenses",
        "wb_deductions", "commission", "nominal_commission", "wb_reward", "acquiring", "logistics", "storage",
        "acceptance", "advertising", "advertising_orders", "other_deductions", "penalties", "reward_corrections",
        "compensation_damage", "compensation_points", "loyalty_program", "wb_promotion", "jam", "review_writeoff",
        "transit", "supply_change", "utilization", "other_wb_deductions", "payment_schedule", "payout", "tax_base", "vat",
        "usn", "taxes", "roi", "stock", "own_stock", "capitalization_cost", "capitalization_retail",
        "own_capitalization", "average_capitalization", "turnover_sales", "turnover_orders", "average_logistics",
        "average_profit", "cancellations", "buyer_cashback", "accrued_cashback", "average_unit_cost",
        "delivery_logistics", "return_logistics", "defect_compensation", "defect_units", "damage_compensation",
        "damage_units", "ozon_price_after_discount", "total_stock", "operational_sales"
    ];
    /// <summary>
    /// Display order of the featured layout; every key here is also a built-in metric, so
    /// ApplyFeaturedMetricLayout always finds all of them in a normalized list.
    /// </summary>
    public static readonly string[] FeaturedMetricKeys =
    [
        "own_stock", "stock", "total_stock", "revenue", "profit", "roi", "buyout_rate", "cost", "returns",
        "cancellations", "wb_deductions", "payout", "taxes", "operating_expenses", "logistics", "storage"
    ];
    /// <summary>
    /// Literal keys first, then every workbook table column key via the spread; the array order
    /// gives new columns their default Order, and it is also the allowed set for TableSortKey.
    /// </summary>
    public static readonly string[] TableColumnKeys =
    [
        "article", "comments", "photo", "store", "brand", "category", "marketplace_article", "average_cost",
        "operating_expenses", "other_deductions", "price_before_spp", "price_before_spp_delta", "average_sale_price",
        "realization", "turnover_sales", "turnover_orders", "sales", "payout", "returns", "cost", "penalties",
        "orders_units", "orders_delta", "orders_amount", "fact_commission", "nominal_commission", "acquiring",
        "wb_reward", "compensation", "marketplace_discount", "average_logistics", "capitalization_cost",
        "average_capitalization", "capitalization_retail", "own_capitalization", "logistics", "storage",
        "refusals_returns", "total_sales", "buyout_rate", "average_profit", "taxes", "tax_base", "profit",
        "profit_delta", "profit_without_operating", "roi", "revenue_share", "margin", "margin_without_operating",
        "advertising", "drr_sales", "advertising_bonus", "drr_bonus", "advertising_total", "drr_total", "drr_orders",
        "acceptance", "abc_profit", "abc_revenue", "stock", "own_stock", "stock_to_client", "stock_from_client",
        "marketplace", "product", "sku", "orders", "buyouts", "revenue",
        .. ProductAnalyticsWorkbookColumns.TableColumns.Select(column => column.Key)
    ];
    /// <summary>
    /// Allowed summary columns; a missing one is added visible at its index here.
    /// </summary>
    public static readonly string[] SummaryColumnKeys =
    [
        "period", "price_before_spp", "average_sale_price", "realization", "total_sales", "payout", "returns",
        "operating_expenses", "other_deductions", "cost", "penalties", "orders_units", "orders_amount",
        "fact_commission", "own_stock", "own_capitalization", "average_capitalization", "compensation",
        "average_logistics", "logistics", "storage",
        "refusals_returns", "sales", "buyout_rate", "average_profit", "taxes", "tax_base", "profit",
        "profit_without_operating", "roi", "margin", "advertising", "drr_sales", "drr_orders", "advertising_bonus",
        "drr_bonus", "advertising_total", "drr_total", "acceptance", "wb_reward"
    ];

    /// <summary>
    /// Used only to recognise the old full table layout, in which all of these were hidden.
    /// </summary>
    private static readonly HashSet<string> LegacyTableColumnKeys = new(StringComparer.Ordinal)
    {
        "marketplace", "product", "sku", "orders", "buyouts", "revenue", "group"
    };

    /// <summary>
    /// Workbook table columns that are both visible by default and selectable; these are the only
    /// product columns shown after a layout reset.
    /// </summary>
    public static readonly string[] CoreProductAnalyticsColumnKeys = ProductAnalyticsWorkbookColumns.TableColumns
        .Where(column => column.IsVisibleByDefault && ProductAnalyticsWorkbookColumns.SelectableKeys.Contains(column.Key))
        .Select(column => column.Key)
        .ToArray();

    /// <summary>
    /// Static initializers run in textual order, so this set must stay declared below the array it
    /// copies or it would be built from null.
    /// </summary>
    private static readonly HashSet<string> CoreProductAnalyticsColumnKeySet = CoreProductAnalyticsColumnKeys.ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Default-visible workbook columns minus the supplier-article and store columns, as an old
    /// layout would have stored them.
    /// </summary>
    private static readonly HashSet<string> LegacyCoreProductAnalyticsColumnKeys = ProductAnalyticsWorkbookColumns.All
        .Where(column => column.IsVisibleByDefault &&
                         column.Key != "excel_product_supplier_article" &&
                         column.Key != "excel_product_store")
        .Select(column => column.Key)
        .ToHashSet(StringComparer.Ordinal);

    public static readonly string[] WidgetFilterKeys = ["chart"];

    /// <summary>
    /// A null state, or one with no usable views, yields a single fresh default view that is also
    /// active.
    /// </summary>
    public static DashboardCustomizationState Normalize(DashboardCustomizationState? state)
    {
        // Views with an empty Id are dropped, and when an Id repeats the last occurrence wins.
        var views = state?.Views
            .Where(view => view.Id != Guid.Empty)
            .GroupBy(view => view.Id)
            .Select(group => group.Last())
            .ToArray() ?? [];

        if (views.Length == 0)
        {
            var defaultView = NormalizeView(new DashboardViewDefinition { IsDefault = true });
            return new DashboardCustomizationState { ActiveViewId = defaultView.Id, Views = [defaultView] };
        }

        views = views.Select(NormalizeView).ToArray();
        // Zero or several defaults: the first view already marked default is kept as the only one,
        // otherwise the first view becomes default.
        if (views.Count(view => view.IsDefault) != 1)
        {
            var defaultId = views.FirstOrDefault(view => view.IsDefault)?.Id ?? views[0].Id;
            views = views.Select(view => view with { IsDefault = view.Id == defaultId }).ToArray();
        }

        // An active Id that no longer matches a view falls back to the default view.
        var requested = state?.ActiveViewId;
        var active = requested is not null && views.Any(view => view.Id == requested.Value)
            ? requested.Value
            : views.First(view => view.IsDefault).Id;

        return new DashboardCustomizationState { ActiveViewId = active, Views = views };
    }

    /// <summary>
    /// Replaces the view with the same Id or appends it, and makes it active unless makeActive is
    /// false; a candidate with an empty Id is removed again by the final Normalize.
    /// </summary>
    public static DashboardCustomizationState Upsert(DashboardCustomizationState state, DashboardViewDefinition view, bool makeActive = true)
    {
        var normalized = Normalize(state);
        var candidate = NormalizeView(view);
        var views = normalized.Views.ToList();
        var index = views.FindIndex(item => item.Id == candidate.Id);
        if (index >= 0)
            views[index] = candidate;
        else
            views.Add(candidate);

        // A candidate marked default takes the flag from every other view before the final
        // Normalize, which would otherwise keep the first default it meets.
        if (candidate.IsDefault)
            views = views.Select(item => item with { IsDefault = item.Id == candidate.Id }).ToList();

        return Normalize(new DashboardCustomizationState
        {
            ActiveViewId = makeActive ? candidate.Id : normalized.ActiveViewId,
            Views = views
        });
    }

    /// <summary>
    /// Deleting the active view clears ActiveViewId so Normalize falls back to the default;
    /// deleting the default lets Normalize promote the first remaining view, and deleting the last
    /// view yields a fresh default.
    /// </summary>
    public static DashboardCustomizationState Delete(DashboardCustomizationState state, Guid viewId)
    {
        var normalized = Normalize(state);
        var views = normalized.Views.Where(view => view.Id != viewId).ToArray();
        return Normalize(new DashboardCustomizationState
        {
            ActiveViewId = normalized.ActiveViewId == viewId ? null : normalized.ActiveViewId,
            Views = views
        });
    }

    /// <summary>
    /// An unknown Id returns the normalized state unchanged; the active view is never changed here.
    /// </summary>
    public static DashboardCustomizationState SetDefault(DashboardCustomizationState state, Guid viewId)
    {
        var normalized = Normalize(state);
        if (normalized.Views.All(view => view.Id != viewId)) return normalized;
        return normalized with
        {
            Views = normalized.Views.Select(view => view with { IsDefault = view.Id == viewId }).ToArray()
        };
    }

    /// <summary>
    /// Metric and column migrations test the incoming lists, not the normalized ones. Normalization
    /// always adds total_stock and fills empty lists, so each migration fires once and later calls,
    /// such as the second Normalize in Upsert, leave the result alone.
    /// </summary>
    private static DashboardViewDefinition NormalizeView(DashboardViewDefinition view)
    {
        var sections = NormalizeSections(view.Sections);
        var metrics = NormalizeMetrics(view.Metrics);
        // An empty metric list, or a default view still showing every built-in metric in built-in
        // order, switches to the featured set.
        if (view.Metrics.Count == 0 || (view.IsDefault && IsLegacyFullMetricLayout(metrics)))
        {
            metrics = ApplyFeaturedMetricLayout(metrics);
        }
        else if (view.Metrics.All(metric => metric.Key != "total_stock"))
        {
            // A saved layout that predates total_stock gets all three stock metrics forced
            // visible, while other metrics keep their visibility.
            metrics = ShowLegacyStockMetrics(metrics);
        }
        var widgetFilters = NormalizeWidgetFilters(view.WidgetFilters);
        // Captured before NormalizeTableColumns, because afterwards the list is never empty and
        // the legacy checks would see the rebuilt layout.
        var hadDefaultProductColumns = view.TableColumns.Count == 0 ||
                                       (view.IsDefault && IsLegacyFullTableColumnLayout(view.TableColumns)) ||
                                       (view.IsDefault && IsLegacyStandaloneSupplierArticleLayout(view.TableColumns));
        var tableColumns = NormalizeTableColumns(view.TableColumns);
        if (hadDefaultProductColumns)
            tableColumns = ApplyCoreProductAnalyticsColumnLayout(tableColumns);
        var summaryColumns = NormalizeSummaryColumns(view.SummaryColumns);
        // Out-of-range scalars are clamped or replaced: TopCount accepts only 5, 10 or 20, and
        // each key choice falls back to a fixed value when it is not in its list.
        return view with
        {
            Name = string.IsNullOrWhiteSpace(view.Name) ? "Без названия" : view.Name.Trim(),
            MarketplaceFilterIndex = Math.Clamp(view.MarketplaceFilterIndex, 0, 2),
            PeriodDays = Math.Clamp(view.PeriodDays, 1, 366),
            Sections = sections,
            Metrics = metrics,
            WidgetFilters = widgetFilters,
            TableColumns = tableColumns,
            SummaryColumns = summaryColumns,
            SummaryGroupingIndex = Math.Clamp(view.SummaryGroupingIndex, 0, 1),
            TableSortKey = NormalizeChoice(view.TableSortKey, TableColumnKeys, "profit"),
            TopCount = view.TopCount is 5 or 10 or 20 ? view.TopCount : 5,
            TopMetricKey = NormalizeChoice(view.TopMetricKey, ["profit", "revenue", "roi", "margin", "orders"], "profit"),
            ChartMetricKey = NormalizeChoice(view.ChartMetricKey, ["revenue", "profit", "orders", "advertising", "roi"], "revenue"),
            ChartDimensionKey = NormalizeChoice(view.ChartDimensionKey, ["marketplace", "store", "product"], "marketplace"),
            ChartAggregationKey = NormalizeChoice(view.ChartAggregationKey, ["day", "week", "month"], "week"),
            ChartTypeKey = NormalizeChoice(view.ChartTypeKey, ["bars", "lines", "stacked"], "bars")
        };
    }

    private static IReadOnlyList<DashboardSectionLayout> NormalizeSections(IReadOnlyList<DashboardSectionLayout> source)
    {
        // Unknown section keys are dropped and the last entry per key wins.
        var byKey = source.Where(item => SectionKeys.Contains(item.Key, StringComparer.Ordinal))
            .GroupBy(item => item.Key, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);
        // Sorting by stored Order is stable, so ties keep SectionKeys order. If kpis is missing it
        // gets Order 0, and a saved chart with Order 0 still follows it; renumbering then gives 0
        // to 3.
        return SectionKeys
            .Select((key, defaultOrder) => byKey.TryGetValue(key, out var section)
                ? section with { Key = key }
                : new DashboardSectionLayout { Key = key, Order = defaultOrder, Size = key == "kpis" ? DashboardWidgetSize.Wide : DashboardWidgetSize.Full })
            .OrderBy(item => item.Order)
            .Select((item, order) => item with { Order = order })
            .ToArray();
    }

    /// <summary>
    /// Custom keys outside the built-in list are kept; only blank keys are dropped.
    /// </summary>
    private static IReadOnlyList<DashboardMetricLayout> NormalizeMetrics(IReadOnlyList<DashboardMetricLayout> source)
    {
        // Stored orders are compacted, so orders 5 and 2 become 1 and 0.
        var result = source
            .Where(item => !string.IsNullOrWhiteSpace(item.Key))
            .GroupBy(item => item.Key, StringComparer.Ordinal)
            .Select(group => group.Last())
            .OrderBy(item => item.Order)
            .Select((item, order) => item with { Order = order })
            .ToList();
        // Each missing built-in metric is appended visible at the current count. With two saved
        // metrics, the first one added gets Order 2.
        foreach (var key in BuiltInMetricKeys.Where(key => result.All(item => item.Key != key)))
            result.Add(new DashboardMetricLayout { Key = key, Order = result.Count, IsVisible = true });
        return result;
    }

    private static bool IsLegacyFullMetricLayout(IReadOnlyList<DashboardMetricLayout> metrics)
    {
        // True only with no extra keys, every metric visible and keys in exact built-in order.
        return metrics.Count == BuiltInMetricKeys.Length &&
               metrics.All(metric => metric.IsVisible) &&
               metrics.Select(metric => metric.Key).SequenceEqual(BuiltInMetricKeys, StringComparer.Ordinal);
    }

    private static IReadOnlyList<DashboardMetricLayout> ApplyFeaturedMetricLayout(IReadOnlyList<DashboardMetricLayout> metrics)
    {
        var featured = FeaturedMetricKeys.ToHashSet(StringComparer.Ordinal);
        // Featured keys take indexes 0 to 15 in their own order, and the remaining keys follow
        // from 16 in their current order. For a built-in list, profit_without_operating becomes 16
        // and margin 17. Indexing assumes every key in metrics is distinct, which NormalizeMetrics
        // ensures.
        var order = FeaturedMetricKeys
            .Concat(metrics.Select(metric => metric.Key)).Distinct(StringComparer.Ordinal)
            .Select((key, index) => (key, index))
            .ToDictionary(item => item.key, item => item.index, StringComparer.Ordinal);
        // Only featured metrics stay visible; the rest are kept hidden in the new order.
        return metrics
            .Select(metric => metric with { IsVisible = featured.Contains(metric.Key), Order = order[metric.Key] })
            .OrderBy(metric => metric.Order)
            .ToArray();
    }

    private static IReadOnlyList<DashboardMetricLayout> ShowLegacyStockMetrics(IReadOnlyList<DashboardMetricLayout> metrics)
    {
        var stockKeys = new[] { "own_stock", "stock", "total_stock" };
        var stockKeySet = stockKeys.ToHashSet(StringComparer.Ordinal);
        return metrics
            .Select(metric => metric with { IsVisible = stockKeySet.Contains(metric.Key) || metric.IsVisible })
            .ToArray();
    }

    /// <summary>
    /// The result always has exactly one filter per WidgetFilterKeys entry; a missing one gets a
    /// default filter.
    /// </summary>
    private static IReadOnlyList<DashboardWidgetFilter> NormalizeWidgetFilters(IReadOnlyList<DashboardWidgetFilter> source)
    {
        var byKey = source
            .Where(item => WidgetFilterKeys.Contains(item.SectionKey, StringComparer.Ordinal))
            .GroupBy(item => item.SectionKey, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);
        // Null store and search text become empty strings, and the marketplace index is clamped to
        // 0..2 as on the view itself.
        return WidgetFilterKeys
            .Select(key => byKey.TryGetValue(key, out var filter)
                ? filter with
                {
                    SectionKey = key,
                    MarketplaceFilterIndex = Math.Clamp(filter.MarketplaceFilterIndex, 0, 2),
                    StoreId = filter.StoreId?.Trim() ?? "",
                    ProductSearch = filter.ProductSearch?.Trim() ?? ""
                }
                : new DashboardWidgetFilter { SectionKey = key })
            .ToArray();
    }

    private static IReadOnlyList<DashboardTableColumnLayout> NormalizeTableColumns(IReadOnlyList<DashboardTableColumnLayout> source)
    {
        // Keys outside TableColumnKeys are dropped and the last entry per key wins.
        var byKey = source
            .Where(item => TableColumnKeys.Contains(item.Key, StringComparer.Ordinal))
            .GroupBy(item => item.Key, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);

        // A visible external-total column moves its visibility to the external-expenses column. An
        // existing expenses column is made visible and keeps its Order only if it was already
        // visible, otherwise it takes the total's Order. A missing one becomes a copy of the total
        // column under the new key.
        if (byKey.TryGetValue("excel_product_external_total", out var sourceTotalColumn) && sourceTotalColumn.IsVisible)
        {
            if (byKey.TryGetValue("excel_product_external_expenses", out var renamedExternalColumn))
            {
                byKey["excel_product_external_expenses"] = renamedExternalColumn with
                {
                    IsVisible = true,
                    Order = renamedExternalColumn.IsVisible ? renamedExternalColumn.Order : sourceTotalColumn.Order
                };
            }
            else
            {
                byKey["excel_product_external_expenses"] = sourceTotalColumn with
                {
                    Key = "excel_product_external_expenses"
                };
            }
        }

        // The total column is always hidden afterwards, even when it was not visible before.
        if (byKey.TryGetValue("excel_product_external_total", out sourceTotalColumn))
            byKey["excel_product_external_total"] = sourceTotalColumn with { IsVisible = false };

        return TableColumnKeys
            .Select((key, order) =>
            {
                // Saved columns keep their Order but get width clamped per key. The two article
                // columns are forced hidden, and a null IsFrozen takes the workbook default.
                if (byKey.TryGetValue(key, out var column))
                {
                    return column with
                    {
                        Key = key,
                        Width = ProductAnalyticsWorkbookColumns.ClampWidth(key, column.Width),
                        IsVisible = key is "excel_product_supplier_article" or "excel_product_wb_article" ? false : column.IsVisible,
                        IsFrozen = column.IsFrozen ?? ProductAnalyticsWorkbookColumns.IsFrozenByDefault(key)
                    };
                }

                // Missing columns take their TableColumnKeys index as Order and are visible only
                // if core. Width comes from the workbook column definition, otherwise from the
                // fallback table, where any other key gets 110.
                return new DashboardTableColumnLayout
                {
                    Key = key,
                    Order = order,
                    IsVisible = CoreProductAnalyticsColumnKeySet.Contains(key),
                    Width = ProductAnalyticsWorkbookColumns.Find(key)?.DefaultWidth ?? key switch
                    {
                        "comments" => 240,
                        "photo" => 80,
                        "brand" or "category" or "article" => 150,
                        "marketplace_article" => 150,
                        "product" => 260,
                        "store" => 150,
                        "marketplace" => 115,
                        "sku" => 130,
                        _ => 110
                    },
                    IsFrozen = ProductAnalyticsWorkbookColumns.IsFrozenByDefault(key)
                };
            })
            .OrderBy(item => item.Order)
            .Select((item, order) => item with { Order = order })
            .ToArray();
    }

    /// <summary>
    /// Recognises the old full finance layout by four checks. Ignoring app and gmroi columns, the
    /// stored count must equal the number of literal keys. No workbook key may appear. Every
    /// non-legacy finance column must be visible and every legacy column hidden.
    /// </summary>
    private static bool IsLegacyFullTableColumnLayout(IReadOnlyList<DashboardTableColumnLayout> columns)
    {
        if (columns.Count(column => column.Key is not "gmroi" and not "annual_gmroi" &&
                !ProductAnalyticsWorkbookColumns.AppColumns.Any(appColumn => appColumn.Key == column.Key)) !=
            TableColumnKeys.Count(key => !ProductAnalyticsWorkbookColumns.TableColumns.Any(column => column.Key == key)))
            return false;
        if (!columns.All(column => !ProductAnalyticsWorkbookColumns.Keys.Contains(column.Key))) return false;

        var allFinanceColumnsVisible = columns
            .Where(column => !ProductAnalyticsWorkbookColumns.AppColumns.Any(appColumn => appColumn.Key == column.Key))
            .Where(column => column.Key is not "gmroi" and not "annual_gmroi")
            .Where(column => !LegacyTableColumnKeys.Contains(column.Key))
            .All(column => column.IsVisible);
        if (!allFinanceColumnsVisible) return false;

        return columns
            .Where(column => LegacyTableColumnKeys.Contains(column.Key))
            .All(column => !column.IsVisible);
    }

    /// <summary>
    /// Matches a stored layout whose visible workbook columns are exactly the old core set, with or
    /// without the supplier-article column; hidden workbook columns and non-workbook columns do not
    /// affect the result.
    /// </summary>
    private static bool IsLegacyStandaloneSupplierArticleLayout(IReadOnlyList<DashboardTableColumnLayout> columns)
    {
        var visibleProductKeys = columns
            .Where(column => column.IsVisible)
            .Where(column => ProductAnalyticsWorkbookColumns.Keys.Contains(column.Key))
            .Select(column => column.Key)
            .ToHashSet(StringComparer.Ordinal);
        return visibleProductKeys.SetEquals(LegacyCoreProductAnalyticsColumnKeys) ||
               visibleProductKeys.SetEquals(LegacyCoreProductAnalyticsColumnKeys
                   .Append("excel_product_supplier_article")
                   .ToHashSet(StringComparer.Ordinal));
    }

    /// <summary>
    /// Overrides visibility only, so core columns show and every other column hides, while order,
    /// width and frozen state stay as normalized.
    /// </summary>
    private static IReadOnlyList<DashboardTableColumnLayout> ApplyCoreProductAnalyticsColumnLayout(
        IReadOnlyList<DashboardTableColumnLayout> columns)
    {
        return columns
            .Select(column => column with { IsVisible = CoreProductAnalyticsColumnKeySet.Contains(column.Key) })
            .ToArray();
    }

    /// <summary>
    /// Same rebuild as table columns but simpler: width clamped to 90..320, and a new column is
    /// visible at width 250 for period or 150 otherwise.
    /// </summary>
    private static IReadOnlyList<DashboardTableColumnLayout> NormalizeSummaryColumns(IReadOnlyList<DashboardTableColumnLayout> source)
    {
        var byKey = source.Where(item => SummaryColumnKeys.Contains(item.Key, StringComparer.Ordinal))
            .GroupBy(item => item.Key, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);
        return SummaryColumnKeys
            .Select((key, order) => byKey.TryGetValue(key, out var column)
                ? column with { Key = key, Width = Math.Clamp(column.Width, 90, 320) }
                : new DashboardTableColumnLayout { Key = key, Order = order, IsVisible = true, Width = key == "period" ? 250 : 150 })
            .OrderBy(item => item.Order)
            .Select((item, order) => item with { Order = order })
            .ToArray();
    }

    /// <summary>
    /// Matching is ordinal, so a value differing only in case, or one not in the list, returns the
    /// fallback.
    /// </summary>
    private static string NormalizeChoice(string value, IReadOnlyCollection<string> allowed, string fallback)
        => allowed.Contains(value, StringComparer.Ordinal) ? value : fallback;
}
