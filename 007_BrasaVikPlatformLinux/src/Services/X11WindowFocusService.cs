using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Platform.Linux.Interop;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.Linux.Services;

/// <summary>
/// Remembers the focused X window before the overlay takes the focus and gives it back afterwards
/// (xdotool windowactivate under a window manager, plain input focus without one).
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
        var hasWm = X11.WithDisplay(d => X11.GetCardinals(d, X11.XDefaultRootWindow(d), "_NET_SUPPORTING_WM_CHECK") is not null, false);
        var r = Cli.Run("xdotool", hasWm ? "windowactivate" : "windowfocus", "--sync", window.ToString());
        if (r.ExitCode != 0) _logger.LogWarning("Could not give the focus back to window {Window}", window);
    }
}
