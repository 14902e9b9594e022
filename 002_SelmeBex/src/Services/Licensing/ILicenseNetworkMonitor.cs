/*
 * Reports internet availability and raises Changed; implementations must be disposed.
 */
namespace SelmeBex.Services.Licensing;

public interface ILicenseNetworkMonitor : IDisposable
{
    bool IsInternetAvailable { get; }

    event EventHandler? Changed;
}
