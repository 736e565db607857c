using System.Collections.Concurrent;
using BrasaVik.Abstractions.Services;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Platform.macOS.Interop;
using Microsoft.Extensions.Logging;
using SharpHook;
using SharpHook.Native;
using System.Runtime.Versioning;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// macOS implementation of global hotkey service using SharpHook.
/// </summary>
/// <remarks>
/// Uses:
/// - SharpHook library — CGEventTap on macOS
/// - Requires Accessibility permission (System Preferences → Privacy &amp; Security → Accessibility)
/// - Command (⌘) instead of Win
/// - Option (⌥) instead of Alt
/// </remarks>
[SupportedOSPlatform("macos")]
public class MacOSGlobalHotkeyService : IGlobalHotkeyService, IDisposable
{
    private readonly ILogger<MacOSGlobalHotkeyService> _logger;
    /// <summary>
    /// Keyed by hotkey ID, so re-registering an ID replaces its combination. The dictionary is
    /// concurrent because registration runs on app threads while the hook thread enumerates it.
    /// </summary>
    private readonly ConcurrentDictionary<int, (ModifierKeys Modifiers, int KeyCode, bool IgnoreModifiers)> _registeredHotkeys = new();
    /// <summary>
    /// This is volatile because RebuildHook tasks read it on thread-pool threads while Dispose sets
    /// it.
    /// </summary>
    private volatile bool _disposed;

    private readonly ISleepWakeNotifier? _sleepWakeNotifier;
    private readonly GlobalHookSupervisor _supervisor;

    // -1/-2 are reserved for the overlay arrow keys. They are not registered through
    // RegisterHotkeyAsync but raised directly from OnKeyPressed. Kept stable and distinct
    // from any real hotkey ID.
    public const int OverlayArrowUpHotkeyId = -1;
    public const int OverlayArrowDownHotkeyId = -2;

    // Modifier state tracking, driven by modifier key-down/key-up events.
    // Accessed atomically because the hook can be rebuilt from another thread
    // (sleep/wake, hook restart), which resets the state.
    private int _currentModifiersRaw;
    private ModifierKeys CurrentModifiers => (ModifierKeys)Volatile.Read(ref _currentModifiersRaw);

    /// <summary>
    /// Fires when a registered global hotkey is pressed.
    /// </summary>
    public event EventHandler<HotkeyPressedEventArgs>? HotkeyPressed;

    /// <param name="logger">Logger instance</param>
    /// <param name="sleepWakeNotifier">
    /// Shared sleep/wake/lock notifier so the hook can be rebuilt after a screen unlock
    /// or resume. Optional so standalone/test construction still works.
    /// </param>
    /// <param name="hookFactory">
    /// Overrides how the SharpHook global hook instance is created — used by unit tests to supply a
    /// hook that throws from RunAsync. Null (the default) wires the real SimpleGlobalHook.
    /// </param>
    public MacOSGlobalHotkeyService(
        ILogger<MacOSGlobalHotkeyService> logger,
        ISleepWakeNotifier? sleepWakeNotifier = null,
        Func<EventHandler<KeyboardHookEventArgs>, EventHandler<KeyboardHookEventArgs>, ISupervisedHook>? hookFactory = null)
    {
        _logger = logger;
        _sleepWakeNotifier = sleepWakeNotifier;

        // The supervisor creates the hook instance, keeps it alive and restarts it when needed.
        _supervisor = new GlobalHookSupervisor(
            () =>
            {
                // A fresh hook instance sees no modifier-key down events until one is physically
                // pressed, so drop state captured against the old hook.
                Interlocked.Exchange(ref _currentModifiersRaw, 0);
                // Every hook the supervisor creates is wired to the same two instance handlers, so
                // a rebuild keeps routing into this service.
                return hookFactory != null
                    ? hookFactory(OnKeyPressed, OnKeyReleased)
                    : new SharpHookAdapter(OnKeyPressed, OnKeyReleased);
            },
            null,
            5000);
        _supervisor.HookStopped += OnHookStopped;
        _supervisor.HookTeardownFailed += OnHookTeardownFailed;

        // Without a notifier, the hook is only restarted by the supervisor itself, never on unlock
        // or resume.
        if (_sleepWakeNotifier != null)
        {
            _sleepWakeNotifier.ScreenUnlocked += OnScreenUnlocked;
            _sleepWakeNotifier.SystemWoke += OnSystemWoke;
        }
        else
        {
            _logger.LogWarning(
                "Hotkey hook has no sleep/wake notifier — it will not be re-armed after a screen unlock or resume");
        }
    }

