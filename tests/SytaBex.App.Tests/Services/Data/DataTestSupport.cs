using System.Net;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SytaBex.App.Tests.Services.Data;

/// <summary>Answers each request with the JSON of the first route whose text the URL contains; 404 otherwise.</summary>
internal sealed class JsonHandler(params (string UrlPart, string Json)[] routes) : HttpMessageHandler
{
    public List<string> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var url = request.RequestUri!.ToString();
        lock (Requests) Requests.Add(url);
        var route = routes.FirstOrDefault(candidate => url.Contains(candidate.UrlPart, StringComparison.Ordinal));
        return Task.FromResult(route.Json is null
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(route.Json, Encoding.UTF8, "application/json") });
    }
}

/// <summary>A temporary folder for SQLite files, deleted afterwards.</summary>
public abstract class TempFolderTest : IDisposable
{
    protected DirectoryInfo Folder { get; } = Directory.CreateTempSubdirectory("sytabex-data-");

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Folder.Delete(true);
    }

    protected static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var attempt = 0; attempt < 500 && !condition(); attempt++)
            await Task.Delay(20);
        Assert.True(condition(), "Условие не выполнено за 10 секунд.");
    }
}
