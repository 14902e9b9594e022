/*
 * Editable row for an external expense, exposing bindable properties and raising PropertyChanged
 * for every derived property a change affects. Category decides whether the row is a self-buyout;
 * that flag, together with IsWildberriesStore, WbSelfBuyoutSrid and Amount, selects one of three
 * amount modes: an SRID-based row with extra costs, an automatic amount, or a manual full amount.
 * Setting an SRID forces the unit count to 1, and changing the unit count afterwards clears the
 * SRID and the amount. Vendor codes and store ids are trimmed, and blank entries are dropped,
 * before they are stored.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SelmeBex.Domain.Profitability;
using Microsoft.UI.Xaml;

namespace SelmeBex.ViewModels;

public sealed class ExternalExpenseEditorRow : INotifyPropertyChanged
{
    /// <summary>
    /// Year and month default to the current date, with a zero-based month index, so January is 0.
    /// </summary>
    private double _year = DateTime.Now.Year;
    private int _monthIndex = DateTime.Now.Month - 1;
    private IReadOnlyList<string> _vendorCodes = [];
    private IReadOnlyList<string> _storeIds = [];
    private string _storesText = "Все магазины";
    private IReadOnlyList<string> _categoryOptions = ExternalExpenseCategories.Defaults;
    private string _category = "";
    private double _amount;
    private string _wbSelfBuyoutSrid = "";
    private double _selfBuyoutUnits;
    private bool _isWildberriesStore;

    public ExternalExpenseEditorRow() { }

    public double Year { get => _year; set => SetField(ref _year, value); }
    public int MonthIndex { get => _monthIndex; set => SetField(ref _monthIndex, value); }

    public IReadOnlyList<string> VendorCodes
    {
        get => _vendorCodes;
        set
        {
            // Null becomes an empty list and each code is trimmed, with blank codes removed; for
            // example, [" A1 ", "", null] is stored as ["A1"]. Change events are raised even when
            // the result is unchanged.
            _vendorCodes = (value ?? [])
                .Select(static code => code?.Trim() ?? "")
                .Where(static code => code.Length > 0)
                .ToArray();
            OnPropertyChanged();
            OnPropertyChanged(nameof(ArticlesText));
        }
    }

    /// <summary>
    /// Summarises the selection: no codes reads as every product, or as a prompt when the row is a
    /// self-buyout; one code shows that code; three codes show the first one followed by the number
    /// 2.
    /// </summary>
    public string ArticlesText => _vendorCodes.Count switch
    {
        0 => IsSelfBuyout ? "Выберите товар" : "Все товары",
        1 => _vendorCodes[0],
        var count => $"{_vendorCodes[0]} и ещё {count - 1}",
    };

    public string VendorCodesText => ExternalExpenseArticles.Join(_vendorCodes);

    public IReadOnlyList<string> StoreIds => _storeIds;

    public string StoresText
    {
        get => _storesText;
        private set => SetField(ref _storesText, value);
    }

    public string StoreIdsText => ExternalExpenseArticles.Join(_storeIds);

    /// <summary>
    /// Store ids are normalised the same way as vendor codes, while the display text is taken
    /// exactly as the caller supplies it.
    /// </summary>
    public void SetStores(IReadOnlyList<string> storeIds, string displayText)
    {
        _storeIds = (storeIds ?? [])
            .Select(static id => id?.Trim() ?? "")
            .Where(static id => id.Length > 0)
            .ToArray();
        OnPropertyChanged(nameof(StoreIds));
        StoresText = displayText;
    }

    public IReadOnlyList<string> CategoryOptions
    {
        get => _categoryOptions;
        private set => SetField(ref _categoryOptions, value);
    }

    public string Category
    {
        get => _category;
        set
        {
            var category = value ?? "";
            // SetField returns false when the value is unchanged, which skips the whole cascade of
            // dependent notifications.
            if (!SetField(ref _category, category)) return;

            // Refreshes the options before the other notifications, so a bound picker can find a
            // custom category among them.
            RefreshCategoryOptions();
            OnPropertyChanged(nameof(IsSelfBuyout));
            NotifySelfBuyoutFields();
            OnPropertyChanged(nameof(CanChooseStores));
            OnPropertyChanged(nameof(ArticlesText));
        }
    }

    public bool IsSelfBuyout => ExternalExpenseCategories.IsSelfBuyout(Category);
    public bool CanChooseStores => !IsSelfBuyout;
    public bool IsWbSelfBuyout => IsSelfBuyout && IsWildberriesStore;
    public bool IsOzonSelfBuyout => IsSelfBuyout && !IsWildberriesStore;
    /// <summary>
    /// An SRID is kept only for WB self-buyouts; a non-empty SRID switches the amount into the
    /// extra-costs mode.
    /// </summary>
    private bool HasLegacyWbSrid => IsWbSelfBuyout && WbSelfBuyoutSrid.Length > 0;
    /// <summary>
    /// The amount counts as automatic only while it is exactly zero, so entering any non-zero
    /// amount switches the row to manual entry.
    /// </summary>
    public bool HasAutomaticAmount => IsWbSelfBuyout && !HasLegacyWbSrid && Amount == 0;
    public Visibility AutomaticAmountVisibility => HasAutomaticAmount ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ManualAmountVisibility => HasAutomaticAmount ? Visibility.Collapsed : Visibility.Visible;

    public string AmountLabel => HasLegacyWbSrid ? "Доп. расходы" : "";

    public string AmountHint => HasLegacyWbSrid
        ? "Дополнительные затраты на выкуп. Цена покупки добавится из финансового отчёта по SRID."
        : HasAutomaticAmount
            ? "Средняя цена реализации товара за месяц × количество самовыкупов."
            : "Полная сумма расхода";

    public bool IsWildberriesStore
    {
        get => _isWildberriesStore;
        set
        {
            if (!SetField(ref _isWildberriesStore, value)) return;
            NotifySelfBuyoutFields();
        }
    }

    public string WbSelfBuyoutSrid
    {
        get => _wbSelfBuyoutSrid;
        set
        {
            // The value is trimmed and null becomes empty, so "  " and null both clear the SRID.
            if (!SetField(ref _wbSelfBuyoutSrid, value?.Trim() ?? "")) return;
            if (_wbSelfBuyoutSrid.Length > 0)
            {
                // This writes the backing field directly; going through SelfBuyoutUnits would make
                // its setter clear the SRID that was just set.
                _selfBuyoutUnits = 1;
                OnPropertyChanged(nameof(SelfBuyoutUnits));
            }

            NotifySelfBuyoutFields();
        }
    }

    private void NotifySelfBuyoutFields()
    {
        OnPropertyChanged(nameof(IsWbSelfBuyout));
        OnPropertyChanged(nameof(IsOzonSelfBuyout));
        OnPropertyChanged(nameof(AmountHint));
        OnPropertyChanged(nameof(AmountLabel));
        OnPropertyChanged(nameof(HasAutomaticAmount));
        OnPropertyChanged(nameof(AutomaticAmountVisibility));
        OnPropertyChanged(nameof(ManualAmountVisibility));
    }

    public double SelfBuyoutUnits
    {
        get => _selfBuyoutUnits;
        set
        {
            // Non-finite input becomes 0. Other values are rounded half away from zero and clamped
            // at zero: 2.5 gives 3, and -1 gives 0.
            var normalized = double.IsFinite(value)
                ? Math.Max(0, Math.Round(value, MidpointRounding.AwayFromZero))
                : 0;
            if (!SetField(ref _selfBuyoutUnits, normalized)) return;
            // A manual unit change on an SRID row drops the SRID and resets Amount to 0, which
            // returns a WB self-buyout to the automatic amount.
            if (WbSelfBuyoutSrid.Length == 0) return;
            WbSelfBuyoutSrid = "";
            Amount = 0;
        }
    }

    private void RefreshCategoryOptions()
    {
        var current = _category.Trim();
        // The comparison ignores case and trims the value, but the added entry is the trimmed
        // value; for example, a category outside the defaults is appended after them.
        CategoryOptions =
            current.Length == 0
            || ExternalExpenseCategories.Defaults.Contains(current, StringComparer.CurrentCultureIgnoreCase)
                ? ExternalExpenseCategories.Defaults
                : [.. ExternalExpenseCategories.Defaults, current];
    }

    public double Amount
    {
        get => _amount;
        set
        {
            // The amount is rounded to whole units, half away from zero, so 10.5 gives 11;
            // non-finite input becomes 0, and negative values are kept.
            var normalized = double.IsFinite(value) ? Math.Round(value, MidpointRounding.AwayFromZero) : 0;
            if (!SetField(ref _amount, normalized)) return;
            NotifySelfBuyoutFields();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Returns whether the field changed, which lets setters skip dependent notifications when it
    /// did not.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

}
