/*
 * Holds one search call's outcome: an optional HTTP status, products (empty by default), error
 * text, a retry delay and timing text.
 */
using SelmeBex.Domain.Marketplaces;
using System.Net.Http.Headers;
using System.Text.Json;

namespace SelmeBex.Services.SearchMonitoring;

public sealed record WbSearchClientResult
{
    public int? HttpStatus { get; init; }
    public IReadOnlyList<WbSearchProduct> Products { get; init; } = Array.Empty<WbSearchProduct>();
    public string? Error { get; init; }
    public TimeSpan? RetryAfter { get; init; }
    public string? Timing { get; init; }
}
