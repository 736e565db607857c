using System.Runtime.InteropServices;
using System.Text;

namespace BrasaVik.Platform.Linux.Interop;

/// <summary>
/// The libX11 calls the Linux services use. Window ids are XIDs (C unsigned long), held as nint.
/// </summary>
internal static unsafe class X11
{
    private const string Lib = "libX11.so.6";
    public const int KeyPress = 2;
    public const long KeyPressMask = 1;
    public const uint ShiftMask = 1, LockMask = 2, ControlMask = 4, Mod1Mask = 8, Mod2Mask = 16, Mod4Mask = 64, AnyModifier = 1 << 15;
    public const int GrabModeAsync = 1, RevertToParent = 2, BadAccess = 10;

    [DllImport(Lib)] public static extern nint XOpenDisplay(string? name);
    [DllImport(Lib)] public static extern int XCloseDisplay(nint dpy);
    [DllImport(Lib)] public static extern nint XDefaultRootWindow(nint dpy);
    [DllImport(Lib)] public static extern int XConnectionNumber(nint dpy);
    [DllImport(Lib)] public static extern byte XKeysymToKeycode(nint dpy, nint keysym);
    [DllImport(Lib)] public static extern int XGrabKey(nint dpy, int keycode, uint modifiers, nint window, int ownerEvents, int pointerMode, int keyboardMode);
    [DllImport(Lib)] public static extern int XUngrabKey(nint dpy, int keycode, uint modifiers, nint window);
    [DllImport(Lib)] public static extern int XPending(nint dpy);
    [DllImport(Lib)] public static extern int XNextEvent(nint dpy, byte* ev);
    [DllImport(Lib)] public static extern int XSync(nint dpy, int discard);
    [DllImport(Lib)] public static extern int XFlush(nint dpy);
    [DllImport(Lib)] public static extern nint XSetErrorHandler(nint handler);
    [DllImport(Lib)] public static extern int XGetInputFocus(nint dpy, out nint focus, out int revert);
    [DllImport(Lib)] public static extern int XSetInputFocus(nint dpy, nint window, int revertTo, nint time);
    [DllImport(Lib)] public static extern int XRaiseWindow(nint dpy, nint window);
    [DllImport(Lib)] public static extern int XLowerWindow(nint dpy, nint window);
    [DllImport(Lib)] public static extern int XIconifyWindow(nint dpy, nint window, int screen);
    [DllImport(Lib)] public static extern int XDefaultScreen(nint dpy);
    [DllImport(Lib)] public static extern int XQueryPointer(nint dpy, nint window, out nint root, out nint child, out int rootX, out int rootY, out int winX, out int winY, out uint mask);
    [DllImport(Lib)] public static extern nint XInternAtom(nint dpy, string name, int onlyIfExists);
    [DllImport(Lib)] public static extern int XGetWindowProperty(nint dpy, nint window, nint property, nint offset, nint length, int delete, nint reqType,
        out nint actualType, out int actualFormat, out nuint nItems, out nuint bytesAfter, out nint prop);
    [DllImport(Lib)] public static extern int XQueryTree(nint dpy, nint window, out nint root, out nint parent, out nint children, out uint count);
    [DllImport(Lib)] public static extern int XFree(nint data);
    [DllImport(Lib)] public static extern nint XGetSelectionOwner(nint dpy, nint selection);

    /// <summary>Opens the display named by $DISPLAY as the managed environment sees it (which may differ from the native one).</summary>
    public static nint Open() => XOpenDisplay(Environment.GetEnvironmentVariable("DISPLAY"));

    /// <summary>Runs <paramref name="use"/> on a short-lived display connection; returns the fallback when there is no display.</summary>
    public static T WithDisplay<T>(Func<nint, T> use, T fallback)
    {
        var dpy = Open();
        if (dpy == 0) return fallback;
        try
        {
            var result = fallback;
            Guard(dpy, () => result = use(dpy));
            return result;
        }
        finally { XCloseDisplay(dpy); }
    }

    private static readonly object ErrorLock = new();
    private static nint _previousHandler, _guarded;
    [ThreadStatic] private static int _lastError;

