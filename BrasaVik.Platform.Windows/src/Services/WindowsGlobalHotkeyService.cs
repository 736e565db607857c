using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using BrasaVik.Abstractions.SystemIntegration;
using SharpHook;
using SharpHook.Native;

namespace BrasaVik.Platform.Windows.Services
{
    /// <summary>
    /// Windows global hotkeys through a supervised SharpHook keyboard hook. The hook
    /// suppresses registered hotkeys on its own thread and is rebuilt after a screen
    /// unlock, a resume, a session reconnect, or when it is suspected dead.
    /// </summary>
    public class WindowsGlobalHotkeyService : IGlobalHotkeyService, IDisposable
    {
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        private readonly ILogger<WindowsGlobalHotkeyService> _logger;
        private readonly ISleepWakeNotifier? _sleepWakeNotifier;
        private readonly HookLivenessProbe? _livenessProbe;
        private readonly GlobalHookSupervisor _supervisor;
        private readonly Action _releasePhantomMeta;
        private long _registrationsChangedAtMs;
        private volatile bool _disposed;
        // The hook object the supervisor currently runs. A hook is replaced on
        // rebuild, but a replaced hook can still be finishing its teardown on
        // another thread and may emit a late key-press into OnKeyPressed.
        // Such a key-press is ignored, or the single hotkey could fire twice.
        private volatile object? _currentHook;
        // Stopwatch (Environment.TickCount64, not wall-clock — NTP/DST can jump it)
        // marking when the most recent successful rebuild started, until the
        // replacement hook delivers its first key. Log-line only; 0 when nothing is awaited.
        private long _awaitingFirstDeliverySinceMs;

        public WindowsGlobalHotkeyService(
            ILogger<WindowsGlobalHotkeyService> logger,
            ISleepWakeNotifier? sleepWakeNotifier = null,
            HookLivenessProbe? livenessProbe = null,
            Func<EventHandler<KeyboardHookEventArgs>, ISupervisedHook>? hookFactory = null,
            Action? releasePhantomMeta = null)
        {
            _logger = logger;
            _sleepWakeNotifier = sleepWakeNotifier;
            _livenessProbe = livenessProbe;
            // The default is the instance method, so it checks Windows' own Win state before
            // releasing anything.
            _releasePhantomMeta = releasePhantomMeta ?? ReleasePhantomMeta;

            _supervisor = new GlobalHookSupervisor(() =>
            {
                // An explicit factory builds any hook, whatever its base type; only
                // the default path touches SharpHook directly, so the test seam can
                // stand in for it.
                var hook = hookFactory is { } make
                    ? make(OnKeyPressed)
                    : new SharpHookAdapter(OnKeyPressed, IsRegisteredHotkeyOnHookThread, OnHookDispatchFailed);
                // Publish the concrete hook object KeyPressed is raised with, so a hook
                // that is about to be replaced can be recognised and its late events
                // ignored.
                _currentHook = (hook as SharpHookAdapter)?.Hook ?? hook;
                // The supervisor calls this factory for every start, so each rebuild yields a new
                // hook and a new _currentHook.
                return hook;
            });
            _supervisor.HookStopped += OnHookStopped;
            _supervisor.HookTeardownFailed += OnHookTeardownFailed;

            if (_livenessProbe is not null)
                _livenessProbe.DeadHookSuspected += OnDeadHookSuspected;

            // React to every unlock, not the first: the desktop switch around an
            // unlock is what can leave the hook unhandled.
            if (_sleepWakeNotifier is not null)
            {
                _sleepWakeNotifier.ScreenUnlocked += OnScreenUnlocked;
                _sleepWakeNotifier.SystemWoke += OnSystemWoke;
                // RDP/console reconnect is its own signal, subscribed only when the
                // notifier is the concrete Windows one.
                if (_sleepWakeNotifier is WindowsSleepWakeNotifier windowsNotifier)
                    windowsNotifier.SessionReconnected += OnSessionReconnected;
            }
            else
            {
                _logger.LogWarning(
                    "Hotkey hook has no sleep/wake notifier — it will not be re-armed after a screen unlock or resume");
            }
        }

        public event EventHandler<HotkeyPressedEventArgs>? HotkeyPressed;

