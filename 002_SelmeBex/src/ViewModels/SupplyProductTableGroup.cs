/*
 * Groups supply rows into one table line per product and exposes totals across those rows for
 * display, such as sales, orders, stock, cost and supply quantity. Create buckets rows by
 * GroupKeyOf, and each group subscribes to its rows' PropertyChanged events. Row changes are
 * mapped in Row_PropertyChanged to the group properties that depend on them. Setting the group's
 * selection or total quantity writes back into every row. Two guard flags stop those write-backs
 * from echoing as a notification per row. Dispose removes the row subscriptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using SelmeBex.Domain.SupplyExcel;

namespace SelmeBex.ViewModels;

public sealed class SupplyProductTableGroup : INotifyPropertyChanged, IDisposable
{
    private bool _isExpanded;
    /// <summary>
    /// True while IsSelected is pushing a state into the rows, so the rows' own IsSelected events
    /// do not each re-raise the group's IsSelected.
    /// </summary>
    private bool _changingSelection;
    /// <summary>
    /// True while QuantityToSupplyTotal is spreading a total across rows; it blocks re-entrant sets
    /// and per-row total notifications.
    /// </summary>
    private bool _changingQuantity;

    private SupplyProductTableGroup(
        string groupKey,
        IReadOnlyList<SupplyProductRow> rows,
        bool isExpanded)
    {
        GroupKey = groupKey;
        Rows = rows;
        _isExpanded = isExpanded;
        // The group listens to every row it holds, so the rows keep a reference to it until
        // Dispose unsubscribes.
        foreach (var row in Rows)
        {
            row.PropertyChanged += Row_PropertyChanged;
        }
    }

    public string GroupKey { get; }
    public IReadOnlyList<SupplyProductRow> Rows { get; }
    /// <summary>
    /// Assumes at least one row. Groups built by Create are never empty, because each comes from a
    /// GroupBy bucket.
    /// </summary>
    private SupplyProductRow Product => Rows[0];
    public string DisplayName => Product.DisplayName;
    public string ProductIdText => Product.ProductIdText;
    public string VendorCode => Product.VendorCode;
    public string PhotoUrl => Product.PhotoUrl;
    public string MarketplaceName => Product.MarketplaceName;

    public string ArticleText =>
        string.IsNullOrWhiteSpace(VendorCode)
            ? ProductIdText
            : $"{ProductIdText} · {VendorCode}";

    /// <summary>
    /// A group with more than one row is shown as a product with sizes; a single-row group shows
    /// its article instead.
    /// </summary>
    public bool HasSizes => Rows.Count > 1;
    public bool ShowsArticle => !HasSizes;
    public string SizesText => $"{Rows.Count} {SizeWord(Rows.Count)}";
    public string SizesGlyph => IsExpanded ? "\uE70D" : "\uE76C";
    /// <summary>
    /// Picks a plural word form from the last two digits of the count. For example, 12 falls in
    /// 11–14 and gets the third form, 21 ends in 1 and gets the first form, and 23 ends in 3 and
    /// gets the second.
    /// </summary>
    private static string SizeWord(int count)
    {
        var suffix = count % 100;
        if (suffix is >= 11 and <= 14) return "размеров";
        return (count % 10) switch
        {
            1 => "размер",
            2 or 3 or 4 => "размера",
            _ => "размеров"
        };
    }

    public string SalesCountText =>
        Rows.Sum(row => row.DisplaySalesCount).ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Rows without an order count are left out of the sum. If no row has one, a dash is shown
    /// instead of 0.
    /// </summary>
    public string OrdersCountText =>
        Rows.All(row => !row.HasOrderCount)
            ? "—"
            : Rows.Where(row => row.HasOrderCount).Sum(row => row.OrdersCount)
                .ToString("N0", CultureInfo.CurrentCulture);

    public string OrdersPerDayText =>
        Rows.Sum(row => row.OrdersPerAvailableDay).ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>
    /// Uses three rate sources in turn: the pooled finance counter when its denominator is
    /// positive, then total sales over total orders, then the average of the rows' measured rates.
    /// </summary>
    public string BuyoutRateText
    {
        get
        {
            if (!Rows.Any(row => row.HasMeasuredBuyoutRate))
            {
                return "—";
            }

            var aggregate = BuyoutCounter;
            if (aggregate.Denominator > 0)
            {
                return aggregate.Rate.ToString("P1", CultureInfo.CurrentCulture);
            }

            var orders = Rows.Sum(row => row.OrdersCount);
            // Sales divided by orders can exceed 1 when sales outrun orders in the period, so the
            // result is clamped to 0–100%.
            var rate = orders > 0
                ? (decimal)Rows.Sum(row => row.SalesCount) / orders
                : Rows.Where(row => row.HasMeasuredBuyoutRate)
                    .Average(row => row.BuyoutRate);
            return Math.Clamp(rate, 0m, 1m)
                .ToString("P1", CultureInfo.CurrentCulture);
        }
    }

    public string BuyoutHintText =>
        BuyoutCounter.Denominator > 0
            ? "Продажи без возвратов ÷ (продано + невыкупы) по всем размерам товара"
            : Rows.Any(row => row.HasMeasuredBuyoutRate)
                ? "Выкупы к заказам по всем размерам товара за период анализа"
                : "Выкуп не измерен: за период не было заказов";

    /// <summary>
    /// Sums sold, returned and cancelled units of every row into one counter, starting from the
    /// struct's default value.
    /// </summary>
    private SupplyFinanceBuyoutCounter BuyoutCounter =>
        Rows.Aggregate(
            default(SupplyFinanceBuyoutCounter),
            (total, row) => total.Add(
                row.FinanceBuyout.SoldUnits,
                row.FinanceBuyout.ReturnedUnits,
                row.FinanceBuyout.CancellationUnits));

    public string StockQuantityText =>
        Rows.Sum(row => row.StockQuantity).ToString("N0", CultureInfo.CurrentCulture);

    public string DaysOfStockText
    {
        get
        {
            // Days of cover for the whole group is total cover units over total daily sales, not
            // an average of each row's days.
            var salesPerDay = Rows.Sum(row => row.DailySales);
            var cover = Rows.Sum(row => row.StockCoverUnits);
            if (salesPerDay <= 0)
            {
                // With no sales pace, stock that is on hand never runs out and shows as infinite;
                // with no stock either, a dash is shown.
                return Rows.Sum(row => row.StockQuantity) > 0 ? "∞" : "—";
            }

            return SupplyProductRow.FormatDaysOfStock(cover / salesPerDay);
        }
    }

    public string DaysOfStockToolTip =>
        SupplyProductRow.DaysOfStockHint(
            Rows.Sum(row => row.DailySales),
            Rows.Sum(row => row.StockQuantity),
            Rows.Sum(row => row.InWayFromClient),
            "На сколько дней хватит остатка при текущем темпе продаж");

    public decimal SupplyCostTotal => Rows.Sum(row => row.SupplyCost);

    /// <summary>
    /// The total is shown only when at least one row has a unit cost; otherwise a zero sum would
    /// look like a real cost.
    /// </summary>
    public string SupplyCostTotalText =>
        Rows.Any(row => row.UnitCost > 0)
            ? SupplyCostTotal.ToString("N2", CultureInfo.CurrentCulture) + " ₽"
            : "—";

    public string InWayToClientText =>
        Rows.Sum(row => row.InWayToClient).ToString("N0", CultureInfo.CurrentCulture);

    public string InWayFromClientText =>
        Rows.Sum(row => row.InWayFromClient).ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// The sum of suggested quantities includes every row, but it appears only if at least one row
    /// shows a recommendation.
    /// </summary>
    public string RecommendationTotalText =>
        Rows.Any(row => row.IsRecommendationShown)
            ? Rows.Sum(row => row.SuggestedQuantity)
                .ToString("N0", CultureInfo.CurrentCulture)
            : "—";

    public string QuantityToSupplyTotalText =>
        Rows.Sum(row => row.QuantityToSupply)
            .ToString("N0", CultureInfo.CurrentCulture) + " шт.";

    public double QuantityToSupplyTotal
    {
        get => Rows.Sum(row => row.QuantityToSupply);
        set
        {
            // Ignores sets made while a spread is already in progress.
            if (_changingQuantity)
            {
                return;
            }

            // Rounds the requested total to a non-negative integer; NaN or infinity counts as 0.
            var target = double.IsFinite(value)
                ? Math.Max(0, Convert.ToInt32(Math.Round(value)))
                : 0;
            var current = Convert.ToInt32(Math.Round(QuantityToSupplyTotal));
            if (target == current)
            {
                // A non-finite input that rounds to the current total is still re-announced, so
                // the bound editor reads back the real number.
                if (!double.IsFinite(value))
                {
                    OnPropertyChanged(nameof(QuantityToSupplyTotal));
                }

                return;
            }

            _changingQuantity = true;
            try
            {
                // Spreads the new total in proportion to each row's suggested quantity, with
                // negative suggestions counted as 0. For example, 10 over weights 3, 1, 0 gives 8
                // (7.5 rounds to even), then 2 (2.5 rounds to even), and the last row gets the
                // remaining 0.
                var weights = Rows
                    .Select(row => Math.Max(0, row.SuggestedQuantity))
                    .ToArray();
                var totalWeight = weights.Sum();
                var assigned = 0;
                for (var index = 0; index < Rows.Count; index++)
                {
                    int quantity;
                    // The last row takes whatever is left, so the rows always add up exactly to
                    // the target despite rounding.
                    if (index == Rows.Count - 1)
                    {
                        quantity = target - assigned;
                    }
                    else if (totalWeight > 0)
                    {
                        quantity = Convert.ToInt32(Math.Round(
                            (double)target * weights[index] / totalWeight));
                    }
                    else
                    {
                        // With no weights, the total is split evenly and the remainder goes to the
                        // first rows. For example, 7 over 3 rows gives 3, 2, and the last row
                        // takes 2.
                        quantity = target / Rows.Count
                            + (index < target % Rows.Count ? 1 : 0);
                    }

                    // Clamping keeps a rounded share from exceeding what is still unassigned, so
                    // no row goes negative.
                    quantity = Math.Clamp(quantity, 0, target - assigned);
                    assigned += quantity;
                    Rows[index].QuantityToSupply = quantity;
                }
            }
            finally
            {
                _changingQuantity = false;
            }

            // Rows that receive a quantity are also ticked, but rows set to 0 keep their current
            // selection.
            foreach (var row in Rows.Where(row => row.QuantityToSupply > 0))
            {
                row.IsSelected = true;
            }

            OnPropertyChanged(nameof(QuantityToSupplyTotal));
            OnPropertyChanged(nameof(QuantityToSupplyTotalText));
        }
    }

    /// <summary>
    /// Reports true when all rows are selected, false when none are, and null for a mix, which
    /// suits a three-state checkbox.
    /// </summary>
    public bool? IsSelected
    {
        get
        {
            var selected = Rows.Count(row => row.IsSelected);
            return selected == 0 ? false : selected == Rows.Count ? true : null;
        }
        set
        {
            // Null (the mixed state) cannot be assigned; it is ignored, as is a set made during a
            // selection already in progress.
            if (value is not { } state || _changingSelection)
            {
                return;
            }

            _changingSelection = true;
            try
            {
                foreach (var row in Rows)
                {
                    row.IsSelected = state;
                }
            }
            finally
            {
                _changingSelection = false;
            }

            OnPropertyChanged(nameof(IsSelected));
        }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value)
            {
                return;
            }

            _isExpanded = value;
            OnPropertyChanged();
            // Both glyph properties depend on IsExpanded, so they are re-raised with it.
            OnPropertyChanged(nameof(ExpansionGlyph));
            OnPropertyChanged(nameof(SizesGlyph));
        }
    }

    public string ExpansionGlyph => IsExpanded ? "\uE70E" : "\uE70D";

    public static IReadOnlyList<SupplyProductTableGroup> Create(
        IEnumerable<SupplyProductRow> rows,
        IReadOnlySet<string>? expandedGroupKeys = null)
    {
        // Keys are compared case-insensitively, so rows differing only in case share a group. The
        // group takes the key of the first such row, and that key is the one checked against the
        // expanded set.
        return rows
            .GroupBy(GroupKeyOf, StringComparer.OrdinalIgnoreCase)
            .Select(group => new SupplyProductTableGroup(
                group.Key,
                group.ToArray(),
                expandedGroupKeys?.Contains(group.Key) == true))
            .ToArray();
    }

    /// <summary>
    /// A row with a model key is grouped by marketplace and model. Otherwise the identity falls
    /// back in order to marketplace product id, positive NmId, vendor code, then barcode. A control
    /// character joins the parts.
    /// </summary>
    public static string GroupKeyOf(SupplyProductRow row)
    {
        if (!string.IsNullOrWhiteSpace(row.ModelKey))
        {
            return row.MarketplaceName.Trim() + "\u001Fmodel:" + row.ModelKey.Trim();
        }

        var identity = !string.IsNullOrWhiteSpace(row.MarketplaceProductId)
            ? row.MarketplaceProductId.Trim()
            : row.NmId > 0
                ? row.NmId.ToString(CultureInfo.InvariantCulture)
                : !string.IsNullOrWhiteSpace(row.VendorCode)
                    ? row.VendorCode.Trim()
                    : row.Barcode.Trim();

        return row.MarketplaceName.Trim() + "\u001F" + identity;
    }

    private void Row_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SupplyProductRow.IsSelected))
        {
            if (!_changingSelection)
            {
                OnPropertyChanged(nameof(IsSelected));
            }

            return;
        }

        if (e.PropertyName == nameof(SupplyProductRow.QuantityToSupply))
        {
            OnPropertyChanged(nameof(QuantityToSupplyTotalText));
            OnPropertyChanged(nameof(SupplyCostTotalText));
            // During a spread the setter raises the total once at the end, so the per-row events
            // are not repeated.
            if (!_changingQuantity)
            {
                OnPropertyChanged(nameof(QuantityToSupplyTotal));
            }

            return;
        }

        if (e.PropertyName == nameof(SupplyProductRow.SuggestedQuantity))
        {
            OnPropertyChanged(nameof(RecommendationTotalText));
            return;
        }

        if (e.PropertyName is nameof(SupplyProductRow.OrdersPerDayText))
        {
            OnPropertyChanged(nameof(OrdersPerDayText));
            return;
        }

        if (e.PropertyName is nameof(SupplyProductRow.BuyoutRateText))
        {
            OnPropertyChanged(nameof(BuyoutRateText));
            return;
        }

        if (e.PropertyName is nameof(SupplyProductRow.DaysOfStockText))
        {
            OnPropertyChanged(nameof(DaysOfStockText));
            OnPropertyChanged(nameof(DaysOfStockToolTip));
            return;
        }

        if (e.PropertyName is nameof(SupplyProductRow.SupplyCostText))
        {
            OnPropertyChanged(nameof(SupplyCostTotalText));
        }
    }

    /// <summary>
    /// Detaches from every row so the rows no longer refer to this group or raise its
    /// notifications.
    /// </summary>
    public void Dispose()
    {
        foreach (var row in Rows)
        {
            row.PropertyChanged -= Row_PropertyChanged;
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new(propertyName));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
