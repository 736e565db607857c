namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// Payload of <see cref="HookLivenessProbe.DeadHookSuspected"/>: how long the hook had been silent when
/// the independent hotkey was pressed (null when no delivery was ever recorded), when it was pressed, and
/// the combo that was pressed.
/// </summary>
public sealed record HookSilence(long? MsSinceLastDelivery, long PressedAtMs, HotkeyCombo Combo);

/// <summary>
/// Detects a keyboard hook that silently stopped receiving events: the hook stamps every delivery here, a
/// dedicated hotkey delivered independently of the hook reports its presses here, and a press after a long
/// silence of the hook is reported as a suspected dead hook, throttled by a cooldown.
/// </summary>
public sealed class HookLivenessProbe
{
    /// <summary>Deliveries this recent count as a live pipeline, and a press then resolves to nothing.</summary>
    public const int RecentDeliveryWindowMs = 2000;

    /// <summary>Floor between accepted suspicions, unless the hook delivered since the last one.</summary>
    public const int SuspicionCooldownMs = 30_000;

    public const int DeliveryGraceMs = 1000;

    /// <summary>
    /// Sentinel for "no delivery recorded"; monotonic stamps are never negative.
    /// </summary>
    private const long NeverDelivered = long.MinValue;

    private readonly Func<long> _monotonicMs;
    private long _lastSuspicionMs;
    private bool _everSuspected;

    /// <summary>The probe's own monotonic clock, for callers stamping their own latches — one timebase.</summary>
    public long NowMs => _monotonicMs();

    /// <summary>
    /// Fired when a dedicated-combo press arrives after more than <see cref="RecentDeliveryWindowMs"/> of
    /// hook silence (or before any delivery was recorded), and either the cooldown has passed or the hook
    /// delivered since the last suspicion. A handler that throws is swallowed.
    /// </summary>
    public event Action<HookSilence>? DeadHookSuspected;

    private readonly object _lock = new();

    // The monotonic stamp of the last hook delivery, or NeverDelivered.
    private long _lastDeliveryMs = NeverDelivered;

    public HookLivenessProbe(Func<long>? monotonicMs = null)
    {
        _monotonicMs = monotonicMs ?? (static () => Environment.TickCount64);
    }

    /// <summary>
    /// Stamps a delivery the keyboard hook received.
    /// </summary>
    public void RecordHookDelivery()
    {
        // A stamp taken by the hook thread and read by the hotkey thread without a lock, so
        // Volatile keeps the value current across threads.
        Volatile.Write(ref _lastDeliveryMs, _monotonicMs());
    }

    /// <summary>
    /// Un-counts a delivery stamped before <paramref name="recordedBeforeMs"/>. The clear is a
    /// compare-exchange against the stamp read, so a delivery stamped meanwhile is not erased.
    /// </summary>
    public void ForgetDeliveries(long recordedBeforeMs)
    {
        var current = Volatile.Read(ref _lastDeliveryMs);
        // A stamp at or after the cutoff is newer and is kept; only an older stamp is cleared.
        if (current == NeverDelivered || current >= recordedBeforeMs)
        {
            return;
        }
        // If a delivery was stamped after the read, the exchange does nothing, and the new stamp
        // survives.
        Interlocked.CompareExchange(
            ref _lastDeliveryMs,
            NeverDelivered,
            current);
    }

    /// <summary>
    /// Whether any delivery was stamped at or after <paramref name="ms"/>.
    /// </summary>
    public bool HasDeliveredSince(long ms)
    {
        var at = Volatile.Read(ref _lastDeliveryMs);
        return at != NeverDelivered && at >= ms;
    }

    /// <summary>
    /// Reported by the dedicated-combo target when a press arrived. When the hook has been silent for more
    /// than <see cref="RecentDeliveryWindowMs"/>, or never delivered, <see cref="DeadHookSuspected"/> is
    /// raised — at most once per <see cref="SuspicionCooldownMs"/> unless the hook delivered since the last
    /// suspicion.
    /// </summary>
    public void ReportIndependentHotkey(long pressedAtMs, HotkeyCombo combo)
    {
        // No delivery ever recorded counts as silence.
        var lastDelivery = Volatile.Read(ref _lastDeliveryMs);
        // For example, a last delivery at 10 000 and a press at 13 500 give 3500 ms, which is over
        // the 2000 ms window and so counts as silence.
        long? msSinceLastDelivery = lastDelivery != NeverDelivered ? pressedAtMs - lastDelivery : null;
        // A gap of exactly 2000 ms still counts as live; only a gap strictly greater than that is
        // silence.
        if (msSinceLastDelivery is null or > RecentDeliveryWindowMs)
        {
            // The hook has been silent since its last delivery, or since arming.
            lock (_lock)
            {
                // Throttle repeated suspicions unless the hook delivered since the last one.
                if (_everSuspected
                    && _lastSuspicionMs >= lastDelivery
                    && pressedAtMs - _lastSuspicionMs <= SuspicionCooldownMs)
                {
                    return;
                }
                _everSuspected = true;
                // The stamp is claimed under the lock before the event fires, so two presses
                // racing here raise at most one suspicion.
                _lastSuspicionMs = pressedAtMs;
            }
            try
            {
                DeadHookSuspected?.Invoke(new HookSilence(msSinceLastDelivery, pressedAtMs, combo));
            }
            catch
            {
                // A faulting subscriber must not throw into the caller.
            }
            return;
        }

        // Genuine delivery recent: live pipeline, resolve to nothing.
    }
}
