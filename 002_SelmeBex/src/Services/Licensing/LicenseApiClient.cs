/*
 * Sends JSON requests to a license server and turns failures into distinct exception types.
 * SendAsync first checks connectivity and adds a 12-second deadline linked to the caller's token,
 * then calls SendCoreAsync. SendCoreAsync builds a GET or POST, attaches a bearer token when one
 * is given, and reads the reply with the shared snake_case options. Server error replies become
 * LicenseApiException, transport failures and timeouts become LicenseConnectionException, and
 * empty or malformed success bodies become InvalidDataException.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace SelmeBex.Services.Licensing;

public sealed class LicenseApiClient(
    HttpClient http,
    string baseUrl = "https://license-server.example",
    Func<bool>? internetAvailable = null)
{
    /// <summary>
    /// When no probe is given, the network is assumed to be up, so every LicenseConnectionException
    /// raised has IsOffline false.
    /// </summary>
    private readonly Func<bool> _internetAvailable = internetAvailable ?? (() => true);
    private readonly Uri _baseUri = CreateBaseUri(baseUrl);
    public Uri PaymentReturnUri => new(_baseUri, "payments/return");
    /// <summary>
    /// LicenseSessionStore also uses these options, so session files use the same snake_case names
    /// as the wire format; case-insensitive matching accepts differently cased server fields.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };

    private static Uri CreateBaseUri(string baseUrl)
    {
        var uri = new Uri(baseUrl.TrimEnd('/') + "/");
        // Plain http is accepted only for loopback hosts, and any other non-https scheme throws at
        // construction.
        if (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback))
            throw new ArgumentException("Сервер лицензий должен использовать HTTPS.", nameof(baseUrl));
        return uri;
    }

    public async Task<T> SendAsync<T>(string path, object? body, string? token, CancellationToken cancellation)
    {
        if (!_internetAvailable())
            throw new LicenseConnectionException(true);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        // After a failure, connectivity is probed again so the exception can tell offline apart
        // from a server that could not be reached.
        try { return await SendCoreAsync<T>(path, body, token, deadline.Token); }
        catch (HttpRequestException ex) { throw new LicenseConnectionException(!_internetAvailable(), ex); }
        catch (OperationCanceledException ex) when (!cancellation.IsCancellationRequested)
        { throw new LicenseConnectionException(!_internetAvailable(), ex); }
    }

    private async Task<T> SendCoreAsync<T>(
        string path, object? body, string? token, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, new Uri(_baseUri, "api/v1/" + path));
        if (body is not null)
            request.Content = JsonContent.Create(body, options: Json);
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await http.SendAsync(request, cancellation);
        // The body is read before the status check because error replies carry a JSON error
        // object.
        var payload = await response.Content.ReadAsStringAsync(cancellation);
        if (!response.IsSuccessStatusCode)
        {
            ApiError? error = null;
            // A non-JSON error body is ignored, and the generic code and message below are used
            // instead.
            try { error = JsonSerializer.Deserialize<ApiError>(payload, Json); }
            catch (JsonException) { }
            throw new LicenseApiException(
                response.StatusCode,
                error?.Code ?? "server_error",
                error?.Error ?? "Сервер лицензий недоступен. Попробуйте позже.",
                error?.License);
        }
        // A literal JSON null deserializes to null and is reported as an empty response, in the
        // same exception type as malformed JSON.
        try { return JsonSerializer.Deserialize<T>(payload, Json) ?? throw new InvalidDataException("Сервер лицензий вернул пустой ответ."); }
        catch (JsonException ex) { throw new InvalidDataException("Сервер лицензий вернул некорректный ответ. Попробуйте позже.", ex); }
    }

    private sealed class ApiError
    {
        public string? Error { get; set; }
        public string? Code { get; set; }
        public AccountLicense? License { get; set; }
    }
}

/// <summary>
/// Derives from HttpRequestException, so handlers for HTTP failures also catch it. The message
/// depends on whether the device looked offline.
/// </summary>
public sealed class LicenseConnectionException(
    bool offline,
    Exception? inner = null) : HttpRequestException(
        offline
            ? "Нет подключения к интернету. Подключитесь к сети и нажмите «Проверить»."
            : "Не удалось связаться с сервером лицензий. Проверьте подключение и нажмите «Проверить».",
        inner)
{
    public bool IsOffline { get; } = offline;
}
