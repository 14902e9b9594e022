/*
 * Mirrors remote http and https product images into a local directory and hands back file URIs in
 * place of remote URLs once a copy exists. GetCachedImageUrl only looks at disk, while
 * CacheImageAsync shares one download per absolute URI through a dictionary of lazy tasks that
 * AwaitAndRemoveAsync clears when the task ends. DownloadAsync runs under a four-slot semaphore,
 * streams the body to a temporary file under a size cap and renames it to a hash-based name. When
 * caching is unavailable, disposed or fails, callers get the remote or original URL back instead
 * of an error.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace SelmeBex.Services.Catalog;

public sealed record MarketplaceCatalogChangedEventArgs(
    string StoreId,
    IReadOnlyList<MarketplaceCatalogProduct> Products);

public sealed class MarketplaceProductImageCacheService : IDisposable
{
    /// <summary>
    /// The cap is 15 MiB (15,728,640 bytes), checked against Content-Length before the body is read
    /// and again against the bytes actually copied.
    /// </summary>
    private const long MaximumImageBytes = 15 * 1024 * 1024;

    private readonly string _cacheDirectory;
    private readonly HttpClient _httpClient;
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// At most four downloads stream at once, and cancellation on dispose ends any wait here.
    /// </summary>
    private readonly SemaphoreSlim _downloadGate = new(4, 4);
    /// <summary>
    /// Keyed by absolute URI, so concurrent requests for one image share a download; entries live
    /// only while their task runs.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<string>>> _downloads = new(StringComparer.Ordinal);
    /// <summary>
    /// False when the cache directory could not be created; the public methods then return their
    /// input URL unchanged.
    /// </summary>
    private readonly bool _cacheAvailable;
    private int _disposed;

    public MarketplaceProductImageCacheService(string cacheDirectory, HttpMessageHandler? handler = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheDirectory);
        _cacheDirectory = Path.GetFullPath(cacheDirectory);
        _httpClient = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: true);
        _httpClient.Timeout = TimeSpan.FromSeconds(30);
        try
        {
            Directory.CreateDirectory(_cacheDirectory);
            _cacheAvailable = true;
        }
        catch
        {
            _cacheAvailable = false;
        }
    }

    public string GetCachedImageUrl(string? imageUrl)
    {
        var source = imageUrl?.Trim() ?? "";
        // Relative, empty or non-http(s) input comes back trimmed but otherwise untouched.
        if (!_cacheAvailable || ParseRemoteUri(source) is not { } remoteUri)
            return source;

        var cachePath = CachePath(remoteUri);
        // A file URI means the copy exists; otherwise the normalized remote URI is returned, which
        // lets CacheImageAsync tell the cases apart by comparing strings.
        return File.Exists(cachePath)
            ? new Uri(cachePath).AbsoluteUri
            : remoteUri.AbsoluteUri;
    }

    public Task<string> CacheImageAsync(string? imageUrl)
    {
        var source = imageUrl?.Trim() ?? "";
        if (!_cacheAvailable || ParseRemoteUri(source) is not { } remoteUri || Volatile.Read(ref _disposed) != 0)
            return Task.FromResult(source);

        var cachedUrl = GetCachedImageUrl(remoteUri.AbsoluteUri);
        if (!string.Equals(cachedUrl, remoteUri.AbsoluteUri, StringComparison.Ordinal))
            return Task.FromResult(cachedUrl);

        var key = remoteUri.AbsoluteUri;
        // A race may build more than one Lazy, but only the stored one is used, and
        // ExecutionAndPublication starts its DownloadAsync once.
        var operation = _downloads.GetOrAdd(key, _ =>
            new Lazy<Task<string>>(() => DownloadAsync(remoteUri), LazyThreadSafetyMode.ExecutionAndPublication));
        return AwaitAndRemoveAsync(key, operation);
    }

    private async Task<string> AwaitAndRemoveAsync(string key, Lazy<Task<string>> operation)
    {
        try
        {
            return await operation.Value;
        }
        finally
        {
            // Removing by key and value together leaves alone an entry added for the same URI
            // after this one finished.
            _downloads.TryRemove(new KeyValuePair<string, Lazy<Task<string>>>(key, operation));
        }
    }

    private async Task<string> DownloadAsync(Uri remoteUri)
    {
        var cachePath = CachePath(remoteUri);
        if (File.Exists(cachePath))
            return new Uri(cachePath).AbsoluteUri;

        var enteredGate = false;
        string? temporaryPath = null;
        try
        {
            await _downloadGate.WaitAsync(_shutdown.Token);
            enteredGate = true;
            // Checked again inside the gate because another download of the same URI may have
            // finished while this one waited.
            if (File.Exists(cachePath))
                return new Uri(cachePath).AbsoluteUri;

            // ResponseHeadersRead returns after the headers, so the checks below can reject a
            // response before its body is read.
            using var response = await _httpClient.GetAsync(
                remoteUri,
                HttpCompletionOption.ResponseHeadersRead,
                _shutdown.Token);
            // A missing Content-Length compares as false and passes, leaving CopyWithLimitAsync as
            // the only limit; a missing Content-Type is also accepted.
            if (!response.IsSuccessStatusCode
                || response.Content.Headers.ContentLength > MaximumImageBytes
                || !IsImageContentType(response.Content.Headers.ContentType))
            {
                return remoteUri.AbsoluteUri;
            }

            // A unique name opened with CreateNew keeps parallel writers apart, and the cache path
            // only appears, fully written, through the rename below.
            temporaryPath = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await using (var source = await response.Content.ReadAsStreamAsync(_shutdown.Token))
            await using (var target = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                65536,
                FileOptions.Asynchronous))
            {
                await CopyWithLimitAsync(source, target, _shutdown.Token);
                await target.FlushAsync(_shutdown.Token);
            }

            File.Move(temporaryPath, cachePath, overwrite: true);
            temporaryPath = null;
            return new Uri(cachePath).AbsoluteUri;
        }
        catch
        {
            // Any failure, including cancellation, the size limit or an empty body, falls back to
            // the remote URL.
            return remoteUri.AbsoluteUri;
        }
        finally
        {
            if (temporaryPath is not null)
            {
                try { File.Delete(temporaryPath); } catch { }
            }
            if (enteredGate) _downloadGate.Release();
        }
    }

    private static async Task CopyWithLimitAsync(Stream source, Stream target, CancellationToken cancellationToken)
    {
        var buffer = new byte[65536];
        long totalBytes = 0;
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken);
            if (read == 0) break;
            totalBytes += read;
            // Checked before writing, so the chunk that crosses the limit is never written.
            if (totalBytes > MaximumImageBytes)
                throw new InvalidDataException("Файл изображения слишком большой.");
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
        if (totalBytes == 0)
            throw new InvalidDataException("Получен пустой файл изображения.");
    }

    private static bool IsImageContentType(MediaTypeHeaderValue? contentType)
        => contentType is null
           || (contentType.MediaType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ?? false);

    private string CachePath(Uri remoteUri)
    {
        // The name is the 64-character lowercase hex SHA-256 of the absolute URI, valid as a file
        // name for any URL.
        var keyBytes = SHA256.HashData(Encoding.UTF8.GetBytes(remoteUri.AbsoluteUri));
        var key = Convert.ToHexString(keyBytes).ToLowerInvariant();
        // AbsolutePath excludes the query, so "/img/a.JPG?w=200" gives ".jpg", while "/img/a" or
        // "/img/a.svg" gives ".img".
        var extension = Path.GetExtension(remoteUri.AbsolutePath).ToLowerInvariant();
        if (extension is not (".jpg" or ".jpeg" or ".png" or ".webp" or ".gif" or ".bmp" or ".tif" or ".tiff"))
            extension = ".img";
        return Path.Combine(_cacheDirectory, key + extension);
    }

    private static Uri? ParseRemoteUri(string imageUrl)
        => Uri.TryCreate(imageUrl, UriKind.Absolute, out var remoteUri)
           && remoteUri.Scheme is "http" or "https"
            ? remoteUri
            : null;

    public void Dispose()
    {
        // The exchange lets only the first call, even among concurrent ones, run the rest.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _shutdown.Cancel();
        _httpClient.Dispose();
    }
}
