namespace SelmeBex.Services.Synchronization;

/// <summary>
/// Collects the long-lived resources of background sync (HTTP clients) and disposes them together.
/// Anything added after disposal is disposed at once.
/// </summary>
public sealed class SyncResourceScope : IDisposable
{
    private readonly List<IDisposable> _resources = [];
    private bool _disposed;

    public void Add(IDisposable resource)
    {
        ArgumentNullException.ThrowIfNull(resource);
        lock (_resources)
        {
            if (!_disposed)
            {
                _resources.Add(resource);
                return;
            }
        }
        resource.Dispose();
    }

    public void Dispose()
    {
        IDisposable[] resources;
        lock (_resources)
        {
            if (_disposed)
                return;
            _disposed = true;
            resources = [.. _resources];
            _resources.Clear();
        }
        foreach (var resource in resources)
            resource.Dispose();
    }
}
