/*
 * Exception carrying the time at which a deferred request may retry.
 */
namespace SelmeBex.Services.Api;

public sealed class AdvertisingRequestDeferredException(
    DateTimeOffset retryAt,
    string message) : Exception(message)
{
    public DateTimeOffset RetryAt { get; } = retryAt;
}
