/*
 * Puts an icon in the Windows notification area for a given window and reacts to clicks on it. The
 * constructor loads the icon, subclasses the window so that its procedure sees the icon's callback
 * message, then adds the icon; IsAvailable is true only when both steps succeed. WindowProc turns
 * left clicks into restoring the window and right clicks into a popup menu whose choice either
 * restores the window or runs the exit action. Dispose removes the icon and the subclass and frees
 * an icon loaded from file.
 */
using System.Runtime.InteropServices;

namespace SelmeBex.Services;

/// <summary>
/// Значок в области уведомлений Windows: щелчок открывает главное окно, меню даёт «Открыть» и
/// «Выход». Сообщения значка приходят в окно через подкласс его оконной процедуры.
/// </summary>
public sealed class SystemTrayService : IDisposable
{
    private const uint CallbackMessage = 0x8000 + 1; // WM_APP + 1
    private const uint WmLButtonUp = 0x0202, WmLButtonDblClk = 0x0203, WmRButtonUp = 0x0205, WmContextMenu = 0x007B;
    private const uint NimAdd = 0, NimDelete = 2, NifMessage = 1, NifIcon = 2, NifTip = 4;
    private const uint OpenCommand = 1, ExitCommand = 2;
    private static readonly nuint SubclassId = 0x5359;

    private readonly nint _windowHandle;
    private readonly Action _exitAction;
    /// <summary>
    /// Keeps the delegate alive as long as the service, since the window holds only a native
    /// pointer to it; the same instance is passed to RemoveWindowSubclass.
    /// </summary>
    private readonly SubclassProc _subclassProc;
    private readonly nint _icon;
    /// <summary>
    /// True only for an icon loaded from the file; the stock icon from LoadIcon is shared and is
    /// not destroyed.
    /// </summary>
    private readonly bool _ownsIcon;
    private bool _disposed;

    public SystemTrayService(nint windowHandle, string iconPath, Action exitAction)
    {
        _windowHandle = windowHandle;
        _exitAction = exitAction;
        _subclassProc = WindowProc;
        // A missing file or a failed load leaves 0, which falls back to the standard application
        // icon below.
        _icon = File.Exists(iconPath) ? LoadImage(0, iconPath, 1, 16, 16, 0x10) : 0; // IMAGE_ICON, LR_LOADFROMFILE
        _ownsIcon = _icon != 0;
        if (_icon == 0) _icon = LoadIcon(0, 32512); // IDI_APPLICATION
        try
        {
            // The && skips adding the icon when subclassing fails, since the icon's messages could
            // not be received.
            IsAvailable = SetWindowSubclass(windowHandle, _subclassProc, SubclassId, 0)
                          && Notify(NimAdd, NifMessage | NifIcon | NifTip);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Reached when the native libraries or entry points are absent, for example outside
            // Windows; the tray is then reported as unavailable.
            IsAvailable = false;
        }
    }

    /// <summary>Значок добавлен в область уведомлений.</summary>
    public bool IsAvailable { get; }

    public void ShowWindow()
    {
        ShowWindowNative(_windowHandle, 9); // SW_RESTORE
        SetForegroundWindow(_windowHandle);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (IsAvailable)
        {
            // The shell finds the icon to delete by the same window handle and Id 1 that Notify
            // added it with.
            Notify(NimDelete, 0);
            RemoveWindowSubclass(_windowHandle, _subclassProc, SubclassId);
        }
        if (_ownsIcon) DestroyIcon(_icon);
    }

    private bool Notify(uint message, uint flags)
    {
        // Id 1 together with the window handle names the icon to the shell; Size lets the shell
        // tell which layout of the structure it was given.
        var data = new NotifyIconData
        {
            Size = (uint)Marshal.SizeOf<NotifyIconData>(),
            WindowHandle = _windowHandle,
            Id = 1,
            Flags = flags,
            CallbackMessage = CallbackMessage,
            Icon = _icon,
            Tip = "SytaBex",
        };
        return Shell_NotifyIcon(message, ref data);
    }

    private nint WindowProc(nint hwnd, uint message, nint wParam, nint lParam, nuint id, nuint data)
    {
        if (message == CallbackMessage)
        {
            // The low word of lParam holds the mouse message that hit the icon; returning 0 keeps
            // the callback from reaching the window's own procedure.
            var mouse = (uint)(lParam & 0xFFFF);
            if (mouse is WmLButtonUp or WmLButtonDblClk) ShowWindow();
            else if (mouse is WmRButtonUp or WmContextMenu) ShowMenu();
            return 0;
        }
        return DefSubclassProc(hwnd, message, wParam, lParam);
    }

    private void ShowMenu()
    {
        var menu = CreatePopupMenu();
        AppendMenu(menu, 0, OpenCommand, "Открыть SytaBex");
        AppendMenu(menu, 0, ExitCommand, "Выход");
        GetCursorPos(out var point);
        // The window must be in the foreground, or the menu does not close on an outside click.
        SetForegroundWindow(_windowHandle);
        // TPM_RETURNCMD makes the call return the chosen id, or 0 when the menu is dismissed,
        // which matches neither command; TPM_NONOTIFY keeps it from also sending the choice to the
        // window.
        var command = TrackPopupMenu(menu, 0x0100 | 0x0080, point.X, point.Y, 0, _windowHandle, 0); // TPM_RETURNCMD | TPM_NONOTIFY
        DestroyMenu(menu);
        if (command == OpenCommand) ShowWindow();
        else if (command == ExitCommand) _exitAction();
    }

    private delegate nint SubclassProc(nint hwnd, uint message, nint wParam, nint lParam, nuint id, nuint data);

    /// <summary>
    /// Mirrors the shell's notify-icon structure field by field; the fixed string sizes include the
    /// terminating null, so a tip is cut to 127 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public uint Size;
        public nint WindowHandle;
        public uint Id;
        public uint Flags;
        public uint CallbackMessage;
        public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public uint State;
        public uint StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public uint TimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public uint InfoFlags;
        public Guid ItemGuid;
        public nint BalloonIcon;
    }

    /// <summary>
    /// Mirrors the Win32 POINT that GetCursorPos fills with screen coordinates.
    /// </summary>
    private struct Point
    {
        public int X;
        public int Y;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "Shell_NotifyIconW")]
    private static extern bool Shell_NotifyIcon(uint message, ref NotifyIconData data);

    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(nint hwnd, SubclassProc proc, nuint id, nuint data);

    [DllImport("comctl32.dll")]
    private static extern bool RemoveWindowSubclass(nint hwnd, SubclassProc proc, nuint id);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint hwnd, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "LoadImageW")]
    private static extern nint LoadImage(nint instance, string name, uint type, int width, int height, uint load);

    [DllImport("user32.dll", EntryPoint = "LoadIconW")]
    private static extern nint LoadIcon(nint instance, nint name);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "AppendMenuW")]
    private static extern bool AppendMenu(nint menu, uint flags, nuint id, string text);

    [DllImport("user32.dll")]
    private static extern uint TrackPopupMenu(nint menu, uint flags, int x, int y, int reserved, nint hwnd, nint rect);

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint menu);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point point);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindowNative(nint hwnd, int command);
}
