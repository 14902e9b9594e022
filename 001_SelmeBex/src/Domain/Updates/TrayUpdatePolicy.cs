/*
 * Decides from a state snapshot whether a ready, unattempted update installs while the window is
 * hidden: required ones once idle or after five waiting minutes, optional ones only when idle and
 * hidden ten minutes.
 */
namespace SelmeBex.Domain.Updates;

public sealed record TrayUpdateState(bool ReadyToInstall, bool Required, bool Attempted,
    bool WindowVisible, TimeSpan HiddenFor, bool BackgroundIdle, TimeSpan WaitingForIdle);

public static class TrayUpdatePolicy
{
    public static readonly TimeSpan OptionalHiddenDelay = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan RequiredIdleWait = TimeSpan.FromMinutes(5);

    public static bool ShouldInstall(TrayUpdateState state)
    {
        if (!state.ReadyToInstall || state.Attempted || state.WindowVisible)
        {
            return false;
        }
        return state.Required
            ? state.BackgroundIdle || state.WaitingForIdle >= RequiredIdleWait
            : state.BackgroundIdle && state.HiddenFor >= OptionalHiddenDelay;
    }
}
