using System.Net;
using System.Text;

namespace SytaBex.App.Tests.TestSupport;

/// <summary>Answers each request with what the test's function returns, and keeps every request it saw.</summary>
public sealed class StubHttpHandler(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    public StubHttpHandler(Func<HttpRequestMessage, HttpResponseMessage> reply) : this((request, _) => reply(request)) { }

    public List<Sent> Requests { get; } = [];

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        lock (Requests) Requests.Add(new(request, body));
        return answer(request, body);
    }
}

/// <summary>A request the stub saw, with the body it carried.</summary>
public sealed record Sent(HttpRequestMessage Request, string Body)
{
    public Uri Uri => Request.RequestUri!;
    public string? Authorization => Request.Headers.TryGetValues("Authorization", out var values) ? values.First() : null;
}
