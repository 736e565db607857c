using System.Runtime.InteropServices;

namespace BrasaVik.Platform.macOS.Interop;

/// <summary>
/// P/Invoke bindings for the macOS HIServices framework, together with the CoreFoundation string and
/// Objective-C runtime entry points used alongside it.
/// </summary>
internal static class HIServices
{
    private const string HIServicesLib = "/System/Library/Frameworks/ApplicationServices.framework/Frameworks/HIServices.framework/HIServices";
    private const string CoreFoundationLib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string ObjCLib = "/usr/lib/libobjc.dylib";

    /// <summary>
    /// Type tag passed to AXValueGetValue to pull a CFRange out of an AXValue.
    /// </summary>
    internal const int kAXValueCFRangeType = 4;
    internal const int kAXErrorSuccess = 0;
    internal const uint kCFStringEncodingUTF8 = 0x08000100;

    // ---- HIServices (Accessibility) ----

    /// <summary>Creates the system-wide accessibility element.</summary>
    [DllImport(HIServicesLib)]
    internal static extern nint AXUIElementCreateSystemWide();

    /// <summary>Copies the value of a single attribute off an accessibility element. Caller releases <paramref name="value"/>.</summary>
    [DllImport(HIServicesLib)]
    internal static extern int AXUIElementCopyAttributeValue(nint element, nint attribute, out nint value);

    /// <summary>Builds the accessibility element for the application with the given process id.</summary>
    [DllImport(HIServicesLib)]
    internal static extern nint AXUIElementCreateApplication(int pid);

    /// <summary>Whether this process currently holds the Accessibility (AXIsProcessTrusted) permission.</summary>
    [DllImport(HIServicesLib)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool AXIsProcessTrusted();

    /// <summary>Performs an accessibility action on an element.</summary>
    [DllImport(HIServicesLib)]
    internal static extern int AXUIElementPerformAction(nint element, nint action);

    /// <summary>
    /// This returns false when the AXValue does not hold the requested type, and then the range is
    /// left unset.
    /// </summary>
    [DllImport(HIServicesLib)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool AXValueGetValue(nint value, int type, out CFRange range);

    // ---- CoreFoundation String bridge ----

    [DllImport(CoreFoundationLib)]
    internal static extern nint CFStringCreateWithCString(nint allocator, string cStr, uint encoding);

    [DllImport(CoreFoundationLib)]
    internal static extern int CFStringGetLength(nint theString);

    /// <summary>
    /// bufferSize is in bytes and includes the terminator; the call returns false when the buffer
    /// is too small or the conversion fails.
    /// </summary>
    [DllImport(CoreFoundationLib)]
    [return: MarshalAs(UnmanagedType.I1)]
    internal static extern bool CFStringGetCString(nint theString, nint buffer, long bufferSize, uint encoding);

    [DllImport(CoreFoundationLib)]
    internal static extern nint CFRetain(nint cf);

    [DllImport(CoreFoundationLib)]
    internal static extern void CFRelease(nint cf);

    // ---- Objective-C runtime ----

    [DllImport(ObjCLib)]
    internal static extern nint objc_getClass(string name);

    [DllImport(ObjCLib)]
    internal static extern nint sel_registerName(string name);

    /// <summary>
    /// objc_msgSend has no fixed signature, so each binding below must match the real argument and
    /// return types of the selector it is used with.
    /// </summary>
    [DllImport(ObjCLib)]
    internal static extern nint objc_msgSend(nint receiver, nint selector);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    internal static extern nint objc_msgSend_IntPtr(nint receiver, nint selector, nint arg1);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    internal static extern nint objc_msgSend_int(nint receiver, nint selector, int arg1);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    internal static extern void objc_msgSend_void_nint(nint receiver, nint selector, nint arg1);

    /// <summary>
    /// Structs are passed by value and must match the native layout exactly.
    /// </summary>
    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    internal static extern void objc_msgSend_void_CGSize(nint receiver, nint selector, CGSize size);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    internal static extern nint objc_msgSend_IntPtr_nint_IntPtr(nint receiver, nint selector, nint arg1, nint arg2);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    internal static extern nint objc_msgSend_nint(nint receiver, nint selector);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    internal static extern void objc_msgSend_void_CGRect(nint receiver, nint selector, CGRect rect);

    /// <summary>
    /// The BOOL arguments are marshalled as one byte (I1); the default bool marshalling is four
    /// bytes and would shift every later argument.
    /// </summary>
    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    internal static extern nint objc_msgSend_initBitmapRep(
        nint receiver,
        nint selector,
        nint planes,
        nint pixelsWide,
        nint pixelsHigh,
        nint bitsPerSample,
        nint samplesPerPixel,
        [MarshalAs(UnmanagedType.I1)] bool hasAlpha,
        [MarshalAs(UnmanagedType.I1)] bool isPlanar,
        nint colorSpaceName,
        nint bytesPerRow,
        nint bitsPerPixel);

    // ---- Structs ----

    [StructLayout(LayoutKind.Sequential)]
    internal struct CGSize
    {
        /// <summary>
        /// CGFloat is a double on 64-bit macOS, so the fields are doubles in declaration order.
        /// </summary>
        public double Width;
        public double Height;

        public CGSize(double width, double height)
        {
            Width = width;
            Height = height;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CGRect
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;

        public CGRect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CFRange
    {
        /// <summary>
        /// CFIndex is a signed 64-bit value on 64-bit platforms, which is why these fields are
        /// long.
        /// </summary>
        public long Location;
        public long Length;
    }

    // ---- Helpers ----

    /// <summary>Creates a Core Foundation string from a managed string. Caller releases the returned handle.</summary>
    internal static nint CreateCFString(string value) => CFStringCreateWithCString(IntPtr.Zero, value, kCFStringEncodingUTF8);

    /// <summary>Copies a Core Foundation string back to a managed string. Does not release <paramref name="cfString"/>.</summary>
    internal static string? CFStringToString(nint cfString)
    {
        if (cfString == IntPtr.Zero)
        {
            return null;
        }

        var length = CFStringGetLength(cfString);
        if (length == 0)
        {
            // An empty string returns string.Empty without allocating anything, which keeps it
            // distinct from a null handle.
            return string.Empty;
        }

        // UTF-8 sizing: length*4+1 covers the UTF-8 encoding of any UTF-16 string of this length plus the
        // null terminator.
        var bufferSize = length * 4 + 1;
        // For example, a length of 3 UTF-16 units gives 3*4+1 = 13 bytes.
        var buffer = Marshal.AllocHGlobal(bufferSize);
        try
        {
            if (CFStringGetCString(cfString, buffer, bufferSize, kCFStringEncodingUTF8))
            {
                return Marshal.PtrToStringUTF8(buffer);
            }

            // null means the conversion failed, as opposed to an empty string.
            return null;
        }
        finally
        {
            // The buffer is freed on every path, including when the marshalling throws.
            Marshal.FreeHGlobal(buffer);
        }
    }
}
