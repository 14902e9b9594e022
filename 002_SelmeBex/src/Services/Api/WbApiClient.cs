/*
 * Builds the shared WB client state: a caller's HttpClient, or one created here with a ten-minute
 * timeout, plus case-insensitive JSON options that carry a flexible decimal converter.
 */
using System.Net.Http;
using System.Text.Json;

namespace SelmeBex.Services.Api;

public sealed partial class WbApiClient : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly bool _ownsClient;

    public WbApiClient(HttpClient? httpClient = null)
    {
        // Ownership is recorded only for a client created here.
        _ownsClient = httpClient == null;
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        _jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        _jsonOptions.Converters.Add(new FlexibleDecimalConverter());
    }
}
