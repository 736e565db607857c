using System;

namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// Platform-abstracted global-hotkey service.
/// </summary>
public interface IGlobalHotkeyService : IDisposable
{
    /// <summary>
    /// Registers a system-wide hotkey.
    ///
    /// keyCode is a WPF Key.Value (the WPF Key enum integer). Implementations translate
    /// it to a platform key code internally.
    ///
    /// ignoreModifiers=true matches the given keyCode regardless of held
    /// modifiers; false matches the modifiers exactly.
    /// </summary>
    Task<bool> RegisterHotkeyAsync(int hotkeyId, ModifierKeys modifiers, int keyCode,
        bool ignoreModifiers = false);

    /// <summary>
    /// Returns whether the id was unregistered.
    /// </summary>
    Task<bool> UnregisterHotkeyAsync(int hotkeyId);

    Task UnregisterAllHotkeysAsync();

    /// <summary>
    /// True for combinations the service refuses to register.
    /// </summary>
    bool IsReservedHotkey(ModifierKeys modifiers, int keyCode);

    /// <summary>
    /// Human-readable name for a modifier and key combination.
    /// </summary>
    string GetHotkeyDisplayName(ModifierKeys modifiers, int keyCode);

    /// <summary>
    /// Raised when a registered hotkey is pressed.
    /// </summary>
    event EventHandler<HotkeyPressedEventArgs>? HotkeyPressed;
}
