using System.Globalization;

namespace SelmeBex.Services.SearchMonitoring;

/// <summary>
/// Reads current WB card prices for given articles in a delivery region through the public card API.
/// </summary>
public sealed class WbCardPriceClient : IDisposable
{
    private readonly HttpClient _http;

    public WbCardPriceClient(HttpMessageHandler? handler = null) => _http = WbPriceSearchClient.CreateClient(handler);

    /// <summary>
    /// Non-positive and repeated ids are dropped; with none left no request is made.
    /// </summary>
    public Task<WbSearchClientResult> GetProductsAsync(
        IReadOnlyCollection<long> nmIds, int destination, CancellationToken cancellationToken)
    {
        var ids = nmIds.Where(id => id > 0).Distinct().ToArray();
        if (ids.Length == 0)
            return Task.FromResult(new WbSearchClientResult { Error = "Не указаны артикулы WB." });
        var url = "https://card.wb.ru/cards/v4/detail?appType=1&curr=rub" +
                  "&dest=" + destination.ToString(CultureInfo.InvariantCulture) +
                  "&spp=30&ab_testing=false&lang=ru&nm=" +
                  string.Join(";", ids.Select(id => id.ToString(CultureInfo.InvariantCulture)));
        return WbPriceSearchClient.GetAsync(_http, url, "карточки WB", cancellationToken);
    }

    public void Dispose() => _http.Dispose();
}
