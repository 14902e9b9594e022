/*
 * Exception for WB API failures, carrying a message such as a repeated-cursor error.
 */
using System.Net.Http;
using System.Text.Json;

namespace SelmeBex.Services.Api;

public sealed class WbApiException : Exception
{
    public WbApiException(string message)
        : base(message)
    {
    }
}
