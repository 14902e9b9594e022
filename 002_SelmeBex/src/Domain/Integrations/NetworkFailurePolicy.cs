/*
 * Classifies an exception as a network failure by walking its InnerException chain and matching
 * HTTP, socket, TLS authentication, timeout or cancellation types.
 */
using System.IO;
using System.Net.Http;

namespace SelmeBex.Domain.Integrations;

public static class NetworkFailurePolicy
{
    /// <summary>
    /// Определяет, вызвано ли исключение или одно из вложенных исключений сбоем сети.
    /// </summary>
    public static bool IsNetworkFailure(Exception exception)
    {
        // A wrapper of any type counts if something inside it matches, e.g.
        // InvalidOperationException wrapping HttpRequestException returns true.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is AggregateException aggregate)
            {
                // An aggregate ends the walk: the answer is whether any inner exception qualifies,
                // checked recursively, so an empty aggregate gives false.
                return aggregate.InnerExceptions.Any(IsNetworkFailure);
            }

            if (current is HttpRequestException
                or System.Net.Sockets.SocketException
                or System.Security.Authentication.AuthenticationException
                or TimeoutException
                or OperationCanceledException
                || current is IOException { InnerException: System.Net.Sockets.SocketException }) return true;
        }
        return false;
    }
}
