using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Platform.Linux.Interop;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.Linux.Services;

/// <summary>
/// Global hotkeys through passive key grabs (XGrabKey) on the root window. One thread owns its own display connection:
/// it runs the queued grab/ungrab requests and reads KeyPress events, raising <see cref="HotkeyPressed"/>.
/// </summary>
public sealed unsafe class X11GlobalHotkeyService : IGlobalHotkeyService
{
    private readonly ILogger<X11GlobalHotkeyService> _logger;
    private readonly ConcurrentDictionary<int, (ModifierKeys Mods, int KeyCode, bool Any, byte XKey, uint Mask)> _hotkeys = new();
    private readonly BlockingCollection<Action> _requests = new();
    private readonly object _start = new();
    private Thread? _thread;
    private nint _dpy, _root;
    private volatile bool _disposed;

    public event EventHandler<HotkeyPressedEventArgs>? HotkeyPressed;

    public X11GlobalHotkeyService(ILogger<X11GlobalHotkeyService> logger) => _logger = logger;

    public Task<bool> RegisterHotkeyAsync(int hotkeyId, ModifierKeys modifiers, int keyCode, bool ignoreModifiers = false) =>
        Run(() =>
        {
            Ungrab(hotkeyId);
            var keysym = ToKeysym(keyCode);
            var xkey = keysym == 0 ? (byte)0 : X11.XKeysymToKeycode(_dpy, keysym);
            if (xkey == 0)
            {
                _logger.LogWarning("Hotkey {Id}: key code {Key} has no X key", hotkeyId, keyCode);
                return false;
            }
            var mask = ToMask(modifiers);
            var any = ignoreModifiers;
            var ok = Grab(xkey, any ? [X11.AnyModifier] : LockVariants(mask));
            // The server refuses AnyModifier when another client grabs the key with some modifier (openbox does
            // for Esc); the key is then grabbed as the other hotkeys are.
            if (!ok && any && Grab(xkey, LockVariants(mask))) (ok, any) = (true, false);
            if (ok) _hotkeys[hotkeyId] = (modifiers, keyCode, any, xkey, mask);
            else _logger.LogWarning("Hotkey {Id} ({Mods}+{Key}) is grabbed by another client", hotkeyId, modifiers, keyCode);
            return ok;
        });

    public Task<bool> UnregisterHotkeyAsync(int hotkeyId) => Run(() => Ungrab(hotkeyId));

    public Task UnregisterAllHotkeysAsync() => Run(() =>
    {
        foreach (var id in _hotkeys.Keys) Ungrab(id);
        return true;
    });

    /// <summary>Alt+Tab, Alt+F4 and Ctrl+Alt+Delete/Backspace belong to the window manager and the X server.</summary>
    public bool IsReservedHotkey(ModifierKeys modifiers, int keyCode) => (modifiers, keyCode) switch
    {
        (ModifierKeys.Alt, 9) or (ModifierKeys.Alt, 115) => true,
        (ModifierKeys.Ctrl | ModifierKeys.Alt, 127) or (ModifierKeys.Ctrl | ModifierKeys.Alt, 8) => true,
        _ => false,
    };