    /// <summary>
    /// Runs X requests on <paramref name="dpy"/> with an error handler that records their error (a window that went
    /// away, a key another client has grabbed) instead of Xlib's default, which ends the process; returns the last error
    /// code, 0 for none. Errors of other connections go on to the handler that was installed before.
    /// </summary>
    public static int Guard(nint dpy, Action requests)
    {
        lock (ErrorLock)
        {
            _lastError = 0;
            _guarded = dpy;
            _previousHandler = XSetErrorHandler((nint)(delegate* unmanaged<nint, nint, int>)&OnError);
            try
            {
                requests();
                XSync(dpy, 0);
            }
            finally
            {
                XSetErrorHandler(_previousHandler);
                _guarded = 0;
            }
            return _lastError;
        }
    }

    [UnmanagedCallersOnly]
    private static int OnError(nint dpy, nint ev)
    {
        if (dpy != _guarded && _previousHandler != 0) return ((delegate* unmanaged<nint, nint, int>)_previousHandler)(dpy, ev);
        _lastError = ((byte*)ev)[8 + 3 * nint.Size];  // XErrorEvent.error_code after type, display, resourceid, serial
        return 0;
    }

    /// <summary>The window with the focus: _NET_ACTIVE_WINDOW from the window manager, else the X input focus (no window manager).</summary>
    public static nint ActiveWindow(nint dpy)
    {
        var root = XDefaultRootWindow(dpy);
        var active = GetCardinals(dpy, root, "_NET_ACTIVE_WINDOW");
        if (active is [var w, ..] && w != 0) return w;
        XGetInputFocus(dpy, out var focus, out _);
        return focus > 1 ? focus : 0;
    }

    /// <summary>
    /// Whether typed input has a window to go to: the X input focus is not none, the root window (the desktop) or the
    /// window manager's own window, where it parks the focus when no client has it.
    /// </summary>
    public static bool HasFocusTarget(nint dpy)
    {
        var root = XDefaultRootWindow(dpy);
        XGetInputFocus(dpy, out var focus, out _);
        return focus > 1 && focus != root && !(GetCardinals(dpy, root, "_NET_SUPPORTING_WM_CHECK") is [var wm, ..] && wm == focus);
    }

    /// <summary>Walks up from a (possibly inner) window to the first ancestor carrying the property.</summary>
    public static nint FindWithProperty(nint dpy, nint window, string property)
    {
        var root = XDefaultRootWindow(dpy);
        var atom = XInternAtom(dpy, property, 0);
        for (var w = window; w != 0 && w != root;)
        {
            if (GetProperty(dpy, w, atom) is not null) return w;
            if (XQueryTree(dpy, w, out _, out var parent, out var children, out _) == 0) break;
            if (children != 0) XFree(children);
            w = parent;
        }
        return window;
    }

    public static nint[]? GetCardinals(nint dpy, nint window, string property)
    {
        var data = GetProperty(dpy, window, XInternAtom(dpy, property, 0), 32);
        if (data is null) return null;
        // Format-32 items arrive as C longs.
        var result = new nint[data.Length / nint.Size];
        Buffer.BlockCopy(data, 0, result, 0, data.Length);
        return result;
    }

    public static string? GetString(nint dpy, nint window, string property)
    {
        var data = GetProperty(dpy, window, XInternAtom(dpy, property, 0), 8);
        return data is null ? null : Encoding.UTF8.GetString(data);
    }

    /// <summary>WM_CLASS holds "instance\0class\0"; returns the class part.</summary>
    public static string? GetWmClass(nint dpy, nint window)
    {
        var parts = GetString(dpy, window, "WM_CLASS")?.Split('\0', StringSplitOptions.RemoveEmptyEntries);
        return parts is { Length: > 0 } ? parts[^1] : null;
    }

    public static int? GetPid(nint dpy, nint window) =>
        GetCardinals(dpy, window, "_NET_WM_PID") is [var pid, ..] ? (int)pid : null;

    private static byte[]? GetProperty(nint dpy, nint window, nint atom, int wantFormat = 0)
    {
        // AnyPropertyType is 0; 1 MiB (in 32-bit units) is more than any property read here.
        if (XGetWindowProperty(dpy, window, atom, 0, 1 << 18, 0, 0, out var type, out var format, out var n, out _, out var prop) != 0 || prop == 0)
            return null;
        try
        {
            if (type == 0 || (wantFormat != 0 && format != wantFormat)) return null;
            var size = (int)n * (format == 32 ? nint.Size : format / 8);
            var bytes = new byte[size];
            Marshal.Copy(prop, bytes, 0, size);
            return bytes;
        }
        finally { XFree(prop); }
    }
}
