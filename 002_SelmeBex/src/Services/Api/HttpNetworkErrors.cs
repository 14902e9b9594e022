/*
 * Detects HTTP failures caused by lost connectivity and rewraps them with a message naming the
 * marketplace.
 */
using System.Net.Http;

namespace SelmeBex.Services.Api;

public static class HttpNetworkErrors
{
    public static bool IsConnectionLost(HttpRequestException exception) => exception.HttpRequestError is
        HttpRequestError.NameResolutionError or
        HttpRequestError.ConnectionError;

    /// <summary>
    /// Other errors pass through unchanged, and the rewrap keeps the original as its inner
    /// exception, along with its error kind and status code.
    /// </summary>
    public static HttpRequestException Describe(HttpRequestException exception, string marketplace) => IsConnectionLost(exception)
        ? new HttpRequestException(exception.HttpRequestError, $"Не удалось связаться с {marketplace}: проверьте подключение к интернету.", exception, exception.StatusCode)
        : exception;
}
