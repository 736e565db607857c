// Direct calls into MediaRemote.framework's private MRMediaRemote API surface,
// used to learn when another app starts or stops playing media:
//
//   1. MRMediaRemoteRegisterForNowPlayingNotifications(dispatchQueue)
//      — called once at construction with the main dispatch queue.
//   2. CFNotificationCenter observer for
//      "kMRMediaRemoteNowPlayingApplicationIsPlayingDidChangeNotification"
//      delivers the new IsPlaying state via the userInfo dictionary.
//
// Failures are intentionally silent: IsAvailable stays false and no events fire.
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// Raises PlayingStateChanged with the new playing state. Construction does not throw; any failed
/// step just leaves IsAvailable false.
/// </summary>
internal sealed class MRMediaRemoteInterop : IDisposable
{
    private const string LibSystem = "/usr/lib/libSystem.B.dylib";
    private const string MediaRemote =
        "/System/Library/PrivateFrameworks/MediaRemote.framework/MediaRemote";
    private const string CoreFoundation =
        "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    // ---- libSystem helpers ----
    [DllImport(LibSystem, SetLastError = false)]
    private static extern nint dlopen(string path, int mode);

    [DllImport(LibSystem, SetLastError = false)]
    private static extern nint dlsym(nint handle, string symbol);

