namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// Modifier keys for text injection and hotkey operations.
/// </summary>
[Flags]
public enum ModifierKeys
{
    None = 0,
    /// <summary>
    /// Values are single bits so keys combine with |, for example Ctrl | Shift is 5.
    /// </summary>
    Ctrl = 1 << 0,
    Alt = 1 << 1,
    Shift = 1 << 2,
    Meta = 1 << 3,
    // Platform names of the same keys (Windows/macOS code and the hotkey recorder use them).
    Control = Ctrl, Option = Alt, Command = Meta, Win = Meta,
}
