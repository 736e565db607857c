/*
 * Asks the Windows desktop window manager to draw a given Avalonia window with rounded corners. It
 * does nothing on other operating systems, for a null window, or when no native handle is
 * available.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Platform;

namespace BrasaVik.UI.Views;

internal static class NativeWindowCorners
{
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWCP_ROUND = 2;

    public static void Apply(Window? window)
    {
        if (window is null || !OperatingSystem.IsWindows())
            return;

        IPlatformHandle? handle = window.TryGetPlatformHandle();
        if (handle is null || handle.Handle == IntPtr.Zero)
            return;

        int value = DWMWCP_ROUND;
        // The returned status is discarded, so a rejected request leaves the window's default
        // corners without raising an error.
        _ = DwmSetWindowAttribute(handle.Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref value, sizeof(int));
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd,
        int attribute,
        ref int value,
        int size);
}
