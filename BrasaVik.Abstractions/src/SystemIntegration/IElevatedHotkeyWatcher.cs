using System;
using System.Collections.Generic;

namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// Detects toggle-key presses that occur while the foreground window is an
/// elevated process (High integrity), independently of the active
/// <see cref="IGlobalHotkeyService"/> backend.
///
/// A non-elevated process cannot reliably observe key presses while an elevated
/// window has focus, because of User Interface Privilege Isolation; this watcher
/// fills that gap.
/// </summary>
public interface IElevatedHotkeyWatcher
{
    /// <summary>
    /// Raised only for toggle-key combinations whose current foreground
    /// window is High-integrity. Non-elevated foreground presses are left to the
    /// <see cref="IGlobalHotkeyService"/> backend so the two layers do not
    /// double-fire.
    /// </summary>
    event Action<ForegroundInfo>? ElevatedActivationDetected;

    /// <summary>
    /// Forwards the toggle hotkey list to the platform watcher.
    /// </summary>
    void SyncActivationHotkeys(IReadOnlyList<HotkeyCombo> combos);
}