        private readonly Dictionary<int, (ModifierKeys modifiers, int keyCode, bool ignoreModifiers)> _registeredHotkeys = new();
        // Guards _registeredHotkeys plus the bookkeeping that must stay in step with
        // it across the UI, supervisor, and power/session threads.
        private readonly object _lock = new();
        private readonly StaleModifierMaskFilter _staleMaskFilter = new();
        private readonly EventSimulator _simulator = new();
        // Last modifier mask we already reacted to through Windows' own state, for
        // log de-duplication only — see RecoverMatchFromWindowsModifierState.
        private long _lastModifierDivergence = -1;

        // A snapshot of the registered hotkeys, rebuilt on every registration
        // change. The keyboard hook's suppression decision runs on SharpHook's hook
        // thread with no lock held — reading the live dictionary there could tear
        // against a UI-thread registration, so it reads this volatile reference
        // instead. The volatile write is the publication barrier.
        private volatile (int hotkeyId, ModifierKeys modifiers, int keyCode, bool ignoreModifiers)[] _hookThreadRegistrations = Array.Empty<(int, ModifierKeys, int, bool)>();

        private void MarkRegistrationsChanged()
        {
            // Stamped under _lock together with the snapshot, so ReplayMissedPress sees the
            // timestamp and the dictionary in step. It stays 0 when there is no probe.
            _registrationsChangedAtMs = _livenessProbe?.NowMs ?? 0;
            // A fresh array on every change, never mutated after publication. The hook thread may
            // keep iterating an older array safely while a newer one replaces it.
            var snapshot = new (int hotkeyId, ModifierKeys modifiers, int keyCode, bool ignoreModifiers)[_registeredHotkeys.Count];
            var index = 0;
            foreach (var (id, (mods, key, ignore)) in _registeredHotkeys)
                snapshot[index++] = (id, mods, key, ignore);
            // Published last, after the array is fully filled.
            _hookThreadRegistrations = snapshot;
        }

        public Task<bool> RegisterHotkeyAsync(int hotkeyId, ModifierKeys modifiers, int keyCode, bool ignoreModifiers = false)
        {
            lock (_lock)
            {
                _registeredHotkeys[hotkeyId] = (modifiers, keyCode, ignoreModifiers);
                MarkRegistrationsChanged();
            }

            // Called outside _lock so that starting the native hook never holds up the key-press
            // path, which takes the same lock. Registering always reports success.
            _supervisor.EnsureRunning();
            return Task.FromResult(true);
        }

        public Task<bool> UnregisterHotkeyAsync(int hotkeyId)
        {
            bool removed;
            lock (_lock)
            {
                // Remove returns false for an unknown id. The registrations still count as
                // changed, which blocks any pending replay.
                removed = _registeredHotkeys.Remove(hotkeyId);
                MarkRegistrationsChanged();
            }

            return Task.FromResult(removed);
        }

        public Task UnregisterAllHotkeysAsync()
        {
            lock (_lock)
            {
                _registeredHotkeys.Clear();
                MarkRegistrationsChanged();
            }

            return Task.CompletedTask;
        }

        public bool IsReservedHotkey(ModifierKeys modifiers, int keyCode)
        {
            // keyCode is truncated to 16 bits before the enum cast, so only its low 16 bits pick
            // the key.
            var key = (KeyCode)(ushort)keyCode;

            // Win+Tab, Win+Pause, Win+D, Win+E, Win+L and Win+R belong to the shell.
            if (modifiers == ModifierKeys.Win)
            {
                return key is KeyCode.VcTab or KeyCode.VcPause or KeyCode.VcD or KeyCode.VcE
                    or KeyCode.VcL or KeyCode.VcR;
            }

            // Ctrl+Alt+Del is the secure attention sequence.
            if (modifiers == (ModifierKeys.Control | ModifierKeys.Alt) && key == KeyCode.VcDelete)
                return true;

            return false;
        }

        public string GetHotkeyDisplayName(ModifierKeys modifiers, int keyCode)
        {
            var parts = new List<string>();

            if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
            if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
            if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
            if (modifiers.HasFlag(ModifierKeys.Win)) parts.Add("Win");

            var key = (KeyCode)(ushort)keyCode;
            parts.Add(KeyCodeToDisplayName(key));

            // The order is fixed as Ctrl, Alt, Shift, Win, then the key, e.g. "Ctrl+Shift+K".
            return string.Join("+", parts);
        }

