using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Platform.Linux.Interop;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.Linux.Services;

/// <summary>
/// Remembers the focused X window before the overlay takes the focus and gives it back afterwards
/// (xdotool windowactivate under a window manager, plain input focus without one or for the desktop).
/// </summary>
public class X11WindowFocusService : IWindowFocusService
{
    private readonly ILogger<X11WindowFocusService> _logger;
    private nint _captured;

    public X11WindowFocusService(ILogger<X11WindowFocusService> logger) => _logger = logger;

    public void CaptureCurrentWindow() => _captured = X11.WithDisplay(X11.ActiveWindow, (nint)0);

    public void RestoreCapturedWindow()
    {
        var window = Interlocked.Exchange(ref _captured, 0);
        if (window == 0) return;
        var wm = X11.WithDisplay(d => X11.GetCardinals(d, X11.XDefaultRootWindow(d), "_NET_SUPPORTING_WM_CHECK") is [var w, ..] ? w : 0, (nint)0);
        // A client window is activated through the window manager. The manager's own window (where it keeps the focus
        // while no client has it: the desktop) gets the plain input focus back, else the manager would focus a client.
        // This runs on the UI thread: no xdotool --sync, which waits up to 15 s for a focus the window manager does
        // not give. The focus gets a short, bounded moment to arrive before text injection.
        var r = Cli.Run("xdotool", wm != 0 && wm != window ? "windowactivate" : "windowfocus", window.ToString());
        for (var i = 0; i < 20 && X11.WithDisplay(X11.ActiveWindow, (nint)0) != window; i++) Thread.Sleep(10);
        if (r.ExitCode != 0) _logger.LogWarning("Could not give the focus back to window {Window}", window);
    }
}
