using System.Text.Json;
using Microsoft.UI.Dispatching;
using Microsoft.Web.WebView2.Core;
using SelmeBex.Services.Persistence;

namespace SelmeBex.Services.SearchMonitoring;

/// <summary>
/// A hidden WebView2 hosted in the main window. Pages open one at a time on the window's
/// dispatcher thread and their body text is read back, so marketplaces see an ordinary browser
/// with its cookies.
/// </summary>
internal sealed class BrowserPageReader : IAsyncDisposable
{
    private static readonly TimeSpan NavigationTimeout = TimeSpan.FromSeconds(40);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IntPtr _window;
    private DispatcherQueue? _queue;
    private CoreWebView2Controller? _controller;

    public void Attach(IntPtr window, DispatcherQueue queue)
    {
        _window = window;
        _queue = queue;
    }

    /// <summary>
    /// Returns the HTTP status and body text of the page. A navigation that fails without any
    /// HTTP answer throws HttpRequestException.
    /// </summary>
    public async Task<(int Status, string Text)> ReadAsync(string url, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var queue = _queue ?? throw new InvalidOperationException("Окно приложения ещё не готово для поиска.");
            var done = new TaskCompletionSource<(int, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!queue.TryEnqueue(async () =>
                {
                    try { done.TrySetResult(await NavigateAsync(url, cancellationToken)); }
                    catch (Exception ex) { done.TrySetException(ex); }
                }))
                throw new InvalidOperationException("Окно приложения закрыто.");
            return await done.Task.ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<(int, string)> NavigateAsync(string url, CancellationToken cancellationToken)
    {
        _controller ??= await CreateControllerAsync();
        var view = _controller.CoreWebView2;
        var completed = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            if (args.HttpStatusCode > 0) completed.TrySetResult(args.HttpStatusCode);
            else completed.TrySetException(new HttpRequestException($"Страница не открылась: {args.WebErrorStatus}."));
        }
        view.NavigationCompleted += OnCompleted;
        try
        {
            view.Navigate(url);
            var status = await completed.Task.WaitAsync(NavigationTimeout, cancellationToken);
            // The script result is the text encoded as a JSON string literal.
            var text = JsonSerializer.Deserialize<string>(
                await view.ExecuteScriptAsync("document.body ? document.body.innerText : ''")) ?? "";
            return (status, text);
        }
        catch (TimeoutException)
        {
            view.Stop();
            throw new TimeoutException("Страница маркетплейса не загрузилась за 40 секунд.");
        }
        finally
        {
            view.NavigationCompleted -= OnCompleted;
        }
    }

    private async Task<CoreWebView2Controller> CreateControllerAsync()
    {
        var folder = Path.Combine(DurableAppDataStore.CreateDefault().CacheDirectory, "WebView2");
        var environment = await CoreWebView2Environment.CreateWithOptionsAsync("", folder, new CoreWebView2EnvironmentOptions());
        var controller = await environment.CreateCoreWebView2ControllerAsync(
            CoreWebView2ControllerWindowReference.CreateFromWindowHandle((ulong)_window));
        controller.IsVisible = false;
        return controller;
    }

    /// <summary>
    /// Waits for a running read, then closes the browser. Call it on the window's thread.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync();
        try
        {
            _controller?.Close();
            _controller = null;
        }
        finally
        {
            _gate.Release();
        }
    }
}
