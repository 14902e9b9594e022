using System.Net.Http;
using SelmeBex.Services.Synchronization;

namespace SelmeBex.Services.Api;

/// <summary>
/// HTTP-клиенты всех адаптеров Ozon Seller: общий пул соединений и один обработчик
/// повторов с общим троттлингом.
/// </summary>
public static class OzonSellerApiHttp
{
    /// <summary>
    /// One static handler sits behind every client, so all adapters share the connection pool, the
    /// per-account limiters and the report gates. Recycling pooled connections every 10 minutes
    /// lets DNS changes take effect.
    /// </summary>
    private static readonly OzonSellerApiRetryHandler SharedHandler = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(10)
    });

    /// <summary>
    /// Создаёт клиент поверх общего обработчика; timeout — потолок ожидания одного ответа.
    /// </summary>
    public static HttpClient Create(
        TimeSpan timeout,
        SyncDiagnostics? diagnostics = null)
    {
        // Таймаут клиента отключён: потолок одного ответа передаётся с запросом
        // в обработчик повторов.
        return new HttpClient(new SharedHandlerProxy(SharedHandler, timeout, diagnostics))
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    /// <summary>
    /// Передаёт общему обработчику потолок ответа и текущую операцию диагностики синхронизации.
    /// </summary>
    private sealed class SharedHandlerProxy(
        HttpMessageHandler sharedHandler,
        TimeSpan networkTimeout,
        SyncDiagnostics? diagnostics) : DelegatingHandler(sharedHandler)
    {
        /// <summary>
        /// Every send overwrites the timeout option with this client's value, so the shared handler
        /// applies the ceiling of the client that issued the request.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Потолок запроса приезжает с самим запросом, а не живёт на общем обработчике.
            request.Options.Set(OzonSellerApiRetryHandler.NetworkTimeoutOption, networkTimeout);
            // The diagnostics operation is read at send time, not when the client was created.
            var operation = diagnostics?.Current;
            if (operation is not null)
            {
                request.Options.Set(
                    OzonSellerApiRetryHandler.DiagnosticOption,
                    operation);
            }

            // Elapsed time covers the whole shared pipeline, including gate waits, pacing and
            // retries.
            var started = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                return await base.SendAsync(request, cancellationToken);
            }
            finally
            {
                if (!Equals(request.RequestUri?.Host, "api-seller.ozon.ru"))
                {
                    operation?.Http(System.Diagnostics.Stopwatch.GetElapsedTime(started));
                }
            }
        }

        // Внутренний обработчик общий и вместе с клиентом не освобождается.
        protected override void Dispose(bool disposing)
        {
        }
    }
}