    // ---- CoreFoundation helpers ----
    [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint CFStringCreateWithCString(nint alloc, string cStr, uint encoding);

    [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
    private static extern void CFRelease(nint cf);

    [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint CFDictionaryGetValue(nint theDict, nint key);

    [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
    private static extern byte CFBooleanGetValue(nint boolean);

    [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint CFNotificationCenterGetLocalCenter();

    [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
    private static extern void CFNotificationCenterAddObserver(
        nint center,
        nint observer,
        CFNotificationCallback callBack,
        nint name,
        nint obj,
        int suspensionBehavior);

    [DllImport(CoreFoundation, CallingConvention = CallingConvention.Cdecl)]
    private static extern void CFNotificationCenterRemoveObserver(
        nint center, nint observer, nint name, nint obj);

    // CFString encoding constant: kCFStringEncodingUTF8 = 0x08000100
    private const uint kCFStringEncodingUTF8 = 0x08000100;

    // suspension behavior: deliver immediately, do not coalesce
    private const int CFNotificationSuspensionBehaviorDeliverImmediately = 4;

    // RTLD_LAZY = 1 (lazy binding)
    private const int RTLD_LAZY = 1;

    private delegate void CFNotificationCallback(
        nint center, nint observer, nint name, nint obj, nint userInfo);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void RegisterForNotificationsFn(nint dispatchQueue);

    private readonly ILogger _logger;
    /// <summary>
    /// Kept in a field so the delegate outlives the native registration; a delegate passed inline
    /// could be collected while CoreFoundation still calls its pointer.
    /// </summary>
    private readonly CFNotificationCallback _callbackDelegate;

    private nint _mediaRemoteHandle;
    private nint _notificationName;
    private nint _observerToken;
    private bool _registered;
    /// <summary>
    /// Volatile because the notification callback can run on another thread while Dispose sets it.
    /// </summary>
    private volatile bool _disposed;

    public event EventHandler<bool>? PlayingStateChanged;

    /// <summary>
    /// True when path bootstrap succeeded and the notification was registered.
    /// Readers should defensively fall back to "no" when this is false — the
    /// caller decides what "unknown" means.
    /// </summary>
    public bool IsAvailable { get; private set; }

    public MRMediaRemoteInterop(ILogger logger)
    {
        _logger = logger;
        // Bound once so AddObserver receives this same rooted instance.
        _callbackDelegate = OnIsPlayingChanged;

        try
        {
            // Also catches load failures of the CoreFoundation imports, leaving the feature
            // disabled.
            TryInitialize();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "MRMediaRemote initialization threw — feature disabled");
        }
    }

    private void TryInitialize()
    {
        // Step 1: dlopen the private framework
        _mediaRemoteHandle = dlopen(MediaRemote, RTLD_LAZY);
        if (_mediaRemoteHandle == nint.Zero)
        {
            _logger.LogDebug(
                "MediaRemote.framework not loadable — MRMediaRemote unavailable");
            return;
        }

        // Step 2: resolve the required C function symbol
        var registerPtr = dlsym(_mediaRemoteHandle,
            "MRMediaRemoteRegisterForNowPlayingNotifications");
        if (registerPtr == nint.Zero)
        {
            _logger.LogDebug(
                "MRMediaRemoteRegisterForNowPlayingNotifications symbol missing " +
                "— MRMediaRemote unavailable");
            return;
        }

        // Step 3: resolve the main dispatch queue
        var mainQueue = dispatch_get_main_queue();
        if (mainQueue == nint.Zero)
        {
            _logger.LogDebug(
                "dispatch_get_main_queue returned null — MRMediaRemote unavailable");
            return;
        }

        // Step 4: register the CFNotificationCenter observer before asking
        // MediaRemote to start posting notifications.
        var nc = CFNotificationCenterGetLocalCenter();
        if (nc == nint.Zero)
        {
            _logger.LogDebug(
                "CFNotificationCenterGetLocalCenter returned null — MRMediaRemote unavailable");
            return;
        }

        // Created here and owned until Dispose, which needs it to remove the observer.
        _notificationName = CFStringCreateWithCString(
            nint.Zero,
            "kMRMediaRemoteNowPlayingApplicationIsPlayingDidChangeNotification",
            kCFStringEncodingUTF8);

        if (_notificationName == nint.Zero)
        {
            _logger.LogDebug(
                "Failed to build CFString for MRMediaRemote notification name");
            return;
        }

        // Registered with a unique non-null observer pointer; Dispose passes the same pointer and
        // name so the removal matches.
        _observerToken = Marshal.AllocHGlobal(1);
        CFNotificationCenterAddObserver(
            nc,
            _observerToken,
            _callbackDelegate,
            _notificationName,
            nint.Zero,
            CFNotificationSuspensionBehaviorDeliverImmediately);

        // Step 5: ask MediaRemote to post the notification being observed
        var register = Marshal
            .GetDelegateForFunctionPointer<RegisterForNotificationsFn>(registerPtr);
        // The raw function pointer is wrapped as a Cdecl delegate and called once.
        register(mainQueue);

        // Reached only when every step above succeeded.
        _registered = true;
        IsAvailable = true;
        _logger.LogInformation("MRMediaRemote registered for Now-Playing notifications");
    }

    // CFNotificationCallback — invoked by the notification center.
    private void OnIsPlayingChanged(
        nint center, nint observer, nint name, nint obj, nint userInfo)
    {
        // Drops notifications that arrive after Dispose has begun.
        if (_disposed) return;

        var isPlaying = ReadIsPlayingFromUserInfo(userInfo);
        if (isPlaying is null)
        {
            // userInfo missing/unrecognized — skip.
            _logger.LogDebug(
                "MRMediaRemote IsPlaying notification fired with no readable state");
            return;
        }

        // Handler exceptions are logged here because a managed exception escaping into the native
        // caller would terminate the process.
        try
        {
            PlayingStateChanged?.Invoke(this, isPlaying.Value);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "MRMediaRemote PlayingStateChanged handler error");
        }
    }

    private bool? ReadIsPlayingFromUserInfo(nint userInfo)
    {
        if (userInfo == nint.Zero) return null;

        // Built and released on every notification rather than cached.
        var key = CFStringCreateWithCString(
            nint.Zero,
            "kMRMediaRemoteNowPlayingApplicationIsPlayingUserInfoKey",
            kCFStringEncodingUTF8);

        if (key == nint.Zero) return null;
        try
        {
            var value = CFDictionaryGetValue(userInfo, key);
            if (value == nint.Zero) return null;
            // Any nonzero byte counts as playing.
            return CFBooleanGetValue(value) != 0;
        }
        finally
        {
            CFRelease(key);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        if (_registered)
        {
            try
            {
                var nc = CFNotificationCenterGetLocalCenter();
                if (nc != nint.Zero && _notificationName != nint.Zero)
                {
                    CFNotificationCenterRemoveObserver(
                        nc,
                        _observerToken,
                        _notificationName,
                        nint.Zero);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to remove MRMediaRemote observer");
            }

            _registered = false;
        }

        if (_observerToken != nint.Zero)
        {
            Marshal.FreeHGlobal(_observerToken);
            _observerToken = nint.Zero;
        }

        // Released only after the observer that references it has been removed.
        if (_notificationName != nint.Zero)
        {
            try { CFRelease(_notificationName); }
            catch { /* shutting down, ignore */ }
            _notificationName = nint.Zero;
        }

        _mediaRemoteHandle = nint.Zero;  // never dlclose private frameworks
    }

    // ---- dispatch_get_main_queue ----
    // Resolves the address of _dispatch_main_q from libSystem at runtime;
    // returns NULL if it cannot be found.

    private static nint dispatch_get_main_queue()
    {
        try
        {
            // The exported symbol's address is the main queue object itself, so it is returned
            // without dereferencing.
            if (!NativeLibrary.TryLoad(LibSystem, out var handle)) return nint.Zero;
            return NativeLibrary.TryGetExport(handle, "_dispatch_main_q", out var addr)
                ? addr
                : nint.Zero;
        }
        catch
        {
            return nint.Zero;
        }
    }
}
