/*
 * Sends every WB request through a retry loop of up to five attempts and builds the authorized
 * requests it sends. Network errors back off exponentially, and throttled or failing replies are
 * retried after a computed delay. Throttling on the two advertising statistics paths becomes a
 * deferral exception instead of a wait. The final response goes back to the caller, who must
 * dispose it.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient : IDisposable
{
    /// <summary>
    /// The factory is called once per attempt because a request message cannot be sent twice.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithRetryAsync(Func<HttpRequestMessage> requestFactory,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            HttpResponseMessage response;
            using (var request = requestFactory())
            {
                // ResponseHeadersRead returns as soon as the headers arrive and leaves the body
                // for the caller to stream.
                try { response = await _httpClient.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, cancellationToken); }
                catch (HttpRequestException) when (attempt < 5)
                {
                    // Waits 2, 4, 8 and 16 seconds after attempts 1 to 4, except that the
                    // fullstats path always waits 21 seconds.
                    var networkDelay = request.RequestUri?.AbsolutePath == "/adv/v3/fullstats"
                        ? TimeSpan.FromSeconds(21)
                        : TimeSpan.FromSeconds(
                        Math.Pow(2, attempt));
                    progress?.Report($"Сеть временно недоступна. Повтор через {networkDelay.TotalSeconds:0} сек…");
                    await Task.Delay(networkDelay, cancellationToken);
                    continue;
                }
                catch (HttpRequestException exception) when (HttpNetworkErrors.IsConnectionLost(exception))
                {
                    throw HttpNetworkErrors.Describe(exception, "WB");
                }
                // Status 429, 408 and any 5xx are retryable; any other status, including other 4xx
                // errors, is returned as is.
                var retryable = response.StatusCode == HttpStatusCode.TooManyRequests ||
                                response.StatusCode == HttpStatusCode.RequestTimeout ||
                                (int)response.StatusCode >= 500;
                // On these two paths throttling is not retried here. The caller gets a resume time
                // taken from Retry-After, using its delta first, then its date, otherwise one
                // minute, and never less than 21 seconds ahead.
                if (response.StatusCode == HttpStatusCode.TooManyRequests &&
                    request.RequestUri?.AbsolutePath is "/adv/v3/fullstats" or "/adv/v1/upd")
                {
                    var delay = response.Headers.RetryAfter?.Delta ?? (response.Headers.RetryAfter?.Date
                        is { } retryAt ? retryAt - DateTimeOffset.UtcNow : TimeSpan.FromMinutes(1));
                    response.Dispose();
                    throw new AdvertisingRequestDeferredException(
                        DateTimeOffset.UtcNow + (delay > TimeSpan.FromSeconds(21)
                            ? delay
                            : TimeSpan.FromSeconds(21)),
                        "WB ограничил запросы рекламной статистики. Загрузка будет продолжена позже.");
                }
                // The last attempt returns even a retryable response and leaves it to the caller
                // to report.
                if (!retryable || attempt == 5)
                    return response;
                var retryDelay = GetRetryDelay(response, attempt);
                if (request.RequestUri?.AbsolutePath == "/adv/v3/fullstats" &&
                    retryDelay < TimeSpan.FromSeconds(21))
                    retryDelay = TimeSpan.FromSeconds(21);
                // A discarded response is disposed before the wait so its connection is released.
                response.Dispose();
                progress?.Report($"WB временно ограничил запрос. Повтор через {Math.Ceiling(retryDelay.TotalSeconds):0} сек…");
                await Task.Delay(retryDelay, cancellationToken);
            }
        }
        // Each attempt returns, throws or continues, and the fifth attempt cannot continue, so
        // this line only closes the method's paths.
        throw new InvalidOperationException("Недостижимая ветка повторов HTTP.");
    }

    private static HttpRequestMessage CreateAuthorizedRequest(HttpMethod method, string url, string token,
        HttpContent? content = null)
    {
        var request = new HttpRequestMessage(method, url) { Content = content };
        // The trimmed token is sent as the whole Authorization value, with no scheme, and skips
        // header validation.
        request.Headers.TryAddWithoutValidation("Authorization", token.Trim());
        request.Headers.UserAgent.ParseAdd("SytaBex-App/1.0");
        return request;
    }
}
