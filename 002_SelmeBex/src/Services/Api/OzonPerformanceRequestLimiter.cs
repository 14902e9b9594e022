using System.Collections.Concurrent;
using System.Net;

namespace SelmeBex.Services.Api;

/// <summary>
/// Spaces Performance API requests per account with the same adaptive interval as the Seller API:
/// a 429 doubles the account's interval and a run of successes halves it again. Responses are not
/// retried here; a 429 goes back to the caller.
/// </summary>
public sealed class OzonPerformanceRequestLimiter : IDisposable
{
    private readonly ConcurrentDictionary<string, OzonSellerApiRateLimiter> _accounts = new(StringComparer.Ordinal);

    public async Task<HttpResponseMessage> SendAsync(
        HttpClient httpClient,
        string account,
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var limiter = _accounts.GetOrAdd(account, static _ => new OzonSellerApiRateLimiter());
        var wait = limiter.Reserve(DateTimeOffset.UtcNow);
        if (wait > TimeSpan.Zero)
            await Task.Delay(wait, cancellationToken);
        var response = await httpClient.SendAsync(request, cancellationToken);
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
            limiter.RegisterThrottled(DateTimeOffset.UtcNow);
        else if (response.IsSuccessStatusCode)
            limiter.RegisterSuccess();
        return response;
    }

    public void Dispose() => _accounts.Clear();
}
