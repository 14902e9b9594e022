namespace SytaBex.App.Tests.TestSupport;

/// <summary>A temporary folder deleted when the test ends.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("sytabex-tests-").FullName;

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

/// <summary>A test class with its own <see cref="TempFolder"/>, deleted after each test.</summary>
public abstract class TempFolderTest : IDisposable
{
    private readonly TempFolder _folder = new();

    protected string Folder => _folder.Path;

    public virtual void Dispose() => _folder.Dispose();
}
