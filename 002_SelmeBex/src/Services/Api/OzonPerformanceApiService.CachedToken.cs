/*
 * Declares a private immutable record, nested in the service, that pairs an access token string
 * with the moment it expires.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Advertising;

namespace SelmeBex.Services.Api;

public sealed partial class OzonPerformanceApiService : IDisposable
{
    private sealed record OzonCachedToken
    {
        /// <summary>
        /// Starts as an empty string rather than null when no token is set.
        /// </summary>
        public string AccessToken { get; init; } = "";
        public DateTimeOffset ExpiresAt { get; init; }
    }
}
