/*
 * Holds the inputs and formatted results of an Ozon unit-economics calculator and recomputes the
 * results whenever an input changes. Each double input setter goes through SetInput. SetInput
 * turns NaN, infinities and negatives into 0, stores the value, raises PropertyChanged and calls
 * Recalculate. Recalculate builds an OzonUnitEconomicsInput, runs OzonUnitEconomicsCalculator and
 * rewrites the result strings and the Breakdown list. A selected category can fill in commission,
 * acquiring and issue fee, with the published tariff catalog taking priority over the category's
 * own rate. Three auto flags record which of these values came from the category, and edits
 * through the public setters clear them.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;
using SelmeBex.Domain.UnitEconomics;
using SelmeBex.Services;
using SelmeBex.Services.UnitEconomics;

namespace SelmeBex.ViewModels;

/// <summary>Калькулятор юнит-экономики Ozon: состояние, пересчёт и хранилище категорий.</summary>
public sealed class OzonUnitCalculatorViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Caps how many categories UpdateCategorySuggestions puts into CategorySuggestions, both for
    /// the unfiltered list and for filtered matches.
    /// </summary>
    private const int SuggestionLimit = 50;

    /// <summary>
    /// These services are injected once in the constructor and read-only afterwards. The database
    /// service supplies category snapshots, and the tariff catalog supplies published commission
    /// rates.
    /// </summary>
    private readonly UnitEconomicsDatabaseService _databaseService;
    private readonly UserPreferencesService _preferencesService;
    private readonly OzonCommissionTariffCatalog _tariffCatalog;
    /// <summary>
    /// Exists only while LoadCategoriesAsync runs. The load creates it, disposes it and sets it
    /// back to null in its finally block. Dispose cancels it if a load is still running.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    /// <summary>
    /// These non-zero defaults let the constructor's first Recalculate produce a meaningful result
    /// before the user enters anything. For example, the list price is 1500, the purchase price is
    /// 500, the commission is 20% and the buyout is 80%.
    /// </summary>
    private double _purchasePrice = 500;
    private double _batchQuantity = 100;
    private double _lengthCm = 20;
    private double _widthCm = 15;
    private double _heightCm = 10;
    private double _purchaseCommissionPercent;
    private double _extraCostPerUnit;
    private double _extraCostPerBatch;
    private double _listPrice = 1500;
    private double _commissionPercent = 20;
    private int _schemeIndex;
    private double _fbsProcessingFee;
    private double _issueFee = 25;
    private double _ownDeliveryCost;
    private double _ownReturnCost;
    private double _acquiringPercent = 1;
    private double _buyoutPercent = 80;
    private double _otherServicesPercent;
    private double _advertisingPercent;
    private int _taxSystemIndex;
    private double _taxRatePercent = 6;
    private double _vatPercent;
    private OzonCategoryCommission? _selectedCategory;
    private bool _isBusy;
    /// <summary>
    /// These flags are true only while the matching value was last filled in by
    /// ApplyCategoryCommission. The public CommissionPercent, AcquiringPercent and IssueFee setters
    /// reset them to false.
    /// </summary>
    private bool _isCommissionAuto;
    private bool _isAcquiringAuto;
    private bool _isIssueFeeAuto;
    private string _categoryStatus = "Категории и комиссии Ozon обновляются автоматически: при запуске и раз в сутки.";
    private string _commissionSource = "Комиссия указана вручную.";
    private string _volumeSummary = "";
    private string _profitPerUnit = "";
    private string _profitPerBatch = "";
    private string _margin = "";
    private string _roi = "";
    private string _totalWithholdings = "";
    private string _totalTaxes = "";

    public ObservableCollection<OzonCategoryCommission> Categories { get; } = [];

    public ObservableCollection<OzonCategoryCommission> CategorySuggestions { get; } = [];

    public ObservableCollection<CalculatorBreakdownLine> Breakdown { get; } = [];

    public OzonUnitCalculatorViewModel(
        UnitEconomicsDatabaseService databaseService,
        UserPreferencesService preferencesService,
        OzonCommissionTariffCatalog tariffCatalog)
    {
        _databaseService = databaseService;
        _preferencesService = preferencesService;
        _tariffCatalog = tariffCatalog;
        // Runs once so that the result strings and Breakdown are filled from the default field
        // values, before any binding reads them.
        Recalculate();
    }

    public double PurchasePrice { get => _purchasePrice; set => SetInput(ref _purchasePrice, value); }
    public double BatchQuantity { get => _batchQuantity; set => SetInput(ref _batchQuantity, value); }
    public double LengthCm { get => _lengthCm; set => SetInput(ref _lengthCm, value); }
    public double WidthCm { get => _widthCm; set => SetInput(ref _widthCm, value); }
    public double HeightCm { get => _heightCm; set => SetInput(ref _heightCm, value); }
    public double PurchaseCommissionPercent { get => _purchaseCommissionPercent; set => SetInput(ref _purchaseCommissionPercent, value); }
    public double ExtraCostPerUnit { get => _extraCostPerUnit; set => SetInput(ref _extraCostPerUnit, value); }
    public double ExtraCostPerBatch { get => _extraCostPerBatch; set => SetInput(ref _extraCostPerBatch, value); }
    public double ListPrice
    {
        get => _listPrice;
        set
        {
            // SetInput recalculates with the old commission first. ApplyCategoryCommission may
            // then change the rate for the new price, which recalculates again if the rate
            // differs.
            SetInput(ref _listPrice, value);
            // Комиссия от категории зависит от цены — перезапрашиваем ставку при автоподстановке.
            if (IsCommissionAuto)
            {
                ApplyCategoryCommission();
            }
        }
    }
    /// <summary>
    /// Clearing the auto flag after every user-entered value stops later ListPrice changes from
    /// replacing the commission with a category rate. ApplyCategoryCommission relies on this order:
    /// it assigns the property first and only then sets the flag back to true.
    /// </summary>
    public double CommissionPercent { get => _commissionPercent; set { SetInput(ref _commissionPercent, value); IsCommissionAuto = false; } }
    public double FbsProcessingFee { get => _fbsProcessingFee; set => SetInput(ref _fbsProcessingFee, value); }
    /// <summary>
    /// Same pattern as CommissionPercent. A value typed by the user turns off IsIssueFeeAuto, and
    /// ApplyCategoryCommission re-enables the flag right after its own assignment.
    /// </summary>
    public double IssueFee { get => _issueFee; set { SetInput(ref _issueFee, value); IsIssueFeeAuto = false; } }
    public double OwnDeliveryCost { get => _ownDeliveryCost; set => SetInput(ref _ownDeliveryCost, value); }
    public double OwnReturnCost { get => _ownReturnCost; set => SetInput(ref _ownReturnCost, value); }
    public double AcquiringPercent { get => _acquiringPercent; set { SetInput(ref _acquiringPercent, value); IsAcquiringAuto = false; } }
    public double BuyoutPercent { get => _buyoutPercent; set => SetInput(ref _buyoutPercent, value); }
    public double OtherServicesPercent { get => _otherServicesPercent; set => SetInput(ref _otherServicesPercent, value); }
    public double AdvertisingPercent { get => _advertisingPercent; set => SetInput(ref _advertisingPercent, value); }
    public double TaxRatePercent { get => _taxRatePercent; set => SetInput(ref _taxRatePercent, value); }
    public double VatPercent { get => _vatPercent; set => SetInput(ref _vatPercent, value); }

    public int SchemeIndex
    {
        get => _schemeIndex;
        set
        {
            // Out-of-range values are clamped to 0 (FBO), 1 (FBS) or 2 (rFBS); for example, 5
            // becomes 2 and -1 becomes 0. The dependent flags are raised explicitly because they
            // are computed and have no setter of their own.
            var normalized = Math.Clamp(value, 0, 2);
            if (SetField(ref _schemeIndex, normalized))
            {
                RaisePropertyChanged(nameof(IsFbs));
                RaisePropertyChanged(nameof(IsRfbs));
                RaisePropertyChanged(nameof(ShowsIssueFee));
                // Commission and issue fee can differ per scheme, so they are re-fetched for the
                // new scheme. The explicit Recalculate that follows still runs when the re-fetch
                // changed nothing, because the scheme alone affects the result.
                ApplyCategoryCommission();
                Recalculate();
            }
        }
    }

    public int TaxSystemIndex
    {
        get => _taxSystemIndex;
        set
        {
            // The range 0..4 matches the arms of the tax-system switch in Recalculate. An
            // unchanged value returns false and skips the recalculation.
            var normalized = Math.Clamp(value, 0, 4);
            if (SetField(ref _taxSystemIndex, normalized))
            {
                Recalculate();
            }
        }
    }

    public bool IsCommissionAuto
    {
        get => _isCommissionAuto;
        // The private setter means only this class decides when a value counts as automatic. The
        // UI can only read the flag.
        private set => SetField(ref _isCommissionAuto, value);
    }

    public bool IsAcquiringAuto
    {
        get => _isAcquiringAuto;
        private set => SetField(ref _isAcquiringAuto, value);
    }

    public bool IsIssueFeeAuto
    {
        get => _isIssueFeeAuto;
        private set => SetField(ref _isIssueFeeAuto, value);
    }

    /// <summary>
    /// Index 0 is FBO, the fallback arm of the scheme switches in Recalculate and
    /// ApplyPublishedTariff.
    /// </summary>
    public bool IsFbs => SchemeIndex == 1;
    public bool IsRfbs => SchemeIndex == 2;

    /// <summary>У rFBS служебный сбор не применяется.</summary>
    public bool ShowsIssueFee => !IsRfbs;

    public OzonCategoryCommission? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // Only a different selection re-applies the category rates. Setting null switches the
            // source text back to manual but keeps the current numbers.
            if (SetField(ref _selectedCategory, value))
            {
                ApplyCategoryCommission();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // CanLoadCategories is derived from IsBusy, so its change is announced here whenever
            // IsBusy actually flips.
            if (SetField(ref _isBusy, value))
            {
                RaisePropertyChanged(nameof(CanLoadCategories));
            }
        }
    }

    public bool CanLoadCategories => !IsBusy;

    /// <summary>
    /// These are display-only strings. Recalculate, ApplyCategoryCommission and the load method
    /// produce them, and the private setters keep binding from writing them back.
    /// </summary>
    public string CategoryStatus { get => _categoryStatus; private set => SetField(ref _categoryStatus, value); }
    public string CommissionSource { get => _commissionSource; private set => SetField(ref _commissionSource, value); }
    public string VolumeSummary { get => _volumeSummary; private set => SetField(ref _volumeSummary, value); }
    public string ProfitPerUnit { get => _profitPerUnit; private set => SetField(ref _profitPerUnit, value); }
    public string ProfitPerBatch { get => _profitPerBatch; private set => SetField(ref _profitPerBatch, value); }
    public string Margin { get => _margin; private set => SetField(ref _margin, value); }
    public string Roi { get => _roi; private set => SetField(ref _roi, value); }
    public string TotalWithholdings { get => _totalWithholdings; private set => SetField(ref _totalWithholdings, value); }
    public string TotalTaxes { get => _totalTaxes; private set => SetField(ref _totalTaxes, value); }

    public async Task LoadCategoriesAsync()
    {
        // A second call while a load is in progress returns immediately instead of starting a
        // parallel load.
        if (IsBusy)
        {
            return;
        }

        try
        {
            // When no Ozon store exists, this throws before IsBusy is set. The catch below shows
            // the message in CategoryStatus, and the finally block still resets the busy state.
            var store = ResolveStore()
                ?? throw new InvalidOperationException("Добавьте магазин Ozon в «Настройках».");
            IsBusy = true;
            _cancellation = new CancellationTokenSource();
            CategoryStatus = "Загружаю категории и комиссии Ozon…";
            // A null snapshot means nothing has been stored yet. It is turned into an exception so
            // that the same catch reports it as the status text.
            var snapshot = await _databaseService.LoadOzonCategoriesAsync(store.Id, _cancellation.Token)
                ?? throw new InvalidOperationException("Категории Ozon ещё не загружены. Подождите — они обновляются автоматически.");
            // The selection is identified by both ids before Clear, so that it can be found again
            // among the freshly loaded objects.
            var selectedCategoryId = SelectedCategory?.DescriptionCategoryId;
            var selectedTypeId = SelectedCategory?.TypeId;
            Categories.Clear();
            foreach (var category in snapshot.Data)
            {
                Categories.Add(category);
            }
            if (selectedCategoryId is not null)
            {
                // If the pair no longer exists, SelectedCategory becomes null, and the commission
                // source reverts to the manual text.
                SelectedCategory = Categories.FirstOrDefault(category =>
                    category.DescriptionCategoryId == selectedCategoryId && category.TypeId == selectedTypeId);
            }
            // An empty query refills the suggestions with the first SuggestionLimit categories of
            // the new list.
            UpdateCategorySuggestions("");
            // For example, 1234 categories updated at 09:05 UTC show the count formatted with
            // group separators and the time converted to local time, in day.month.year hour:minute
            // form.
            CategoryStatus = $"Категорий: {snapshot.Data.Count:N0} · обновлено {snapshot.UpdatedAt.ToLocalTime():dd.MM.yyyy HH:mm}";
        }
        catch (OperationCanceledException)
        {
            // This is reached when Dispose cancels the token during the load, if the database call
            // observes that token.
            CategoryStatus = "Загрузка категорий Ozon отменена.";
        }
        catch (Exception exception)
        {
            CategoryStatus = $"Ошибка категорий Ozon: {exception.Message}";
        }
        finally
        {
            // The source is disposed and cleared on every path, so the next load creates a fresh
            // one. The busy flag drops only here, after the status has been set.
            _cancellation?.Dispose();
            _cancellation = null;
            IsBusy = false;
        }
    }

    /// <summary>Подставляет налогообложение выбранного магазина.</summary>
    public void ApplyStoreTaxation()
    {
        // Stores without taxation data leave the current tax settings untouched.
        var store = ResolveStore();
        if (store is null || !store.HasTaxation)
        {
            return;
        }
        // Unrecognised systems are normalised with UsnIncome as the fallback. PaymentToAccount has
        // no calculator option, so that case also leaves the tax settings as they are.
        var normalized = StoreTaxationPolicy.Normalize(store.TaxSystem, TaxSystemOption.UsnIncome);
        if (normalized == TaxSystemOption.PaymentToAccount)
        {
            return;
        }
        // Both assignments go through the setters, so each one clamps its value and triggers a
        // recalculation.
        TaxSystemIndex = StoreTaxationPolicy.ToIndex(normalized);
        TaxRatePercent = StoreTaxationPolicy.NormalizeRatePercent(store.TaxRatePercent);
    }

    private static StoreProfile? ResolveStore()
    {
        // The active store wins when it is an Ozon store. Otherwise the first Ozon store in the
        // catalog is used, and null is returned when there is none.
        var securityStore = StoreCatalogService.GetActiveStore();
        if (securityStore?.Marketplace == MarketplaceKind.Ozon)
        {
            return securityStore;
        }
        return StoreCatalogService.GetStores()
            .FirstOrDefault(store => store.Marketplace == MarketplaceKind.Ozon);
    }

    /// <summary>Снимок состояния калькулятора для сохранения вместе со сценарием.</summary>
    public CalculatorSavedCalculation CaptureState(CalculatorSavedCalculation entry)
    {
        // The `with` expression keeps every non-Ozon field of the given entry and overwrites only
        // the Ozon calculator fields. With no category selected, the ids are null and the name is
        // an empty string.
        return entry with
        {
            OzonPurchasePrice = PurchasePrice,
            OzonBatchQuantity = BatchQuantity,
            OzonLengthCm = LengthCm,
            OzonWidthCm = WidthCm,
            OzonHeightCm = HeightCm,
            OzonPurchaseCommissionPercent = PurchaseCommissionPercent,
            OzonExtraCostPerUnit = ExtraCostPerUnit,
            OzonExtraCostPerBatch = ExtraCostPerBatch,
            OzonListPrice = ListPrice,
            OzonCommissionPercent = CommissionPercent,
            OzonSchemeIndex = SchemeIndex,
            OzonFbsProcessingFee = FbsProcessingFee,
            OzonIssueFee = IssueFee,
            OzonOwnDeliveryCost = OwnDeliveryCost,
            OzonOwnReturnCost = OwnReturnCost,
            OzonAcquiringPercent = AcquiringPercent,
            OzonBuyoutPercent = BuyoutPercent,
            OzonOtherServicesPercent = OtherServicesPercent,
            OzonAdvertisingPercent = AdvertisingPercent,
            OzonTaxSystemIndex = TaxSystemIndex,
            OzonTaxRatePercent = TaxRatePercent,
            OzonVatPercent = VatPercent,
            OzonCategoryId = SelectedCategory?.DescriptionCategoryId,
            OzonTypeId = SelectedCategory?.TypeId,
            OzonCategoryName = SelectedCategory?.DisplayName ?? ""
        };
    }

    /// <summary>Восстанавливает состояние калькулятора из сохранённого сценария.</summary>
    public void ApplyState(CalculatorSavedCalculation entry)
    {
        // The backing field is assigned directly so that ApplyCategoryCommission does not run yet.
        // The category is looked up only in the categories already loaded, and it stays null if it
        // is not there.
        _selectedCategory = entry.OzonCategoryId is null
            ? null
            : Categories.FirstOrDefault(category =>
                category.DescriptionCategoryId == entry.OzonCategoryId && category.TypeId == entry.OzonTypeId);
        RaisePropertyChanged(nameof(SelectedCategory));
        // The order matters. The scheme setter may re-apply category rates, and ListPrice may do
        // so again while IsCommissionAuto is true. The later IssueFee and AcquiringPercent
        // assignments then overwrite those with the saved values. CommissionPercent comes last so
        // that the saved commission wins and all three auto flags end up false.
        SchemeIndex = entry.OzonSchemeIndex;
        TaxSystemIndex = entry.OzonTaxSystemIndex;
        PurchasePrice = entry.OzonPurchasePrice;
        BatchQuantity = entry.OzonBatchQuantity;
        LengthCm = entry.OzonLengthCm;
        WidthCm = entry.OzonWidthCm;
        HeightCm = entry.OzonHeightCm;
        PurchaseCommissionPercent = entry.OzonPurchaseCommissionPercent;
        ExtraCostPerUnit = entry.OzonExtraCostPerUnit;
        ExtraCostPerBatch = entry.OzonExtraCostPerBatch;
        ListPrice = entry.OzonListPrice;
        FbsProcessingFee = entry.OzonFbsProcessingFee;
        IssueFee = entry.OzonIssueFee;
        OwnDeliveryCost = entry.OzonOwnDeliveryCost;
        OwnReturnCost = entry.OzonOwnReturnCost;
        AcquiringPercent = entry.OzonAcquiringPercent;
        BuyoutPercent = entry.OzonBuyoutPercent;
        OtherServicesPercent = entry.OzonOtherServicesPercent;
        AdvertisingPercent = entry.OzonAdvertisingPercent;
        TaxRatePercent = entry.OzonTaxRatePercent;
        VatPercent = entry.OzonVatPercent;
        CommissionPercent = entry.OzonCommissionPercent;
        CommissionSource = "Комиссия восстановлена из сохранённого расчёта.";
    }

    public void UpdateCategorySuggestions(string query)
    {
        // Whitespace-only input counts as empty. A non-empty query keeps categories whose
        // DisplayName contains it in any letter case, in Categories order, up to SuggestionLimit.
        var normalized = query.Trim();
        var suggestions = normalized.Length == 0
            ? Categories.Take(SuggestionLimit)
            : Categories
                .Where(category => category.DisplayName.Contains(normalized, StringComparison.OrdinalIgnoreCase))
                .Take(SuggestionLimit);
        CategorySuggestions.Clear();
        foreach (var category in suggestions)
        {
            CategorySuggestions.Add(category);
        }
    }

    private void ApplyCategoryCommission()
    {
        var category = SelectedCategory;
        // Without a category, only the source text changes. The last commission, acquiring and
        // issue fee stay as they were.
        if (category is null)
        {
            CommissionSource = "Комиссия указана вручную.";
            return;
        }
        // Эквайринг, если известен, подставляем всегда.
        if (category.AcquiringRate is { } acquiring)
        {
            // Rates arrive as fractions and are shown as percentages rounded to two decimals; for
            // example, 0.015 becomes 1.5.
            AcquiringPercent = Convert.ToDouble(Math.Round(acquiring * 100m, 2));
            IsAcquiringAuto = true;
        }
        // А вот служебный сбор различается по схеме отгрузки — подставляем только по выбранной.
        if (category.GetLastMileAmount(SchemeIndex) is { } issueFee)
        {
            // Assigning IssueFee clears IsIssueFeeAuto, so the flag is set back to true only
            // afterwards. The same order is used for acquiring and commission.
            IssueFee = Convert.ToDouble(Math.Round(issueFee, 2));
            IsIssueFeeAuto = true;
        }
        // Приоритет — опубликованный Ozon тариф оплаты за услуги.
        if (ApplyPublishedTariff(category))
        {
            return;
        }
        // This fallback runs only when there is no tariff table, no matching tariff, or a rate
        // that is zero or below.
        var rate = category.GetCommissionRate(SchemeIndex);
        if (rate is not null)
        {
            CommissionPercent = Convert.ToDouble(Math.Round(rate.Value * 100m, 2));
            IsCommissionAuto = true;
            CommissionSource = $"Комиссия {CommissionPercent:N2}% — по вашим товарам.";
        }
        else
        {
            CommissionSource = "Комиссия не найдена — укажите вручную.";
        }
    }

    private bool ApplyPublishedTariff(OzonCategoryCommission category)
    {
        // The lookup uses the category path and name and is price-dependent: ForScheme receives
        // the current list price. This is why the ListPrice setter re-applies rates while
        // IsCommissionAuto is true.
        var tariff = _tariffCatalog.Table?.Find(category.Path, category.Name);
        decimal? rate = tariff is null ? null : tariff.ForScheme(SchemeIndex, Decimal(ListPrice));
        if (rate is null || rate.Value <= 0m)
        {
            return false;
        }
        CommissionPercent = Convert.ToDouble(Math.Round(rate.Value * 100m, 2));
        IsCommissionAuto = true;
        // This label is only for the source text and uses the same index mapping as Recalculate.
        var scheme = SchemeIndex switch { 1 => "FBS", 2 => "realFBS", _ => "FBO" };
        CommissionSource = $"Комиссия {CommissionPercent:N2}% — ставка Ozon для цены {ListPrice:N0} ₽, {scheme}.";
        return true;
    }

    private void Recalculate()
    {
        // Percent inputs become fractions through Rate; for example, 20 becomes 0.2. Fees that do
        // not belong to the chosen scheme are passed as 0. The FBS processing fee counts only for
        // FBS, the issue fee counts for everything except rFBS, and own delivery and return costs
        // count only for rFBS. For example, on FBO an OwnDeliveryCost of 100 is sent as 0 but
        // stays stored for a later switch.
        var input = new OzonUnitEconomicsInput
        {
            PurchasePrice = Decimal(PurchasePrice),
            BatchQuantity = Decimal(BatchQuantity),
            LengthCm = Decimal(LengthCm),
            WidthCm = Decimal(WidthCm),
            HeightCm = Decimal(HeightCm),
            PurchaseCommissionRate = Rate(PurchaseCommissionPercent),
            ExtraCostPerUnit = Decimal(ExtraCostPerUnit),
            ExtraCostPerBatch = Decimal(ExtraCostPerBatch),
            ListPrice = Decimal(ListPrice),
            CommissionRate = Rate(CommissionPercent),
            Scheme = SchemeIndex switch
            {
                1 => OzonCalculatorScheme.Fbs,
                2 => OzonCalculatorScheme.Rfbs,
                _ => OzonCalculatorScheme.Fbo
            },
            FbsProcessingFee = SchemeIndex == 1 ? Decimal(FbsProcessingFee) : 0m,
            IssueFee = IsRfbs ? 0m : Decimal(IssueFee),
            OwnDeliveryCost = IsRfbs ? Decimal(OwnDeliveryCost) : 0m,
            OwnReturnCost = IsRfbs ? Decimal(OwnReturnCost) : 0m,
            BuyoutPercent = Decimal(BuyoutPercent),
            OtherServicesRate = Rate(OtherServicesPercent),
            AdvertisingRate = Rate(AdvertisingPercent),
            AcquiringRate = Rate(AcquiringPercent),
            TaxSystem = TaxSystemIndex switch
            {
                1 => OzonTaxSystem.UsnIncomeMinusExpenses,
                2 => OzonTaxSystem.AusnIncome,
                3 => OzonTaxSystem.AusnIncomeMinusExpenses,
                4 => OzonTaxSystem.None,
                _ => OzonTaxSystem.UsnIncome
            },
            TaxRate = Rate(TaxRatePercent),
            VatRate = Rate(VatPercent)
        };
        // The calculator's result is only formatted here. Every setter that changes a value ends
        // up in this full recomputation.
        var result = OzonUnitEconomicsCalculator.Calculate(input);
        ProfitPerUnit = Money(result.ProfitPerUnit);
        ProfitPerBatch = Money(result.ProfitPerBatch);
        Margin = Percent(result.Margin);
        Roi = Percent(result.Roi);
        TotalWithholdings = Money(result.TotalWithholdings);
        TotalTaxes = Money(result.TotalTaxes);
        // rFBS has no Ozon logistics, so the base tariff is shown only for FBO and FBS.
        VolumeSummary = IsRfbs
            ? $"Расчётный объём {result.BillableVolumeLiters:N1} л · логистика Ozon не используется — доставка своя."
            : $"Расчётный объём {result.BillableVolumeLiters:N1} л · базовый тариф {Money(result.BaseTariff)}";
        // The list is rebuilt from scratch on each recalculation. Line labels switch to
        // own-delivery wording for rFBS, and the acquiring and buyout labels embed the current
        // percentages.
        Breakdown.Clear();
        Breakdown.Add(new CalculatorBreakdownLine("Себестоимость единицы", Money(result.UnitCost)));
        Breakdown.Add(new CalculatorBreakdownLine("Комиссия Ozon", Money(result.Commission)));
        Breakdown.Add(new CalculatorBreakdownLine($"Эквайринг {AcquiringPercent:N2}%", Money(result.Acquiring)));
        Breakdown.Add(new CalculatorBreakdownLine(
            IsRfbs ? "Доставка своими силами" : "Логистика доставки (тариф + обработка + выдача)",
            Money(result.DeliveryLogistics)));
        Breakdown.Add(new CalculatorBreakdownLine(
            IsRfbs ? "Возврат своими силами" : "Обратная логистика",
            Money(result.ReturnLogistics)));
        Breakdown.Add(new CalculatorBreakdownLine(
            $"Логистика с учётом выкупа {BuyoutPercent:N0}%",
            $"{Money(result.TotalLogistics)} ({Percent(result.LogisticsShare)})"));
        Breakdown.Add(new CalculatorBreakdownLine("Реклама (ДРР)", Money(result.Advertising)));
        Breakdown.Add(new CalculatorBreakdownLine("Другие услуги Ozon", Money(result.OtherServices)));
        Breakdown.Add(new CalculatorBreakdownLine("Всего удержаний Ozon", $"{Money(result.TotalWithholdings)} ({Percent(result.WithholdingsShare)})"));
        Breakdown.Add(new CalculatorBreakdownLine("К оплате поставщику", Money(result.PayoutToSeller)));
        Breakdown.Add(new CalculatorBreakdownLine("Сумма реализации (после соинвеста)", Money(result.RealizationAmount)));
        Breakdown.Add(new CalculatorBreakdownLine("НДС", Money(result.Vat)));
        Breakdown.Add(new CalculatorBreakdownLine("Налог (А)УСН", Money(result.Tax)));
        Breakdown.Add(new CalculatorBreakdownLine("Всего налогов", $"{Money(result.TotalTaxes)} ({Percent(result.TaxShare)})"));
    }

    private void SetInput(ref double field, double value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // NaN or infinity becomes 0 and negatives become 0; for example, -5 is stored as 0.
        // Recalculate runs only if the normalised value differs from the stored one.
        var normalized = double.IsFinite(value) ? Math.Max(0, value) : 0;
        // The caller's property name is passed on explicitly. Without it, CallerMemberName would
        // report SetInput instead of the bound property.
        if (SetField(ref field, normalized, propertyName))
        {
            Recalculate();
        }
    }

    private bool SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Equal values produce no event and return false. Callers use that return value to skip
        // recalculations and dependent notifications.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        RaisePropertyChanged(propertyName);
        return true;
    }

    private void RaisePropertyChanged(string? propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// This applies the same clamping as SetInput, so every value the calculator receives is finite
    /// and non-negative.
    /// </summary>
    private static decimal Decimal(double value) => double.IsFinite(value) ? Convert.ToDecimal(Math.Max(0, value)) : 0m;

    private static decimal Rate(double percent) => Decimal(percent) / 100m;

    /// <summary>
    /// Formatting follows the current culture: two decimals with group separators, followed by the
    /// rouble sign.
    /// </summary>
    private static string Money(decimal value) => $"{value.ToString("N2", CultureInfo.CurrentCulture)} ₽";

    /// <summary>
    /// P1 multiplies by 100, so the calculator's fractions display as percentages; for example,
    /// 0.153 shows as 15.3 with the culture's percent sign.
    /// </summary>
    private static string Percent(decimal value) => value.ToString("P1", CultureInfo.CurrentCulture);

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Dispose()
    {
        // Cancelling lets a running LoadCategoriesAsync end in its cancellation branch. The field
        // is left set here, and the load's own finally block clears it.
        _cancellation?.Cancel();
        _cancellation?.Dispose();
    }
}
