/*
 * Builds one row of a price-monitoring table from a monitored target, its latest observation and
 * the seller's own prices, sizes, vendor code and photo. Almost every member is derived on read
 * from values fixed in the constructor. The only mutable state is the size-expansion and
 * refreshing flags, whose setters raise PropertyChanged for themselves and for the properties
 * computed from them. Market columns are addressed by string keys made of a prefix plus a slice
 * size. The keys are resolved against the observation's price distribution, and the seller's own
 * price is compared with the resolved value to produce a percentage text and a colour signal.
 */
using System.ComponentModel;
using System.Globalization;
using SelmeBex.Domain.Marketplaces;
using SelmeBex.Domain.Pricing;
using SelmeBex.Domain.Tables;

namespace SelmeBex.ViewModels;

public sealed class PriceMonitoringTargetRow : INotifyPropertyChanged
{
    /// <summary>
    /// Фиксированный короткий текст ошибки сбора, показывается вместо сырого текста ошибки.
    /// </summary>
    public const string CollectionFailureText =
        "Не получилось получить цены конкурентов. Отключите VPN или попробуйте запустить обновление позже.";

    /// <summary>
    /// Used for all money, percent and time formatting, so group and decimal separators follow
    /// ru-RU regardless of the user's locale.
    /// </summary>
    private static readonly CultureInfo RussianCulture = CultureInfo.GetCultureInfo("ru-RU");
    /// <summary>
    /// The backing fields for IsRefreshing and IsSizesExpanded are the only state that changes
    /// after construction.
    /// </summary>
    private bool _isRefreshing;
    private bool _isSizesExpanded;

    /// <summary>
    /// Строка таблицы «Цены и мониторинг»: карточка товара продавца и последнее
    /// наблюдение цены по отслеживаемой цели. <paramref name="storeName"/> — название
    /// магазина. <paramref name="sellerPrice"/> и <paramref name="sellerBasePrice"/> —
    /// текущая и базовая цены продавца (неположительные значения отбрасываются);
    /// <paramref name="vendorCode"/>, <paramref name="photoUrl"/> — артикул продавца и миниатюра.
    /// <paramref name="sizes"/> — размеры товара с их ценами.
    /// </summary>
    public PriceMonitoringTargetRow(
        PriceMonitorTarget target,
        PriceMonitorObservation? latest,
        string storeName,
        decimal? sellerPrice = null,
        string vendorCode = "",
        string photoUrl = "",
        decimal? sellerBasePrice = null,
        bool editableSizePrice = false,
        IReadOnlyList<PriceMonitoringSizeRow>? sizes = null)
    {
        EditableSizePrice = editableSizePrice;
        // A null size list becomes empty, so Count and the size texts never need a null check.
        Sizes = sizes ?? [];
        VendorCode = vendorCode.Trim();
        PhotoUrl = photoUrl.Trim();
        Target = target;
        Latest = latest;
        // A blank store name is replaced with a placeholder so MarketplaceStoreText never shows
        // empty quotes.
        StoreName = string.IsNullOrWhiteSpace(storeName) ? "Неизвестный" : storeName.Trim();
        // Non-positive seller prices are dropped to null, so the fallback chains below move on to
        // the observation's price instead.
        SellerPrice = sellerPrice is > 0 ? sellerPrice : null;
        SellerBasePrice = sellerBasePrice is > 0 ? sellerBasePrice : null;
    }

    public PriceMonitorTarget Target { get; }
    public PriceMonitorObservation? Latest { get; }
    public string StoreName { get; }
    public decimal? SellerPrice { get; }

    /// <summary>
    /// Базовая цена продавца товара до применения скидки.
    /// </summary>
    public decimal? SellerBasePrice { get; }

    /// <summary>
    /// Товар дал явные размеры с персональными ценами.
    /// </summary>
    public bool EditableSizePrice { get; }

    public IReadOnlyList<PriceMonitoringSizeRow> Sizes { get; }

    /// <summary>
    /// A single size does not count as having sizes, so the expander appears only for two or more.
    /// </summary>
    public bool HasSizes => Sizes.Count > 1;

    public bool IsSizesExpanded
    {
        get => _isSizesExpanded;
        set
        {
            // Skipping equal values avoids redundant notifications. The glyph and tooltip are
            // derived from this flag, so they are raised as well, or the bound button would not
            // update.
            if (_isSizesExpanded == value) return;
            _isSizesExpanded = value;
            OnPropertyChanged(nameof(IsSizesExpanded));
            OnPropertyChanged(nameof(SizesGlyph));
            OnPropertyChanged(nameof(SizesTooltip));
        }
    }

