/*
 * A data-bound row for one product size at one warehouse in a supply plan, notifying the UI
 * through INotifyPropertyChanged. Init-only properties hold the source figures. ApplySuggestion
 * derives the buyout rate, passes everything to SupplyQuantityCalculator and stores its forecast
 * and unconstrained quantity. ApplyPlanningConstraints then caps that quantity by the own-stock
 * limit and resets QuantityToSupply and the selection. ApplyOwnStockLimit reruns the same cap, and
 * ApplyEconomics derives stock-days and capital figures. For order-based rows ApplyEconomics reads
 * OrdersPerAvailableDay and BuyoutRate, so it needs ApplySuggestion to run first. The text
 * properties are computed on every read and refreshed by explicit change events.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SelmeBex.Domain.SupplyExcel;

namespace SelmeBex.ViewModels;

public sealed class SupplyProductRow : INotifyPropertyChanged
{
    private bool _isSelected;
    /// <summary>
    /// Set whenever IsSelected actually changes to false, including when ApplyPlanningConstraints
    /// deselects a zero suggestion. While set, a positive QuantityToSupply does not re-select the
    /// row.
    /// </summary>
    private bool _selectionClearedManually;
    private double _quantityToSupply;
    private int _suggestedQuantity;
    private int _analysisDays;
    private int _coverageDays;
    private int _leadTimeDays;
    private decimal _safetyStockPercent;
    private double _fallbackBuyoutPercent = 100;
    private int _unconstrainedSuggestedQuantity;
    /// <summary>
    /// Null means no own-stock cap; ApplyOwnStockLimit stores negative limits as 0.
    /// </summary>
    private int? _ownStockLimitQuantity;
    private string _ownStockLimitReason = "";

    /// <summary>
    /// When false, ApplyPlanningConstraints forces SuggestedQuantity to 0 and the recommendation
    /// texts show a dash. The setter raises no change event, so a following Apply call is what
    /// refreshes the UI.
    /// </summary>
    public bool IsRecommendationShown { get; set; } = true;

    public int NmId { get; init; }
    public string MarketplaceName { get; init; } = "Wildberries";
    public string MarketplaceProductId { get; init; } = "";
    public string ModelKey { get; init; } = "";
    public long WarehouseId { get; init; }
    public string WarehouseName { get; init; } = "";
    public string RegionName { get; init; } = "";
    public string VendorCode { get; init; } = "";
    public string Title { get; init; } = "";
    public string Brand { get; init; } = "";
    public string Category { get; init; } = "";
    public string TechSize { get; init; } = "";
    public string WbSize { get; init; } = "";
    public string Barcode { get; init; } = "";
    public string Color { get; init; } = "";
    public string Tnved { get; init; } = "";
    public bool? NeedsMarking { get; init; }
    public string PhotoUrl { get; init; } = "";
    public int OrdersCount { get; init; }
    public SupplyDemandSource DemandSource { get; init; }
    public decimal RedeemedUnitsPerDay { get; init; }
    public int RedeemedUnits { get; init; }
    public int HistoryAvailableDays { get; init; }
    public bool IsReportDemand => DemandSource == SupplyDemandSource.RealizationReports;
    public int SalesCount { get; init; }
    public bool HasMeasuredBuyoutRate { get; init; }
    public decimal MeasuredBuyoutRate { get; init; }
    public SupplyBuyoutSource BuyoutSource { get; init; }
    public int BuyoutOrderCount { get; init; }
    public SupplyFinanceBuyoutCounter FinanceBuyout { get; init; }
    public int AvailableDays { get; init; }
    public int StockQuantity { get; init; }
    public int InWayFromClient { get; init; }
    public int InWayToClient { get; init; }
    public int IncomingSupply { get; init; }
    public decimal OrdersPerAvailableDay { get; private set; }
    public decimal ForecastDemand { get; private set; }
    /// <summary>
    /// Stays 1 until ApplySuggestion sets either the measured rate or the fallback rate.
    /// </summary>
    public decimal BuyoutRate { get; private set; } = 1m;
    public decimal UnitCost { get; private set; }
    public decimal RetailPrice { get; private set; }
    public decimal DailySales { get; private set; }
    public decimal? DaysOfStock { get; private set; }
    public int StockCoverUnits { get; private set; }
    public int InventoryUnits { get; private set; }
    public decimal CapitalizationAtCost { get; private set; }
    public decimal CapitalizationAtRetail { get; private set; }
    public decimal AnnualizedTurnover { get; private set; }
    /// <summary>
    /// True only when the cap is strictly below the unconstrained quantity: a limit of 5 against 8
    /// counts, a limit of 8 against 8 does not.
    /// </summary>
    public bool IsOwnStockLimited => _ownStockLimitQuantity is { } limit &&
                                     limit < _unconstrainedSuggestedQuantity;

    public string DisplayName =>
        string.IsNullOrWhiteSpace(Title) ? VendorCode : Title;

    /// <summary>
    /// Invariant culture keeps the fallback NmId as plain digits with no group separators; this
    /// value is also exported.
    /// </summary>
    public string ProductIdText =>
        string.IsNullOrWhiteSpace(MarketplaceProductId)
            ? NmId.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : MarketplaceProductId;

    public string WarehouseText =>
        string.IsNullOrWhiteSpace(WarehouseName) ? "Без склада" : WarehouseName;

    /// <summary>
    /// Report-demand rows are graded only by RedeemedUnits, and their top grade is medium. Order
    /// rows need both 20 orders and a measured buyout for the high grade, so 25 orders without a
    /// measured buyout grade as medium. This text is exported as RecommendationMode.
    /// </summary>
    public string ConfidenceText =>
        IsReportDemand
            ? RedeemedUnits >= 10 ? "Средняя" : "Мало данных"
            : OrdersCount >= 20 && HasMeasuredBuyoutRate
                ? "Высокая"
                : OrdersCount >= 10
                    ? "Средняя"
                    : "Мало данных";

    public string OrdersPerDayText =>
        OrdersPerAvailableDay.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// A dash is shown for the fallback rate even though BuyoutRate then holds that fallback value.
    /// </summary>
    public string BuyoutRateText =>
        HasMeasuredBuyoutRate
            ? BuyoutRate.ToString("P1", System.Globalization.CultureInfo.CurrentCulture)
            : "—";

    public string BuyoutHintText
    {
        get
        {
            // The Size and FinanceSize sources are matched before the report-demand case, so the
            // report wording only appears for other sources.
            var description = BuyoutSource switch
            {
                SupplyBuyoutSource.Size => IsOzon
                    ? $"Выкуп размера по отправлениям: {BuyoutOrderCount:N0} завершённых " +
                        "за 90 дней снимка"
                    : $"Выкуп размера: {BuyoutOrderCount:N0} заказов за период",
                SupplyBuyoutSource.FinanceSize =>
                    $"Выкуп размера по {ReportSourceText}: {BuyoutOrderCount:N0} шт. " +
                    "доставлено и невыкуплено за период",
                _ when IsReportDemand =>
                    "Выкуп не измерен. Спрос считается по чистым продажам без множителя выкупа.",
                _ => "Выкуп не измерен: за период у размера не было продаж и заказов. " +
                     $"В расчёте берём {BuyoutRate:P0} по умолчанию"
            };
            return description;
        }
    }

    private bool IsOzon => string.Equals(MarketplaceName, "Ozon",
        StringComparison.OrdinalIgnoreCase);

    private string ReportSourceText => IsOzon ? "финансовым отчётам" : "отчётам реализации";

    /// <summary>
    /// Three branches: report demand with zero buyout, report demand, or orders. The orders branch
    /// shows available/analysis days; before ApplySuggestion _analysisDays is 0, so it prints "/1".
    /// </summary>
    public string AvailabilityText =>
        IsReportDemand && BuyoutRate <= 0m
            ? "Заказы в день не оценены: выкуп равен нулю. " +
              $"Спрос по {ReportSourceText}, " +
              $"{HistoryAvailableDays:N0} дн. в наличии из накрытых отчётами"
            : IsReportDemand
                ? $"Оценка по {ReportSourceText}: выкупы ÷ выкуп {BuyoutRate:P0} · " +
                  $"{HistoryAvailableDays:N0} дн. в наличии из накрытых отчётами"
                : $"{AvailableDays:N0}/{Math.Max(1, _analysisDays):N0}";

    public string SalesCountText =>
        DisplaySalesCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Report-based rows carry no order count, except Ozon rows that have at least one order.
    /// </summary>
    public bool HasOrderCount => !IsReportDemand || (IsOzon && OrdersCount > 0);

    public string OrdersCountText =>
        HasOrderCount
            ? OrdersCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)
            : "—";

    public int DisplaySalesCount => IsReportDemand ? RedeemedUnits : SalesCount;

    /// <summary>
    /// Example: 12 units at a unit cost of 150.50 gives 1806.00.
    /// </summary>
    public decimal SupplyCost => Convert.ToDecimal(QuantityToSupply) * UnitCost;

    public string SupplyCostText =>
        UnitCost > 0 ? Money(SupplyCost) : "—";

    public string InWayToClientText =>
        InWayToClient.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
    public string InWayFromClientText =>
        InWayFromClient.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
    public string TechSizeText => SupplySizeText.Display(TechSize);

    public string SizeCaptionText
    {
        get
        {
            var values = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(Barcode))
                values.Add(Barcode.Trim());
            // The marketplace size is skipped when it is empty, "0", or equal to TechSize ignoring
            // case, so the caption does not repeat the size.
            if (!string.IsNullOrWhiteSpace(WbSize) && WbSize.Trim() != "0" &&
                !string.Equals(WbSize.Trim(), TechSize.Trim(), StringComparison.OrdinalIgnoreCase))
                values.Add(WbSize.Trim());

            var warehouse = WarehouseName.Trim();
            // Placeholder warehouse names, including the "Без склада" that WarehouseText itself
            // substitutes, carry no information and are left out.
            if (warehouse.Length > 0 && !IsAnonymousWarehouse(warehouse))
                values.Add(warehouse);

            return string.Join(" · ", values);
        }
    }

    private static bool IsAnonymousWarehouse(string warehouseName) =>
        string.Equals(warehouseName, "Склад WB", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(warehouseName, "Без склада", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(warehouseName, "Кластеры Ozon", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the whole caption string on every read.
    /// </summary>
    public bool HasSizeCaption => SizeCaptionText.Length > 0;
    public string SizeDetailsText => $"{WarehouseText} · {ConfidenceText}";
    public string ForecastDemandText => ForecastDemand.ToString(
        "N1", System.Globalization.CultureInfo.CurrentCulture);
    public string RecommendationText =>
        !IsRecommendationShown
            ? "—"
            : !IsOwnStockLimited
                ? SuggestedQuantity.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)
                : $"{SuggestedQuantity:N0} · свой склад";

    /// <summary>
    /// With a cap in force, the reason passed to ApplyOwnStockLimit replaces the forecast
    /// explanation.
    /// </summary>
    public string RecommendationReason =>
        !IsRecommendationShown
            ? "Нажмите «Рассчитать поставку», чтобы получить рекомендацию"
            : !IsOwnStockLimited
                ? "Прогноз " + ForecastDemandText + " шт." +
                  (DemandSource is SupplyDemandSource.RealizationReports
                      ? " по " + ReportSourceText + SafetyStockHint()
                      : SafetyStockHint()) + " − прогнозный остаток к началу продаж"
                : _ownStockLimitReason;

    /// <summary>
    /// A zero percent adds nothing, so the reason reads as plain forecast minus projected stock.
    /// </summary>
    private string SafetyStockHint() =>
        _safetyStockPercent == 0m
            ? ""
            : " + страховой запас " +
              _safetyStockPercent.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) +
              " %";

    /// <summary>
    /// A null day count with stock on hand shows infinity; with no stock it shows a dash.
    /// </summary>
    public string DaysOfStockText
        => DaysOfStock is { } days ? FormatDaysOfStock(days) : StockQuantity > 0 ? "∞" : "—";

    public string DaysOfStockToolTip => DaysOfStockHint(
        DailySales, StockQuantity, InWayFromClient,
        "На сколько дней хватит остатка размера");

    /// <summary>
    /// With no returns in transit, the default hint is returned even when stock is empty. Example:
    /// 30 returned units at 4 sales per day gives 7.5, which FormatDaysOfStock shows as 8 days.
    /// With no sales, no day count is given.
    /// </summary>
    public static string DaysOfStockHint(decimal dailySales, int stockQuantity,
        int returnsInWay, string defaultHint)
    {
        if (returnsInWay <= 0) return defaultHint;
        var inWayText = returnsInWay.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        var prefix = stockQuantity <= 0 ? "На складе пусто" : defaultHint;
        return dailySales > 0
            ? $"{prefix}. Едет {inWayText} шт. возвратов — когда приедут, " +
              $"хватит ещё примерно на {FormatDaysOfStock(returnsInWay / dailySales)} дн."
            : $"{prefix}, едет {inWayText} шт. возвратов";
    }

    /// <summary>
    /// Negative values show as 0, and halves round away from zero, so 2.5 shows as 3 rather than
    /// the banker's 2.
    /// </summary>
    public static string FormatDaysOfStock(decimal days) =>
        Math.Round(Math.Max(0m, days), MidpointRounding.AwayFromZero)
            .ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
    public string UnitCostText => UnitCost > 0m ? Money(UnitCost) : "Не задана";

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // SetField returns false for an unchanged value, so the manual-clear flag moves only
            // on a real change.
            if (SetField(ref _isSelected, value))
                _selectionClearedManually = !value;
        }
    }

    public double QuantityToSupply
    {
        get => _quantityToSupply;
        set
        {
            // Math.Round here uses banker's rounding, so 2.5 becomes 2. Negative input becomes 0,
            // and NaN or infinity becomes 0.
            var corrected = double.IsFinite(value) ? Math.Max(0.0, Math.Round(value)) : 0.0;
            if (SetField(ref _quantityToSupply, corrected))
            {
                // Both the cost text and the input alias read this value, so they are re-announced
                // together.
                OnPropertyChanged(nameof(SupplyCostText));
                OnPropertyChanged(nameof(QuantityToSupplyInput));
                if (corrected > 0 && !_selectionClearedManually)
                    IsSelected = true;
            }
            else if (!double.IsFinite(value))
            {
                // Оставляем предыдущее корректное значение, но заново синхронизируем пустое/некорректное поле.
                OnPropertyChanged(nameof(QuantityToSupply));
                OnPropertyChanged(nameof(QuantityToSupplyInput));
            }
        }
    }

    /// <summary>
    /// Unlike setting QuantityToSupply directly, a positive entry here always selects the row.
    /// Through the IsSelected setter this also clears the manual-clear flag.
    /// </summary>
    public double QuantityToSupplyInput
    {
        get => QuantityToSupply;
        set
        {
            QuantityToSupply = value;
            if (QuantityToSupply > 0)
                IsSelected = true;
        }
    }

    public int SuggestedQuantity
    {
        get => _suggestedQuantity;
        // SetField raises the change event under this property's name via CallerMemberName.
        private set => SetField(ref _suggestedQuantity, value);
    }

    public void ApplySuggestion(
        double analysisDays,
        double coverageDays,
        double leadTimeDays,
        double fallbackBuyoutPercent = 100,
        double safetyStockPercent = 0)
    {
        // Only NaN maps to 0; other values are clamped to 0–100 %.
        _safetyStockPercent = double.IsNaN(safetyStockPercent)
            ? 0m
            : Math.Clamp(Convert.ToDecimal(safetyStockPercent), 0m, 100m);
        // At least 1, so the Math.Clamp range for AvailableDays below stays valid (its min 1 must
        // not exceed its max).
        _analysisDays = Math.Max(1, Convert.ToInt32(Math.Round(analysisDays)));
        _coverageDays = Math.Max(0, Convert.ToInt32(Math.Round(coverageDays)));
        _leadTimeDays = Math.Max(0, Convert.ToInt32(Math.Round(leadTimeDays)));
        _fallbackBuyoutPercent = fallbackBuyoutPercent;
        // A measured rate is clamped to 0–1. Otherwise the fallback percent is divided by 100, so
        // 85 gives 0.85 and 120 gives 1.
        BuyoutRate = HasMeasuredBuyoutRate
            ? Math.Clamp(MeasuredBuyoutRate, 0m, 1m)
            : Math.Clamp(
                Convert.ToDecimal(fallbackBuyoutPercent) / 100m,
                0m,
                1m);

        var recommendation = SupplyQuantityCalculator.Calculate(new SupplyRecommendationInput
        {
            Orders = OrdersCount,
            AnalysisDays = _analysisDays,
            AvailableDays = Math.Clamp(AvailableDays, 1, _analysisDays),
            CoverageDays = _coverageDays,
            LeadTimeDays = _leadTimeDays,
            BuyoutRate = BuyoutRate,
            StockQuantity = StockQuantity,
            IncomingSupply = IncomingSupply,
            DemandSource = DemandSource,
            RedeemedUnitsPerDay = RedeemedUnitsPerDay,
            SafetyStockPercent = _safetyStockPercent
        });
        OrdersPerAvailableDay = recommendation.OrdersPerAvailableDay;
        ForecastDemand = recommendation.ForecastDemand;
        // The uncapped result is stored before ApplyPlanningConstraints, which reads it to apply
        // the own-stock cap.
        _unconstrainedSuggestedQuantity = recommendation.SuggestedQuantity;
        ApplyPlanningConstraints();
        OnPropertyChanged(nameof(OrdersPerDayText));
        OnPropertyChanged(nameof(BuyoutRateText));
        OnPropertyChanged(nameof(AvailabilityText));
        OnPropertyChanged(nameof(ForecastDemandText));
        OnPropertyChanged(nameof(RecommendationReason));
    }

    // Не уменьшаем потребность модели — только фактическое предложение поставки.
    public void ApplyOwnStockLimit(
        int? limitQuantity,
        string reason)
    {
        // A null limit removes the cap and clears the reason, so stale text cannot remain.
        _ownStockLimitQuantity = limitQuantity is { } value
            ? Math.Max(0, value)
            : null;
        _ownStockLimitReason = limitQuantity.HasValue ? reason : "";
        ApplyPlanningConstraints();
        OnPropertyChanged(nameof(IsOwnStockLimited));
        OnPropertyChanged(nameof(RecommendationText));
        OnPropertyChanged(nameof(RecommendationReason));
    }

    /// <summary>
    /// Report rows, or rows with positive redeemed units per day, use that daily rate directly.
    /// Other rows use orders per day times buyout, so 4 orders at 0.75 gives 3 per day.
    /// </summary>
    public void ApplyEconomics(double analysisDays, decimal unitCost, decimal retailPrice)
    {
        UnitCost = Math.Max(0m, unitCost);
        RetailPrice = Math.Max(0m, retailPrice);
        var economics = InventoryEconomicsCalculator.CalculateFromDailySales(
            IsReportDemand || RedeemedUnitsPerDay > 0m
                ? Math.Max(0m, RedeemedUnitsPerDay)
                : OrdersPerAvailableDay * BuyoutRate,
            analysisDays, StockQuantity, InWayToClient, InWayFromClient,
            UnitCost, RetailPrice);
        DailySales = economics.DailySales;
        DaysOfStock = economics.DaysOfStock;
        StockCoverUnits = economics.StockCoverUnits;
        InventoryUnits = economics.InventoryUnits;
        CapitalizationAtCost = economics.CapitalizationAtCost;
        CapitalizationAtRetail = economics.CapitalizationAtRetail;
        AnnualizedTurnover = economics.AnnualizedTurnover;
        OnPropertyChanged(nameof(UnitCostText));
        OnPropertyChanged(nameof(SupplyCostText));
        OnPropertyChanged(nameof(DaysOfStockText));
        OnPropertyChanged(nameof(DaysOfStockToolTip));
    }

    /// <summary>
    /// QuantityToSupply is already a whole number from its setter, so the rounding here only
    /// converts it to int.
    /// </summary>
    public SupplyExportRow ToExportRow() => new()
    {
        Marketplace = MarketplaceName,
        MarketplaceProductId = ProductIdText,
        ModelKey = ModelKey,
        NmId = NmId,
        WarehouseId = WarehouseId,
        WarehouseName = WarehouseName,
        RegionName = RegionName,
        RecommendationMode = ConfidenceText,
        VendorCode = VendorCode,
        Title = Title,
        Brand = Brand,
        Category = Category,
        NeedsMarking = NeedsMarking,
        TechSize = TechSize,
        WbSize = WbSize,
        Barcode = Barcode,
        Color = Color,
        Tnved = Tnved,
        PhotoUrl = PhotoUrl,
        QuantityToSupply = Convert.ToInt32(Math.Round(QuantityToSupply, MidpointRounding.AwayFromZero)),
        UnitCost = UnitCost
    };

    // Собственные остатки ограничивают только сформированную поставку, но не
    // сглаживают и не занижают внешний спрос по модели.
    private void ApplyPlanningConstraints()
    {
        // Without a limit, int.MaxValue leaves the model's figure intact. Example: an
        // unconstrained 40 with a limit of 25 gives 25.
        SuggestedQuantity = IsRecommendationShown
            ? Math.Min(
                _unconstrainedSuggestedQuantity,
                _ownStockLimitQuantity ?? int.MaxValue)
            : 0;
        // Every recalculation overwrites any quantity and selection the user entered.
        QuantityToSupply = SuggestedQuantity;
        IsSelected = SuggestedQuantity > 0;
        OnPropertyChanged(nameof(IsOwnStockLimited));
        OnPropertyChanged(nameof(RecommendationText));
        OnPropertyChanged(nameof(RecommendationReason));
    }

    /// <summary>
    /// Returns whether the value changed, so callers can raise dependent notifications only on a
    /// real change.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    /// <summary>
    /// Two decimals in the current culture, followed by the ruble sign.
    /// </summary>
    private static string Money(decimal value) => value.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + " ₽";

    public event PropertyChangedEventHandler? PropertyChanged;
}
