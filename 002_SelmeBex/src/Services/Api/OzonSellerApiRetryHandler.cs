/*
 * Routes requests for the Ozon Seller host through per-account throttling and retries, and passes
 * every other host straight to the inner handler. The Client-Id header selects one
 * OzonSellerApiRateLimiter and, for serialized report paths, one single-slot semaphore, both kept
 * for the handler's lifetime. SendSellerApiAsync picks the limiter, gate and RetryProfile.
 * SendWithRetriesAsync then loops: reserve a slot, send with a per-response deadline, report the
 * status to the limiter, and back off with ResolveDelay. The delay and the clock are injectable
 * delegates.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.CompilerServices;

namespace SelmeBex.Services.Api;

/// <summary>
/// Единственный обработчик Ozon Seller: троттлинг соблюдает сам обработчик, поэтому
/// все адаптеры одного кабинета делят один счётчик.
///
/// Повторяются ответы 408, 429, 500, 502, 503 и 504 с экспоненциальным бэкоффом;
/// заголовок Retry-After может удлинить паузу до потолка.
/// </summary>
public sealed partial class OzonSellerApiRetryHandler : DelegatingHandler
{
    /// <summary>
    /// Total attempts, the first included, for ordinary paths; the patient profile uses
    /// PatientAttempts instead.
    /// </summary>
    public const int MaximumAttempts = 4;

    /// <summary>
    /// Границы экспоненциального бэкоффа между повторами.
    /// </summary>
    public static readonly TimeSpan MinimumDelay = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan MaximumDelay = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Потолок ожидания одного ответа, передаваемый вместе с запросом.
    /// </summary>
    public static readonly HttpRequestOptionsKey<TimeSpan> NetworkTimeoutOption = new("SytaBex.Ozon.NetworkTimeout");
    public static readonly TimeSpan DefaultNetworkTimeout = TimeSpan.FromMinutes(3);

    // Отчёты, которые в пределах одного кабинета выполняются строго по одному.
    private static readonly string[] SerializedPaths =
    [
        "/v1/analytics/data",
        "/v1/finance/accrual/by-day",
        "/v1/finance/accrual/types"
    ];

    // Отчёты с увеличенным числом попыток и более долгим бэкоффом.
    private static readonly string[] PatientPaths = ["/v1/finance/accrual/types"];

    private readonly Func<TimeSpan, CancellationToken, Task> _delayAsync;
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// One semaphore of capacity one per account key; entries are never removed and are disposed
    /// with the handler.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _serializedGates = new(StringComparer.Ordinal);
    // Интервал ведётся отдельно для каждого кабинета.
    private readonly ConcurrentDictionary<string, OzonSellerApiRateLimiter> _limiters = new(StringComparer.Ordinal);

    public OzonSellerApiRetryHandler(
        HttpMessageHandler? innerHandler = null,
        Func<TimeSpan, CancellationToken, Task>? delayAsync = null,
        Func<DateTimeOffset>? utcNow = null) : base(innerHandler ?? new HttpClientHandler())
    {
        _delayAsync = delayAsync ?? Task.Delay;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public static bool IsRetriable(System.Net.HttpStatusCode statusCode) => statusCode is
        System.Net.HttpStatusCode.RequestTimeout or
        System.Net.HttpStatusCode.TooManyRequests or
        System.Net.HttpStatusCode.InternalServerError or
        System.Net.HttpStatusCode.BadGateway or
        System.Net.HttpStatusCode.ServiceUnavailable or
        System.Net.HttpStatusCode.GatewayTimeout;

    public static TimeSpan ResolveDelay(int attempt, TimeSpan? retryAfter)
        => ResolveDelay(attempt, retryAfter, MaximumDelay);

    public static TimeSpan ResolveDelay(int attempt, TimeSpan? retryAfter, TimeSpan maximumDelay)
    {
        // Backoff doubles from MinimumDelay: attempts 1 to 5 give 2, 4, 8, 16 and 32 s, the last
        // capped to 20 s by default or kept under the 45 s patient ceiling. Attempts below 1 count
        // as 1.
        var exponential = TimeSpan.FromTicks(Math.Min(
            maximumDelay.Ticks,
            MinimumDelay.Ticks * (long)Math.Pow(2, Math.Max(0, attempt - 1))));
        // Retry-After can only lengthen the pause and is capped too: with an exponential 4 s, a
        // Retry-After of 30 s gives 20 s by default, while a smaller or negative Retry-After
        // leaves the exponential value.
        return retryAfter is { } explicitDelay && explicitDelay > exponential
            ? (explicitDelay > maximumDelay ? maximumDelay : explicitDelay)
            : exponential;
    }

    /// <summary>
    /// Текущий интервал кабинета; для кабинета без запросов — минимальный.
    /// </summary>
    public TimeSpan GetInterval(string accountKey)
        => _limiters.TryGetValue(accountKey, out var limiter) ? limiter.Interval : OzonSellerApiRateLimiter.MinimumInterval;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        => IsSellerApi(request)
            ? SendSellerApiAsync(request, cancellationToken)
            : base.SendAsync(request, cancellationToken);

    private async Task<HttpResponseMessage> SendSellerApiAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Requests without a Client-Id all map to the empty key, so they share one limiter and one
        // gate.
        var limiter = _limiters.GetOrAdd(
            ResolveAccountKey(request),
            static _ => new OzonSellerApiRateLimiter());
        // The gate is keyed by account, not by path, so all three serialized reports of one
        // account wait for each other; other paths use only the limiter and the default profile.
        var serializedPath = ResolveSerializedPath(request);
        if (serializedPath is null)
            return await SendWithRetriesAsync(request, limiter, RetryProfile.Default, cancellationToken);

        // Последовательные отчёты одного кабинета идут строго по одному.
        var gate = _serializedGates.GetOrAdd(
            ResolveAccountKey(request),
            static _ => new SemaphoreSlim(1, 1));
        var waitStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        await gate.WaitAsync(cancellationToken);
        if (request.Options.TryGetValue(DiagnosticOption, out var operation))
            operation.Wait(System.Diagnostics.Stopwatch.GetElapsedTime(waitStarted));
        // The gate is held across every attempt and backoff pause, so the next serialized report
        // of the account starts only after this one has finished or failed; finally releases the
        // gate even on exceptions.
        try
        {
            return await SendWithRetriesAsync(request, limiter, RetryProfile.For(serializedPath), cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    // Число попыток и потолок бэкоффа задаются одним профилем.
    private readonly record struct RetryProfile(int Attempts, TimeSpan MaximumDelay)
    {
        public static RetryProfile Default { get; } = new(MaximumAttempts, OzonSellerApiRetryHandler.MaximumDelay);
        public static RetryProfile Patient { get; } = new(PatientAttempts, PatientMaximumDelay);

        /// <summary>
        /// Paths are compared case-insensitively, and only paths listed in PatientPaths get six
        /// attempts and the 45 s ceiling.
        /// </summary>
        public static RetryProfile For(string path) => PatientPaths.Contains(path, StringComparer.OrdinalIgnoreCase)
            ? Patient
            : Default;
    }

    private async Task<HttpResponseMessage> SendOnceAsync(HttpRequestMessage request, TimeSpan networkTimeout, CancellationToken cancellationToken)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A zero, negative or infinite timeout leaves the linked token without a deadline, so only
        // the caller's token can cancel.
        if (networkTimeout > TimeSpan.Zero && networkTimeout != Timeout.InfiniteTimeSpan)
            timeoutSource.CancelAfter(networkTimeout);

        // The filter tells the two sources apart: a cancellation by the caller propagates
        // unchanged, while a fired deadline becomes an HttpRequestException, which the retry loop
        // treats as a transport failure.
        try
        {
            return await base.SendAsync(request, timeoutSource.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Истёкший потолок ответа превращается в транспортную ошибку, а не в отмену вызывающего.
            throw new HttpRequestException(
                $"Ozon не ответил за {networkTimeout.TotalSeconds:0} с: {request.RequestUri?.AbsolutePath}");
        }
    }

    /// <summary>
    /// Кабинет определяется по заголовку Client-Id; без него используется пустой ключ.
    /// </summary>
    public static string ResolveAccountKey(HttpRequestMessage request)
        => request.Headers.TryGetValues("Client-Id", out var values)
           && values.FirstOrDefault()?.Trim() is { Length: > 0 } clientId
            ? clientId
            : "";

    private static bool IsSellerApi(HttpRequestMessage request)
        => request.RequestUri?.Host.Equals(SellerHost, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Matches by case-insensitive suffix of the absolute path; the first listed path that matches
    /// is returned and later chooses the retry profile.
    /// </summary>
    private static string? ResolveSerializedPath(HttpRequestMessage request)
    {
        var path = request.RequestUri;
        return path is null
            ? null
            : SerializedPaths.FirstOrDefault(candidate => path.AbsolutePath.EndsWith(candidate, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Every attempt takes the account's next slot first. A 429 widens the account interval, and a
    /// retriable status or a transport failure waits ResolveDelay before the next attempt. The last
    /// response is returned whatever its status.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithRetriesAsync(
        HttpRequestMessage request,
        OzonSellerApiRateLimiter limiter,
        RetryProfile profile,
        CancellationToken cancellationToken)
    {
        // The body is buffered once so that every retry can replay it on a fresh message.
        var body = request.Content is null ? null : await request.Content.ReadAsByteArrayAsync(cancellationToken);
        // The timeout is read once from the original request; retry copies carry no options, so it
        // is passed to SendOnceAsync explicitly.
        var networkTimeout = request.Options.TryGetValue(NetworkTimeoutOption, out var timeout) ? timeout : DefaultNetworkTimeout;
        request.Options.TryGetValue(DiagnosticOption, out var operation);
        for (var attempt = 1; ; attempt++)
        {
            // Every attempt, retries included, reserves the next account slot, so a retry waits
            // for its backoff and also for its turn behind other requests of the account.
            var pause = limiter.Reserve(_utcNow());
            if (pause > TimeSpan.Zero)
            {
                await _delayAsync(pause, cancellationToken);
                operation?.Wait(pause);
            }

            // The first attempt sends the caller's message; later attempts send a fresh copy built
            // from the buffered body.
            var message = attempt == 1 ? request : CopyRequest(request, body);
            var started = System.Diagnostics.Stopwatch.GetTimestamp();
            HttpResponseMessage response;
            try
            {
                // A transport failure or timeout before the last attempt is timed, backed off
                // without Retry-After and retried; on the last attempt the filter fails and the
                // exception reaches the caller.
                response = await SendOnceAsync(message, networkTimeout, cancellationToken);
            }
            catch (HttpRequestException) when (attempt < profile.Attempts)
            {
                operation?.Http(System.Diagnostics.Stopwatch.GetElapsedTime(started));
                await _delayAsync(ResolveDelay(attempt, null, profile.MaximumDelay), cancellationToken);
                continue;
            }
            operation?.Http(System.Diagnostics.Stopwatch.GetElapsedTime(started));

            // Only a 429 widens the interval and only a 2xx status counts toward narrowing it;
            // statuses such as 503 leave the limiter unchanged.
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                limiter.RegisterThrottled(_utcNow());
            else if (response.IsSuccessStatusCode)
                limiter.RegisterSuccess();
            // A non-retriable status, or any status on the final attempt, is returned as is, so
            // callers must check the status themselves.
            if (!IsRetriable(response.StatusCode) || attempt >= profile.Attempts)
                return response;

            var delay = ResolveDelay(attempt, ReadRetryAfter(response), profile.MaximumDelay);
            response.Dispose();
            await _delayAsync(delay, cancellationToken);
            operation?.Wait(delay);
        }
    }

    private const string SellerHost = "api-seller.ozon.ru";
    public const int PatientAttempts = 6;
    public static readonly TimeSpan PatientMaximumDelay = TimeSpan.FromSeconds(45);

    /// <summary>Операция диагностики синхронизации, передаваемая вместе с запросом.</summary>
    public static readonly HttpRequestOptionsKey<SelmeBex.Services.Synchronization.SyncDiagnostics.Operation> DiagnosticOption = new("SytaBex.SyncDiagnostic");

    /// <summary>
    /// A delta is used as is; an absolute date becomes the time left from now, which may be
    /// negative and is then ignored by ResolveDelay.
    /// </summary>
    private static System.TimeSpan? ReadRetryAfter(HttpResponseMessage response)
        => response.Headers.RetryAfter switch
        {
            { Delta: { } delta } => delta,
            { Date: { } date } => date - DateTimeOffset.UtcNow,
            _ => null
        };

    private static HttpRequestMessage CopyRequest(HttpRequestMessage source, byte[]? body)
    {
        var copy = new HttpRequestMessage(source.Method, source.RequestUri)
        {
            Version = source.Version,
            VersionPolicy = source.VersionPolicy
        };
        foreach (var header in source.Headers)
            copy.Headers.TryAddWithoutValidation(header.Key, header.Value);

        if (body is not null)
        {
            copy.Content = new ByteArrayContent(body);
            // Content headers such as Content-Type are added again to the new ByteArrayContent, so
            // the replayed body is described like the original.
            foreach (var header in source.Content!.Headers)
                copy.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        return copy;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only the semaphores are disposed here; the limiters hold no disposable state, and
            // base.Dispose disposes the inner handler.
            foreach (var gate in _serializedGates.Values)
                gate.Dispose();
        }

        base.Dispose(disposing);
    }
}
