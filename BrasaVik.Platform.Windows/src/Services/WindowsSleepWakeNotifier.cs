/*
 * Subscribes to the static SystemEvents power-mode and session-switch notifications in the
 * constructor and re-raises them as five argument-less events. Resume maps to SystemWoke, Suspend
 * to SystemWillSleep, lock and unlock to the screen events, and console or remote connect to
 * SessionReconnected; all other modes and reasons are ignored. Each raise is wrapped so a throwing
 * subscriber is logged as a warning instead of escaping into the SystemEvents callback. Dispose
 * detaches both handlers, and until then the static events keep this instance reachable.
 */
using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>
/// Windows implementation of sleep/wake and lock/unlock notifications using <see cref="SystemEvents"/>.
/// </summary>
public sealed class WindowsSleepWakeNotifier : ISleepWakeNotifier, IDisposable
{
    private readonly ILogger<WindowsSleepWakeNotifier> _logger;
    /// <summary>
    /// Makes repeated Dispose calls a no-op.
    /// </summary>
    private volatile bool _disposed;

    public event EventHandler? SystemWoke;
    public event EventHandler? SystemWillSleep;
    public event EventHandler? ScreenLocked;
    public event EventHandler? ScreenUnlocked;
    public event EventHandler? SessionReconnected;

    public WindowsSleepWakeNotifier(ILogger<WindowsSleepWakeNotifier> logger)
    {
        _logger = logger;

        // Notifications that arrive before anyone subscribes to the public events are dropped,
        // because the null-conditional Invoke skips an empty handler list.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.SessionSwitch += OnSessionSwitch;

        _logger.LogInformation("Windows sleep/wake notifier started (SystemEvents)");
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Modes other than Resume and Suspend, such as StatusChange, raise nothing.
        switch (e.Mode)
        {
            case PowerModes.Resume:
                _logger.LogInformation("[POWER] System WAKE detected (PowerModes.Resume)");
                // If one subscriber throws, later subscribers in the same invocation list are not
                // called for that notification.
                try { SystemWoke?.Invoke(this, EventArgs.Empty); }
                catch (Exception ex) { _logger.LogWarning(ex, "SystemWoke handler error"); }
                break;
            case PowerModes.Suspend:
                _logger.LogInformation("[POWER] System SLEEP detected (PowerModes.Suspend)");
                try { SystemWillSleep?.Invoke(this, EventArgs.Empty); }
                catch (Exception ex) { _logger.LogWarning(ex, "SystemWillSleep handler error"); }
                break;
        }
    }

    /// <summary>
    /// Only ConsoleConnect and RemoteConnect return true; reasons such as SessionLogon or
    /// RemoteDisconnect return false.
    /// </summary>
    public static bool IsSessionReconnectReason(SessionSwitchReason reason) =>
        reason == SessionSwitchReason.ConsoleConnect ||
        reason == SessionSwitchReason.RemoteConnect;

    /// <summary>
    /// Lock and unlock are tested before the reconnect check, so a reason raises at most one event.
    /// </summary>
    internal void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        if (e.Reason == SessionSwitchReason.SessionLock)
        {
            _logger.LogInformation("[SCREEN] Screen LOCKED (SessionLock)");
            try { ScreenLocked?.Invoke(this, EventArgs.Empty); }
            catch (Exception ex) { _logger.LogWarning(ex, "ScreenLocked handler error"); }
        }
        else if (e.Reason == SessionSwitchReason.SessionUnlock)
        {
            _logger.LogInformation("[SCREEN] Screen UNLOCKED (SessionUnlock)");
            try { ScreenUnlocked?.Invoke(this, EventArgs.Empty); }
            catch (Exception ex) { _logger.LogWarning(ex, "ScreenUnlocked handler error"); }
        }
        else if (IsSessionReconnectReason(e.Reason))
        {
            // After sleep/wake, Windows may fire ConsoleConnect/RemoteConnect instead of
            // SessionUnlock. Treat session reconnect as "screen may still be locked" —
            // the subscriber must verify the lock state before remounting.
            _logger.LogInformation(
                "[SCREEN] Session RECONNECTED ({Reason}) — may still be locked", e.Reason);
            try { SessionReconnected?.Invoke(this, EventArgs.Empty); }
            catch (Exception ex) { _logger.LogWarning(ex, "SessionReconnected handler error"); }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // Removing the same method groups that were added stops all further raises from this
        // instance.
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.SessionSwitch -= OnSessionSwitch;
    }
}