        private void OnKeyPressed(object? sender, KeyboardHookEventArgs e)
        {
            // A disposed service must not process any more events: HotkeyPressed
            // subscribers may already be torn down.
            if (_disposed) return;

            // Stale emitter: a hook the supervisor has already replaced, still
            // finishing its teardown, delivering a key-press we would otherwise act
            // on — firing the hotkey a second time.
            if (_currentHook is not null && !ReferenceEquals(sender, _currentHook))
            {
                _logger.LogDebug("Ignoring a key delivered by a hook that has already been replaced");
                return;
            }

            // Anything the hook sees is delivery — the liveness probe uses it to tell
            // a working hook from one that died without reporting it.
            _livenessProbe?.RecordHookDelivery();
            ReportFirstDeliveryAfterRebuild();

            // The SharpHook key code is compared directly against the registered keyCode.
            // Registrations therefore store SharpHook codes, not Windows virtual keys.
            var keyCode = (int)e.Data.KeyCode;
            var modifiers = GetModifiers(e.RawEvent.Mask);

            var matchingHotkeys = MatchRegisteredHotkeys(keyCode, modifiers);
            // Falls back to Windows' own modifier state only when the hook's mask matched nothing.
            // An ordinary match never pays for the GetAsyncKeyState calls.
            if (matchingHotkeys.Count == 0)
                matchingHotkeys = RecoverMatchFromWindowsModifierState(keyCode, modifiers);

            RaiseHotkeys(matchingHotkeys);
        }

        /// <summary>
        /// The keyboard hook's suppression decision, evaluated on SharpHook's hook
        /// thread against a snapshot of the registrations.
        /// </summary>
        private bool IsRegisteredHotkeyOnHookThread(UioHookEvent e)
        {
            // After dispose every key passes through unsuppressed.
            if (_disposed) return false;

            return IsSuppressibleHotkey(
                _hookThreadRegistrations, (ushort)e.Keyboard.KeyCode, GetModifiers(e.Mask));
        }

        /// <summary>
        /// Reached when the hook's suppression decision or one of its handlers throws.
        /// </summary>
        private void OnHookDispatchFailed(Exception ex)
        {
            _logger.LogError(ex,
                "The keyboard hook's suppression decision or one of its handlers threw — a hotkey may have been missed or passed through to the focused app");
        }

        private List<(int hotkeyId, ModifierKeys modifiers, int keyCode)> RecoverMatchFromWindowsModifierState(int keyCode, ModifierKeys hookModifiers)
        {
            var windowsModifiers = GetWindowsModifierState();
            // Without a correction from the filter, the press is treated as no hotkey. The shared
            // empty list is returned without allocating.
            if (!_staleMaskFilter.TryCorrect(hookModifiers, windowsModifiers, out var recognized))
                return NoMatches;

            var recovered = MatchRegisteredHotkeys(keyCode, recognized);
            // No log when even the corrected mask matches nothing, so ordinary typing does not
            // log.
            if (recovered.Count == 0)
                return recovered;

            // Exchange records the last logged divergence; a repeat of the same one
            // is logged at Debug only.
            var signature = ((long)(int)hookModifiers << 32) | (uint)(int)windowsModifiers;
            // Exchange returns the previous signature, so only the first report of a given
            // mismatch reaches Warning. A different mismatch in between re-arms the Warning for
            // the earlier pair.
            if (Interlocked.Exchange(ref _lastModifierDivergence, signature) == signature)
            {
                _logger.LogDebug(
                    "Hotkey matched again via Windows' modifier state (hook still reports {HookModifiers}, Windows {LiveModifiers})",
                    hookModifiers, windowsModifiers);
            }
            else
            {
                _logger.LogWarning(
                    "Hotkey matched only after re-reading Windows' modifier state: the keyboard hook reported {HookModifiers} but Windows reports {LiveModifiers}. A modifier keyup went missing from the hook's mask — Win+L and other desktop switches do this, and rebuilding the hook cannot clear it",
                    hookModifiers, windowsModifiers);
            }

            return recovered;
        }

