/*
 * Edits purchase and fulfillment costs for a product and for each of its sizes.
 * BarcodeUnitCostEditorRow keeps, for each amount, a current value, a fallback pushed from the
 * product, and a manual value that is set aside while a positive Ozon supply average locks the
 * size. NaN stands for no value, and amounts are rounded to whole rubles. UnitCostProductRow owns
 * the product-level UnitCostEditorRow and pushes its values down as fallbacks. It also listens to
 * each size's CostChanged and recomputes a common value, min–max ranges and explicit counts for
 * its placeholders and tooltips. Its display setters rewrite every size while a guard flag is set,
 * then recalculate once.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using SelmeBex.Domain.Marketplaces;
using Microsoft.UI.Xaml;

namespace SelmeBex.ViewModels;

/// <summary>
/// One size row. Each amount is either explicit (typed for this size) or follows the product's
/// fallback. While a supply average drives the amount, the user's own value is kept in the manual
/// fields so it can be restored.
/// </summary>
public sealed class BarcodeUnitCostEditorRow : INotifyPropertyChanged
{
    /// <summary>
    /// NaN means no value; every amount stays empty until SetInitial or a fallback update fills it.
    /// </summary>
    private double _fallbackUnitCost = double.NaN;
    private double _unitCost = double.NaN;
    /// <summary>
    /// The last value set while no supply average was active, together with _manualCostExplicit;
    /// ClearSupplyAverage and SetSupplyAverage restore it when the supply value goes away.
    /// </summary>
    private double _manualUnitCost = double.NaN;
    private double _fallbackFulfillment = double.NaN;
    private double _fulfillmentCost = double.NaN;
    private double _manualFulfillmentCost = double.NaN;
    private bool _isExplicit;
    private bool _manualCostExplicit;
    private bool _isFulfillmentExplicit;
    private bool _manualFulfillmentExplicit;
    private bool _isSupplyDriven;
    private bool _hasSupplyFulfillment;
    private string _supplyCaption = "";

    public IReadOnlyList<string> Barcodes { get; init; } = [];

    /// <summary>
    /// Empty when the row has no barcodes.
    /// </summary>
    public string Barcode => Barcodes.Count > 0 ? Barcodes[0] : "";

    public string SupplySku { get; init; } = "";

    public string TechSize { get; init; } = "";

    /// <summary>
    /// A size of "0" counts as no size, the same as a blank one.
    /// </summary>
    public bool HasSize => !string.IsNullOrWhiteSpace(TechSize) && TechSize != "0";

    public string SizeText => HasSize ? TechSize! : "Без размера";

    public double UnitCost
    {
        get => _unitCost;
        set
        {
            // Input is ignored while the supply average locks the row. A non-finite value, such as
            // NaN from a cleared box, reverts to the fallback and drops the explicit flag.
            if (_isSupplyDriven) return;
            if (double.IsFinite(value))
                SetCost(value, isExplicit: true);
            else
                SetCost(_fallbackUnitCost, isExplicit: false);
        }
    }

    // Фулфилмент одного размера: вводится в строке размера, а у товара
    // показывается диапазоном — как закупка.
    public double FulfillmentCost
    {
        get => _fulfillmentCost;
        set
        {
            // Same rule as UnitCost, but the lock here comes from a supply fulfillment value.
            if (_hasSupplyFulfillment) return;
            if (double.IsFinite(value))
                SetFulfillment(value, isExplicit: true);
            else
                SetFulfillment(_fallbackFulfillment, isExplicit: false);
        }
    }

    public bool IsExplicit => _isExplicit;

    public bool IsFulfillmentExplicit => _isFulfillmentExplicit;

    // Средняя закупка этого размера по поставкам Ozon. Пока она задана,
    // строка закупа только показывает значение и заблокирована.
    public bool IsSupplyDriven => _isSupplyDriven;

    public bool IsEditable => !_isSupplyDriven;

    public bool IsFulfillmentEditable => !_hasSupplyFulfillment;

    public string UnitCostTooltip => _isSupplyDriven
        ? "Средняя закупка по поставкам Ozon: правится в «Себестоимости поставок»"
        : "Цена размера переопределяет закупку товара";

    public bool HasOwnCost => _isExplicit || _isFulfillmentExplicit;

    /// <summary>
    /// The value to persist: while the supply average is shown, this is the hidden manual value if
    /// it was explicit, otherwise the fallback, so the supply number is not written as the user's
    /// price.
    /// </summary>
    internal double SavedUnitCost => _isSupplyDriven
        ? _manualCostExplicit ? _manualUnitCost : _fallbackUnitCost
        : _unitCost;

    internal double SavedFulfillmentCost => _hasSupplyFulfillment
        ? _manualFulfillmentExplicit ? _manualFulfillmentCost : _fallbackFulfillment
        : _fulfillmentCost;

    /// <summary>
    /// Tells whether the size has its own stored amount, judged by the manual flags wherever a
    /// supply value currently covers the visible one.
    /// </summary>
    internal bool HasOwnSavedCost => (_isSupplyDriven ? _manualCostExplicit : _isExplicit)
        || (_hasSupplyFulfillment ? _manualFulfillmentExplicit : _isFulfillmentExplicit);

    internal bool IsSavedFulfillmentExplicit => _hasSupplyFulfillment
        ? _manualFulfillmentExplicit
        : _isFulfillmentExplicit;

    /// <summary>
    /// The supply caption is appended whenever either amount comes from supplies.
    /// </summary>
    public string SizeCaptionText => _isSupplyDriven || _hasSupplyFulfillment
        ? string.Join(", ", Barcodes) + " · " + _supplyCaption
        : string.Join(", ", Barcodes);

    internal event EventHandler? CostChanged;

    /// <summary>
    /// Sets the flags before calling SetCost or SetFulfillment so those calls skip the manual
    /// mirror and the user's value is not overwritten. For example, unitCost 350 locks the row at
    /// explicit 350; a later call with null restores the manual value.
    /// </summary>
    internal void SetSupplyAverage(double? unitCost, double? fulfillment, string? caption)
    {
        bool wasSupplyDriven = _isSupplyDriven;
        // A lifted comparison: null, zero or a negative average all give false.
        _isSupplyDriven = unitCost > 0;
        _supplyCaption = caption ?? "";
        bool hadSupplyFulfillment = _hasSupplyFulfillment;
        _hasSupplyFulfillment = fulfillment > 0;

        if (_isSupplyDriven)
        {
            // The value is non-null here because the comparison above was true.
            SetCost((double)unitCost!, isExplicit: true);
        }
        else if (wasSupplyDriven)
        {
            // The manual value is restored only when the row was supply-driven before; if it never
            // was, the current value is left as it is.
            SetCost(_manualCostExplicit ? _manualUnitCost : _fallbackUnitCost,
                isExplicit: _manualCostExplicit);
        }

        if (_hasSupplyFulfillment)
        {
            SetFulfillment((double)fulfillment!, isExplicit: true);
        }
        else if (hadSupplyFulfillment)
        {
            SetFulfillment(_manualFulfillmentExplicit ? _manualFulfillmentCost : _fallbackFulfillment,
                isExplicit: _manualFulfillmentExplicit);
        }

        NotifySupplyState();
    }

    /// <summary>
    /// Returns at once when neither amount is supply-driven. Otherwise the purchase cost is
    /// restored unconditionally, and fulfillment only if it had a supply value.
    /// </summary>
    internal void ClearSupplyAverage()
    {
        if (!_isSupplyDriven && !_hasSupplyFulfillment)
            return;

        _isSupplyDriven = false;
        _supplyCaption = "";
        var hadSupplyFulfillment = _hasSupplyFulfillment;
        _hasSupplyFulfillment = false;

        SetCost(_manualCostExplicit ? _manualUnitCost : _fallbackUnitCost,
            isExplicit: _manualCostExplicit);
        if (hadSupplyFulfillment)
            SetFulfillment(_manualFulfillmentExplicit ? _manualFulfillmentCost : _fallbackFulfillment,
                isExplicit: _manualFulfillmentExplicit);
        NotifySupplyState();
    }

    private void NotifySupplyState()
    {
        OnPropertyChanged(nameof(IsSupplyDriven));
        OnPropertyChanged(nameof(IsEditable));
        OnPropertyChanged(nameof(IsFulfillmentEditable));
        OnPropertyChanged(nameof(UnitCostTooltip));
        OnPropertyChanged(nameof(SizeCaptionText));
    }

    /// <summary>
    /// Loads stored values without raising CostChanged, so filling many rows does not make the
    /// owner recalculate once per row. Each fallback is assigned first because SetCost and
    /// SetFulfillment fall back to it when no finite explicit value is given.
    /// </summary>
    internal void SetInitial(
        double? explicitCost, double? fallbackCost,
        double? explicitFulfillment = null, double? fallbackFulfillment = null)
    {
        _fallbackUnitCost = fallbackCost is { } fallback && double.IsFinite(fallback)
            ? fallback
            : double.NaN;
        SetCost(explicitCost is { } value && double.IsFinite(value)
            ? value
            : _fallbackUnitCost, explicitCost.HasValue, notifyOwner: false);
        _fallbackFulfillment = fallbackFulfillment is { } fbf && double.IsFinite(fbf)
            ? fbf
            : double.NaN;
        SetFulfillment(explicitFulfillment is { } vf && double.IsFinite(vf)
            ? vf
            : _fallbackFulfillment, explicitFulfillment.HasValue, notifyOwner: false);
    }

    /// <summary>
    /// Does nothing while supply-driven; otherwise the size follows the product fallback again.
    /// </summary>
    internal void ResetOverride()
    {
        if (!_isSupplyDriven)
            SetCost(_fallbackUnitCost, isExplicit: false);
    }

    internal void ResetFulfillmentOverride()
    {
        if (!_hasSupplyFulfillment)
            SetFulfillment(_fallbackFulfillment, isExplicit: false);
    }

    /// <summary>
    /// Zero, negative or non-finite product costs become NaN, so a product cost of 0 leaves sizes
    /// without their own price empty. Only non-explicit sizes take the new value. Supply-driven
    /// sizes are explicit, so their display stays, but they keep the new fallback for when the
    /// average is cleared.
    /// </summary>
    internal void UpdateFallback(double value)
    {
        var normalized = double.IsFinite(value) && value > 0 ? value : double.NaN;
        if (ValuesEqual(_fallbackUnitCost, normalized))
            return;

        _fallbackUnitCost = normalized;
        if (!_isExplicit)
            SetCost(normalized, isExplicit: false);
    }

    internal void UpdateFulfillmentFallback(double value)
    {
        var normalized = double.IsFinite(value) && value > 0 ? value : double.NaN;
        if (ValuesEqual(_fallbackFulfillment, normalized))
            return;

        _fallbackFulfillment = normalized;
        if (!_isFulfillmentExplicit)
            SetFulfillment(normalized, isExplicit: false);
    }

    /// <summary>
    /// Mirrors SetCost for fulfillment: rounds the value, stores it, updates the manual copy only
    /// when no supply fulfillment is active, and notifies only on a real change.
    /// </summary>
    private void SetFulfillment(double value, bool isExplicit, bool notifyOwner = true)
    {
        var normalized = WholeRubles(value);
        // Changes are measured against the old value before it is overwritten.
        var valueChanged = !ValuesEqual(_fulfillmentCost, normalized);
        var explicitnessChanged = _isFulfillmentExplicit != isExplicit;
        _fulfillmentCost = normalized;
        _isFulfillmentExplicit = isExplicit;
        if (!_hasSupplyFulfillment)
        {
            _manualFulfillmentCost = normalized;
            _manualFulfillmentExplicit = isExplicit;
        }

        if (valueChanged)
            OnPropertyChanged(nameof(FulfillmentCost));
        if (explicitnessChanged)
            OnPropertyChanged(nameof(IsFulfillmentExplicit));
        // notifyOwner is false only during SetInitial; the product row's recalculation hangs on
        // this event.
        if (notifyOwner && (valueChanged || explicitnessChanged))
            CostChanged?.Invoke(this, EventArgs.Empty);
    }

    private void SetCost(double value, bool isExplicit, bool notifyOwner = true)
    {
        // Цена -- целые рубли: дробный ввод округляется.
        value = WholeRubles(value);

        // Both flags are computed before the assignments below, because afterwards old and new
        // would always match.
        var valueChanged = !ValuesEqual(_unitCost, value);
        var explicitnessChanged = _isExplicit != isExplicit;

        _unitCost = value;
        _isExplicit = isExplicit;
        // While supply-driven, the supply average must not replace the remembered manual value.
        if (!_isSupplyDriven)
        {
            _manualUnitCost = value;
            _manualCostExplicit = isExplicit;
        }

        if (valueChanged)
            OnPropertyChanged(nameof(UnitCost));
        if (explicitnessChanged)
            OnPropertyChanged(nameof(IsExplicit));
        if (notifyOwner && (valueChanged || explicitnessChanged))
            CostChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Rounds halves away from zero, so 199.5 becomes 200 and 199.4 becomes 199. NaN and infinities
    /// pass through unchanged.
    /// </summary>
    private static double WholeRubles(double value) =>
        double.IsFinite(value) ? Math.Round(value, MidpointRounding.AwayFromZero) : value;

    /// <summary>
    /// Treats NaN and NaN as equal, so going from no value to no value raises no change
    /// notification.
    /// </summary>
    private static bool ValuesEqual(double left, double right) =>
        double.IsNaN(left) && double.IsNaN(right) || left.Equals(right);

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// Product row. Cost holds the product-level amounts, and Barcodes holds the size rows that inherit
/// them as fallbacks.
/// </summary>
public sealed class UnitCostProductRow : INotifyPropertyChanged
{
    /// <summary>
    /// Set while a display setter rewrites every size, so each size's CostChanged is ignored and a
    /// single recalculation runs afterwards.
    /// </summary>
    private bool _updatingChildren;
    private bool _isExpanded;
    /// <summary>
    /// The value all sizes share, or NaN when sizes differ, some are empty, or there are none.
    /// </summary>
    private double _averageUnitCost = double.NaN;
    private double _averageFulfillment = double.NaN;
    /// <summary>
    /// Min and max over the finite size costs; together with the explicit counts, they drive
    /// placeholders and tooltips.
    /// </summary>
    private double _minSizeCost = double.NaN;
    private double _maxSizeCost = double.NaN;
    private int _sizesWithOwnCost;
    private double _minSizeFulfillment = double.NaN;
    private double _maxSizeFulfillment = double.NaN;
    private int _sizesWithOwnFulfillment;
    private int _supplyDrivenSizes;

    public string ProductKey { get; init; } = "";

    public string StoreId { get; init; } = "";

    public MarketplaceKind? Marketplace { get; init; }

    public long NmId { get; init; }

    public string VendorCode { get; init; } = "";

    public string Title { get; init; } = "";

    public string PhotoUrl { get; init; } = "";

    /// <summary>
    /// Replaced by AttachCost, which also moves the change subscription onto the new editor.
    /// </summary>
    public UnitCostEditorRow Cost { get; private set; } = new UnitCostEditorRow();

    /// <summary>
    /// Falls back from title to vendor code, then to "ID " plus NmId.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(Title)
        ? Title
        : !string.IsNullOrWhiteSpace(VendorCode) ? VendorCode : "ID " + NmId;

    /// <summary>
    /// A zero or negative NmId shows as empty text.
    /// </summary>
    public string NmIdText => NmId <= 0
        ? ""
        : NmId.ToString(CultureInfo.CurrentCulture);

    public string NmIdTooltip => Marketplace == MarketplaceKind.Ozon
        ? "Ozon Product ID карточки"
        : "Артикул WB";

    public Visibility WbVisibility => Marketplace == MarketplaceKind.Wildberries
        ? Visibility.Visible : Visibility.Collapsed;

    public Visibility OzonVisibility => Marketplace == MarketplaceKind.Ozon
        ? Visibility.Visible : Visibility.Collapsed;

    public ObservableCollection<BarcodeUnitCostEditorRow> Barcodes { get; } = [];

    /// <summary>
    /// A single barcode row counts as no sizes, so the article layout is shown instead.
    /// </summary>
    public bool HasSizes => Barcodes.Count > 1;

    public bool StoresSizePrices => Barcodes.Any(barcode => barcode.HasSize);

    public Visibility SizesVisibility => HasSizes
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility ArticleVisibility => HasSizes
        ? Visibility.Collapsed
        : Visibility.Visible;

    /// <summary>
    /// Uses the Russian plural form, so 3 shows as "3 размера".
    /// </summary>
    public string SizesText => $"{Barcodes.Count} {SizeWord(Barcodes.Count)}";

    /// <summary>
    /// With any size priced on its own, the placeholder shows the size range: 300 and 350 give
    /// "300–350".
    /// </summary>
    public string UnitCostPlaceholder => _sizesWithOwnCost > 0
        ? Range(_minSizeCost, _maxSizeCost)
        : "0";

    public string FulfillmentPlaceholder => _sizesWithOwnFulfillment > 0
        ? Range(_minSizeFulfillment, _maxSizeFulfillment)
        : "0";

    public string UnitCostTooltip
    {
        get
        {
            // The "currently they differ" note is added only when the sizes have no common value.
            var scope = _sizesWithOwnCost == 0
                ? "Закупка применяется ко всем размерам товара"
                : "Введённое число станет закупкой всех размеров и заменит "
                + "их собственные цены."
                + (double.IsNaN(_averageUnitCost)
                    ? " Сейчас они различаются: " + Range(_minSizeCost, _maxSizeCost) + " ₽."
                    : "")
                + SupplyDrivenNote();
            return scope;
        }
    }

    public string FulfillmentTooltip =>
        _sizesWithOwnFulfillment == 0
            ? "Фулфилмент применяется ко всем размерам товара"
            : "Введённое число станет фулфилментом всех размеров и заменит "
            + "их собственные значения."
            + (double.IsNaN(_averageFulfillment)
                ? " Сейчас они различаются: "
                  + Range(_minSizeFulfillment, _maxSizeFulfillment) + " ₽."
                : "")
            + SupplyDrivenNote();

    /// <summary>
    /// When both ends are equal, the value is shown once instead of as a range.
    /// </summary>
    private static string Range(double min, double max) =>
        min.Equals(max) ? Money(min) : Money(min) + "–" + Money(max);

    private string SupplyDrivenNote() => _supplyDrivenSizes > 0
        ? " Среднюю по поставкам Ozon это не тронет."
        : "";

    /// <summary>
    /// Lists at most three explicit sizes: with five, three entries are followed by "и ещё 2".
    /// </summary>
    private string OwnCostSummary()
    {
        var own = Barcodes.Where(barcode => barcode.IsExplicit).ToArray();
        var sample = string.Join(", ", own.Take(3).Select(barcode =>
            barcode.SizeText + " — " + Money(barcode.UnitCost) + " ₽"));
        return own.Length <= 3 ? sample : $"{sample} и ещё {own.Length - 3}";
    }

    /// <summary>
    /// Whole numbers with the current culture's grouping; a non-finite value shows as a dash.
    /// </summary>
    private static string Money(double value) =>
        double.IsFinite(value)
            ? value.ToString("N0", CultureInfo.CurrentCulture)
            : "—";

    public string SizesGlyph => IsExpanded ? "\uE70D" : "\uE76C";

    public string SizesTooltip
    {
        get
        {
            string action = IsExpanded ? "Скрыть размеры товара" : "Показать размеры товара";
            return _sizesWithOwnCost == 0
                ? action
                : $"Своя цена у {_sizesWithOwnCost} из {Barcodes.Count}: "
                    + OwnCostSummary() + Environment.NewLine + action;
        }
    }

    /// <summary>
    /// Russian plural choice: 11–14 take "размеров"; otherwise the last digit decides, so 21 gives
    /// "размер", 22 gives "размера" and 25 gives "размеров".
    /// </summary>
    private static string SizeWord(int count)
    {
        var lastTwo = count % 100;
        if (lastTwo is >= 11 and <= 14)
            return "размеров";

        return (count % 10) switch
        {
            1 => "размер",
            2 or 3 or 4 => "размера",
            _ => "размеров"
        };
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value)
                return;

            _isExpanded = value;
            OnPropertyChanged(nameof(IsExpanded));
            OnPropertyChanged(nameof(SizesGlyph));
            OnPropertyChanged(nameof(SizesTooltip));
        }
    }

    /// <summary>
    /// With no size rows, the product's own cost is shown; with sizes, only their common value is,
    /// and it is NaN when they differ.
    /// </summary>
    public double DisplayUnitCost
    {
        get => Barcodes.Count == 0 ? Cost.UnitCost : _averageUnitCost;
        set
        {
            // Guards against re-entry while the sizes are being rewritten.
            if (_updatingChildren)
                return;

            _updatingChildren = true;
            try
            {
                // Non-finite input writes 0 to the product and keeps size overrides. Through
                // Cost_PropertyChanged, this write has already pushed the new fallback to the
                // sizes before the overrides are reset, so the reset sizes take that value.
                Cost.UnitCost = double.IsFinite(value) ? value : 0;
                if (double.IsFinite(value))
                    ClearSizeOverrides(barcode => barcode.ResetOverride());
            }
            finally
            {
                _updatingChildren = false;
            }

            // Runs after the guard is released, so the summary reflects all sizes at once.
            RecalculateAverage();
        }
    }

    public double DisplayFulfillmentCost
    {
        get => Barcodes.Count == 0 ? Cost.FulfillmentCost : _averageFulfillment;
        set
        {
            if (_updatingChildren)
                return;

            _updatingChildren = true;
            try
            {
                // Same sequence as DisplayUnitCost: write the product fulfillment, which pushes
                // fallbacks, then reset the sizes' own values.
                Cost.FulfillmentCost = double.IsFinite(value) ? value : 0;
                if (double.IsFinite(value))
                    ClearSizeOverrides(barcode => barcode.ResetFulfillmentOverride());
            }
            finally
            {
                _updatingChildren = false;
            }

            RecalculateAverage();
        }
    }

    private void ClearSizeOverrides(Action<BarcodeUnitCostEditorRow> reset)
    {
        foreach (var barcode in Barcodes)
            reset(barcode);
    }

    /// <summary>
    /// Subscribes to the size before adding it. The product fallback is not pushed here;
    /// ApplyCostToBarcodes pushes it on AttachCost or the next product cost change.
    /// </summary>
    public void AddBarcode(BarcodeUnitCostEditorRow row)
    {
        row.CostChanged += Barcode_CostChanged;
        Barcodes.Add(row);
        OnPropertyChanged(nameof(HasSizes));
        OnPropertyChanged(nameof(SizesVisibility));
        OnPropertyChanged(nameof(ArticleVisibility));
        OnPropertyChanged(nameof(SizesText));
        RecalculateAverage();
    }

    /// <summary>
    /// Moves the subscription from the old editor to the new one and then pushes its amounts to
    /// every size as fallbacks.
    /// </summary>
    internal void AttachCost(UnitCostEditorRow cost)
    {
        Cost.PropertyChanged -= Cost_PropertyChanged;
        Cost = cost;
        Cost.PropertyChanged += Cost_PropertyChanged;
        ApplyCostToBarcodes();
        OnPropertyChanged(nameof(Cost));
        OnPropertyChanged(nameof(DisplayUnitCost));
        OnPropertyChanged(nameof(DisplayFulfillmentCost));
    }

    /// <summary>
    /// Only the two amounts matter here. With sizes, RecalculateAverage raises the display
    /// notifications; without sizes, the display reads Cost directly and must be refreshed here.
    /// </summary>
    private void Cost_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(UnitCostEditorRow.UnitCost)
            or nameof(UnitCostEditorRow.FulfillmentCost))
        {
            ApplyCostToBarcodes();
            if (Barcodes.Count == 0)
            {
                OnPropertyChanged(nameof(DisplayUnitCost));
                OnPropertyChanged(nameof(DisplayFulfillmentCost));
            }
        }
    }

    private void ApplyCostToBarcodes()
    {
        foreach (var barcode in Barcodes)
        {
            barcode.UpdateFallback(Cost.UnitCost);
            barcode.UpdateFulfillmentFallback(Cost.FulfillmentCost);
        }

        RecalculateAverage();
    }

    /// <summary>
    /// Ignored during a bulk rewrite; the setter that started it recalculates afterwards.
    /// </summary>
    private void Barcode_CostChanged(object? sender, EventArgs e)
    {
        if (_updatingChildren)
            return;

        RecalculateAverage();
    }

    /// <summary>
    /// Empty sizes are filtered out before the summary is built. For sizes 300, 300 and one empty,
    /// the placeholder shows "300" while the common value stays NaN, because only two of three
    /// sizes have a value.
    /// </summary>
    private void RecalculateAverage()
    {
        var costs = Barcodes
            .Select(x => x.UnitCost)
            .Where(double.IsFinite)
            .ToArray();
        var fulfillments = Barcodes
            .Select(x => x.FulfillmentCost)
            .Where(double.IsFinite)
            .ToArray();
        RecalculateCostSummary(costs, fulfillments);

        var nextAverage = CommonValue(costs);
        if (!ValuesEqual(_averageUnitCost, nextAverage))
        {
            _averageUnitCost = nextAverage;
            OnPropertyChanged(nameof(DisplayUnitCost));
        }

        var nextFulfillment = CommonValue(fulfillments);
        if (!ValuesEqual(_averageFulfillment, nextFulfillment))
        {
            _averageFulfillment = nextFulfillment;
            OnPropertyChanged(nameof(DisplayFulfillmentCost));
        }
    }

    // Общее значение всех размеров выносится в колонку товара;
    // если размеры различаются, общего значения нет.
    private double CommonValue(IReadOnlyList<double> values) =>
        values.Count == Barcodes.Count && values.Count > 0
            && values.All(x => Math.Abs(x - values[0]) < 0.000001)
            ? values[0]
            : double.NaN;

    /// <summary>
    /// Returns without notifying when counts and ranges are unchanged, which avoids refreshing five
    /// bound texts on every keystroke.
    /// </summary>
    private void RecalculateCostSummary(
        IReadOnlyList<double> costs, IReadOnlyList<double> fulfillments)
    {
        // Counts are read from the size rows' current flags, so a supply-driven size counts as
        // explicit.
        var count = Barcodes.Count(barcode => barcode.IsExplicit);
        var fulfillmentCount = Barcodes.Count(barcode => barcode.IsFulfillmentExplicit);
        var supplyDriven = Barcodes.Count(barcode => barcode.IsSupplyDriven);
        var minCost = costs.Count > 0 ? costs.Min() : double.NaN;
        var maxCost = costs.Count > 0 ? costs.Max() : double.NaN;
        var minFulfillment = fulfillments.Count > 0 ? fulfillments.Min() : double.NaN;
        var maxFulfillment = fulfillments.Count > 0 ? fulfillments.Max() : double.NaN;
        if (count == _sizesWithOwnCost && fulfillmentCount == _sizesWithOwnFulfillment
            && supplyDriven == _supplyDrivenSizes
            && ValuesEqual(minCost, _minSizeCost) && ValuesEqual(maxCost, _maxSizeCost)
            && ValuesEqual(minFulfillment, _minSizeFulfillment)
            && ValuesEqual(maxFulfillment, _maxSizeFulfillment))
            return;

        _sizesWithOwnCost = count;
        _sizesWithOwnFulfillment = fulfillmentCount;
        _supplyDrivenSizes = supplyDriven;
        _minSizeCost = minCost;
        _maxSizeCost = maxCost;
        _minSizeFulfillment = minFulfillment;
        _maxSizeFulfillment = maxFulfillment;
        OnPropertyChanged(nameof(SizesTooltip));
        OnPropertyChanged(nameof(UnitCostPlaceholder));
        OnPropertyChanged(nameof(FulfillmentPlaceholder));
        OnPropertyChanged(nameof(UnitCostTooltip));
        OnPropertyChanged(nameof(FulfillmentTooltip));
    }

    /// <summary>
    /// Same NaN-aware comparison as in the size row.
    /// </summary>
    private static bool ValuesEqual(double left, double right) =>
        double.IsNaN(left) && double.IsNaN(right) || left.Equals(right);

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