    public Task<bool> RegisterHotkeyAsync(int hotkeyId, ModifierKeys modifiers, int keyCode, bool ignoreModifiers = false)
    {
        // This always returns true. The combination is not checked against IsReservedHotkey here.
        _registeredHotkeys[hotkeyId] = (modifiers, keyCode, ignoreModifiers);

        // The hook starts lazily on the first registration, so an unused service installs no event
        // tap.
        _supervisor.EnsureRunning();  // no-op if the hook is already running

        _logger.LogInformation("Registered hotkey {Id}: {Modifiers}+{Key}", hotkeyId, modifiers, keyCode);
        return Task.FromResult(true);
    }

    public Task<bool> UnregisterHotkeyAsync(int hotkeyId)
    {
        // This is false when the ID was never registered or was already removed.
        var result = _registeredHotkeys.TryRemove(hotkeyId, out _);
        _logger.LogInformation("Unregistered hotkey {Id}: {Result}", hotkeyId, result);
        return Task.FromResult(result);
    }

    public Task UnregisterAllHotkeysAsync()
    {
        // The hook keeps running, so overlay arrow IDs -1/-2 are still raised after this.
        _registeredHotkeys.Clear();
        return Task.CompletedTask;
    }

    public bool IsReservedHotkey(ModifierKeys modifiers, int keyCode)
    {
        // Reserved key combinations that aren't free on macOS
        if (modifiers == ModifierKeys.Command)
        {
            // Key codes are compared as uppercase character codes, e.g. 'C' is 67.
            return keyCode switch
            {
                'C' => true,  // Copy Cut Paste
                'V' => true,
                'X' => true,
                'Z' => true,  // Undo
                'Q' => true,  // Quit
                'W' => true,  // Close window
                'H' => true,  // Hide
                _ => false
            };
        }

        return false;
    }

    public string GetHotkeyDisplayName(ModifierKeys modifiers, int keyCode)
    {
        var parts = new List<string>();

        // The symbol order is fixed as ⌃⌥⇧⌘. For example, Command|Shift with 'K' renders as "⇧⌘K".
        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("⌃");
        if (modifiers.HasFlag(ModifierKeys.Option)) parts.Add("⌥");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("⇧");
        if (modifiers.HasFlag(ModifierKeys.Command)) parts.Add("⌘");

        // Any other code renders as its character uppercased, so keyCode 'k' shows "K".
        var keyName = keyCode switch
        {
            0x20 => "Space",
            0x1B => "Esc",
            0x0D => "Return",
            0x09 => "Tab",
            _ => ((char)keyCode).ToString().ToUpperInvariant()
        };
        parts.Add(keyName);

        return string.Join("", parts);
    }

    private void OnKeyPressed(object? sender, KeyboardHookEventArgs e)
    {
        // Track modifier state from modifier key events.
        UpdateModifiers(e.Data.KeyCode, pressed: true);
        var keyCode = (int)e.Data.KeyCode;

        // Sanity check: for non-modifier key events, compare the tracked modifier state with the
        // actual modifier state via CGEventSourceFlagsState (combined session state) and correct
        // it when they differ. Guards against missed modifier key-down/key-up events causing
        // stale modifier tracking. Modifier events themselves are handled by UpdateModifiers.
        if (!IsModifierKey(e.Data.KeyCode))
        {
            var actualModifiers = GetModifiersFromCGEventFlags(
                CoreGraphics.CGEventSourceFlagsState(0));
            // Correction happens before matching, so the comparisons below use the hardware state
            // for this keystroke.
            if (CurrentModifiers != actualModifiers)
            {
                _logger.LogDebug(
                    "Modifier drift corrected: tracked={Tracked}, hardware={Hardware}",
                    CurrentModifiers,
                    actualModifiers);
                Volatile.Write(ref _currentModifiersRaw, (int)actualModifiers);
            }
        }

        // Handle overlay arrow key navigation (-1=Up, -2=Down) — zero modifiers only.
        // These IDs are negative (reserved) and not in _registeredHotkeys.
        if (CurrentModifiers == ModifierKeys.None)
        {
            var spotlightShortcutId = e.Data.KeyCode switch
            {
                KeyCode.VcUp   => OverlayArrowUpHotkeyId,
                KeyCode.VcDown => OverlayArrowDownHotkeyId,
                _              => 0
            };

            if (spotlightShortcutId != 0)
            {
                HotkeyPressed?.Invoke(this, new HotkeyPressedEventArgs
                {
                    HotkeyId  = spotlightShortcutId,
                    Modifiers = ModifierKeys.None,
                    KeyCode   = keyCode
                });
                return;
            }
        }

        // Every matching entry fires, so two IDs with the same combination both raise
        // HotkeyPressed. Enumeration tolerates concurrent register or unregister calls.
        foreach (var (hotkeyId, (modifiers, registeredKeyCode, ignoreModifiers)) in _registeredHotkeys)
        {
            // Modifiers must match exactly: ⌘⇧K does not trigger a ⌘K hotkey unless
            // ignoreModifiers is set. The event reports the registered modifiers, not the current
            // ones.
            if (keyCode == registeredKeyCode &&
                (ignoreModifiers || CurrentModifiers == modifiers))
            {
                _logger.LogDebug("Hotkey {Id} matched: mods={Mods}, key={Key}",
                    hotkeyId, CurrentModifiers, keyCode);

                // Suppressing the event keeps the matched keystroke from reaching the focused app.
                e.SuppressEvent = true;

                HotkeyPressed?.Invoke(this, new HotkeyPressedEventArgs
                {
                    HotkeyId = hotkeyId,
                    Modifiers = modifiers,
                    KeyCode = keyCode
                });
            }
        }
    }

