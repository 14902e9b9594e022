/*
 * Drives a Wildberries unit-economics calculator for one product. Every numeric input is clamped
 * to a finite, non-negative value, stored and announced through PropertyChanged. Recalculate then
 * packs all fields into a WbUnitEconomicsInput, runs WbUnitEconomicsCalculator and formats the
 * results into strings and the Breakdown list. Commission, acquiring, acceptance and storage can
 * be filled automatically from a selected category, from the store's last 30 days of metrics or
 * from a selected warehouse tariff. Each of these has an auto flag that the automatic path sets
 * after writing the value and that any manual edit clears. Reference data is loaded on demand for
 * the Wildberries store chosen by ResolveStore, and CaptureState and ApplyState copy inputs to and
 * from a saved record.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using SelmeBex.Domain.UnitEconomics;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Profitability;
using SelmeBex.Services;
using SelmeBex.Services.UnitEconomics;

namespace SelmeBex.ViewModels;

/// <summary>Калькулятор юнит-экономики Wildberries для одного товара.</summary>
public sealed class WbUnitCalculatorViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Source of the category snapshot, the warehouse tariff snapshot and the store product metrics
    /// used by the Load methods.
    /// </summary>
    private readonly UnitEconomicsDatabaseService _databaseService;
    /// <summary>
    /// Read only by LoadAcquiringFromStoreAsync, to build the taxation context passed into the
    /// product metrics query.
    /// </summary>
    private readonly UserPreferencesService _preferencesService;

    /// <summary>
    /// Holds the full list from the last LoadCategoriesAsync. CategorySuggestions is a filtered
    /// view of it, at most SuggestionLimit items, rebuilt by UpdateCategorySuggestions.
    /// </summary>
    public ObservableCollection<WbCategoryCommission> Categories { get; } = [];
    public ObservableCollection<WbCategoryCommission> CategorySuggestions { get; } = [];
    public ObservableCollection<WbBoxTariff> StorageWarehouses { get; } = [];
    /// <summary>
    /// Rebuilt from scratch on every Recalculate, so rows keep a fixed order and scheme-dependent
    /// rows appear or vanish with the scheme.
    /// </summary>
    public ObservableCollection<CalculatorBreakdownLine> Breakdown { get; } = [];
    /// <summary>
    /// Exists only while LoadCategoriesAsync runs; its finally block disposes and clears it, and
    /// Dispose cancels it if a load is still pending.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    /// <summary>
    /// Backing fields with the defaults shown on first open. Percent fields hold whole percents,
    /// such as 20 for 20%, and are turned into fractions only when Recalculate builds the input.
    /// </summary>
    double _purchasePrice = 500, _batchQuantity = 100, _lengthCm = 20, _widthCm = 15,
        _heightCm = 10, _weightKg = 0.5, _listPrice = 1500, _purchaseCommissionPercent,
        _extraCostPerUnit, _extraCostPerBatch, _commissionPercent = 20, _acquiringPercent = 2.5,
        _sppPercent, _ownDeliveryCost, _ownReturnCost, _pickupProcessingFee, _advertisingPercent,
        _storagePerUnit, _acceptancePerUnit, _taxRatePercent = 6, _vatPercent;
    /// <summary>
    /// Scheme 0, 1, 2 means FBW, FBS, DBS. Delivery type 0 to 3 maps in Recalculate to pickup
    /// point, small WB courier, oversized cargo and cargo WB courier.
    /// </summary>
    int _schemeIndex, _deliveryTypeIndex;
    /// <summary>
    /// Index 0 to 4 maps in Recalculate to USN income, USN income minus expenses, AUSN income, AUSN
    /// income minus expenses and no tax.
    /// </summary>
    int _taxSystemIndex;
    WbCategoryCommission? _selectedCategory;
    WbBoxTariff? _selectedStorageWarehouse;
    double _shipmentHours = 48, _buyoutPercent = 80, _storageDays = 30;
    bool _isBusy;
    /// <summary>
    /// Each auto flag is true only while the matching value was last written by an automatic path;
    /// the manual setters reset it to false.
    /// </summary>
    bool _isCommissionAuto;
    bool _isAcquiringAuto;
    bool _isAcceptanceAuto;
    bool _isStorageAuto;
    /// <summary>
    /// Status texts start with these defaults and are replaced by the Load and Apply methods.
    /// </summary>
    string _acquiringSource = "Эквайринг 2,5% — ставка по умолчанию; фактическая подставится из данных магазина.";
    string _categoryStatus = "Предметы и комиссии Wildberries обновляются автоматически: при запуске и раз в сутки.";
    string _commissionSource = "Комиссия указана вручную.";
    string _storageTariffStatus = "Выберите склад — хранение посчитается по тарифам Wildberries.";
    /// <summary>
    /// Result strings stay empty only until the constructor's Recalculate fills them.
    /// </summary>
    string _warningText = "", _sizeSummary = "", _profitPerUnit = "", _profitPerBatch = "";
    string _margin = "", _roi = "", _totalWithholdings = "", _totalTaxes = "";

    /// <summary>
    /// Cap on CategorySuggestions, applied both to an empty query and to a filtered one.
    /// </summary>
    const int SuggestionLimit = 50;

    public WbUnitCalculatorViewModel(UnitEconomicsDatabaseService databaseService, UserPreferencesService preferencesService)
    {
        _databaseService = databaseService;
        _preferencesService = preferencesService;
        // Runs once so the result strings and Breakdown reflect the default inputs before any
        // property is set.
        Recalculate();
    }

    /// <summary>
    /// Plain inputs go through SetInput, which normalizes the value and recalculates only if the
    /// stored value actually changed.
    /// </summary>
    public double PurchasePrice { get => _purchasePrice; set => SetInput(ref _purchasePrice, value); }
    public double BatchQuantity { get => _batchQuantity; set => SetInput(ref _batchQuantity, value); }
    /// <summary>
    /// Dimensions also re-run ApplyStorageTariff, because volume drives the FBW storage cost.
    /// </summary>
    public double LengthCm { get => _lengthCm; set => SetDimensionInput(ref _lengthCm, value); }
    public double WidthCm { get => _widthCm; set => SetDimensionInput(ref _widthCm, value); }
    public double HeightCm { get => _heightCm; set => SetDimensionInput(ref _heightCm, value); }
    public double WeightKg { get => _weightKg; set => SetInput(ref _weightKg, value); }
    public double PurchaseCommissionPercent { get => _purchaseCommissionPercent; set => SetInput(ref _purchaseCommissionPercent, value); }
    public double ExtraCostPerUnit { get => _extraCostPerUnit; set => SetInput(ref _extraCostPerUnit, value); }
    public double ExtraCostPerBatch { get => _extraCostPerBatch; set => SetInput(ref _extraCostPerBatch, value); }
    public double ListPrice { get => _listPrice; set => SetInput(ref _listPrice, value); }
    /// <summary>
    /// The auto flag is cleared after the value is written, even when the value did not change. A
    /// path that writes the value and then sets the flag to true therefore keeps it true;
    /// ApplyCategoryCommission relies on this order.
    /// </summary>
    public double CommissionPercent { get => _commissionPercent; set { SetInput(ref _commissionPercent, value); IsCommissionAuto = false; } }
    public double AcquiringPercent { get => _acquiringPercent; set { SetInput(ref _acquiringPercent, value); IsAcquiringAuto = false; } }
    public double SppPercent { get => _sppPercent; set => SetInput(ref _sppPercent, value); }
    public double OwnDeliveryCost { get => _ownDeliveryCost; set => SetInput(ref _ownDeliveryCost, value); }
    public double OwnReturnCost { get => _ownReturnCost; set => SetInput(ref _ownReturnCost, value); }
    public double PickupProcessingFee { get => _pickupProcessingFee; set => SetInput(ref _pickupProcessingFee, value); }
    public double ShipmentHours { get => _shipmentHours; set => SetInput(ref _shipmentHours, value); }
    public double BuyoutPercent { get => _buyoutPercent; set => SetInput(ref _buyoutPercent, value); }
    public double AdvertisingPercent { get => _advertisingPercent; set => SetInput(ref _advertisingPercent, value); }
    /// <summary>
    /// Storage and acceptance follow the same pattern. ApplyStorageTariff and ApplyActualAcceptance
    /// set the flag back to true right after writing.
    /// </summary>
    public double StoragePerUnit { get => _storagePerUnit; set { SetInput(ref _storagePerUnit, value); IsStorageAuto = false; } }
    public double AcceptancePerUnit { get => _acceptancePerUnit; set { SetInput(ref _acceptancePerUnit, value); IsAcceptanceAuto = false; } }
    public double TaxRatePercent { get => _taxRatePercent; set => SetInput(ref _taxRatePercent, value); }
    public double VatPercent { get => _vatPercent; set => SetInput(ref _vatPercent, value); }

    public int SchemeIndex
    {
        get => _schemeIndex;
        set
        {
            // Out-of-range indices are clamped: 5 becomes 2 (DBS) and -1 becomes 0 (FBW).
            var normalized = Math.Clamp(value, 0, 2);
            if (SetField(ref _schemeIndex, normalized))
            {
                // The derived scheme flags and warehouse texts have no setters, so their change
                // notifications are raised here by hand.
                OnPropertyChanged(nameof(IsFbw));
                OnPropertyChanged(nameof(IsFbs));
                OnPropertyChanged(nameof(IsDbs));
                OnPropertyChanged(nameof(ShowsWarehouse));
                OnPropertyChanged(nameof(ShowsDeliveryType));
                OnPropertyChanged(nameof(WarehouseLabel));
                OnPropertyChanged(nameof(WarehouseHint));
                // The commission rate depends on the scheme, and storage is charged only under
                // FBW, so both are reapplied before the final Recalculate. Each of them may
                // already recalculate through its own setters.
                ApplyCategoryCommission();
                ApplyStorageTariff();
                Recalculate();
            }
        }
    }

    public int DeliveryTypeIndex
    {
        get => _deliveryTypeIndex;
        // Clamped to 0..3, so a value of 7 is stored as 3.
        set { var normalized = Math.Clamp(value, 0, 3); if (SetField(ref _deliveryTypeIndex, normalized)) Recalculate(); }
    }

    public int TaxSystemIndex
    {
        get => _taxSystemIndex;
        // Clamped to 0..4 before it is stored and recalculated.
        set { var normalized = Math.Clamp(value, 0, 4); if (SetField(ref _taxSystemIndex, normalized)) Recalculate(); }
    }

    /// <summary>
    /// Private setters: only the automatic fill paths and the manual input setters change these
    /// flags.
    /// </summary>
    public bool IsCommissionAuto { get => _isCommissionAuto; private set => SetField(ref _isCommissionAuto, value); }
    public bool IsAcquiringAuto { get => _isAcquiringAuto; private set => SetField(ref _isAcquiringAuto, value); }
    public bool IsAcceptanceAuto { get => _isAcceptanceAuto; private set => SetField(ref _isAcceptanceAuto, value); }
    public bool IsStorageAuto { get => _isStorageAuto; private set => SetField(ref _isStorageAuto, value); }
    public bool IsFbw => SchemeIndex == 0;
    public bool IsFbs => SchemeIndex == 1;
    public bool IsDbs => SchemeIndex == 2;
    /// <summary>
    /// DBS uses neither a WB warehouse nor a WB delivery type, so both pickers are hidden for it.
    /// </summary>
    public bool ShowsWarehouse => !IsDbs;
    public bool ShowsDeliveryType => !IsDbs;

    /// <summary>
    /// Label and hint switch only on FBS. FBW and DBS share the storage wording, though the picker
    /// is hidden under DBS.
    /// </summary>
    public string WarehouseLabel => IsFbs ? "Склад привязки FBS" : "Склад хранения";

    public string WarehouseHint => IsFbs
        ? "Физический склад или сортировочный центр Wildberries, куда вы передаёте заказы: он указан у вашего склада продавца в разделе «Поставки и заказы → Мои склады и пропуска → Склады продавца». Товар при этом лежит у вас — WB не берёт хранение, но логистику до покупателя считает по тарифам этого склада («Логистика FBS, первый и дополнительный литр», коэффициент уже включён). Сдача через ПВЗ тариф не меняет: она оплачивается отдельно полем «Обработка отправления»."
        : "Склад Wildberries, куда вы поставляете товар. По его тарифам считается хранение: объём × дни, коэффициент склада уже включён.";

    public WbCategoryCommission? SelectedCategory
    {
        get => _selectedCategory;
        // A new selection writes the category's rate for the current scheme into
        // CommissionPercent. Clearing the selection keeps the number and only resets the source
        // text.
        set { if (SetField(ref _selectedCategory, value)) ApplyCategoryCommission(); }
    }

    public WbBoxTariff? SelectedStorageWarehouse
    {
        get => _selectedStorageWarehouse;
        set
        {
            if (SetField(ref _selectedStorageWarehouse, value))
            {
                // Recalculate runs first because the FBS delivery tariffs are read straight from
                // the selected warehouse. ApplyStorageTariff then rewrites StoragePerUnit, whose
                // setter recalculates again if the cost changed.
                Recalculate();
                ApplyStorageTariff();
            }
        }
    }

    public double StorageDays
    {
        get => _storageDays;
        set
        {
            // Non-finite or negative day counts become 0. Only storage is recomputed here; the
            // results refresh through StoragePerUnit's setter if the cost changes.
            var normalized = double.IsFinite(value) ? Math.Max(0, value) : 0;
            if (SetField(ref _storageDays, normalized)) ApplyStorageTariff();
        }
    }

    public string StorageTariffStatus { get => _storageTariffStatus; private set => SetField(ref _storageTariffStatus, value); }
    public string AcquiringSource { get => _acquiringSource; private set => SetField(ref _acquiringSource, value); }

    /// <summary>Подставляет фактический средний эквайринг магазина за 30 дней из валовой выручки.</summary>
    public async Task LoadAcquiringFromStoreAsync()
    {
        try
        {
            // With no Wildberries store the method returns silently and the current acquiring text
            // stays.
            var store = ResolveStore();
            if (store is null) return;

            // The taxation context is built from the saved preferences for this single store and
            // passed into the metrics query.
            var taxation = await MarketplaceProfitabilityContextFactory.CreateAsync(
                await _preferencesService.LoadAsync(),
                [store]);
            // The window runs from 29 days before today up to today, by local date.
            var toDate = DateOnly.FromDateTime(DateTime.Now.Date);
            var data = await _databaseService.LoadProductsAsync(store, toDate.AddDays(-29), toDate, taxation);
            var rows = data.Metrics;

            // Absolute values are summed, so rows recorded with a negative sign still add to the
            // totals.
            var totalRevenue = rows.Sum(row => Math.Abs(row.Revenue));
            if (totalRevenue <= 0)
            {
                AcquiringSource = "Операций за 30 дней нет — эквайринг остаётся по умолчанию.";
                return;
            }

            // Average share of revenue: acquiring of 5,000 over revenue of 200,000 gives 0.025.
            var averageAcquiring = rows.Sum(row => Math.Abs(row.Acquiring)) / totalRevenue;
            if (averageAcquiring <= 0)
            {
                AcquiringSource = "В операциях магазина эквайринг не найден — остаётся ставка по умолчанию.";
                return;
            }

            // Clamped to 0..10%, then shown in percent with two decimals: 0.025 becomes 2.50,
            // while 0.14 is capped at 10.00. The setter clears the auto flag, so the next line
            // sets it back to true.
            AcquiringPercent = (double)Math.Round(Math.Clamp(averageAcquiring, 0, 0.1m) * 100m, 2);
            IsAcquiringAuto = true;
            // Actual acceptance is applied only here, after acquiring succeeded. Its text,
            // possibly empty, is appended to the message.
            AcquiringSource = $"Эквайринг {AcquiringPercent:N2}% — фактический средний " +
                              $"по вашему магазину за 30 дней.{ApplyActualAcceptance(rows)}";
        }
        catch (Exception exception)
        {
            // Any failure from the preferences, taxation or database calls is reported in
            // AcquiringSource instead of being thrown.
            AcquiringSource = "Не удалось получить фактический эквайринг: " + exception.Message;
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set { if (SetField(ref _isBusy, value)) OnPropertyChanged(nameof(CanLoadCategories)); }
    }

    public bool CanLoadCategories => !IsBusy;
    public string CategoryStatus { get => _categoryStatus; private set => SetField(ref _categoryStatus, value); }
    public string CommissionSource { get => _commissionSource; private set => SetField(ref _commissionSource, value); }
    public string WarningText { get => _warningText; private set => SetField(ref _warningText, value); }
    public bool HasWarning => WarningText.Length > 0;
    public string SizeSummary { get => _sizeSummary; private set => SetField(ref _sizeSummary, value); }
    public string ProfitPerUnit { get => _profitPerUnit; private set => SetField(ref _profitPerUnit, value); }
    public string ProfitPerBatch { get => _profitPerBatch; private set => SetField(ref _profitPerBatch, value); }
    public string Margin { get => _margin; private set => SetField(ref _margin, value); }
    public string Roi { get => _roi; private set => SetField(ref _roi, value); }
    public string TotalWithholdings { get => _totalWithholdings; private set => SetField(ref _totalWithholdings, value); }
    public string TotalTaxes { get => _totalTaxes; private set => SetField(ref _totalTaxes, value); }

    public async Task LoadCategoriesAsync()
    {
        // A second call while a load runs is ignored; CanLoadCategories mirrors this for the UI.
        if (IsBusy) return;
        try
        {
            // Throwing here lands in the generic catch, so a missing store shows up as
            // CategoryStatus text, and the finally block still leaves IsBusy false.
            var store = ResolveStore()
                ?? throw new InvalidOperationException("Добавьте магазин Wildberries в «Настройках».");
            IsBusy = true;
            _cancellation = new CancellationTokenSource();
            CategoryStatus = "Загружаю предметы и комиссии Wildberries…";
            // A null snapshot means nothing has been stored yet and is turned into an error
            // message.
            var snapshot = await _databaseService.LoadWbCategoriesAsync(store.Id, _cancellation.Token)
                ?? throw new InvalidOperationException("Предметы Wildberries ещё не загружены. Подождите — они обновляются автоматически.");
            // The selection is remembered by SubjectId before the list is cleared, then looked up
            // again in the new list. If nothing matches, the selection becomes null and the
            // commission source falls back to the manual text.
            var selectedSubjectId = SelectedCategory?.SubjectId;
            Categories.Clear();
            foreach (var category in snapshot.Data) Categories.Add(category);
            if (selectedSubjectId is not null)
                SelectedCategory = Categories.FirstOrDefault(category => category.SubjectId == selectedSubjectId);
            // An empty query fills the suggestions with the first SuggestionLimit categories.
            UpdateCategorySuggestions("");
            CategoryStatus = $"Предметов Wildberries: {snapshot.Data.Count:N0} · обновлено {snapshot.UpdatedAt.ToLocalTime():dd.MM.yyyy HH:mm}. Начните вводить название предмета.";
        }
        catch (OperationCanceledException) { CategoryStatus = "Загрузка предметов WB отменена."; }
        catch (Exception exception) { CategoryStatus = "Ошибка предметов WB: " + exception.Message; }
        finally { _cancellation?.Dispose(); _cancellation = null; IsBusy = false; }
    }

    string ApplyActualAcceptance(IReadOnlyList<MarketplaceProductMetric> rows)
    {
        // Orders are floored at zero per row. With no orders the method returns an empty suffix
        // and leaves acceptance untouched.
        var orders = rows.Sum(row => Math.Max(0, row.Orders));
        if (orders <= 0) return "";
        // Average paid acceptance per order: 1,200 over 400 orders gives 3.00.
        var averageAcceptance = rows.Sum(row => Math.Abs(row.Acceptance)) / orders;
        if (averageAcceptance <= 0) return " Платной приёмки за 30 дней не было.";
        // The setter clears IsAcceptanceAuto, so the flag is restored right after.
        AcceptancePerUnit = (double)Math.Round(averageAcceptance, 2);
        IsAcceptanceAuto = true;
        return $" Приёмка {AcceptancePerUnit:N2} ₽ — фактическая средняя " +
               $"на заказ за 30 дней.";
    }

    /// <summary>Загружает тарифы складов Wildberries.</summary>
    public async Task LoadStorageTariffsAsync()
    {
        try
        {
            var store = ResolveStore();
            // Without a store, the existing warehouse list and selection are kept.
            if (store is null)
            {
                StorageTariffStatus = "Добавьте магазин Wildberries — тарифы складов загрузятся автоматически.";
                return;
            }

            var snapshot = await _databaseService.LoadWbBoxTariffsAsync(store.Id);
            // An empty snapshot is treated like a missing one, so the warehouse list is not
            // cleared.
            if (snapshot is null || snapshot.Data.Count == 0)
            {
                StorageTariffStatus = "Тарифы складов ещё не загружены — введите хранение вручную.";
                return;
            }
            // The selection is restored by exact ordinal name. A warehouse absent from the new
            // data leaves nothing selected, which drops the FBS delivery tariffs from the next
            // calculation.
            var selectedName = SelectedStorageWarehouse?.WarehouseName;
            StorageWarehouses.Clear();
            foreach (var tariff in snapshot.Data) StorageWarehouses.Add(tariff);
            if (selectedName is not null)
                SelectedStorageWarehouse = StorageWarehouses.FirstOrDefault(tariff =>
                    string.Equals(tariff.WarehouseName, selectedName, StringComparison.Ordinal));
            StorageTariffStatus = $"Складов с тарифами хранения: {snapshot.Data.Count:N0} · " +
                                  $"обновлено {snapshot.UpdatedAt.ToLocalTime():dd.MM.yyyy HH:mm}. " +
                                  $"Выберите склад — хранение посчитается по объёму и дням.";
        }
        catch (Exception exception) { StorageTariffStatus = "Ошибка тарифов хранения: " + exception.Message; }
    }

    void ApplyStorageTariff()
    {
        // FBS/DBS: товар хранит сам продавец либо заказы не задерживаются
        // на складе WB, поэтому тариф хранения WB для них не начисляется.
        if (!IsFbw)
        {
            // Writing through the property clears IsStorageAuto and triggers a recalculation when
            // the value was not already 0.
            StoragePerUnit = 0;
            StorageTariffStatus = IsFbs
                ? BuildFbsTariffStatus()
                : "DBS: склад и доставка ваши — хранение WB не начисляет. " +
                  "Свои складские затраты внесите в «Расходы на единицу».";
            return;
        }
        var tariff = SelectedStorageWarehouse;
        // Under FBW with no warehouse chosen, the current StoragePerUnit is left as entered.
        if (tariff is null) return;
        // Volume in liters comes from the centimetre dimensions. The storage cost comes from the
        // warehouse's daily base and per-liter rates, the volume and the day count.
        var volume = WbUnitEconomicsCalculator.CalculateVolumeLiters(Decimal(LengthCm), Decimal(WidthCm), Decimal(HeightCm));
        var cost = WbUnitEconomicsCalculator.StorageCostPerUnit(tariff.StorageBasePerDay, tariff.StorageLiterPerDay, volume, Decimal(StorageDays));
        // Rounded to two decimals before assignment. IsStorageAuto must be set after this line
        // because the setter clears it.
        StoragePerUnit = (double)Math.Round(cost, 2);
        IsStorageAuto = true;
        // The note only mirrors the 60- and 90-day thresholds; the cost itself is whatever
        // StorageCostPerUnit returned.
        var surcharge = StorageDays > 90 ? " Дни после 90-го посчитаны с двойной надбавкой." :
            StorageDays > 60 ? " Дни после 60-го посчитаны с надбавкой в полтора раза." : "";
        StorageTariffStatus = $"Хранение: {tariff.WarehouseName}, {StorageDays:N0} дн × {volume:N1} л = {Money(cost)} на единицу.{surcharge}";
    }

    string BuildFbsTariffStatus()
    {
        const string ownStorage =
            "FBS: товар хранится на вашем складе — хранение WB не начисляет. " +
            "Свои складские затраты внесите в «Расходы на единицу».";
        var tariff = SelectedStorageWarehouse;
        // Without a warehouse, or with one that lacks FBS delivery, only the prompt to pick one is
        // appended.
        if (tariff?.HasFbsDelivery != true)
            return ownStorage + " Выберите склад — логистика посчитается по тарифам FBS Wildberries.";
        return ownStorage +
               $" Логистика FBS: {tariff.WarehouseName}, " +
               $"{tariff.FbsDeliveryBase:N2} ₽ за первый литр + {tariff.FbsDeliveryLiter:N2} ₽ за дополнительный " +
               $"(коэффициент склада уже включён).";
    }

    /// <summary>Подставляет налогообложение выбранного магазина в оба налоговых поля калькулятора.</summary>
    public void ApplyStoreTaxation()
    {
        var store = ResolveStore();
        // Stores without taxation data leave both tax fields as they are.
        if (store is null || !store.HasTaxation) return;
        // Unrecognized systems normalize to USN income. A payment-to-account result returns before
        // anything is written.
        var normalized = StoreTaxationPolicy.Normalize(store.TaxSystem, TaxSystemOption.UsnIncome);
        if (normalized == TaxSystemOption.PaymentToAccount) return;
        // The index setter recalculates, and the rate setter recalculates again if the rate
        // differs.
        TaxSystemIndex = StoreTaxationPolicy.ToIndex(normalized);
        TaxRatePercent = StoreTaxationPolicy.NormalizeRatePercent(store.TaxRatePercent);
    }

    static StoreProfile? ResolveStore()
    {
        // Prefers the active store when it is a Wildberries one, otherwise the first Wildberries
        // store in the catalog, or null if there is none.
        var selected = StoreCatalogService.GetActiveStore();
        return selected?.Marketplace == MarketplaceKind.Wildberries
            ? selected
            : StoreCatalogService.GetStores().FirstOrDefault(store => store.Marketplace == MarketplaceKind.Wildberries);
    }

    /// <summary>
    /// Copies every input, plus the category id and display name, into a new record through a with
    /// expression. Results are not stored, since Recalculate rebuilds them.
    /// </summary>
    public CalculatorSavedCalculation CaptureState(CalculatorSavedCalculation entry) => entry with
    {
        WbPurchasePrice = PurchasePrice, WbBatchQuantity = BatchQuantity, WbLengthCm = LengthCm,
        WbWidthCm = WidthCm, WbHeightCm = HeightCm, WbWeightKg = WeightKg,
        WbPurchaseCommissionPercent = PurchaseCommissionPercent, WbExtraCostPerUnit = ExtraCostPerUnit,
        WbExtraCostPerBatch = ExtraCostPerBatch, WbListPrice = ListPrice, WbCommissionPercent = CommissionPercent,
        WbAcquiringPercent = AcquiringPercent, WbSppPercent = SppPercent, WbSchemeIndex = SchemeIndex,
        WbDeliveryTypeIndex = DeliveryTypeIndex, WbOwnDeliveryCost = OwnDeliveryCost,
        WbOwnReturnCost = OwnReturnCost, WbPickupProcessingFee = PickupProcessingFee,
        WbShipmentHours = ShipmentHours, WbBuyoutPercent = BuyoutPercent, WbAdvertisingPercent = AdvertisingPercent,
        WbStoragePerUnit = StoragePerUnit, WbAcceptancePerUnit = AcceptancePerUnit, WbTaxSystemIndex = TaxSystemIndex,
        WbTaxRatePercent = TaxRatePercent, WbVatPercent = VatPercent, WbSubjectId = SelectedCategory?.SubjectId,
        WbCategoryName = SelectedCategory?.DisplayName ?? ""
    };

    public void ApplyState(CalculatorSavedCalculation entry)
    {
        // The field is set directly so the category's rate does not overwrite the saved
        // commission; only a notification is raised. The lookup needs Categories already loaded,
        // otherwise the selection becomes null.
        _selectedCategory = entry.WbSubjectId is null ? null : Categories.FirstOrDefault(category => category.SubjectId == entry.WbSubjectId);
        OnPropertyChanged(nameof(SelectedCategory));
        // Indices come first because a scheme change reapplies category commission and storage;
        // the saved values written below then overwrite those.
        SchemeIndex = entry.WbSchemeIndex;
        DeliveryTypeIndex = entry.WbDeliveryTypeIndex;
        TaxSystemIndex = entry.WbTaxSystemIndex;
        PurchasePrice = entry.WbPurchasePrice; BatchQuantity = entry.WbBatchQuantity;
        LengthCm = entry.WbLengthCm; WidthCm = entry.WbWidthCm; HeightCm = entry.WbHeightCm;
        WeightKg = entry.WbWeightKg; PurchaseCommissionPercent = entry.WbPurchaseCommissionPercent;
        ExtraCostPerUnit = entry.WbExtraCostPerUnit; ExtraCostPerBatch = entry.WbExtraCostPerBatch;
        ListPrice = entry.WbListPrice; AcquiringPercent = entry.WbAcquiringPercent; SppPercent = entry.WbSppPercent;
        OwnDeliveryCost = entry.WbOwnDeliveryCost; OwnReturnCost = entry.WbOwnReturnCost;
        PickupProcessingFee = entry.WbPickupProcessingFee; ShipmentHours = entry.WbShipmentHours;
        BuyoutPercent = entry.WbBuyoutPercent; AdvertisingPercent = entry.WbAdvertisingPercent;
        // Storage is set after the dimensions because each dimension setter may recompute FBW
        // storage from the warehouse tariff.
        StoragePerUnit = entry.WbStoragePerUnit; AcceptancePerUnit = entry.WbAcceptancePerUnit;
        TaxRatePercent = entry.WbTaxRatePercent; VatPercent = entry.WbVatPercent;
        // Commission is written last so it wins over any rate the scheme change applied. This
        // leaves IsCommissionAuto false.
        CommissionPercent = entry.WbCommissionPercent; CommissionSource = "Комиссия восстановлена из сохранённого расчёта.";
    }

    public void UpdateCategorySuggestions(string query)
    {
        // Matching is a case-insensitive substring search on DisplayName, kept in list order and
        // capped at SuggestionLimit. Whitespace-only input counts as empty.
        var normalized = query.Trim();
        var matches = normalized.Length == 0 ? Categories.Take(SuggestionLimit) :
            Categories.Where(category => category.DisplayName.Contains(normalized, StringComparison.OrdinalIgnoreCase)).Take(SuggestionLimit);
        CategorySuggestions.Clear();
        foreach (var category in matches) CategorySuggestions.Add(category);
    }

    void ApplyCategoryCommission()
    {
        var category = SelectedCategory;
        if (category is null)
        {
            CommissionSource = "Комиссия указана вручную.";
            return;
        }
        // Scheme 1 takes the FBS rate, scheme 2 the FBS express rate and any other value the FBW
        // rate. Rates are fractions, so 0.195 becomes 19.50.
        var rate = SchemeIndex switch
        {
            1 => category.FbsCommissionRate,
            2 => category.FbsExpressCommissionRate,
            _ => category.FbwCommissionRate
        };
        CommissionPercent = (double)Math.Round(rate * 100m, 2);
        // Must follow the CommissionPercent assignment, whose setter resets the flag.
        IsCommissionAuto = true;
        var scheme = SchemeIndex switch { 1 => "FBS", 2 => "DBS", _ => "FBW" };
        CommissionSource = $"Комиссия {CommissionPercent:N2}% подставлена по предмету " +
            $"«{category.SubjectName}» для схемы {scheme}.";
    }

    void Recalculate()
    {
        // Every numeric field passes through Decimal or Rate, so the calculator receives
        // non-negative values and fractions rather than percents. FBS tariffs are null when no
        // warehouse is selected. Shipment hours use banker's rounding, so 47.5 and 48.5 both
        // become 48.
        var input = new WbUnitEconomicsInput
        {
            PurchasePrice = Decimal(PurchasePrice), BatchQuantity = Decimal(BatchQuantity),
            LengthCm = Decimal(LengthCm), WidthCm = Decimal(WidthCm), HeightCm = Decimal(HeightCm),
            WeightKg = Decimal(WeightKg), PurchaseCommissionRate = Rate(PurchaseCommissionPercent),
            ExtraCostPerUnit = Decimal(ExtraCostPerUnit), ExtraCostPerBatch = Decimal(ExtraCostPerBatch),
            ListPrice = Decimal(ListPrice), CommissionRate = Rate(CommissionPercent),
            Scheme = SchemeIndex switch { 1 => WbCalculatorScheme.Fbs, 2 => WbCalculatorScheme.Dbs, _ => WbCalculatorScheme.Fbw },
            DeliveryType = DeliveryTypeIndex switch { 1 => WbDeliveryType.WbCourierSmall, 2 => WbDeliveryType.CargoOversized, 3 => WbDeliveryType.CargoWbCourier, _ => WbDeliveryType.PickupPoint },
            OwnDeliveryCost = Decimal(OwnDeliveryCost), OwnReturnCost = Decimal(OwnReturnCost),
            PickupPointProcessingFee = Decimal(PickupProcessingFee), ShipmentHours = Convert.ToInt32(Math.Max(0, Math.Round(ShipmentHours))),
            BuyoutPercent = Decimal(BuyoutPercent), AdvertisingRate = Rate(AdvertisingPercent),
            StoragePerUnit = Decimal(StoragePerUnit), AcceptancePerUnit = Decimal(AcceptancePerUnit),
            FbsDeliveryBase = SelectedStorageWarehouse?.FbsDeliveryBase,
            FbsDeliveryLiter = SelectedStorageWarehouse?.FbsDeliveryLiter,
            SppRate = Rate(SppPercent), AcquiringRate = Rate(AcquiringPercent),
            TaxSystem = TaxSystemIndex switch
            {
                1 => WbTaxSystem.UsnIncomeMinusExpenses,
                2 => WbTaxSystem.AusnIncome,
                3 => WbTaxSystem.AusnIncomeMinusExpenses,
                4 => WbTaxSystem.None,
                _ => WbTaxSystem.UsnIncome
            },
            TaxRate = Rate(TaxRatePercent), VatRate = Rate(VatPercent)
        };
        // All figures come from the calculator; this method only formats them.
        var metrics = WbUnitEconomicsCalculator.Calculate(input);
        ProfitPerUnit = Money(metrics.ProfitPerUnit); ProfitPerBatch = Money(metrics.ProfitPerBatch);
        Margin = Percent(metrics.Margin); Roi = Percent(metrics.Roi);
        TotalWithholdings = Money(metrics.TotalWithholdings); TotalTaxes = Money(metrics.TotalTaxes);
        SizeSummary = $"{SizeText(metrics.SizeCategory)} · {metrics.VolumeLiters:N1} л";
        WarningText = BuildWarning(metrics.SizeCategory, input.DeliveryType);
        // HasWarning is computed from WarningText, so its change is raised by hand.
        OnPropertyChanged(nameof(HasWarning));
        // Breakdown is cleared and refilled each time. The FBS auto-return row appears only for
        // FBS, and the storage and acceptance row only for FBW.
        Breakdown.Clear();
        Breakdown.Add(new("Себестоимость единицы", Money(metrics.UnitCost)));
        Breakdown.Add(new("Комиссия WB (со сроком отгрузки)", $"{Money(metrics.Commission)} ({Percent(metrics.EffectiveCommissionRate)})"));
        Breakdown.Add(new($"Эквайринг {AcquiringPercent:N2}%", Money(metrics.Acquiring)));
        // The label notes when delivery was priced from the FBS warehouse tariff.
        Breakdown.Add(new(metrics.UsesFbsTariff
            ? "Доставка до покупателя (тариф FBS склада)"
            : "Доставка до покупателя", Money(metrics.DeliveryCost)));
        Breakdown.Add(new("Логистика возврата", Money(metrics.ReturnLogistics)));
        Breakdown.Add(new($"Логистика с учётом выкупа {BuyoutPercent:N0}%", $"{Money(metrics.TotalLogistics)} ({Percent(metrics.LogisticsShare)})"));
        if (input.Scheme == WbCalculatorScheme.Fbs)
            Breakdown.Add(new("Автовозвраты FBS (справочно)", Money(metrics.AutoReturnCost)));
        Breakdown.Add(new("Реклама", Money(metrics.Advertising)));
        if (IsFbw) Breakdown.Add(new("Хранение и приёмка", Money(metrics.WarehouseServices)));
        Breakdown.Add(new("Всего удержаний WB", $"{Money(metrics.TotalWithholdings)} ({Percent(metrics.WithholdingsShare)})"));
        Breakdown.Add(new("Цена с СПП", Money(metrics.PriceWithSpp)));
        Breakdown.Add(new("НДС", Money(metrics.Vat))); Breakdown.Add(new("Налог УСН", Money(metrics.UsnTax)));
        Breakdown.Add(new("Всего налогов", $"{Money(metrics.TotalTaxes)} ({Percent(metrics.TaxShare)})"));
        Breakdown.Add(new("Всего затрат на единицу", Money(metrics.TotalCostPerUnit)));
    }

    static string BuildWarning(WbSizeCategory category, WbDeliveryType deliveryType)
    {
        // Unknown size means dimensions or weight are missing, and this check takes precedence
        // over the delivery-type check.
        if (category == WbSizeCategory.Unknown) return "Введите габариты и вес: без них логистика не считается.";
        // Sizes that require courier delivery conflict with the pickup point and small WB courier
        // types; only those two types trigger the warning.
        var courierUnachievable = WbUnitEconomicsCalculator.RequiresCourierDelivery(category)
                                  && deliveryType is WbDeliveryType.PickupPoint or WbDeliveryType.WbCourierSmall;
        return courierUnachievable ? "СГТ доставляется только грузовой доставкой — выберите грузовой тип." : "";
    }

    /// <summary>
    /// Size labels. Any category not listed, including Unknown, shows the missing-dimensions text.
    /// </summary>
    static string SizeText(WbSizeCategory category) => category switch
    {
        WbSizeCategory.Small => "МГТ", WbSizeCategory.Oversized => "СГТ",
        WbSizeCategory.Large => "КГТ+", _ => "Габариты не заданы"
    };

    /// <summary>Общий ввод для чисел, которым недопустимы отрицательные значения.</summary>
    void SetInput(ref double field, double value, [CallerMemberName] string? propertyName = null)
    {
        // NaN and infinities become 0, and negatives are raised to 0, so -5 is stored as 0.
        // Recalculate runs only when the stored value actually changed.
        var normalized = double.IsFinite(value) ? Math.Max(0, value) : 0;
        if (SetField(ref field, normalized, propertyName)) Recalculate();
    }

    /// <summary>Ввод габарита меняет не только расчёт, но и стоимость хранения.</summary>
    void SetDimensionInput(ref double field, double value, [CallerMemberName] string? propertyName = null)
    {
        // Same normalization. Storage is recomputed after the results because ApplyStorageTariff
        // may change StoragePerUnit, which recalculates once more.
        var normalized = double.IsFinite(value) ? Math.Max(0, value) : 0;
        if (SetField(ref field, normalized, propertyName))
        {
            Recalculate();
            ApplyStorageTariff();
        }
    }

    /// <summary>
    /// Returns false and raises nothing when the value equals the current one under the default
    /// comparer. Every setter uses this result to skip further work.
    /// </summary>
    bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    void OnPropertyChanged(string? propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Non-finite and negative values map to 0 here as well, so values that bypass the setters
    /// still reach the calculator as non-negative decimals.
    /// </summary>
    static decimal Decimal(double value) => double.IsFinite(value) ? Convert.ToDecimal(Math.Max(0, value)) : 0;
    /// <summary>
    /// Turns a whole percent into a fraction: 2.5 becomes 0.025.
    /// </summary>
    static decimal Rate(double percent) => Decimal(percent) / 100m;
    /// <summary>
    /// Two decimals in the current culture, followed by the ruble sign.
    /// </summary>
    static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture) + " ₽";
    /// <summary>
    /// P1 multiplies by 100, so a fraction of 0.253 prints as 25.3% in the current culture's
    /// format.
    /// </summary>
    static string Percent(decimal value) => value.ToString("P1", CultureInfo.CurrentCulture);

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>Освобождает ресурсы.</summary>
    public void Dispose()
    {
        // Cancels a category load still in flight, so its awaited database call can stop.
        _cancellation?.Cancel();
        _cancellation?.Dispose();
    }
}
