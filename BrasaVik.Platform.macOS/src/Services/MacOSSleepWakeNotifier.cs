using System.Runtime.InteropServices;
using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// Detects when the Mac wakes from sleep using IOKit's
/// IORegisterForSystemPower API. After each wake we can re-load
/// the device inventory (Core Audio caches become stale) so the
/// mic appears in the audio-input picker without user interaction.
///
/// Runs on a background CFRunLoop thread that stays alive for the
/// lifetime of the IOKit registration.
///
/// Also provides screen-lock / screen-unlock detection via
/// CFNotificationCenter (com.apple.screenIsLocked / Unlocked) so the
/// hotkey can be disabled globally when the screen is locked.
/// </summary>
public sealed class MacOSSleepWakeNotifier : ISleepWakeNotifier, IDisposable
{
    // IOKit.framework — native P/Invoke ───────────────────────────────

    // Callback invoked by IOKit for each system power message.
    private delegate void IOServiceInterestCallback(
        nint refcon, uint service, uint messageType, nint messageArgument);

    // Callback delegate for CFNotificationCenter. On 64-bit macOS the
    // void* parameters are pointer-sized (nint).
    private delegate void CFNotificationCallback(
        nint center, nint observer, nint name, nint obj, nint userInfo);

    // Well-known message types from IOKit/IOMessage.h
    private const uint kIOMessageSystemWillSleep = 0xe0000280;
    /// <summary>
    /// IOKit calls PowerCallback with these message codes. Codes not listed here fall through the
    /// switch with no event and no acknowledgement.
    /// </summary>
    private const uint kIOMessageSystemHasPoweredOn = 0xe0000300;
    private const uint kIOMessageCanSystemSleep = 0xe0000270;

    /// <summary>
    /// Returns the root port, which is 0 on failure. The notify port and notifier handles it hands
    /// out are released in CleanupIOKit.
    /// </summary>
    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IORegisterForSystemPower")]
    private static extern uint IORegisterForSystemPower(
        nint refcon,
        out nint notifyPortRef,
        IOServiceInterestCallback callback,
        out uint notifierObject);

    // Returns the CFRunLoopSourceRef associated with a notification port.
    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IONotificationPortGetRunLoopSource")]
    private static extern nint IONotificationPortGetRunLoopSource(nint notify);

    /// <summary>
    /// notificationId is the messageArgument that PowerCallback received for the same message.
    /// </summary>
    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOAllowPowerChange")]
    private static extern int IOAllowPowerChange(uint kernelPort, long notificationId);

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IODeregisterForSystemPower")]
    private static extern int IODeregisterForSystemPower(ref uint notifier);

    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IOServiceClose")]
    private static extern int IOServiceClose(uint connect);

    // Frees the notification port handle during cleanup.
    [DllImport("/System/Library/Frameworks/IOKit.framework/IOKit", EntryPoint = "IONotificationPortDestroy")]
    private static extern void IONotificationPortDestroy(nint notify);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRunLoopGetCurrent")]
    private static extern nint CFRunLoopGetCurrent();

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRunLoopAddSource")]
    private static extern void CFRunLoopAddSource(nint rl, nint source, nint mode);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRunLoopRun")]
    private static extern void CFRunLoopRun();

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRunLoopStop")]
    private static extern void CFRunLoopStop(nint rl);

    // CoreFoundation P/Invokes for distributed notification center ────

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFStringCreateWithCString")]
    private static extern nint CFStringCreateWithCString(
        nint alloc, string cStr, uint encoding);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFNotificationCenterGetDistributedCenter")]
    private static extern nint CFNotificationCenterGetDistributedCenter();

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFNotificationCenterAddObserver")]
    private static extern void CFNotificationCenterAddObserver(
        nint center, nint observer,
        CFNotificationCallback callBack,
        nint name, nint obj, int suspensionBehavior);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFNotificationCenterRemoveEveryObserver")]
    private static extern void CFNotificationCenterRemoveEveryObserver(
        nint center, nint observer);

    // CFNotificationSuspensionBehavior constants ──
    private const int CFNotificationSuspensionBehaviorDeliverImmediately = 4;

    // Default run-loop mode as a CFString (UTF-8 encoding).
    private static readonly nint kCFRunLoopDefaultMode =
        CFStringCreateWithCString(nint.Zero, "kCFRunLoopDefaultMode", 0x08000100);

    // Screen lock/unlock callback delegates — pre-allocated to a static
    // field so they're never garbage-collected while CF holds the pointer.
    private static readonly CFNotificationCallback ScreenLockCallbackDelegate =
        OnScreenLockNotification;
    private static readonly CFNotificationCallback ScreenUnlockCallbackDelegate =
        OnScreenUnlockNotification;

    /// <summary>
    /// SystemWoke and SystemWillSleep are raised on the SleepWakeNotifier thread, not on the thread
    /// that subscribed.
    /// </summary>
    public event EventHandler? SystemWoke;
    public event EventHandler? SystemWillSleep;
    public event EventHandler? ScreenLocked;
    public event EventHandler? ScreenUnlocked;

