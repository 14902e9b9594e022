/*
 * Posts feedback to an endpoint under a base address taken from the argument, then the
 * SYTABEX_LICENSE_API_URL environment variable, then a built-in default. SubmitAsync packs the
 * message, email, diagnostics and each screenshot into one multipart request. A failed status is
 * turned into a result that carries the server's error text or a generic message. Dispose releases
 * only an HttpClient that this class created itself.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace SelmeBex.Services.Support;

/// <summary>
/// Sends a feedback message with the diagnostics report and screenshots as multipart form data to
/// the SytaBex server (the licence server's address, SYTABEX_LICENSE_API_URL).
/// </summary>
public sealed class FeedbackApiClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly Uri _endpoint;

    public FeedbackApiClient(HttpClient? http = null, string? baseUrl = null)
    {
        _ownsHttp = http is null;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        // Trailing slashes are cut down to exactly one, so the relative "api/v1/feedback" is added
        // under the base path instead of replacing its last segment.
        var root = new Uri((baseUrl ?? Environment.GetEnvironmentVariable("SYTABEX_LICENSE_API_URL") ??
                            "https://license-api.example").TrimEnd('/') + "/");
        // Plain HTTP is accepted only for loopback hosts; any other scheme throws.
        if (root.Scheme != "https" && !(root.Scheme == "http" && root.IsLoopback))
            throw new ArgumentException("Сервер обращений должен использовать HTTPS.", nameof(baseUrl));
        _endpoint = new Uri(root, "api/v1/feedback");
    }

    public async Task<FeedbackSubmissionResult> SubmitAsync(FeedbackSubmission submission, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(submission);
        using var content = new MultipartFormDataContent
        {
            { new StringContent(submission.Message), "message" },
            { new StringContent(submission.Email), "email" },
            { new StringContent(submission.Diagnostics), "diagnostics" }
        };
        // Every screenshot is sent under the same field name "screenshots", each with its own file
        // name and content type.
        foreach (var screenshot in submission.Screenshots)
        {
            var file = new ByteArrayContent(screenshot.Content);
            file.Headers.ContentType = new MediaTypeHeaderValue(screenshot.ContentType);
            content.Add(file, "screenshots", screenshot.FileName);
        }

        using var response = await _http.PostAsync(_endpoint, content, cancellationToken).ConfigureAwait(false);
        // Any 2xx status counts as success, and the body is not read.
        if (response.IsSuccessStatusCode)
            return new FeedbackSubmissionResult(true);
        var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // Transport errors and cancellation are not caught here and reach the caller as
        // exceptions.
        return new FeedbackSubmissionResult(false, ServerError(payload) ?? "Сервер не принял обращение. Попробуйте позже.");
    }

    /// <summary>
    /// The "error" text of a JSON error body, or null when the body holds none.
    /// </summary>
    private static string? ServerError(string payload)
    {
        try
        {
            // A body that is not JSON, such as an HTML error page, ends up in the catch and gives
            // null.
            using var document = JsonDocument.Parse(payload);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("error", out var error) &&
                   error.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(error.GetString())
                ? error.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        if (_ownsHttp)
            _http.Dispose();
    }
}
