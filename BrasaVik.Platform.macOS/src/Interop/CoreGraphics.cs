using System.Runtime.InteropServices;

namespace BrasaVik.Platform.macOS.Interop;

/// <summary>
/// P/Invoke bindings for the macOS CoreGraphics framework (Quartz event post).
/// </summary>
internal static class CoreGraphics
{
    private const string Lib = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string CFLib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>
    /// State IDs passed to CGEventSourceCreate and CGEventSourceFlagsState.
    /// </summary>
    internal const int kCGEventSourceStatePrivate = -1;
    internal const int kCGEventSourceStateCombinedSessionState = 0;
    internal const int kCGEventSourceStateHIDSystemState = 1;

    /// <summary>
    /// Tap location for CGEventPost.
    /// </summary>
    internal const int kCGAnnotatedSessionEventTap = 2;

    /// <summary>
    /// These masks combine with bitwise OR for CGEventSetFlags, so Command+Shift is 0x00100000 |
    /// 0x00020000 = 0x00120000.
    /// </summary>
    internal const ulong kCGEventFlagMaskShift = 0x00020000;
    internal const ulong kCGEventFlagMaskControl = 0x00040000;
    internal const ulong kCGEventFlagMaskAlternate = 0x00080000;
    internal const ulong kCGEventFlagMaskCommand = 0x00100000;

    // US-English virtual keycodes; these values come from <HIToolbox/Events.h>.
    internal const ushort kVK_ANSI_V = 0x09;
    /// <summary>
    /// ANSI virtual keycodes name physical key positions, so on other layouts the same code can
    /// produce a different character.
    /// </summary>
    internal const ushort kVK_ANSI_C = 0x08;
    internal const ushort kVK_Control = 0x3B;

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint CGEventSourceCreate(int stateID);

    /// <summary>
    /// keyDown is marshalled as one byte to match the C bool.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint CGEventCreateKeyboardEvent(nint source, ushort virtualKey, [MarshalAs(UnmanagedType.I1)] bool keyDown);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void CGEventPost(int tap, nint @event);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void CGEventSetFlags(nint @event, ulong flags);

    /// <summary>
    /// stringLength counts UTF-16 code units in the array.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void CGEventKeyboardSetUnicodeString(nint @event, int stringLength, ushort[] unicodeString);

    /// <summary>
    /// Events and sources returned by the Create calls above follow the Create rule and must be
    /// released with CFRelease.
    /// </summary>
    [DllImport(CFLib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void CFRelease(nint cf);

    /// <summary>
    /// CGPreflightScreenCaptureAccess — never prompts; returns true if the app has Screen Recording
    /// permission, false otherwise.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool CGPreflightScreenCaptureAccess();

    /// <summary>
    /// CGRequestScreenCaptureAccess — triggers the native Screen Recording prompt if permission hasn't
    /// been requested before.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool CGRequestScreenCaptureAccess();

    /// <summary>
    /// CGEventSourceFlagsState — reads the current modifier-key state (Command, Option, etc.)
    /// without firing events.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern ulong CGEventSourceFlagsState(int stateID);

    /// <summary>Event type that matches any input event (kCGAnyInputEventType).</summary>
    internal const uint kCGAnyInputEventType = 0xFFFFFFFF;

    /// <summary>Seconds since the last event of the given type from the given source state.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern double CGEventSourceSecondsSinceLastEventType(int stateID, uint eventType);

    // ---- Helpers ----

    /// <summary>
    /// Posts one key press and release with exactly <paramref name="flags"/> held. A private source
    /// keeps modifiers the user is still holding (the hotkey's) out of the posted events.
    /// </summary>
    internal static void PostKeyStroke(ushort virtualKey, ulong flags) => Post(virtualKey, flags, null);

    /// <summary>Types text as Unicode key events, at most 20 UTF-16 units per event (the event's limit).</summary>
    internal static void PostUnicodeString(string text)
    {
        for (var i = 0; i < text.Length; i += 20)
            Post(0, 0, text.Substring(i, Math.Min(20, text.Length - i)).Select(c => (ushort)c).ToArray());
    }

    private static void Post(ushort virtualKey, ulong flags, ushort[]? unicode)
    {
        var source = CGEventSourceCreate(kCGEventSourceStatePrivate);
        try
        {
            foreach (var keyDown in new[] { true, false })
            {
                var ev = CGEventCreateKeyboardEvent(source, virtualKey, keyDown);
                if (ev == 0) continue;
                CGEventSetFlags(ev, flags);
                if (unicode is not null) CGEventKeyboardSetUnicodeString(ev, unicode.Length, unicode);
                CGEventPost(kCGAnnotatedSessionEventTap, ev);
                CFRelease(ev);
            }
        }
        finally
        {
            if (source != 0) CFRelease(source);
        }
    }
}