    // ── IOKit power management state ───────────────────────────────────
    private uint _rootPort;
    private nint _notifyPort;
    private uint _notifier;
    private nint _runLoop;
    private Thread? _runLoopThread;
    /// <summary>
    /// Volatile because the screen callbacks read it from threads other than the one calling
    /// Dispose.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// The screen callbacks are static and registered with a zero observer, so this field is their
    /// only route to an instance. The most recently constructed notifier replaces any earlier one.
    /// </summary>
    private static MacOSSleepWakeNotifier? _instance;
    private bool _screenNotificationsRegistered;
    private nint _observerToken;
    private readonly ILogger<MacOSSleepWakeNotifier> _logger;
    private readonly IOServiceInterestCallback _callbackDelegate;

    public MacOSSleepWakeNotifier(ILogger<MacOSSleepWakeNotifier> logger)
    {
        _logger = logger;
        // This is set before RegisterScreenLockNotifications so that a notification arriving at
        // once still finds the instance.
        _instance = this;

        // Anchor the callback so the GC doesn't collect it while
        // unmanaged code holds a pointer to it.
        _callbackDelegate = PowerCallback;

        // _callbackDelegate must be assigned before this start, because RunLoopEntry passes it to
        // IOKit.
        _runLoopThread = new Thread(RunLoopEntry) { IsBackground = true, Name = "SleepWakeNotifier" };
        _runLoopThread.Start();

        // Register screen lock / unlock notifications via CFNotificationCenter.
        RegisterScreenLockNotifications();
    }

    /// <summary>
    /// Entry point for the dedicated run-loop thread.
    /// </summary>
    private void RunLoopEntry()
    {
        try
        {
            // Registration and the run loop are on the same thread, so the port's source is
            // attached to this thread's loop and power callbacks are delivered here.
            _rootPort = IORegisterForSystemPower(nint.Zero, out _notifyPort, _callbackDelegate, out _notifier);

            // On this early return _runLoop stays zero, and Dispose then skips CFRunLoopStop.
            if (_rootPort == 0)
            {
                _logger.LogWarning("IORegisterForSystemPower failed — sleep/wake detection disabled");
                return;
            }

            var source = IONotificationPortGetRunLoopSource(_notifyPort);
            if (source == nint.Zero)
            {
                _logger.LogWarning("IONotificationPortGetRunLoopSource returned null");
                // The notifier and ports were already allocated by the registration, so they are
                // released before this thread exits.
                CleanupIOKit();
                return;
            }

            // Dispose stops the loop through this handle. It stays zero until this assignment.
            _runLoop = CFRunLoopGetCurrent();
            CFRunLoopAddSource(_runLoop, source, kCFRunLoopDefaultMode);

            _logger.LogInformation("macOS sleep/wake notifier started (IOKit power management)");

            // Block here until Dispose() stops the run loop
            CFRunLoopRun();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sleep/wake notifier thread failed");
        }
    }

    /// <summary>
    /// IOKit power message callback. Sleep messages are acknowledged
    /// with IOAllowPowerChange.
    /// </summary>
    private void PowerCallback(nint refcon, uint service, uint messageType, nint messageArgument)
    {
        // This runs on the run-loop thread. Any other message type is ignored.
        switch (messageType)
        {
            case kIOMessageSystemHasPoweredOn:
                // Wake: cached device state is stale, trigger refresh
                _logger.LogInformation(
                    "System woke from sleep — cached audio device state may be stale");
                // Handler exceptions are caught here so they never propagate back into the native
                // IOKit callback.
                try { SystemWoke?.Invoke(this, EventArgs.Empty); }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "SystemWoke handler error");
                }
                break;