    public string GetHotkeyDisplayName(ModifierKeys modifiers, int keyCode)
    {
        var parts = new List<string>();
        if (modifiers.HasFlag(ModifierKeys.Ctrl)) parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(ModifierKeys.Meta)) parts.Add("Super");
        parts.Add(keyCode switch
        {
            32 => "Space", 27 => "Esc", 10 or 13 => "Enter", 9 => "Tab", 8 => "Backspace", 127 => "Delete",
            >= 112 and <= 123 => "F" + (keyCode - 111),
            _ => ((char)keyCode).ToString().ToUpperInvariant(),
        });
        return string.Join("+", parts);
    }

    /// <summary>Hotkey codes (SharpHook numbering, see HotkeyRecorder) to X keysyms; 0 when there is none.</summary>
    internal static nint ToKeysym(int keyCode) => keyCode switch
    {
        >= 65 and <= 90 => keyCode + 32,
        >= 48 and <= 57 or 32 => keyCode,
        >= 112 and <= 123 => 0xffbe + keyCode - 112,
        >= 37 and <= 40 => 0xff51 + keyCode - 37,
        9 => 0xff09, 10 or 13 => 0xff0d, 27 => 0xff1b, 8 => 0xff08, 127 => 0xffff,
        _ => 0,
    };

    private static uint ToMask(ModifierKeys m) =>
        (m.HasFlag(ModifierKeys.Ctrl) ? X11.ControlMask : 0) | (m.HasFlag(ModifierKeys.Alt) ? X11.Mod1Mask : 0) |
        (m.HasFlag(ModifierKeys.Shift) ? X11.ShiftMask : 0) | (m.HasFlag(ModifierKeys.Meta) ? X11.Mod4Mask : 0);

    private static ModifierKeys FromMask(uint s) =>
        ((s & X11.ControlMask) != 0 ? ModifierKeys.Ctrl : 0) | ((s & X11.Mod1Mask) != 0 ? ModifierKeys.Alt : 0) |
        ((s & X11.ShiftMask) != 0 ? ModifierKeys.Shift : 0) | ((s & X11.Mod4Mask) != 0 ? ModifierKeys.Meta : 0);

    /// <summary>CapsLock and NumLock change the state, so each combination is grabbed with them too.</summary>
    private static uint[] LockVariants(uint mask) => [mask, mask | X11.LockMask, mask | X11.Mod2Mask, mask | X11.LockMask | X11.Mod2Mask];

    private bool Grab(byte xkey, uint[] masks)
    {
        var error = X11.Guard(_dpy, () =>
        {
            foreach (var m in masks) X11.XGrabKey(_dpy, xkey, m, _root, 0, X11.GrabModeAsync, X11.GrabModeAsync);
        });
        if (error == X11.BadAccess)
        {
            foreach (var m in masks) X11.XUngrabKey(_dpy, xkey, m, _root);
            X11.XFlush(_dpy);
        }
        return error == 0;
    }

    private bool Ungrab(int id)
    {
        if (!_hotkeys.TryRemove(id, out var h)) return false;
        // Another id may share the same key and mask (the Esc grab, for example); leave that grab in place.
        if (!_hotkeys.Values.Any(o => o.XKey == h.XKey && o.Mask == h.Mask && o.Any == h.Any))
            foreach (var m in h.Any ? [X11.AnyModifier] : LockVariants(h.Mask)) X11.XUngrabKey(_dpy, h.XKey, m, _root);
        X11.XFlush(_dpy);
        return true;
    }

    private Task<bool> Run(Func<bool> request)
    {
        if (_disposed) return Task.FromResult(false);
        EnsureThread();
        if (_dpy == 0) return Task.FromResult(false);
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _requests.Add(() =>
        {
            try { tcs.SetResult(request()); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        return tcs.Task;
    }

    private void EnsureThread()
    {
        lock (_start)
        {
            if (_thread is not null) return;
            _dpy = X11.Open();
            if (_dpy == 0)
            {
                _logger.LogError("Cannot open X display {Display}; global hotkeys are off", Environment.GetEnvironmentVariable("DISPLAY"));
                return;
            }
            _root = X11.XDefaultRootWindow(_dpy);
            _thread = new Thread(Loop) { IsBackground = true, Name = "X11 hotkeys" };
            _thread.Start();
        }
    }

    private void Loop()
    {
        var ev = stackalloc byte[192];  // sizeof(XEvent)
        var fd = new PollFd { Fd = X11.XConnectionNumber(_dpy), Events = 1 };
        while (!_disposed)
        {
            while (_requests.TryTake(out var request)) request();
            while (X11.XPending(_dpy) > 0)
            {
                X11.XNextEvent(_dpy, ev);
                if (*(int*)ev == X11.KeyPress) OnKeyPress(*(uint*)(ev + 80), *(uint*)(ev + 84));
            }
            poll(&fd, 1, 20);
        }
        X11.XCloseDisplay(_dpy);
    }

    private void OnKeyPress(uint state, uint xkey)
    {
        var mask = state & (X11.ControlMask | X11.Mod1Mask | X11.ShiftMask | X11.Mod4Mask);
        foreach (var (id, h) in _hotkeys)
        {
            if (h.XKey != xkey || (!h.Any && h.Mask != mask)) continue;
            try { HotkeyPressed?.Invoke(this, new HotkeyPressedEventArgs { HotkeyId = id, Modifiers = FromMask(mask), KeyCode = h.KeyCode }); }
            catch (Exception ex) { _logger.LogError(ex, "Hotkey {Id} handler failed", id); }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _thread?.Join(500);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd { public int Fd; public short Events, REvents; }

    [DllImport("libc", SetLastError = true)]
    private static extern int poll(PollFd* fds, nuint nfds, int timeout);
}
