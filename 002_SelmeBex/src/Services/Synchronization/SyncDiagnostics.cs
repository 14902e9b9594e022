using System.Diagnostics;
using System.Globalization;

namespace SelmeBex.Services.Synchronization;

/// <summary>
/// Times each sync operation (queue wait, HTTP, pacing waits, saving) and appends one line per
/// operation to sync.log in its folder. The operation begun on an async flow is Current for the
/// HTTP handlers called from that flow.
/// </summary>
public sealed class SyncDiagnostics
{
    private const long MaxLogBytes = 1024 * 1024;
    private const int RecentLimit = 50;
    private readonly AsyncLocal<Operation?> _current = new();
    private readonly Queue<string> _recent = new();
    private readonly object _gate = new();
    private readonly string _logPath;

    public SyncDiagnostics(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        Directory = Path.GetFullPath(directory);
        _logPath = Path.Combine(Directory, "sync.log");
    }

    public string Directory { get; }

    public Operation? Current => _current.Value;

    /// <summary>
    /// The latest finished operations, oldest first.
    /// </summary>
    public IReadOnlyList<string> Recent
    {
        get { lock (_gate) return [.. _recent]; }
    }

    public Operation Begin(string storeId, string source, DateTimeOffset? queuedAt = null)
    {
        var operation = new Operation(this, storeId, source, queuedAt, _current.Value);
        _current.Value = operation;
        return operation;
    }

    private void Finish(Operation operation, string line)
    {
        if (ReferenceEquals(_current.Value, operation))
            _current.Value = operation.Parent;
        lock (_gate)
        {
            _recent.Enqueue(line);
            while (_recent.Count > RecentLimit)
                _recent.Dequeue();
            try
            {
                System.IO.Directory.CreateDirectory(Directory);
                // One previous file is kept, so the log stays within about two megabytes.
                if (File.Exists(_logPath) && new FileInfo(_logPath).Length > MaxLogBytes)
                    File.Move(_logPath, Path.Combine(Directory, "sync.old.log"), overwrite: true);
                File.AppendAllText(_logPath, line + Environment.NewLine);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    public sealed class Operation : IDisposable
    {
        private readonly SyncDiagnostics _owner;
        private readonly string _storeId;
        private readonly string _source;
        private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
        private readonly DateTimeOffset? _queuedAt;
        private readonly long _started = Stopwatch.GetTimestamp();
        private long _httpTicks;
        private long _waitTicks;
        private long _savingTicks;
        private int _requests;
        private string? _outcome;
        private int _finished;

        internal Operation(SyncDiagnostics owner, string storeId, string source, DateTimeOffset? queuedAt, Operation? parent)
        {
            _owner = owner;
            _storeId = storeId;
            _source = source;
            _queuedAt = queuedAt;
            Parent = parent;
        }

        internal Operation? Parent { get; }

        /// <summary>
        /// fromCache tells a load served from local data apart from one that went to the network.
        /// </summary>
        public void Complete(bool fromCache) => _outcome ??= fromCache ? "кэш" : "успех";

        public void Cancel() => _outcome ??= "отменено";

        public void Http(TimeSpan elapsed)
        {
            Interlocked.Add(ref _httpTicks, elapsed.Ticks);
            Interlocked.Increment(ref _requests);
        }

        public void Wait(TimeSpan elapsed) => Interlocked.Add(ref _waitTicks, elapsed.Ticks);

        /// <summary>
        /// Time until the returned scope is disposed counts as saving.
        /// </summary>
        public IDisposable Saving() => new SavingScope(this);

        /// <summary>
        /// An operation disposed without Complete or Cancel is logged as failed.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _finished, 1) != 0)
                return;
            var total = Stopwatch.GetElapsedTime(_started);
            var queued = _queuedAt is { } queuedAt && queuedAt < _startedAt ? _startedAt - queuedAt : TimeSpan.Zero;
            var line = string.Create(CultureInfo.InvariantCulture,
                $"{_startedAt:O}\t{_storeId}\t{_source}\t{_outcome ?? "ошибка"}\tвсего {total.TotalMilliseconds:0} мс" +
                $"\tочередь {queued.TotalMilliseconds:0} мс\tHTTP {_requests} шт. {TimeSpan.FromTicks(Interlocked.Read(ref _httpTicks)).TotalMilliseconds:0} мс" +
                $"\tожидание {TimeSpan.FromTicks(Interlocked.Read(ref _waitTicks)).TotalMilliseconds:0} мс" +
                $"\tзапись {TimeSpan.FromTicks(Interlocked.Read(ref _savingTicks)).TotalMilliseconds:0} мс");
            _owner.Finish(this, line);
        }

        private sealed class SavingScope(Operation operation) : IDisposable
        {
            private readonly long _started = Stopwatch.GetTimestamp();
            private int _disposed;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _disposed, 1) == 0)
                    Interlocked.Add(ref operation._savingTicks, Stopwatch.GetElapsedTime(_started).Ticks);
            }
        }
    }
}