            case kIOMessageSystemWillSleep:
                // Fire the event so the app can react, then acknowledge.
                _logger.LogInformation("System entering sleep");
                try { SystemWillSleep?.Invoke(this, EventArgs.Empty); }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "SystemWillSleep handler error");
                }
                // Sleep waits for this acknowledgement. It comes after the handlers, so a slow
                // SystemWillSleep handler delays sleep. It sits outside the try, so it is reached
                // even when a handler throws.
                IOAllowPowerChange(_rootPort, messageArgument);
                break;

            case kIOMessageCanSystemSleep:
                // Acknowledge immediately.
                IOAllowPowerChange(_rootPort, messageArgument);
                break;
        }
    }

    /// <summary>
    /// Deregister from system power notifications, close the root port
    /// and destroy the notification port.
    /// </summary>
    private void CleanupIOKit()
    {
        // Each handle is zeroed after release, so a second call does nothing. This matters because
        // the source-failure path in RunLoopEntry and Dispose can both call it.
        if (_notifier != 0)
        {
            IODeregisterForSystemPower(ref _notifier);
            _notifier = 0;
        }

        if (_rootPort != 0)
        {
            IOServiceClose(_rootPort);
            _rootPort = 0;
        }

        if (_notifyPort != nint.Zero)
        {
            IONotificationPortDestroy(_notifyPort);
            _notifyPort = nint.Zero;
        }
    }

    // ── Screen lock/unlock detection via CFNotificationCenter ──────────
    //
    // Screen lock state changes are posted as distributed notifications
    // via the CFNotificationCenter:
    //   com.apple.screenIsLocked    — screen has been locked
    //   com.apple.screenIsUnlocked   — screen has been unlocked
    //
    // We register as an observer and invoke ScreenLocked / ScreenUnlocked
    // so the hotkey can be disabled while locked.

    /// <summary>
    /// Register for CFNotificationCenter screen lock/unlock notifications.
    /// </summary>
    private void RegisterScreenLockNotifications()
    {
        try
        {
            var center = CFNotificationCenterGetDistributedCenter();
            if (center == nint.Zero)
            {
                _logger.LogWarning("CFNotificationCenterGetDistributedCenter returned null " +
                    "— screen lock detection disabled");
                return;
            }

            // 0x08000100 is kCFStringEncodingUTF8. The names must match the posted notification
            // names exactly.
            var lockName = CFStringCreateWithCString(nint.Zero, "com.apple.screenIsLocked", 0x08000100);
            var unlockName = CFStringCreateWithCString(nint.Zero, "com.apple.screenIsUnlocked", 0x08000100);

            // The non-null observer token here is the value RemoveScreenLockNotifications passes
            // when removing. The callbacks are static readonly delegates, so they stay reachable
            // while registered.
            _observerToken = Marshal.AllocHGlobal(1);
            CFNotificationCenterAddObserver(center, _observerToken,
                ScreenLockCallbackDelegate, lockName, nint.Zero,
                CFNotificationSuspensionBehaviorDeliverImmediately);
            CFNotificationCenterAddObserver(center, _observerToken,
                ScreenUnlockCallbackDelegate, unlockName, nint.Zero,
                CFNotificationSuspensionBehaviorDeliverImmediately);

            // Gates removal in Dispose; when registration failed nothing is removed.
            _screenNotificationsRegistered = true;
            _logger.LogInformation("Screen lock/unlock notifications registered " +
                "(CFNotificationCenter)");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to register screen lock notifications");
        }
    }

    /// <summary>
    /// CFNotificationCenter callback — fires when screen locks.
    /// </summary>
    private static void OnScreenLockNotification(
        nint center, nint observer, nint name, nint obj, nint userInfo)
    {
        var instance = _instance;
        // The instance is null once a registered notifier has been disposed. The _disposed check
        // stops events as soon as Dispose begins.
        if (instance == null || instance._disposed) return;

        instance._logger.LogInformation(
            "[SCREEN] Screen LOCKED (com.apple.screenIsLocked)");
        try { instance.ScreenLocked?.Invoke(instance, EventArgs.Empty); }
        catch (Exception ex)
        {
            instance._logger.LogWarning(ex, "ScreenLocked handler error");
        }
    }

    /// <summary>
    /// CFNotificationCenter callback — fires when screen unlocks.
    /// </summary>
    private static void OnScreenUnlockNotification(
        nint center, nint observer, nint name, nint obj, nint userInfo)
    {
        var instance = _instance;
        // Same guard as the lock callback.
        if (instance == null || instance._disposed) return;

        instance._logger.LogInformation(
            "[SCREEN] Screen UNLOCKED (com.apple.screenIsUnlocked)");
        try { instance.ScreenUnlocked?.Invoke(instance, EventArgs.Empty); }
        catch (Exception ex)
        {
            instance._logger.LogWarning(ex, "ScreenUnlocked handler error");
        }
    }

    /// <summary>
    /// Remove all CFNotificationCenter screen observers registered by this instance.
    /// </summary>
    private void RemoveScreenLockNotifications()
    {
        // When registration failed, _instance is also left as it is.
        if (!_screenNotificationsRegistered) return;

        try
        {
            var center = CFNotificationCenterGetDistributedCenter();
            if (center != nint.Zero)
            {
                // Removes the registrations made with the observer token, which covers both the
                // lock and unlock entries.
                CFNotificationCenterRemoveEveryObserver(center, _observerToken);
            }

            Marshal.FreeHGlobal(_observerToken);
            _observerToken = nint.Zero;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error removing screen lock observers");
        }

        // Later screen callbacks find null and return early.
        _instance = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first, so screen callbacks arriving during teardown return early and a repeated
        // Dispose is a no-op.
        _disposed = true;

        // Remove screen lock/unlock observer before CF teardown
        RemoveScreenLockNotifications();

        // Stop the run loop so the run-loop thread can exit
        if (_runLoop != nint.Zero)
        {
            // Makes CFRunLoopRun return so RunLoopEntry can finish.
            CFRunLoopStop(_runLoop);
            _runLoop = nint.Zero;
        }

        // Waits at most 2 s. The IOKit cleanup below runs whether or not the thread has ended.
        _runLoopThread?.Join(TimeSpan.FromSeconds(2));
        _runLoopThread = null;

        CleanupIOKit();
    }
}