    private void OnKeyReleased(object? sender, KeyboardHookEventArgs e)
    {
        UpdateModifiers(e.Data.KeyCode, pressed: false);
    }

    private void UpdateModifiers(KeyCode keyCode, bool pressed)
    {
        // Left and right keys map to one flag, so releasing either side clears it. The drift check
        // on the next non-modifier key restores it if the other side is still held.
        var mod = keyCode switch
        {
            KeyCode.VcLeftControl or KeyCode.VcRightControl => ModifierKeys.Control,
            KeyCode.VcLeftAlt or KeyCode.VcRightAlt => ModifierKeys.Option,
            KeyCode.VcLeftShift or KeyCode.VcRightShift => ModifierKeys.Shift,
            KeyCode.VcLeftMeta or KeyCode.VcRightMeta => ModifierKeys.Command,
            _ => ModifierKeys.None
        };

        if (mod != ModifierKeys.None)
        {
            // Control/Option/Shift/Command use disjoint bit values (1/2/4/8), so a
            // single atomic Or/And per event covers every combination correctly.
            if (pressed)
                Interlocked.Or(ref _currentModifiersRaw, (int)mod);
            else
                Interlocked.And(ref _currentModifiersRaw, ~(int)mod);
        }
    }

    private static bool IsModifierKey(KeyCode keyCode) =>
        keyCode is KeyCode.VcLeftControl or KeyCode.VcLeftAlt or KeyCode.VcLeftShift or KeyCode.VcLeftMeta
              or KeyCode.VcRightControl or KeyCode.VcRightAlt or KeyCode.VcRightShift or KeyCode.VcRightMeta;

    private static ModifierKeys GetModifiersFromMask(ModifierMask mask)
    {
        var result = ModifierKeys.None;
        if (((int)mask & (int)ModifierMask.LeftCtrl + (int)ModifierMask.RightCtrl) != 0)
            result |= ModifierKeys.Control;
        if (((int)mask & (int)ModifierMask.LeftAlt + (int)ModifierMask.RightAlt) != 0)
            result |= ModifierKeys.Option;
        if (((int)mask & (int)ModifierMask.LeftShift + (int)ModifierMask.RightShift) != 0)
            result |= ModifierKeys.Shift;
        if (((int)mask & (int)ModifierMask.LeftMeta + (int)ModifierMask.RightMeta) != 0)
            result |= ModifierKeys.Command;
        return result;
    }

    /// <summary>
    /// Left and right variants are not distinguished. Bits outside these four masks are ignored.
    /// </summary>
    private static ModifierKeys GetModifiersFromCGEventFlags(ulong flags)
    {
        var result = ModifierKeys.None;
        if ((flags & 0x40000UL) != 0)   // kCGEventFlagMaskControl
            result |= ModifierKeys.Control;
        if ((flags & 0x80000UL) != 0)   // kCGEventFlagMaskAlternate
            result |= ModifierKeys.Option;
        if ((flags & 0x20000UL) != 0)   // kCGEventFlagMaskShift
            result |= ModifierKeys.Shift;
        if ((flags & 0x100000UL) != 0)  // kCGEventFlagMaskCommand
            result |= ModifierKeys.Command;
        return result;
    }

