using SelmeBex.Domain.Marketplaces;
using static SelmeBex.Services.Api.OzonSellerApiCalls;

namespace SelmeBex.Services.Api;

/// <summary>
/// Loads an Ozon store's product catalog: product attributes page by page, the type names from the
/// category tree, and the aspect attributes of every category and type used. It disposes the
/// HttpClient only when it created that client itself.
/// </summary>
public sealed class OzonProductCatalogApiService : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly bool _ownsHttpClient;

    /// <summary>
    /// Without a given client, one with a 3-minute timeout is created, and only that one is
    /// disposed.
    /// </summary>
    public OzonProductCatalogApiService(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? OzonSellerApiHttp.Create(TimeSpan.FromMinutes(3));
        _ownsHttpClient = httpClient is null;
    }

    public async Task<IReadOnlyList<OzonProductCatalogItem>> LoadAsync(
        StoreProfile store,
        string apiKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (store.Marketplace != MarketplaceKind.Ozon)
            throw new InvalidOperationException("Каталог Ozon можно загрузить только для Ozon-магазина.");

        var items = new List<OzonProductCatalogItem>();
        var lastId = "";
        // Pages of 1000 products; a short page, an empty or a repeated cursor ends the loop.
        for (var page = 0; page < 1000; page++)
        {
            using var document = await PostAsync(_httpClient, store.ClientId, apiKey, "v4/product/info/attributes", new
            {
                filter = new { visibility = "ALL" },
                last_id = lastId,
                limit = 1000,
                sort_dir = "ASC"
            }, cancellationToken);
            // Rows without a positive id are dropped but still count toward the page length. A
            // full page with bad rows therefore still requests the next page.
            var rows = Items(document.RootElement, "result").ToArray();
            items.AddRange(rows.Where(row => Number(row, "id") > 0).Select(row => MapProduct(store.Id, row)));
            var next = Text(document.RootElement, "last_id");
            if (rows.Length < 1000 || next.Length == 0 || next == lastId)
                break;
            lastId = next;
        }

        using var tree = await PostAsync(_httpClient, store.ClientId, apiKey, "v1/description-category/tree", new { language = "DEFAULT" }, cancellationToken);
        // The tree can list the same category and type pair more than once. The first name wins,
        // so ToDictionary never sees a duplicate key.
        var typeNames = OzonCategoryTreeParser.Parse(tree.RootElement)
            .GroupBy(leaf => (leaf.CategoryId, leaf.TypeId))
            .ToDictionary(group => group.Key, group => group.First().Name);
        var aspects = new Dictionary<(long, long), IReadOnlyList<OzonAspectAttribute>>();
        // One attribute request is sent per distinct pair. Products without a positive description
        // category id get no aspects.
        foreach (var key in items.Select(item => (item.DescriptionCategoryId, item.TypeId)).Where(key => key.Item1 > 0).Distinct())
        {
            using var attributes = await PostAsync(_httpClient, store.ClientId, apiKey, "v1/description-category/attribute", new
            {
                description_category_id = key.Item1,
                type_id = key.Item2,
                language = "DEFAULT"
            }, cancellationToken);
            // Only attributes whose is_aspect is JSON true are kept; a missing or non-boolean flag
            // counts as false.
            aspects[key] = Items(attributes.RootElement, "result")
                .Where(row => row.TryGetProperty("is_aspect", out var aspect) && aspect.ValueKind == System.Text.Json.JsonValueKind.True)
                .Select(row => new OzonAspectAttribute(Number(row, "id"), Text(row, "name")))
                .ToArray();
        }

        // A product whose pair is unknown gets an empty category name and no aspects instead of
        // failing.
        return items.Select(item => item with
        {
            Category = typeNames.GetValueOrDefault((item.DescriptionCategoryId, item.TypeId), ""),
            Aspects = aspects.GetValueOrDefault((item.DescriptionCategoryId, item.TypeId), [])
        }).ToArray();
    }

    private static OzonProductCatalogItem MapProduct(string storeId, System.Text.Json.JsonElement row)
    {
        // A missing model or model id 0 leaves GroupId empty. An empty primary_image falls back to
        // the first images entry, or "" when there is none.
        var modelId = row.TryGetProperty("model_info", out var model) ? Number(model, "model_id") : 0;
        var sku = Number(row, "sku");
        var image = Text(row, "primary_image");
        return new OzonProductCatalogItem
        {
            StoreId = storeId,
            PlatformProductId = Number(row, "id").ToString(System.Globalization.CultureInfo.InvariantCulture),
            GroupId = modelId > 0 ? modelId.ToString(System.Globalization.CultureInfo.InvariantCulture) : "",
            OfferId = Text(row, "offer_id"),
            Name = Text(row, "name"),
            PrimaryImage = image.Length > 0 ? image : Items(row, "images").Select(value => value.ToString()).FirstOrDefault() ?? "",
            DescriptionCategoryId = Number(row, "description_category_id"),
            TypeId = Number(row, "type_id"),
            Skus = sku > 0 ? [sku.ToString(System.Globalization.CultureInfo.InvariantCulture)] : [],
            // Multi-valued attributes are joined with ", "; a repeated id keeps its first entry.
            Attributes = Items(row, "attributes")
                .Select(attribute => (Id: Number(attribute, "id"), Value: string.Join(", ",
                    Items(attribute, "values").Select(value => Text(value, "value")).Where(text => text.Length > 0))))
                .Where(attribute => attribute.Id > 0)
                .GroupBy(attribute => attribute.Id)
                .ToDictionary(group => group.Key, group => group.First().Value)
        };
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
            _httpClient.Dispose();
    }
}
