using Microsoft.Extensions.Logging;
using BrasaVik.Abstractions.Diagnostics;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Platform.macOS.Interop;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// macOS implementation of <see cref="IPermissionCheckService"/>.
/// Uses AVCaptureDevice + ObjC runtime for microphone permission (no Xamarin.Essentials).
/// Uses AXIsProcessTrusted for accessibility permission.
/// </summary>
public class MacOSPermissionCheckService : IPermissionCheckService
{
    private readonly ILogger<MacOSPermissionCheckService> _logger;

    // Key constants for AVAuthorizationStatus
    // From AVFoundation: AVAuthorizationStatus.authorized = 3
    private const nint AVAuthorizationStatusAuthorized = 3;
    /// <summary>
    /// NotDetermined (0) is the only status on which the request call shows a prompt. Restricted
    /// (1) and Denied (2) are matched as literals in the switches below.
    /// </summary>
    private const nint AVAuthorizationStatusNotDetermined = 0;

    // Selector constants for ObjC runtime calls
    private static readonly nint SelAuthorizationStatus = sel_registerName("authorizationStatusForMediaType:");
    /// <summary>
    /// Selectors and the class are resolved once during static initialisation and reused on every
    /// call.
    /// </summary>
    private static readonly nint SelRequestAccess = sel_registerName("requestAccessForMediaType:completionHandler:");

    // Class reference
    private static readonly nint ClsAVCaptureDevice = objc_getClass("AVCaptureDevice");

    // _NSConcreteStackBlock pointer, resolved once at startup via the dynamic linker.
    private static readonly nint NSConcreteStackBlock =
        NativeLibrary.GetExport(NativeLibrary.Load("/usr/lib/libSystem.B.dylib"), "_NSConcreteStackBlock");

    // Delegate type for the block invoke function pointer we pass to requestAccessForMediaType:.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void BlockCallbackDelegate(nint block, byte granted);

    // ObjC block layout structs for declaring a stack block. _NSConcreteStackBlock is the allocator;
    // these match the Apple C block ABI.
    private struct BlockDescriptor { public ulong reserved; public ulong size; }
    /// <summary>
    /// Field order and widths must follow the block ABI: isa, flags, reserved, invoke, descriptor.
    /// On 64-bit that is 8 + 4 + 4 + 8 + 8 = 32 bytes, which is the size recorded in the
    /// descriptor.
    /// </summary>
    private struct BlockLiteral
    {
        public nint isa;
        public int flags;
        public int reserved;
        public nint invoke;
        public nint descriptor;
    }

    // --- ObjC P/Invoke declarations ---

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    /// <summary>
    /// objc_msgSend has no fixed signature, so it is bound once per call shape. Each binding's
    /// argument and return types must match the selector it is used with.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_nint(nint receiver, nint selector, nint arg1);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_ptr(nint receiver, nint selector, string arg1);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_ptr_noarg(nint receiver, nint selector);

    /// <summary>
    /// Sequential layout of three nint values mirrors the three NSInteger fields returned by
    /// operatingSystemVersion. Reordering or resizing them would misread the version.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NSOperatingSystemVersion
    {
        public nint Major;
        public nint Minor;
        public nint Patch;
    }

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern NSOperatingSystemVersion objc_msgSend_osversion(nint receiver, nint selector);

    // Used for requestAccessForMediaType:completionHandler: — (receiver, selector, mediaTypeString, blockPtr).
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_request_access(nint receiver, nint selector, nint arg1, nint arg2);

    [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices",
        EntryPoint = "AXIsProcessTrusted")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool AXIsProcessTrusted();

