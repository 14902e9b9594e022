using System.Net;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SytaBex.App.Tests.Services.Advertising;

/// <summary>
/// Answers every request from the test's function of (path, body) and records what was sent.
/// </summary>
internal sealed class Answering(Func<string, string, (HttpStatusCode Status, string Json)> answer) : HttpMessageHandler
{
    public List<(string PathAndQuery, string Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        var pathAndQuery = request.RequestUri!.PathAndQuery;
        lock (Requests) Requests.Add((pathAndQuery, body));
        var (status, json) = answer(pathAndQuery, body);
        return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    }
}

/// <summary>
/// A temporary folder for SQLite files, deleted with the test class.
/// </summary>
public abstract class TempFolderTest : IDisposable
{
    protected string Folder { get; } = Directory.CreateTempSubdirectory("sytabex-ads-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}
