/*
 * Reports whether the machine has internet access and relays the WinRT network status notification
 * as a plain Changed event; the static subscription made on construction lasts until Dispose
 * removes it.
 */
using System.Net.NetworkInformation;
using SelmeBex.Services.Licensing;
using Windows.Networking.Connectivity;

namespace SelmeBex.Services.Connectivity;

public sealed class WindowsLicenseNetworkMonitor :
    ILicenseNetworkMonitor, IDisposable
{
    public WindowsLicenseNetworkMonitor()
    {
        NetworkInformation.NetworkStatusChanged += OnChanged;
    }

    public bool IsInternetAvailable
    {
        get
        {
            try
            {
                var profile = NetworkInformation.GetInternetConnectionProfile();
                // A null profile compares unequal to InternetAccess, so having no internet
                // connection profile reads as unavailable.
                return profile?.GetNetworkConnectivityLevel()
                    == NetworkConnectivityLevel.InternetAccess;
            }
            catch
            {
                return NetworkInterface.GetIsNetworkAvailable();
            }
        }
    }

    public event EventHandler? Changed;

    private void OnChanged(object? sender) => Changed?.Invoke(this, EventArgs.Empty);

    public void Dispose() =>
        NetworkInformation.NetworkStatusChanged -= OnChanged;
}
