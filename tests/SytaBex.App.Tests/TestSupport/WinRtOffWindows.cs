using System.Reflection;
using System.Runtime.CompilerServices;

namespace SytaBex.App.Tests.TestSupport;

/// <summary>
/// Off Windows, the first WinRT call (the app's own services try ApplicationData for legacy settings and
/// catch the failure) leaves a half-built WinRT module whose finalizer calls into COM and crashes the test
/// host. Placing an inert module first means no such object is ever made.
/// </summary>
internal static class WinRtOffWindows
{
    [ModuleInitializer]
    internal static void Install()
    {
        if (OperatingSystem.IsWindows()) return;
        var type = typeof(WinRT.IObjectReference).Assembly.GetType("WinRT.WinRTModule");
        var field = type?.GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic);
        if (type is null || field is null) return;
        var inert = RuntimeHelpers.GetUninitializedObject(type);
        GC.SuppressFinalize(inert);
        field.SetValue(null, inert);
    }
}
