using BrasaVik.Abstractions.Context;
using BrasaVik.Platform.Linux.Interop;
using AppContext = BrasaVik.Abstractions.Context.AppContext;

namespace BrasaVik.Platform.Linux.Services;

/// <summary>
/// The focused window's app (WM_CLASS), title (_NET_WM_NAME / WM_NAME) and process (_NET_WM_PID → /proc/PID/comm),
/// and the PRIMARY selection as the selected text. The process name is the same key the installed-app list uses.
/// </summary>
public class X11ContextHarvester : IContextHarvester
{
    public async Task<AppContext> GetCurrentContextAsync()
    {
        var (app, title, process) = X11.WithDisplay(dpy =>
        {
            var w = X11.ActiveWindow(dpy);
            if (w == 0) return ("", "", "");
            var top = X11.FindWithProperty(dpy, w, "WM_CLASS");
            var pid = X11.GetPid(dpy, top);
            return (X11.GetWmClass(dpy, top) ?? "",
                X11.GetString(dpy, top, "_NET_WM_NAME") ?? X11.GetString(dpy, top, "WM_NAME") ?? "",
                pid is { } p ? ProcessName(p) : "");
        }, ("", "", ""));
        var selection = await Cli.RunAsync("xclip", "-selection", "primary", "-o");
        return new AppContext(app, title, selection.ExitCode == 0 ? selection.Text : "", process == "" ? app.ToLowerInvariant() : process, "");
    }

    internal static string ProcessName(int pid)
    {
        try { return File.ReadAllText($"/proc/{pid}/comm").Trim(); }
        catch (IOException) { return ""; }
    }
}