    public string SizesGlyph => IsSizesExpanded ? "\uE70D" : "\uE76C";

    /// <summary>
    /// Компактный признак мульти-размерной карточки: число размеров.
    /// </summary>
    public string SizesText => $"{Sizes.Count} {PriceMonitoringSizeRow.SizeWord(Sizes.Count)}";

    /// <summary>Подсказка кнопки раскрытия размеров.</summary>
    public string SizesTooltip => IsSizesExpanded
        ? "Скрыть размеры товара"
        : Target.Marketplace == MarketplaceKind.Ozon
            ? "Показать размеры модели: у каждого своя цена"
            : "Показать размеры товара";

    /// <summary>
    /// Скидка продавца на товар в целых процентах: `100 - price/base`. Nullable без обеих частей.
    /// </summary>
    public decimal? SellerDiscountPercent
    {
        get
        {
            // Both prices must be present. For example, base 2000 and price 1500 give (1 − 0.75) ×
            // 100 = 25. A price above the base clamps to 0.
            if (SellerBasePrice is not { } basePrice || SellerPrice is not { } price) return null;
            return Math.Round(
                Math.Max(0m, (1m - price / basePrice) * 100m),
                0,
                MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>
    /// Falls back from the seller's base price to the seller's current price, then to the observed
    /// product price. A row without a base price still shows a figure here.
    /// </summary>
    public string BasePriceText => Money(SellerBasePrice ?? SellerPrice ?? Latest?.ProductPrice);

    public string DiscountPercentText =>
        SellerDiscountPercent is { } percent
            ? percent.ToString("0", RussianCulture) + " %"
            : "—";

    public string Id => Target.Id;

    /// <summary>
    /// Фото карточки продавца. Без него берётся картинка цели, затем продуктовая иконка.
    /// </summary>
    public string PhotoUrl { get; }

    /// <summary>
    /// The order is the seller photo, then the target's product image, then the bundled app icon.
    /// Whitespace-only URLs count as absent.
    /// </summary>
    public string ImageUrl => string.IsNullOrWhiteSpace(PhotoUrl)
        ? !string.IsNullOrWhiteSpace(Target.ProductImageUrl)
            ? Target.ProductImageUrl
            : "ms-appx:///Assets/Square44x44Logo.scale-200.png"
        : PhotoUrl;

    public string ProductName => Target.ProductName;

    /// <summary>
    /// The Uri constructor throws if the policy returns a string that is not a valid absolute URI.
    /// </summary>
    public Uri ProductPageUri =>
        new(PriceMonitoringPolicy.BuildProductPageUrl(Target.Marketplace, Target.ProductId));

    /// <summary>
    /// Any marketplace other than Ozon is labelled Wildberries.
    /// </summary>
    public string MarketplaceText => Target.Marketplace switch
    {
        MarketplaceKind.Ozon => "Ozon",
        _ => "Wildberries"
    };

    public string MarketplaceStoreText => $"{MarketplaceText} · Магазин «{StoreName}»";

    public string VendorCode { get; }

    public string ArticlesText
    {
        get
        {
            var values = new List<string>(2);
            if (VendorCode.Length > 0) values.Add(VendorCode);
            // A ProductId of zero or less is omitted. For example, vendor code "AB-1" and id 12345
            // give "AB-1   12345", joined with three spaces.
            if (Target.ProductId > 0) values.Add(Target.ProductId.ToString(CultureInfo.InvariantCulture));
            return values.Count == 0 ? "" : string.Join("   ", values);
        }
    }

    public string ProductIdentityText =>
        Target.Marketplace == MarketplaceKind.Ozon ? $"SKU {Target.ProductId}" : $"арт. {Target.ProductId}";

    public bool IsWildberriesBadgeVisible => Target.Marketplace == MarketplaceKind.Wildberries;

    public bool IsOzonBadgeVisible => Target.Marketplace == MarketplaceKind.Ozon;

    public bool IsKeywordTarget => Target.Mode == PriceMonitoringMode.Keyword;

    public string ModeText => Target.Mode == PriceMonitoringMode.Keyword
        ? "По ключевому запросу"
        : "Карточка конкурента";

    public string SourceText => Target.Mode == PriceMonitoringMode.Keyword
        ? $"По запросу «{Target.Keyword}» · {Target.RegionName}"
        : $"По карточке «{CompetitorName}» · {Target.RegionName}";

    /// <summary>
    /// Falls back to a generic label when there is no observation or its competitor name is blank.
    /// </summary>
    public string CompetitorName =>
        string.IsNullOrWhiteSpace(Latest?.CompetitorProductName) ? "Конкурент" : Latest.CompetitorProductName;

    /// <summary>
    /// A LastError made only of whitespace counts as no error.
    /// </summary>
    public bool HasError => Target.LastError.Trim().Length > 0;

    /// <summary>
    /// Фиксированный короткий текст вместо сырого Target.LastError.
    /// </summary>
    public string ErrorText => HasError ? CollectionFailureText : "";

    public bool IsRefreshing
    {
        get => _isRefreshing;
        set
        {
            // ShowErrorIcon depends on this flag, so it is notified together with it.
            if (_isRefreshing == value) return;
            _isRefreshing = value;
            OnPropertyChanged(nameof(IsRefreshing));
            OnPropertyChanged(nameof(ShowErrorIcon));
        }
    }

    /// <summary>
    /// The error icon is hidden while a refresh is running, even if the previous attempt failed.
    /// </summary>
    public bool ShowErrorIcon => !IsRefreshing && HasError;

    public string RefreshStatusText => Target.LastAttemptAt is { } attemptedAt
        ? $"Обновлено {FormatAttempt(attemptedAt)}"
        : "Ещё не обновлялось";

    private static string FormatAttempt(DateTimeOffset attemptedAt)
    {
        // Attempts made on today's local date show only the time, such as "14:05". Older ones add
        // the day and month, such as "03.11 14:05".
        var local = attemptedAt.ToLocalTime();
        return local.Date == DateTimeOffset.Now.Date
            ? local.ToString("HH:mm", RussianCulture)
            : local.ToString("dd.MM HH:mm", RussianCulture);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged for the given property name if any handler is attached.
    /// </summary>
    private void OnPropertyChanged(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Своя цена продавца с fallback на снимок наблюдения.
    /// </summary>
    public string ProductPriceText => Money(SellerPrice ?? Latest?.ProductPrice);

    /// <summary>
    /// The seller's own price takes priority over the observed card price, exactly as in
    /// ProductPriceText.
    /// </summary>
    public string PortalCardPriceText => Money(SellerPrice ?? Latest?.PortalCardPrice);

    private PriceDistributionSnapshot? Distribution => Latest?.Distribution;

    /// <summary>
    /// Returns a dash when there is no distribution or it reports no data. Price-column keys return
    /// formatted money. "price_coverage" returns a priced-of-total count. Any other key returns an
    /// empty string.
    /// </summary>
    public string MarketColumnText(string columnKey)
    {
        var distribution = Distribution;
        if (distribution is null || !distribution.HasData) return "—";

        if (IsMarketPriceColumn(columnKey)) return Money(MarketColumnValue(columnKey));

        // Example: 8 priced products out of 10 show as "8 из 10". A zero product count shows a
        // dash instead.
        return columnKey == "price_coverage"
            ? distribution.ProductCount == 0 ? "—" : $"{distribution.PricedProductCount} из {distribution.ProductCount}"
            : "";
    }

    /// <summary>
    /// Exposes the same raw value as the market price column. It is null for coverage or unknown
    /// keys and when there is no data.
    /// </summary>
    public decimal? ComparableValue(string columnKey) => MarketColumnValue(columnKey);

    /// <summary>
    /// True only when both the own price and the column value are positive. This matches the case
    /// in which DifferenceText shows a percentage rather than a dash.
    /// </summary>
    public bool HasDifference(string columnKey) =>
        OwnPrice is > 0
        && ComparableValue(columnKey) is > 0;

    public string DifferenceText(string columnKey) =>
        ShortComparison(OwnPrice, ComparableValue(columnKey));

    public TableValueSignal DifferenceSignal(string columnKey) =>
        DiffSignal(OwnPrice, ComparableValue(columnKey));

    /// <summary>
    /// Example: "price_median_top10" matches the median prefix with the suffix 10. The slice whose
    /// Size is 10 is found and its Median is returned. A missing slice yields null.
    /// </summary>
    private decimal? MarketColumnValue(string columnKey)
    {
        var distribution = Distribution;
        if (distribution is null || !distribution.HasData) return null;
        if (TryReadNumber(columnKey, "price_min_top", out var minSize)) return Slice(distribution, minSize)?.MinPrice;
        if (TryReadNumber(columnKey, "price_max_top", out var maxSize)) return Slice(distribution, maxSize)?.MaxPrice;
        if (TryReadNumber(columnKey, "price_median_top", out var medianSize)) return Slice(distribution, medianSize)?.Median;
        if (TryReadNumber(columnKey, "price_weighted_top", out var weightedSize)) return Slice(distribution, weightedSize)?.WeightedMean;
        if (TryReadNumber(columnKey, "price_mean_top", out var arithmeticSize)) return Slice(distribution, arithmeticSize)?.Mean;
        return null;
    }

    /// <summary>
    /// This list of prefixes has to match the one in MarketColumnValue. A prefix added in only one
    /// of them would show as an empty cell or an unformatted value.
    /// </summary>
    private static bool IsMarketPriceColumn(string columnKey) =>
        TryReadNumber(columnKey, "price_min_top", out _) || TryReadNumber(columnKey, "price_max_top", out _)
        || TryReadNumber(columnKey, "price_median_top", out _) || TryReadNumber(columnKey, "price_weighted_top", out _)
        || TryReadNumber(columnKey, "price_mean_top", out _);

    private static string ShortComparison(decimal? own, decimal? benchmark)
    {
        // Example: own 1100 against 1000 gives a delta of 100, which is 10% of the benchmark and
        // shows as "выше на 10,0%". A difference under 0.01 counts as the same level.
        if (own is not > 0 || benchmark is not > 0) return "—";
        var delta = own.Value - benchmark.Value;
        if (Math.Abs(delta) < 0.01m) return "на одном уровне";
        var percent = Math.Abs(delta) / benchmark.Value * 100m;
        var magnitude = percent.ToString("N1", RussianCulture);
        return delta > 0
            ? $"выше на {magnitude}%"
            : $"ниже на {magnitude}%";
    }

    /// <summary>
    /// Takes the first slice with the requested size. If sizes repeat, later slices are ignored.
    /// </summary>
    private static PriceSliceStat? Slice(PriceDistributionSnapshot distribution, int size) =>
        distribution.Slices.FirstOrDefault(slice => slice.Size == size);

    private static bool TryReadNumber(string key, string prefix, out int value)
    {
        // The output is reset first, so a key with the wrong prefix still returns 0. A bare prefix
        // fails because the empty suffix does not parse. NumberStyles.Integer also accepts a sign
        // and surrounding whitespace.
        value = 0;
        return key.StartsWith(prefix, StringComparison.Ordinal)
            && int.TryParse(key.AsSpan(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Из чего сделана цель: для режима «По карточке» — имя карточки конкурента,
    /// для «По запросу» — фраза поиска.
    /// </summary>
    public string SourceOnlyText => Target.Mode == PriceMonitoringMode.Keyword
        ? Target.Keyword
        : $"Карточка «{CompetitorName}»";

    /// <summary>
    /// This is the same fallback chain as ProductPriceText. All difference texts and signals
    /// compare against this value.
    /// </summary>
    private decimal? OwnPrice => SellerPrice ?? Latest?.ProductPrice;

    /// <summary>
    /// An own price equal to or below the benchmark is Positive, and a higher one is Negative. If
    /// either price is missing or non-positive, the result is Neutral.
    /// </summary>
    private static TableValueSignal DiffSignal(decimal? own, decimal? benchmark) =>
        own is > 0 && benchmark is > 0
            ? own <= benchmark ? TableValueSignal.Positive : TableValueSignal.Negative
            : TableValueSignal.Neutral;

    public bool Matches(string? value)
    {
        // An empty or blank filter matches every row. Otherwise the trimmed text is searched
        // case-insensitively in the current culture across name, identity, vendor code, store and
        // source texts.
        if (string.IsNullOrWhiteSpace(value)) return true;
        var needle = value.Trim();
        return ProductName.Contains(needle, StringComparison.CurrentCultureIgnoreCase)
               || ProductIdentityText.Contains(needle, StringComparison.CurrentCultureIgnoreCase)
               || VendorCode.Contains(needle, StringComparison.CurrentCultureIgnoreCase)
               || MarketplaceStoreText.Contains(needle, StringComparison.CurrentCultureIgnoreCase)
               || SourceText.Contains(needle, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Rounds to whole rubles with ru-RU group separators, so 12345.6 becomes 12 346 followed by
    /// the ruble sign. Null, zero and negative values show as a dash.
    /// </summary>
    internal static string Money(decimal? value) =>
        value is > 0 ? value.Value.ToString("N0", RussianCulture) + " ₽" : "—";
}
