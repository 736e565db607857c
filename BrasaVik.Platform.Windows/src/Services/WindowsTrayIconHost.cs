using System.Runtime.InteropServices;
using BrasaVik.Abstractions.SystemIntegration;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>
/// The notification-area icon through Shell_NotifyIcon, owned by a hidden window created on the
/// calling (UI) thread, whose message loop then delivers the icon's mouse messages. The menu itself
/// is the caller's: this host only reports right-click (with screen position), double-click and
/// pointer movement. Icons are read from <c>Assets/Tray/&lt;state&gt;.ico</c> under the base directory,
/// falling back to the Normal icon and then the stock application icon; the icon is re-added when
/// Explorer restarts.
/// </summary>
public sealed class WindowsTrayIconHost : ITrayIconHost
{
    private const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2, NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4;
    /// <summary>
    /// 0x8001 lies in the WM_APP range, so it cannot clash with system messages. The shell posts it
    /// with the mouse message in lParam.
    /// </summary>
    private const uint WM_APP_TRAY = 0x8001, WM_MOUSEMOVE = 0x0200, WM_LBUTTONDBLCLK = 0x0203, WM_RBUTTONUP = 0x0205;
    private const uint IMAGE_ICON = 1, LR_LOADFROMFILE = 0x10, LR_DEFAULTSIZE = 0x40;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public nint hWnd;
        public uint uID, uFlags, uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState, dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASS
    {
        public uint style;
        public WndProc lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    private delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint dwMessage, ref NOTIFYICONDATA data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClass(ref WNDCLASS wc);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(uint exStyle, string className, string windowName, uint style, int x, int y, int w, int h, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern nint DefWindowProc(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string message);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint hInst, string name, uint type, int cx, int cy, uint load);

    [DllImport("user32.dll")]
    private static extern nint LoadIcon(nint hInstance, nint iconName);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? moduleName);

    private readonly string _iconDir;
    private readonly Dictionary<TrayIconState, nint> _icons = new();
    // Kept in a field: the native window calls this delegate for its whole life.
    private readonly WndProc _wndProc;
    /// <summary>
    /// Explorer broadcasts this registered message when the taskbar is recreated. It is registered
    /// before the window exists so the first broadcast is recognised.
    /// </summary>
    private readonly uint _taskbarCreated = RegisterWindowMessage("TaskbarCreated");
    private NOTIFYICONDATA _data;
    /// <summary>
    /// True only while the shell has accepted the icon. It gates modify, re-add and delete.
    /// </summary>
    private bool _installed;

    public event Action<int, int>? RightClicked;
    public event Action? DoubleClicked;
    public event Action? PointerMoved;

    public WindowsTrayIconHost(string baseDir)
    {
        _iconDir = Path.Combine(baseDir, "Assets", "Tray");
        _wndProc = OnMessage;
    }

    public void Install()
    {
        if (_installed) return;
        var className = "BrasaVikTrayHost" + Environment.ProcessId;
        var wc = new WNDCLASS { lpfnWndProc = _wndProc, hInstance = GetModuleHandle(null), lpszClassName = className };
        RegisterClass(ref wc);
        // A zero-size window that is never shown. It exists only to receive the icon's callback
        // messages on this thread.
        var hwnd = CreateWindowEx(0, className, "BrasaVik tray", 0, 0, 0, 0, 0, 0, 0, wc.hInstance, 0);
        _data = new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(), hWnd = hwnd, uID = 1,
            uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP, uCallbackMessage = WM_APP_TRAY,
            hIcon = IconFor(TrayIconState.Normal), szTip = "BrasaVik", szInfo = "", szInfoTitle = "",
        };
        // If the add fails the host stays uninstalled, and later icon or tooltip changes update
        // _data only.
        _installed = Shell_NotifyIcon(NIM_ADD, ref _data);
    }

    public void SetIconState(TrayIconState state)
    {
        // Before a successful Install, this only changes _data.
        _data.hIcon = IconFor(state);
        Modify();
    }

    public void SetTooltip(string tooltip)
    {
        // The tip buffer holds 127 characters and the terminator.
        _data.szTip = tooltip.Length > 127 ? tooltip[..127] : tooltip;
        Modify();
    }

    private void Modify()
    {
        if (_installed) Shell_NotifyIcon(NIM_MODIFY, ref _data);
    }

    private nint IconFor(TrayIconState state)
    {
        if (_icons.TryGetValue(state, out var icon)) return icon;
        // LR_DEFAULTSIZE with cx and cy of 0 loads the system icon size from the file.
        icon = LoadImage(0, Path.Combine(_iconDir, $"{state}.ico"), IMAGE_ICON, 0, 0, LR_LOADFROMFILE | LR_DEFAULTSIZE);
        if (icon == 0)
            return state == TrayIconState.Normal ? LoadIcon(0, 32512 /* IDI_APPLICATION */) : IconFor(TrayIconState.Normal);
        // Loaded icons are cached per state and destroyed in Dispose.
        return _icons[state] = icon;
    }

    private nint OnMessage(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == WM_APP_TRAY)
        {
            // With the default icon version, lParam is the mouse message itself.
            switch ((uint)lParam)
            {
                case WM_RBUTTONUP:
                    // The menu window must come from a foreground process or it won't close on an outside click.
                    SetForegroundWindow(hWnd);
                    // Position is read when the message is handled, in screen pixels, for placing
                    // the caller's menu.
                    GetCursorPos(out var p);
                    RightClicked?.Invoke(p.X, p.Y);
                    break;
                case WM_LBUTTONDBLCLK:
                    DoubleClicked?.Invoke();
                    break;
                case WM_MOUSEMOVE:
                    PointerMoved?.Invoke();
                    break;
            }
            // Tray messages are fully handled here and never reach DefWindowProc.
            return 0;
        }
        // Explorer restarted: the notification area is new and empty.
        if (msg == _taskbarCreated && _installed) Shell_NotifyIcon(NIM_ADD, ref _data);
        return DefWindowProc(hWnd, msg, wParam, lParam);
    }

    public void Dispose()
    {
        // The icon is removed before its window is destroyed, and icon handles are destroyed last.
        if (_installed) Shell_NotifyIcon(NIM_DELETE, ref _data);
        _installed = false;
        if (_data.hWnd != 0) DestroyWindow(_data.hWnd);
        _data.hWnd = 0;
        foreach (var icon in _icons.Values) DestroyIcon(icon);
        _icons.Clear();
    }
}