    private void OnScreenUnlocked(object? sender, EventArgs e) => RebuildHook("screen unlock");

    private void OnSystemWoke(object? sender, EventArgs e) => RebuildHook("system resume");

    private void RebuildHook(string reason)
    {
        // The supervisor swaps in a fresh hook and disposes the old one. Hop off the
        // sleep/wake event thread first, since restarting waits for the old instance.
        _ = Task.Run(() =>
        {
            // Dispose may have run between scheduling and execution.
            if (_disposed) return;
            try
            {
                // A false result means no replacement hook was started.
                if (_supervisor.Restart())
                    _logger.LogInformation("Hotkey hook rebuilt after {Reason}", reason);
                else if (_disposed)
                    // The service was disposed while the rebuild ran — expected and harmless.
                    _logger.LogDebug(
                        "Hotkey hook rebuild after {Reason} abandoned — the service was disposed while it ran",
                        reason);
                else
                    // The supervisor did not start a replacement, so hotkeys are dead until
                    // re-arming resumes.
                    _logger.LogError(
                        "Hotkey hook rebuild after {Reason} left no hook running — hotkeys are dead until the next screen unlock, resume, or app restart",
                        reason);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Hotkey hook rebuild after {Reason} failed — hotkeys may stay dead until restart", reason);
            }
        });
    }

    private void OnHookStopped(HookStoppedInfo info)
    {
        // When WillRestart is false, the supervisor has given up and no hook is running.
        if (info.WillRestart)
            _logger.LogWarning(info.Fault, "Hotkey hook stopped unexpectedly — starting a replacement");
        else
            _logger.LogError(
                info.Fault,
                "Hotkey hook stopped and could not be restarted after {Attempts} attempts — hotkeys are dead until the next screen unlock, resume, or app restart",
                3);
    }

    private void OnHookTeardownFailed(Exception ex) =>
        _logger.LogError(
            ex,
            "Tearing down the old hotkey hook failed — a stale native event tap may still be installed");

    public void Dispose()
    {
        if (_disposed)
            return;
        // The flag is set first so in-flight rebuild tasks see it and log the abandoned restart at
        // debug level.
        _disposed = true;

        if (_sleepWakeNotifier != null)
        {
            _sleepWakeNotifier.ScreenUnlocked -= OnScreenUnlocked;
            _sleepWakeNotifier.SystemWoke -= OnSystemWoke;
        }
        // Handlers are detached before disposing the supervisor, so a stop raised during teardown
        // is not logged as a fault.
        _supervisor.HookStopped -= OnHookStopped;
        _supervisor.HookTeardownFailed -= OnHookTeardownFailed;

        // The supervisor stops and disposes the hook itself.
        _supervisor.Dispose();
    }

    /// <summary>
    /// Production <see cref="ISupervisedHook"/>: subscribes forwarders to SharpHook's
    /// <c>KeyPressed</c>/<c>KeyReleased</c> events on a <see cref="SimpleGlobalHook"/>,
    /// and drops them again on <see cref="Dispose"/>.
    /// </summary>
    private sealed class SharpHookAdapter : ISupervisedHook
    {
        private readonly SimpleGlobalHook _hook = new();
        private readonly EventHandler<KeyboardHookEventArgs> _onKeyPressed;
        private readonly EventHandler<KeyboardHookEventArgs> _onKeyReleased;

        public SharpHookAdapter(
            EventHandler<KeyboardHookEventArgs> onKeyPressed,
            EventHandler<KeyboardHookEventArgs> onKeyReleased)
        {
            _onKeyPressed = onKeyPressed;
            _onKeyReleased = onKeyReleased;
            // Handlers are attached before RunAsync, so no key event is missed once the hook runs.
            _hook.KeyPressed += _onKeyPressed;
            _hook.KeyReleased += _onKeyReleased;
        }

        public Task RunAsync() => _hook.RunAsync();

        public void Dispose()
        {
            // Handlers are detached before disposal, so no callback reaches the service after
            // teardown.
            _hook.KeyPressed -= _onKeyPressed;
            _hook.KeyReleased -= _onKeyReleased;
            _hook.Dispose();
        }
    }
}
