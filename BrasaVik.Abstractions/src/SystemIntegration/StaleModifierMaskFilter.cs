using System.Threading;

namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// Corrects the modifier MASK (<see cref="ModifierKeys"/>) a global low-level keyboard hook
/// reports against the live modifier state. A bit set in the hook-reported mask but not live
/// may be a short-lived race from BrasaVik's own injected input or a latched phantom; the two
/// cannot be told apart in one frame, so a reported surplus bit must persist for
/// <see cref="ConfirmMs"/> before it is stripped.
/// </summary>
public sealed class StaleModifierMaskFilter
{
    /// <summary>How long a surplus mask bit must persist before it is stripped.</summary>
    public const long ConfirmMs = 250L;

    /// <summary>
    /// Fixed bit order; each bit's index is also its slot in _divergingSinceMs, so the two arrays
    /// must stay the same length and order.
    /// </summary>
    private static readonly ModifierKeys[] Bits =
        [ModifierKeys.Ctrl, ModifierKeys.Alt, ModifierKeys.Shift, ModifierKeys.Meta];

    private readonly Func<long> _monotonicMs;
    /// <summary>
    /// Zero means "not diverging". A surplus first seen at tick exactly 0 restarts its clock on the
    /// next call instead of confirming.
    /// </summary>
    private readonly long[] _divergingSinceMs = new long[Bits.Length];

    /// <param name="monotonicMs">Ascending-only tick reader; defaults to
    /// <see cref="Environment.TickCount64"/>. Injectable so tests drive the confirm clock.</param>
    public StaleModifierMaskFilter(Func<long>? monotonicMs = null)
    {
        _monotonicMs = monotonicMs ?? (() => Environment.TickCount64);
    }

    /// <summary>
    /// Corrects <paramref name="hookModifiers"/> against <paramref name="liveModifiers"/>.
    /// Returns true (with <paramref name="corrected"/> set) when a reported surplus bit has
    /// persisted past <see cref="ConfirmMs"/>; false when the mask is consistent or the
    /// divergence is too young to judge.
    /// </summary>
    public bool TryCorrect(ModifierKeys hookModifiers, ModifierKeys liveModifiers, out ModifierKeys corrected)
    {
        corrected = hookModifiers;
        // Only bits the hook reports but the live state lacks count; a bit live but unreported is
        // never added back.
        ModifierKeys surplus = hookModifiers & ~liveModifiers;
        long now = _monotonicMs();
        ModifierKeys persisted = ModifierKeys.None;
        for (int i = 0; i < Bits.Length; i++)
        {
            ModifierKeys bit = Bits[i];
            if ((surplus & bit) == ModifierKeys.None)
            {
                // A bit that agrees again resets its clock, so a flicker must persist for the full
                // window from scratch.
                Volatile.Write(ref _divergingSinceMs[i], 0L);
                continue;
            }
            long since = Volatile.Read(ref _divergingSinceMs[i]);
            if (since == 0L)
            {
                // The first sighting only starts the clock; at least one later call at or after
                // ConfirmMs is needed to strip the bit.
                Volatile.Write(ref _divergingSinceMs[i], now);
            }
            else if (now - since >= ConfirmMs)
            {
                persisted |= bit;
            }
        }
        if (persisted == ModifierKeys.None)
        {
            return false;
        }
        // Confirmed bits keep their timestamps, so they stay stripped on every call until the hook
        // stops reporting them.
        corrected = hookModifiers & ~persisted;
        return corrected != hookModifiers;
    }
}
