namespace SelmeBex.Domain.Marketplaces;

/// <summary>
/// Индекс моделей по идентификаторам карточек ввода: отвечает на вопрос «к какой модели относится этот SKU».
/// Ключи сравниваются без учёта регистра (OrdinalIgnoreCase).
/// </summary>
public sealed class OzonProductModelIndex
{
    /// <summary>
    /// Shared instance returned for a null or empty model list, so an empty index allocates
    /// nothing.
    /// </summary>
    private static readonly OzonProductModelIndex EmptyIndex = new([]);
    private readonly Dictionary<string, OzonProductModel> _byIdentifier = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, OzonProductModel> _byModelKey = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Размер (<see cref="OzonProductModelVariant.SizeLabel"/>) по идентификатору карточки ввода.</summary>
    private readonly Dictionary<string, string> _sizeBySku = new(StringComparer.OrdinalIgnoreCase);

    private OzonProductModelIndex(IReadOnlyCollection<OzonProductModel> models)
    {
        foreach (OzonProductModel model in models)
        {
            // On a duplicate model key the first model wins, so Find returns the earliest one.
            _byModelKey.TryAdd(model.ModelKey, model);
            foreach (OzonProductModelVariant variant in model.Variants)
            {
                foreach (string identifier in variant.Identifiers)
                {
                    // TryAdd — при совпадении идентификатора первый выигрывает, детерминированно
                    _byIdentifier.TryAdd(identifier, model);
                    // Size uses the same first-wins rule as the model, so both lookups agree for a
                    // shared identifier. A blank size is stored but treated as a miss.
                    _sizeBySku.TryAdd(identifier, variant.SizeLabel);
                }
            }
        }
    }

    /// <summary>
    /// Counts models, not identifiers: a model without variants still makes the index non-empty.
    /// </summary>
    public bool IsEmpty => _byModelKey.Count is 0;

    public static OzonProductModelIndex Build(IReadOnlyCollection<OzonProductModel> models) =>
        models is { Count: > 0 } ? new OzonProductModelIndex(models) : EmptyIndex;

    /// <summary>Сама модель по её ключу (<see cref="OzonProductModel.ModelKey"/>) — или null.</summary>
    public OzonProductModel? Find(string? modelKey) =>
        string.IsNullOrWhiteSpace(modelKey) ? null : _byModelKey.GetValueOrDefault(modelKey.Trim());

    /// <summary>
    /// Ключ модели, к которой относится строка ввода (по ProductId или по артикулу), — или null, если модель не найдена.
    /// </summary>
    public string? ModelKeyFor(OzonProfitabilityInput input) => ModelFor(input)?.ModelKey;

    /// <summary>Модель строки ввода: сначала по ProductId, затем по артикулу.</summary>
    public OzonProductModel? ModelFor(OzonProfitabilityInput input) =>
        Lookup(input.ProductId) ?? Lookup(input.Article);

    /// <summary>
    /// Размер (<see cref="OzonProductModelVariant.SizeLabel"/>) карточки строки ввода — или пустая строка.
    /// </summary>
    public string SizeFor(OzonProfitabilityInput input) =>
        Size(input.ProductId) ?? Size(input.Article) ?? "";

    /// <summary>
    /// A blank stored size counts as a miss, so SizeFor falls through from ProductId to the
    /// article.
    /// </summary>
    private string? Size(string? identifier) =>
        string.IsNullOrWhiteSpace(identifier) || !_sizeBySku.TryGetValue(identifier.Trim(), out string? size)
            || string.IsNullOrWhiteSpace(size) ? null : size;

    /// <summary>
    /// Only the query is trimmed; stored identifiers are matched as given.
    /// </summary>
    private OzonProductModel? Lookup(string? identifier) =>
        string.IsNullOrWhiteSpace(identifier) || !_byIdentifier.TryGetValue(identifier.Trim(), out OzonProductModel? model) ? null : model;
}

/// <summary>
/// Строка без финансовых данных идёт в расчёт только с описанием товара, заказами и суммой заказов.
/// </summary>
public static class OzonFinancialInputPolicy
{
    /// <summary>
    /// Returns the same instance when financial data is present. Otherwise only the listed fields
    /// are copied and every other field keeps its default, so a new descriptive field must be added
    /// here to survive.
    /// </summary>
    public static OzonProfitabilityInput ForCalculation(OzonProfitabilityInput input) =>
        input.HasFinancialData
            ? input
            : new OzonProfitabilityInput
            {
                StoreId = input.StoreId,
                StoreName = input.StoreName,
                ProductId = input.ProductId,
                ProductName = input.ProductName,
                Article = input.Article,
                Brand = input.Brand,
                Category = input.Category,
                PhotoUrl = input.PhotoUrl,
                PeriodStart = input.PeriodStart,
                Orders = input.Orders,
                OrderAmount = input.OrderAmount
            };
}