        private void ReleasePhantomMeta()
        {
            // The hook may still believe Win is held after a missing keyup. Sending a
            // key release clears that phantom state; releasing a key that is not held
            // is harmless.
            //
            // Only clear Win when Windows agrees it is up, so a genuinely held Win
            // is not released.
            if (IsKeyDown(VkLeftWin) || IsKeyDown(VkRightWin))
            {
                _logger.LogDebug("Not clearing a phantom Win from the hook's mask — Windows reports Win held");
                return;
            }

            // Both sides are released because the hook's mask tracks left and right Meta
            // separately, and either one would make GetModifiers report Win.
            foreach (var phantom in new[] { KeyCode.VcLeftMeta, KeyCode.VcRightMeta })
            {
                _simulator.SimulateKeyRelease(phantom);
            }
        }

        private const int VkShift = 0x10;
        private const int VkControl = 0x11;
        private const int VkMenu = 0x12;
        private const int VkLeftWin = 0x5B;
        private const int VkRightWin = 0x5C;

        private static ModifierKeys GetWindowsModifierState()
        {
            var modifiers = ModifierKeys.None;

            if (IsKeyDown(VkControl))
                modifiers |= ModifierKeys.Control;
            if (IsKeyDown(VkMenu))
                modifiers |= ModifierKeys.Alt;
            if (IsKeyDown(VkShift))
                modifiers |= ModifierKeys.Shift;
            if (IsKeyDown(VkLeftWin) || IsKeyDown(VkRightWin))
                modifiers |= ModifierKeys.Win;

            return modifiers;
        }

