using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Platform.macOS.Interop;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// macOS implementation of <see cref="IIdleTimeProvider"/>: time since the last keyboard, mouse or
/// trackpad event the HID system saw (no permission needed).
/// </summary>
public class MacOSIdleTimeProvider : IIdleTimeProvider
{
    public TimeSpan GetIdleTime()
    {
        var seconds = CoreGraphics.CGEventSourceSecondsSinceLastEventType(
            CoreGraphics.kCGEventSourceStateHIDSystemState, CoreGraphics.kCGAnyInputEventType);
        // A failed or nonsensical reading reports the user as not idle at all.
        return double.IsFinite(seconds) && seconds > 0 ? TimeSpan.FromSeconds(seconds) : TimeSpan.Zero;
    }
}