    /// <inheritdoc/>
    public MacOSPermissionCheckService(ILogger<MacOSPermissionCheckService> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc/>
    public Task<bool> HasAccessibilityPermissionAsync()
    {
        // A failing native call, such as a missing entry point, yields false.
        try
        {
            // AXIsProcessTrusted returns true if the calling process is in the Accessibility trust list.
            var trusted = AXIsProcessTrusted();
            _logger.LogInformation("Accessibility permission check result: {Trusted}", trusted);
            return Task.FromResult(trusted);
        }
        catch (Exception ex)
        {
            // If we can't check, assume not granted (safer default)
            _logger.LogWarning(ex, "Failed to check accessibility permission via AXIsProcessTrusted; assuming not trusted");
            return Task.FromResult(false);
        }
    }

    /// <inheritdoc/>
    public Task<bool> HasMicrophonePermissionAsync()
    {
        try
        {
            // AVCaptureDevice.authorizationStatusForMediaType:AVMediaType.audio
            // AVMediaType.audio = "soun" (from AVFoundation: @AVMediaType "soun")
            nint authStatus = GetMicrophoneAuthorizationStatus();
            // Raw values 0–3 are named only for the log. Anything else logs as "Unknown".
            _logger.LogInformation(
                "Microphone AVAuthorizationStatus: {Status} ({Meaning})",
                authStatus,
                authStatus switch
                {
                    0 => "NotDetermined",
                    1 => "Restricted",
                    2 => "Denied",
                    3 => "Authorized",
                    _ => "Unknown"
                });
            // Caller handles NotDetermined by requesting access (see RequestMicrophonePermissionAsync).
            return Task.FromResult(authStatus == AVAuthorizationStatusAuthorized);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to check microphone permission via AVFoundation ObjC runtime; assuming authorized");
            return Task.FromResult(true);
        }
    }

    /// <inheritdoc/>
    public Task<PermissionStatus> GetMicrophonePermissionStatusAsync()
    {
        try
        {
            var authStatus = GetMicrophoneAuthorizationStatus();
            // Restricted and Denied both map to Denied. Any value outside 0–3 becomes Unknown.
            return Task.FromResult(authStatus switch
            {
                AVAuthorizationStatusNotDetermined => PermissionStatus.NotDetermined,
                1 => PermissionStatus.Denied,     // Restricted
                2 => PermissionStatus.Denied,     // Denied
                AVAuthorizationStatusAuthorized => PermissionStatus.Authorized,
                _ => PermissionStatus.Unknown
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read microphone authorization status for diagnostics");
            return Task.FromResult(PermissionStatus.Unknown);
        }
    }

    /// <inheritdoc/>
    public Task<PermissionStatus> GetAccessibilityPermissionStatusAsync()
    {
        try
        {
            // A false result becomes Unknown rather than Denied, because a single bool cannot tell
            // never-asked from refused.
            return Task.FromResult(AXIsProcessTrusted()
                ? PermissionStatus.Authorized
                : PermissionStatus.Unknown);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to check accessibility permission for diagnostics");
            return Task.FromResult(PermissionStatus.Unknown);
        }
    }

    /// <inheritdoc/>
    public Task RequestAccessibilityPermissionAsync()
    {
        // Accessibility permission must be granted manually in System Settings → Privacy & Security → Accessibility.
        // There is no programmatic prompt for Accessibility permission on macOS (unlike microphone which has a prompt).
        // Opening System Settings directly to the Privacy page is the best user experience.
        OpenPrivacySettings("Privacy_Accessibility");
        // Completes at once after opening the pane and does not wait for the user to grant access.
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public async Task RequestMicrophonePermissionAsync()
    {
        try
        {
            // Only NotDetermined leads to the prompt. Every other status opens the Microphone
            // privacy pane instead.
            var authStatus = GetMicrophoneAuthorizationStatus();

            // AVAuthorizationStatusNotDetermined = 0 — TCC prompt can still be triggered.
            // Calling requestAccessForMediaType:completionHandler: here makes the native macOS
            // microphone access dialog appear.
            if (authStatus == AVAuthorizationStatusNotDetermined)
            {
                _logger.LogInformation("Requesting microphone access via AVCaptureDevice (NotDetermined)...");
                // Waits until the OS invokes the completion block, with no timeout.
                var granted = await RequestMicrophoneAccessViaTccAsync();
                _logger.LogInformation("Microphone access request result: {Granted}", granted);
            }
            else
            {
                // Already determined (granted or denied) — the prompt won't show again.
                // Open System Settings so the user can change the setting manually if needed.
                OpenPrivacySettings("Privacy_Microphone");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to request microphone permission; opening System Settings");
            // Reached both when reading the status throws and when issuing the request throws.
            OpenPrivacySettings("Privacy_Microphone");
        }
    }

    /// <inheritdoc/>
    public Task<bool> HasScreenRecordingPermissionAsync()
    {
        try
        {
            // Preflight only reports the current state and never shows a prompt.
            var trusted = CoreGraphics.CGPreflightScreenCaptureAccess();
            _logger.LogInformation(
                "Screen-recording permission preflight: {Granted}",
                trusted);
            return Task.FromResult(trusted);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to preflight screen-recording permission; assuming not granted");
            return Task.FromResult(false);
        }
    }

    /// <inheritdoc/>
    public Task RequestScreenRecordingPermissionAsync()
    {
        try
        {
            // Triggers the system "Screen & System Audio Recording" prompt on first launch.
            var granted = CoreGraphics.CGRequestScreenCaptureAccess();
            _logger.LogInformation("Screen-recording permission request result: {Granted}", granted);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to request screen-recording permission; opening System Settings");
            // System Settings is opened only when the request call throws. A false result is just
            // logged.
            OpenPrivacySettings("Privacy_ScreenCapture");
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public Task OpenSoundSettingsAsync()
    {
        try
        {
            // macOS 26 (Tahoe) changed the Sound settings to an extension-style pane
            // Fall back to the legacy paths for older releases.
            var macOsVersion = GetMacOSMajorVersion();
            // Major version 26 and above uses the extension-style pane id. Anything lower uses the
            // legacy preference id.
            var soundPane = macOsVersion >= 26
                ? "x-apple.systempreferences:com.apple.Sound-Settings.extension"
                : "x-apple.systempreferences:com.apple.preference.sound";
            // ArgumentList keeps the URL as a single argument (no shell quoting concerns).
            Process.Start(new ProcessStartInfo
            {
                FileName = "open",
                UseShellExecute = false,
                ArgumentList = { soundPane }
            });
            _logger.LogInformation("Opened macOS sound settings");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open macOS sound settings");
        }

        return Task.CompletedTask;
    }

    // --- Private helpers ---

    private nint GetMicrophoneAuthorizationStatus()
    {
        var mediaTypeStr = NSStringFromAscii("soun");
        var authStatus = objc_msgSend_nint(ClsAVCaptureDevice, SelAuthorizationStatus, mediaTypeStr);
        objc_msgSend_void(mediaTypeStr, sel_registerName("release"));
        return authStatus;
    }

    /// <summary>
    /// Handles the TCC transition away from <c>AVAuthorizationStatusNotDetermined</c> by
    /// passing an Objective-C completion block to <c>requestAccessForMediaType:completionHandler:</c>
    /// whose invoke function completes the returned task. The unmanaged block memory, the
    /// media type string and the delegate handle are released once the task completes.
    /// </summary>
    /// <returns>A task that resolves to the OS grant result.</returns>
    private Task<bool> RequestMicrophoneAccessViaTccAsync()
    {
        // TrySetResult makes a second invocation of the block harmless.
        var tcs = new TaskCompletionSource<bool>();

        // The delegate is held alive by the GCHandle for the duration of AVCaptureDevice's call.
        BlockCallbackDelegate invoke = (_, granted) => tcs.TrySetResult(granted != 0);
        // The handle keeps the delegate reachable, so invokePtr stays callable until the block
        // runs. It is freed in the continuation below.
        var handle = GCHandle.Alloc(invoke);
        nint invokePtr = Marshal.GetFunctionPointerForDelegate(invoke);

        var descriptor = new BlockDescriptor
        {
            reserved = 0,
            size = (ulong)Marshal.SizeOf<BlockLiteral>(),
        };
        // Descriptor and block live in unmanaged memory because AVCaptureDevice may read them
        // after this method has returned.
        nint descriptorPtr = Marshal.AllocHGlobal(Marshal.SizeOf<BlockDescriptor>());
        Marshal.StructureToPtr(descriptor, descriptorPtr, false);

        var block = new BlockLiteral
        {
            isa = NSConcreteStackBlock,
            flags = 0,
            reserved = 0,
            invoke = invokePtr,
            descriptor = descriptorPtr,
        };
        nint blockPtr = Marshal.AllocHGlobal(Marshal.SizeOf<BlockLiteral>());
        Marshal.StructureToPtr(block, blockPtr, false);

        var mediaTypeStr = NSStringFromAscii("soun");
        objc_msgSend_request_access(ClsAVCaptureDevice, SelRequestAccess, mediaTypeStr, blockPtr);

        // Cleanup runs on the thread pool only once the task completes. If the block is never
        // invoked, the memory and the handle stay allocated.
        tcs.Task.ContinueWith(
            _ =>
            {
                objc_msgSend_void(mediaTypeStr, sel_registerName("release"));
                Marshal.FreeHGlobal(descriptorPtr);
                Marshal.FreeHGlobal(blockPtr);
                handle.Free();
            },
            TaskScheduler.Default);

        return tcs.Task;
    }

    /// <summary>
    /// Opens the <c>x-apple.systempreferences</c> deep link for <paramref name="privacyKey"/>
    /// within the correct macOS privacy pane for the user's OS version.
    /// </summary>
    private static void OpenPrivacySettings(string privacyKey)
    {
        var macOsVersion = GetMacOSMajorVersion();
        // privacyKey follows the "?" as the anchor selecting the entry within the privacy pane.
        var url = macOsVersion >= 26
            ? "x-apple.systempreferences:com.apple.settings.PrivacySecurity.extension?" + privacyKey
            : "x-apple.systempreferences:com.apple.preference.security?" + privacyKey;
        // The URL goes in as a single ArgumentList entry, so "open" receives it unquoted and
        // intact.
        Process.Start(new ProcessStartInfo
        {
            FileName = "open",
            UseShellExecute = false,
            ArgumentList = { url },
        });
    }

    /// <summary>
    /// Returns the macOS major version ([NSProcessInfo processInfo].operatingSystemVersion.major),
    /// or an estimate from <see cref="Environment.OSVersion"/> on failure.
    /// </summary>
    private static nint GetMacOSMajorVersion()
    {
        // On any exception the version falls back to the kernel major: 25 or above maps to 26,
        // anything lower to 14. For example, kernel 24 gives 14 and picks the legacy URLs. Only
        // the ">= 26" comparison depends on this.
        try
        {
            nint processInfoClass = objc_getClass("NSProcessInfo");
            nint processInfo = objc_msgSend_ptr_noarg(processInfoClass, sel_registerName("processInfo"));
            var osVersion = objc_msgSend_osversion(processInfo, sel_registerName("operatingSystemVersion"));
            return osVersion.Major;
        }
        catch
        {
            // Fall back to the .NET-reported kernel version.
            return Environment.OSVersion.Version.Major >= 25 ? 26 : 14;
        }
    }

    /// <summary>
    /// Creates an NSString from an ASCII C string for use as an ObjC argument.
    /// </summary>
    private static nint NSStringFromAscii(string value)
    {
        // Inputs here are ASCII, so the marshalled C string and the UTF-8 expected by
        // stringWithUTF8String: hold the same bytes.
        var nsStringClass = objc_getClass("NSString");
        var selWithType = sel_registerName("stringWithUTF8String:");
        return objc_msgSend_ptr(nsStringClass, selWithType, value);
    }
}
