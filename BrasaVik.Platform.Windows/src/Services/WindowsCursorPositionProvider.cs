using System.Runtime.InteropServices;
using BrasaVik.Abstractions.SystemIntegration;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>Windows implementation of <see cref="ICursorPositionProvider"/>: the mouse position in screen pixels.</summary>
public class WindowsCursorPositionProvider : ICursorPositionProvider
{
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    /// <summary>
    /// When GetCursorPos fails the result is (0, 0), which callers cannot tell apart from a real
    /// top-left position.
    /// </summary>
    public (int X, int Y) GetCursorPosition() => GetCursorPos(out var p) ? (p.X, p.Y) : (0, 0);
}