        /// <summary>
        /// GetAsyncKeyState sets the high bit (0x8000) while the key is physically down. The low
        /// bit only records a press since the last call and is ignored here.
        /// </summary>
        private static bool IsKeyDown(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;

        private void ReportFirstDeliveryAfterRebuild()
        {
            // Volatile load: the rebuild thread publishes this stopwatch, a key
            // thread consumes it.
            if (Volatile.Read(ref _awaitingFirstDeliverySinceMs) == 0)
                return;

            // The earlier Volatile.Read is only a cheap early exit. This Exchange is what makes
            // exactly one delivery claim the pending stopwatch and log it, even when two keys race
            // in right after a rebuild.
            var rebuiltAt = Interlocked.Exchange(ref _awaitingFirstDeliverySinceMs, 0);
            if (rebuiltAt == 0)
                return; // another delivery won the Exchange and is reporting

            _logger.LogInformation(
                "Hotkey hook delivered its first key {ElapsedMs} ms after the rebuild — the replacement is live",
                Environment.TickCount64 - rebuiltAt);
        }

        /// <summary>
        /// Matches registered hotkeys against a key + modifiers, under the registrations
        /// lock. Entries registered with ignoreModifiers match on key alone; others
        /// require an exact modifier match. Returns (hotkeyId, modifiers, keyCode) tuples
        /// so callers can raise <see cref="HotkeyPressed"/>.
        /// </summary>
        private List<(int hotkeyId, ModifierKeys modifiers, int keyCode)> MatchRegisteredHotkeys(int keyCode, ModifierKeys modifiers)
        {
            lock (_lock)
            {
                return MatchRegisteredHotkeysCore(keyCode, modifiers);
            }
        }

        // Reads the live dictionary, so it must run with _lock already held.
        private List<(int hotkeyId, ModifierKeys modifiers, int keyCode)> MatchRegisteredHotkeysCore(int keyCode, ModifierKeys modifiers)
        {
            // Several registrations can share one combo. Each match raises its own HotkeyPressed.
            var matches = new List<(int, ModifierKeys, int)>();

            foreach (var (id, (regModifiers, regKeyCode, ignoreModifiers)) in _registeredHotkeys)
            {
                if (regKeyCode != keyCode)
                    continue;

                // An ignoreModifiers registration raises HotkeyPressed with any modifiers held.
                // IsSuppressibleHotkey suppresses it only with none held, so a modified press
                // fires the hotkey and also reaches the focused app.
                if (ignoreModifiers || regModifiers == modifiers)
                {
                    matches.Add((id, regModifiers, regKeyCode));
                }
            }

            return matches;
        }

        private void RaiseHotkeys(List<(int hotkeyId, ModifierKeys modifiers, int keyCode)> matches)
        {
            foreach (var (id, modifiers, keyCode) in matches)
            {
                HotkeyPressed?.Invoke(this, new HotkeyPressedEventArgs
                {
                    HotkeyId = id,
                    Modifiers = modifiers,
                    KeyCode = keyCode
                });
            }
        }

        private static ModifierKeys GetModifiers(ModifierMask mask)
        {
            var result = ModifierKeys.None;

            // Left and right variants collapse into one flag, so a registration cannot tell the
            // two sides apart.
            if (mask.HasFlag(ModifierMask.LeftCtrl) || mask.HasFlag(ModifierMask.RightCtrl))
                result |= ModifierKeys.Control;
            if (mask.HasFlag(ModifierMask.LeftAlt) || mask.HasFlag(ModifierMask.RightAlt))
                result |= ModifierKeys.Alt;
            if (mask.HasFlag(ModifierMask.LeftShift) || mask.HasFlag(ModifierMask.RightShift))
                result |= ModifierKeys.Shift;
            if (mask.HasFlag(ModifierMask.LeftMeta) || mask.HasFlag(ModifierMask.RightMeta))
                result |= ModifierKeys.Win;

            return result;
        }

        private void OnScreenUnlocked(object? sender, EventArgs e)
        {
            RebuildHook("screen unlock");
        }

        // A resume can detach the keyboard hook without firing its Stopped event,
        // killing hotkeys silently while everything else still works.
        private void OnSystemWoke(object? sender, EventArgs e)
        {
            RebuildHook("system resume");
        }

        // RDP/console reconnect: rebuild the hook just as on unlock/resume.
        private void OnSessionReconnected(object? sender, EventArgs e)
        {
            RebuildHook("session reconnect");
        }

        /// <summary>
        /// Restarts the supervised hook off the caller's thread, clears a phantom Win
        /// after a successful rebuild, then runs <paramref name="afterRebuild"/>.
        /// </summary>
        private void RebuildHook(string reason, Action? afterRebuild = null)
        {
            // Off the caller's thread: a power/session callback must never block on a
            // native unhook + rehook.
            Task.Run(() =>
            {
                // Disposed while this rebuild was queued: the supervisor is gone and
                // restarting would run a global keyboard hook nobody owns.
                if (_disposed) return;

                // Zero when there is no liveness probe. The value is only passed back to that same
                // probe, so it is never used.
                var sentAt = _livenessProbe?.NowMs ?? 0;
                var rebuildStartedAt = Environment.TickCount64;
                var rebuilt = false;

                try
                {
                    // False means no hook is running afterwards. This covers a dispose during the
                    // restart, which the branch below tells apart by re-reading _disposed.
                    rebuilt = _supervisor.Restart();
                    if (rebuilt)
                        _logger.LogInformation("Hotkey hook rebuilt after {Reason}", reason);
                    else if (_disposed)
                        _logger.LogDebug("Hotkey hook rebuild after {Reason} abandoned — the service was disposed while it ran", reason);
                    else
                        _logger.LogError(
                            "Hotkey hook rebuild after {Reason} left no hook running — hotkeys are dead until the next screen unlock, resume, or app restart",
                            reason);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Hotkey hook rebuild after {Reason} failed — hotkeys may stay dead until restart", reason);
                }

                // A phantom Win is only cleared on a hook that is actually running again. After a
                // failed restart there is no hook mask to clear.
                if (rebuilt)
                {
                    try
                    {
                        _releasePhantomMeta();
                    }
                    catch (Exception ex)
                    {
                        // Logged, and the rebuild itself is not undone.
                        _logger.LogWarning(ex,
                            "Could not clear a phantom Win from the hook's modifier mask after {Reason} — the first hotkey press may be swallowed",
                            reason);
                    }
                }

                // Runs whether or not the rebuild succeeded. ReplayMissedPress makes its own
                // checks: it stops on dispose, when the hook delivered after the press, and on
                // changed registrations.
                try
                {
                    afterRebuild?.Invoke();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Replaying the hotkey the dead hook swallowed failed");
                }

                // sentAt is read before Restart, so the probe is handed a point that precedes
                // everything the rebuild and the replay did.
                _livenessProbe?.ForgetDeliveries(sentAt);

                if (rebuilt)
                    Interlocked.Exchange(ref _awaitingFirstDeliverySinceMs, rebuildStartedAt);
            });
        }

        private void OnHookStopped(HookStoppedInfo info)
        {
            if (info.WillRestart)
            {
                _logger.LogWarning(info.Fault,
                    "Hotkey hook stopped unexpectedly — starting a replacement");
            }
            else
            {
                // Every hotkey is now dead and nothing retries until the next
                // unlock/resume rebuild or an app restart.
                _logger.LogError(info.Fault,
                    "Hotkey hook stopped and could not be restarted after {Attempts} attempts — hotkeys are dead until the next screen unlock, resume, or app restart",
                    3);
            }
        }

        private void OnDeadHookSuspected(HookSilence silence)
        {
            // A null gap means the hook has never delivered anything since the probe began.
            var sentDescription = silence.MsSinceLastDelivery is { } delivered
                ? $"{delivered} ms"
                : "the entire session";

            _logger.LogWarning(
                "Activation hotkey reached Windows but not the keyboard hook, which has delivered nothing for {SilentFor} — treating the hook as silently unhooked",
                sentDescription);

            // The hook died without reporting it, so nothing else will restart it.
            // Rebuild it, then replay the press that revealed the death so that
            // press is not lost.
            RebuildHook("a hotkey the keyboard hook never saw",
                afterRebuild: () => ReplayMissedPress(silence));
        }

        /// <summary>
        /// Raises HotkeyPressed for the press the dead hook swallowed — unless the hook
        /// was not actually dead, or the press no longer corresponds to a live
        /// registration.
        /// </summary>
        private void ReplayMissedPress(HookSilence silence)
        {
            // Replaying on a disposed service would raise HotkeyPressed on subscribers
            // that have already been released.
            if (_disposed)
            {
                _logger.LogDebug("Not replaying the missed hotkey — the hotkey service is disposed");
                return;
            }

            // If the hook has delivered anything since, it saw this press too, and
            // firing the hotkey again would fire it twice.
            if (_livenessProbe?.HasDeliveredSince(silence.PressedAtMs) == true)
            {
                _logger.LogDebug(
                    "Not replaying the missed hotkey — the hook delivered after the press, so it was late rather than dead");
                return;
            }

            // Decide and match under _lock: a registration that changed after the press
            // must not be replayed as if nothing happened.
            List<(int hotkeyId, ModifierKeys modifiers, int keyCode)> matches;
            lock (_lock)
            {
                // Both timestamps come from the probe's clock. A registration change at any point
                // after the press, including an unregister-all, blocks the replay.
                if (_registrationsChangedAtMs > silence.PressedAtMs)
                {
                    _logger.LogDebug("Not replaying the missed hotkey — the hotkey registrations changed after the press");
                    return;
                }

                // Uses the Core variant because _lock is already held here, and matching has to
                // see the same registrations the timestamp check just approved.
                matches = MatchRegisteredHotkeysCore(silence.Combo.KeyCode, silence.Combo.Modifiers);
            }
            if (matches.Count == 0)
            {
                _logger.LogDebug("No registered hotkey matches the missed press — nothing to replay");
                return;
            }

            _logger.LogInformation("Firing the activation hotkey the dead hook swallowed, so the press that revealed it is not lost");
            RaiseHotkeys(matches);
        }

        private void OnHookTeardownFailed(Exception ex)
        {
            _logger.LogError(ex, "Tearing down the old hotkey hook failed — a stale native keyboard hook may still be installed");
        }

        private static string KeyCodeToDisplayName(KeyCode key)
        {
            return key switch
            {
                KeyCode.VcA => "A",
                KeyCode.VcB => "B",
                KeyCode.VcC => "C",
                KeyCode.VcD => "D",
                KeyCode.VcE => "E",
                KeyCode.VcF => "F",
                KeyCode.VcG => "G",
                KeyCode.VcH => "H",
                KeyCode.VcI => "I",
                KeyCode.VcJ => "J",
                KeyCode.VcK => "K",
                KeyCode.VcL => "L",
                KeyCode.VcM => "M",
                KeyCode.VcN => "N",
                KeyCode.VcO => "O",
                KeyCode.VcP => "P",
                KeyCode.VcQ => "Q",
                KeyCode.VcR => "R",
                KeyCode.VcS => "S",
                KeyCode.VcT => "T",
                KeyCode.VcU => "U",
                KeyCode.VcV => "V",
                KeyCode.VcW => "W",
                KeyCode.VcX => "X",
                KeyCode.VcY => "Y",
                KeyCode.VcZ => "Z",
                KeyCode.Vc0 => "0",
                KeyCode.Vc1 => "1",
                KeyCode.Vc2 => "2",
                KeyCode.Vc3 => "3",
                KeyCode.Vc4 => "4",
                KeyCode.Vc5 => "5",
                KeyCode.Vc6 => "6",
                KeyCode.Vc7 => "7",
                KeyCode.Vc8 => "8",
                KeyCode.Vc9 => "9",
                KeyCode.VcF1 => "F1",
                KeyCode.VcF2 => "F2",
                KeyCode.VcF3 => "F3",
                KeyCode.VcF4 => "F4",
                KeyCode.VcF5 => "F5",
                KeyCode.VcF6 => "F6",
                KeyCode.VcF7 => "F7",
                KeyCode.VcF8 => "F8",
                KeyCode.VcF9 => "F9",
                KeyCode.VcF10 => "F10",
                KeyCode.VcF11 => "F11",
                KeyCode.VcF12 => "F12",
                KeyCode.VcSpace => "Space",
                KeyCode.VcTab => "Tab",
                KeyCode.VcEscape => "Escape",
                KeyCode.VcDelete => "Delete",
                KeyCode.VcBackspace => "Backspace",
                KeyCode.VcEnter => "Enter",
                _ => key.ToString().Replace("Vc", "")
            };
        }

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (_disposed)
                return;

            // Set before any unsubscription so a rebuild already queued (or currently
            // running) abandons instead of restarting a hook we are throwing away.
            _disposed = true;

            if (_sleepWakeNotifier is not null)
            {
                _sleepWakeNotifier.ScreenUnlocked -= OnScreenUnlocked;
                _sleepWakeNotifier.SystemWoke -= OnSystemWoke;
                if (_sleepWakeNotifier is WindowsSleepWakeNotifier windowsNotifier)
                    windowsNotifier.SessionReconnected -= OnSessionReconnected;
            }

            if (_livenessProbe is not null)
                _livenessProbe.DeadHookSuspected -= OnDeadHookSuspected;

            _supervisor.HookStopped -= OnHookStopped;
            _supervisor.HookTeardownFailed -= OnHookTeardownFailed;
            // Disposed last, after every handler is detached, so a hook stop during teardown is
            // not logged as a fault.
            _supervisor.Dispose();
        }

