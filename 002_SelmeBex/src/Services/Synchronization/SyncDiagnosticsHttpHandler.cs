namespace SelmeBex.Services.Synchronization;

/// <summary>
/// Adds the time of each HTTP exchange to the sync operation running on the calling flow.
/// </summary>
public sealed class SyncDiagnosticsHttpHandler(SyncDiagnostics diagnostics) : DelegatingHandler(new HttpClientHandler())
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var operation = diagnostics.Current;
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            operation?.Http(System.Diagnostics.Stopwatch.GetElapsedTime(started));
        }
    }
}
