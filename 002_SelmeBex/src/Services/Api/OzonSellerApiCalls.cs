using System.Net.Http.Json;
using System.Text.Json;

namespace SelmeBex.Services.Api;

/// <summary>
/// Seller API calls shared by the small Ozon adapters: an authorised JSON POST and the
/// create → v1/report/info → file sequence of Ozon's asynchronous reports.
/// </summary>
internal static class OzonSellerApiCalls
{
    private static readonly Uri BaseUri = new("https://api-seller.ozon.ru/");

    public static async Task<JsonDocument> PostAsync(
        HttpClient httpClient, string clientId, string apiKey, string path, object payload, CancellationToken cancellationToken)
    {
        // Both credentials are checked before any request, so a blank one fails without a network
        // call.
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException("Для запроса к Ozon нужны Client-Id и Seller API-Key.");
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(BaseUri, path)) { Content = JsonContent.Create(payload) };
        // Values are trimmed and added without header format validation.
        request.Headers.TryAddWithoutValidation("Client-Id", clientId.Trim());
        request.Headers.TryAddWithoutValidation("Api-Key", apiKey.Trim());
        using var response = await httpClient.SendAsync(request, cancellationToken);
        // A failed status throws with the path, the status code and at most 500 characters of the
        // body; a 2000-character body is cut to its first 500.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new InvalidOperationException(
                $"Ozon API {path}: {(int)response.StatusCode} {response.ReasonPhrase}" +
                (string.IsNullOrWhiteSpace(body) ? "" : $" · {(body.Length > 500 ? body[..500] : body)}"));
        }

        // The returned document belongs to the caller, who must dispose it.
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
    }

    /// <summary>Starts a report; the code comes either at the root or under "result".</summary>
    public static async Task<string> CreateReportAsync(
        HttpClient httpClient, string clientId, string apiKey, string path, object payload, CancellationToken cancellationToken)
    {
        using var document = await PostAsync(httpClient, clientId, apiKey, path, payload, cancellationToken);
        var root = document.RootElement;
        var code = Text(root, "code");
        if (code.Length == 0 && root.TryGetProperty("result", out var result))
            code = Text(result, "code");
        return code.Length > 0 ? code : throw new InvalidOperationException("Ozon не вернул код отчёта.");
    }

    /// <summary>
    /// Returns the report file, or null while Ozon is still building it. A failed report throws.
    /// </summary>
    public static async Task<byte[]?> TryDownloadReportAsync(
        HttpClient httpClient, string clientId, string apiKey, string code, CancellationToken cancellationToken)
    {
        using var document = await PostAsync(httpClient, clientId, apiKey, "v1/report/info", new { code }, cancellationToken);
        // v1/report/info may wrap its fields in result or put them at the root.
        var result = document.RootElement.TryGetProperty("result", out var value) ? value : document.RootElement;
        var status = Text(result, "status");
        if (status.Equals("failed", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Ozon не сформировал отчёт. " + Text(result, "error"));
        var file = Text(result, "file");
        // Any status other than failed or success, and a success without a file link, both mean
        // not ready yet.
        if (!status.Equals("success", StringComparison.OrdinalIgnoreCase) || file.Length == 0)
            return null;
        // The file link is fetched by a plain GET without the per-request Client-Id and Api-Key
        // headers.
        return await httpClient.GetByteArrayAsync(file, cancellationToken);
    }

    /// <summary>Strings are trimmed, numbers come as their raw text, anything else is "".</summary>
    public static string Text(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString()!.Trim(),
                JsonValueKind.Number => value.GetRawText(),
                _ => ""
            }
            : "";

    /// <summary>
    /// Only whole numbers parse, so "12.5" or a missing value gives 0.
    /// </summary>
    public static long Number(JsonElement element, string name)
        => long.TryParse(Text(element, name), out var number) ? number : 0;

    /// <summary>
    /// A missing or non-array property yields no items instead of throwing.
    /// </summary>
    public static IEnumerable<JsonElement> Items(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray()
            : [];
}
