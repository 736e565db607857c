using System.Runtime.InteropServices;
using BrasaVik.Abstractions.SystemIntegration;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// Cursor-position provider for macOS using <c>CGEventCreate + CGEventGetLocation</c>.
///
/// <para>
/// Note: <c>[NSEvent mouseLocation]</c> was not used because it returns a struct via stret
/// calling convention (two doubles: x, y = 16 bytes), which is not trivially supported by
/// P/Invoke marshalling on ARM64/Rosetta. CoreGraphics' CGEvent API uses plain HFA returns
/// that marshal cleanly via P/Invoke.
/// </para>
///
/// <para><c>CGEventCreate(NULL)</c> generates a synthetic event and queries its location.</para>
/// </summary>
public class MacOSCursorPositionProvider : ICursorPositionProvider
{
    /// <summary>
    /// This must match CGPoint's layout of two 64-bit doubles, since it is returned by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CGPoint { public double X, Y; }

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGEventGetLocation")]
    private static extern CGPoint CGEventGetLocation(nint @event);

    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics", EntryPoint = "CGEventCreate")]
    private static extern nint CGEventCreate(nint source);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
    private static extern void CFRelease(nint cf);

    /// <inheritdoc/>
    public (int X, int Y) GetCursorPosition()
    {
        // With a NULL source, the new event carries the current pointer location in global display
        // coordinates.
        var synEvent = CGEventCreate(nint.Zero);
        try
        {
            var pt = CGEventGetLocation(synEvent);
            // The cast truncates toward zero, so 512.9 becomes 512.
            return ((int)pt.X, (int)pt.Y);
        }
        finally
        {
            // CGEventCreate can return NULL, and only a real event is released.
            if (synEvent != nint.Zero) CFRelease(synEvent);
        }
    }
}
