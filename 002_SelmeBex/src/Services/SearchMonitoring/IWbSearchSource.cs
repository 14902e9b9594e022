/*
 * Runs a Wildberries keyword search for a destination, with cancellation.
 */
namespace SelmeBex.Services.SearchMonitoring;

public interface IWbSearchSource
{
    Task<WbSearchClientResult> SearchAsync(string keyword, int destination, CancellationToken cancellationToken);
}
