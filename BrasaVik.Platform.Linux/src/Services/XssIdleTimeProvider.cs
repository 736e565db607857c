using System.Runtime.InteropServices;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Platform.Linux.Interop;

namespace BrasaVik.Platform.Linux.Services;

/// <summary>Time since the last user input, from the MIT-SCREEN-SAVER extension (libXss).</summary>
public class XssIdleTimeProvider : IIdleTimeProvider
{
    public TimeSpan GetIdleTime() => X11.WithDisplay(dpy =>
    {
        var info = XScreenSaverAllocInfo();
        try
        {
            // XScreenSaverInfo: Window window; int state, kind; unsigned long til_or_since, idle; ...
            return XScreenSaverQueryInfo(dpy, X11.XDefaultRootWindow(dpy), info) != 0
                ? TimeSpan.FromMilliseconds(Marshal.ReadInt64(info, 3 * nint.Size))
                : TimeSpan.Zero;
        }
        finally { X11.XFree(info); }
    }, TimeSpan.Zero);

    [DllImport("libXss.so.1")] private static extern nint XScreenSaverAllocInfo();
    [DllImport("libXss.so.1")] private static extern int XScreenSaverQueryInfo(nint dpy, nint drawable, nint info);
}
