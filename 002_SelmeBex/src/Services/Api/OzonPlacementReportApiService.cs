using System.Globalization;
using SelmeBex.Domain.Marketplaces;
using static SelmeBex.Services.Api.OzonSellerApiCalls;

namespace SelmeBex.Services.Api;

/// <summary>
/// Ozon's report on product placement (paid storage) by products for a period. Creating and reading
/// are separate so a caller can keep the code and resume polling.
/// </summary>
public sealed class OzonPlacementReportApiService
{
    private readonly HttpClient _httpClient;

    public OzonPlacementReportApiService(HttpClient httpClient) => _httpClient = httpClient;

    /// <summary>Requests the report for the inclusive period and returns its code.</summary>
    public Task<string> CreateAsync(string clientId, string apiKey, DateOnly from, DateOnly to, CancellationToken cancellationToken)
        => CreateReportAsync(_httpClient, clientId, apiKey, "v1/report/placement/by-products/create", new
        {
            date_from = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            date_to = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        }, cancellationToken);

    /// <summary>Returns null while the report is not ready, otherwise its parsed rows.</summary>
    public async Task<IReadOnlyList<OzonPlacementRecord>?> ReadAsync(string clientId, string apiKey, string code, CancellationToken cancellationToken)
    {
        var content = await TryDownloadReportAsync(_httpClient, clientId, apiKey, code, cancellationToken);
        return content is null ? null : OzonPlacementReportParser.Parse(content);
    }
}