        /// <summary>
        /// Shared and returned to callers that only read it; it must never be added to.
        /// </summary>
        private static readonly List<(int hotkeyId, ModifierKeys modifiers, int keyCode)> NoMatches = new();

        /// <summary>
        /// Whether a key event matches a registration and must be suppressed by the
        /// keyboard hook: an ignoreModifiers registration only when no modifier is
        /// held, any other registration only on an exact modifier match.
        /// </summary>
        internal static bool IsSuppressibleHotkey(
            (int hotkeyId, ModifierKeys modifiers, int keyCode, bool ignoreModifiers)[] registrations,
            int keyCode,
            ModifierKeys modifiers)
        {
            foreach (var (_, regModifiers, regKeyCode, ignoreModifiers) in registrations)
            {
                if (regKeyCode != keyCode)
                    continue;

                // A non-ignoreModifiers registration requires an exact modifier
                // match, as in MatchRegisteredHotkeys.
                if (ignoreModifiers ? modifiers == ModifierKeys.None : regModifiers == modifiers)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Wraps a suppressing SharpHook keyboard hook for the supervisor. A fresh
        /// adapter is built each time — a hook cannot be restarted after it stops.
        /// </summary>
        private sealed class SharpHookAdapter : ISupervisedHook
        {
            private readonly SuppressingKeyboardHook _hook;
            private readonly EventHandler<KeyboardHookEventArgs> _onKeyPressed;

            public SharpHookAdapter(
                EventHandler<KeyboardHookEventArgs> onKeyPressed,
                Func<UioHookEvent, bool> shouldSuppress,
                Action<Exception> onError)
            {
                _hook = new SuppressingKeyboardHook(shouldSuppress, onError);
                _onKeyPressed = onKeyPressed;
                _hook.KeyPressed += _onKeyPressed;
            }

            // The hook object KeyPressed is raised with, so the service can ignore
            // deliveries from a hook it has already replaced.
            public object Hook => _hook;

            /// <summary>
            /// The task stays pending while the hook runs; the supervisor owns awaiting it.
            /// </summary>
            public Task RunAsync() => _hook.RunAsync();

            public void Dispose()
            {
                // Detached before Dispose so a key arriving mid-teardown does not reach the
                // service through this adapter.
                _hook.KeyPressed -= _onKeyPressed;
                _hook.Dispose();
            }
        }
    }
}
