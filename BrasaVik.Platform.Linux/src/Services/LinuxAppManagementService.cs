using System.Diagnostics;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Platform.Linux.Interop;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.Linux.Services;

/// <summary>
/// Opens, closes and arranges apps by process name (the identifier the installed-app list and the context harvester use):
/// windows are found through the window manager's client list and their _NET_WM_PID.
/// </summary>
public class LinuxAppManagementService : IAppManagementService
{
    private readonly ILogger<LinuxAppManagementService> _logger;

    public LinuxAppManagementService(ILogger<LinuxAppManagementService> logger) => _logger = logger;

    /// <summary>Starts the executable, or hands a path or URL to xdg-open.</summary>
    public Task OpenAsync(string appIdentifier)
    {
        try
        {
            // && binds tighter than ||, so URLs and existing non-executable files go to xdg-open
            // and everything else is started directly. xdg-open is not awaited.
            if (appIdentifier.Contains("://") || File.Exists(appIdentifier) && !IsExecutable(appIdentifier))
                _ = Cli.RunAsync("xdg-open", [appIdentifier], readOutput: false);
            else
                Process.Start(new ProcessStartInfo(appIdentifier) { UseShellExecute = false })?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not open {App}", appIdentifier);
        }
        return Task.CompletedTask;
    }

    public Task CloseAsync(string appIdentifier) => Signal(appIdentifier, "TERM");

    public Task ForceCloseAsync(string appIdentifier) => Signal(appIdentifier, "KILL");

    public Task BringToFrontAsync(string appIdentifier) => ForWindows(appIdentifier, (_, w) => Cli.Run("xdotool", "windowactivate", w.ToString()));

    public Task SendToBackAsync(string appIdentifier) => ForWindows(appIdentifier, (d, w) => X11.XLowerWindow(d, w));

    public Task HideAsync(string appIdentifier) => ForWindows(appIdentifier, (d, w) => X11.XIconifyWindow(d, w, X11.XDefaultScreen(d)));

    public string GetFocusedAppIdentifier() => X11.WithDisplay(dpy =>
    {
        var w = X11.ActiveWindow(dpy);
        // Returns "" when there is no active window or it carries no _NET_WM_PID.
        return w != 0 && X11.GetPid(dpy, X11.FindWithProperty(dpy, w, "_NET_WM_PID")) is { } pid ? X11ContextHarvester.ProcessName(pid) : "";
    }, "");

    private static Task Signal(string appIdentifier, string signal) =>
        Cli.RunAsync("pkill", "-" + signal, "-x", appIdentifier.Length > 15 ? appIdentifier[..15] : appIdentifier);

    private static Task ForWindows(string appIdentifier, Action<nint, nint> act) => Task.Run(() => X11.WithDisplay(dpy =>
    {
        // A missing client list means no windows, so the action does nothing.
        foreach (var w in X11.GetCardinals(dpy, X11.XDefaultRootWindow(dpy), "_NET_CLIENT_LIST") ?? [])
            if (X11.GetPid(dpy, w) is { } pid && X11ContextHarvester.ProcessName(pid) == appIdentifier) act(dpy, w);
        // Flushes so queued requests reach the server before the display is closed.
        X11.XFlush(dpy);
        return true;
    }, false));

    private static bool IsExecutable(string path) => (File.GetUnixFileMode(path) & UnixFileMode.UserExecute) != 0;
}
