using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Platform.Linux.Interop;

namespace BrasaVik.Platform.Linux.Services;

/// <summary>The pointer position on the root window (XQueryPointer).</summary>
public class X11CursorPositionProvider : ICursorPositionProvider
{
    public (int X, int Y) GetCursorPosition() => X11.WithDisplay(dpy =>
        X11.XQueryPointer(dpy, X11.XDefaultRootWindow(dpy), out _, out _, out var x, out var y, out _, out _, out _) != 0 ? (x, y) : (0, 0), (0, 0));
}
